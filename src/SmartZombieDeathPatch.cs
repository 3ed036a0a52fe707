/*
 * After a zombie's state is set to Dead, removes it from SmartZombieManager if SmartZombieTracking
 * reports a group id for it. Other state changes, and zombies with no group id, are left alone.
 */
using HarmonyLib;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(MushroomZombie), "set_currentState")]
    internal static class SmartZombieDeathPatch
    {
        private static void Postfix(MushroomZombie __instance, MushroomZombie.State value)
        {
            if (value != MushroomZombie.State.Dead)
            {
                return;
            }

            if (!SmartZombieTracking.TryGetGroupId(__instance, out _))
            {
                return;
            }

            SmartZombieManager.Instance?.Unregister(__instance);
            SmartZombiesPlugin.LogMessage("Smart Zombie died. Removed from its group.");
        }
    }
}
