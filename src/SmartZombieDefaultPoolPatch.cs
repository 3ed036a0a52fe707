/*
 * Intercepts PUN's DefaultPool.Instantiate for one custom prefab id and builds that object from
 * the game's MushroomZombie resource. Every other id falls through to the original method. The
 * prefab is loaded once and cached, and the clone is returned inactive, as DefaultPool itself
 * does, for PUN to set up and activate.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(DefaultPool), "Instantiate")]
    internal static class SmartZombieDefaultPoolPatch
    {
        private const string SmartZombieId = "MivaRo_SmartZombie";
        private const string GameZombieResourceName = "MushroomZombie";

        private static GameObject zombiePrefab;

        [HarmonyPrefix]
        private static bool Prefix(string prefabId, Vector3 position, Quaternion rotation, ref GameObject __result)
        {
            // Only intercept our custom Smart Zombie id
            if (prefabId != SmartZombieId)
            {
                return true;
            }

            // Cache the prefab once
            if (zombiePrefab == null)
            {
                zombiePrefab = Resources.Load<GameObject>(GameZombieResourceName);

                // The cache stays null on failure, so each later request tries the load again.
                // Returning false with a null result skips the original method.
                if (zombiePrefab == null)
                {
                    SmartZombiesPlugin.LogMessage("ERROR: MushroomZombie prefab was not found in Resources.");
                    __result = null;
                    return false;
                }

                SmartZombiesPlugin.LogMessage("MushroomZombie prefab loaded successfully.");
            }

            __result = Object.Instantiate(zombiePrefab, position, rotation);
            __result.SetActive(false);

            return false;
        }
    }
}
