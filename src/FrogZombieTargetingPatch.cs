/*
 * On the master client, a prefix on FrogTongue.CheckAllCharacters temporarily adds living NPC
 * zombies from ZombieManager to Character.AllCharacters, and the finalizer removes them
 * afterwards. This lets frog tongues catch zombies while frogInteraction is on.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(FrogTongue), "CheckAllCharacters")]
    internal static class FrogZombieTargetingPatch
    {
        private static void Prefix(FrogTongue __instance, out List<Character> __state)
        {
            __state = null;

            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (!ZombieModeSettings.ActiveData.frogInteraction)
            {
                return;
            }

            ZombieManager manager = ZombieManager.Instance;
            if (manager == null || manager.zombies == null)
            {
                return;
            }

            List<Character> injected = new List<Character>();
            // Unlike the beetle and condor patches, the zombies come from ZombieManager.zombies,
            // and dead ones are left out.
            foreach (MushroomZombie zombie in manager.zombies)
            {
                if (zombie == null || !zombie.isNPCZombie)
                {
                    continue;
                }

                Character zombieChar = Traverse.Create(zombie).Field("character").GetValue<Character>();
                if (zombieChar == null)
                {
                    continue;
                }

                if (zombieChar.data.dead)
                {
                    continue;
                }

                if (zombieChar.photonView == null)
                {
                    continue;
                }

                // Zombies already in the list are skipped, so the removal below touches only this
                // call's additions.
                if (Character.AllCharacters.Contains(zombieChar))
                {
                    continue;
                }

                Character.AllCharacters.Add(zombieChar);
                injected.Add(zombieChar);
            }

            if (injected.Count > 0)
            {
                __state = injected;
            }
        }

        /// <summary>
        /// Runs even if the check throws, so injected zombies are taken out after an exception too;
        /// the exception is returned unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, List<Character> __state)
        {
            if (__state != null)
            {
                foreach (Character character in __state)
                {
                    Character.AllCharacters.Remove(character);
                }
            }

            return __exception;
        }
    }
}
