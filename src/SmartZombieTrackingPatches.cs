/*
 * Keeps marked zombies out of the game's own zombie manager and tracked by SmartZombieManager
 * instead. The game's registration is skipped for them, Start deregisters them first and
 * afterwards registers them with the group id from their instantiation data. Destruction
 * unregisters and a change to Dead notifies the manager. With wake-on-spawn on, the owner pulls
 * managed NPC zombies out of sleep.
 */
using HarmonyLib;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(
        typeof(ZombieManager),
        nameof(ZombieManager.RegisterZombie))]
    internal static class SmartZombieSkipVanillaRegisterPatch
    {
        /// <summary>
        /// __0 is the first argument; returning false skips the original registration for marked
        /// zombies only.
        /// </summary>
        private static bool Prefix(MushroomZombie __0)
        {
            return !SmartZombieTracking.TryGetGroupId(__0, out _);
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "Start")]
    internal static class SmartZombieTrackingStartPatch
    {
        private static void Prefix(MushroomZombie __instance)
        {
            if (!SmartZombieTracking.TryGetGroupId(
                    __instance,
                    out int _))
            {
                return;
            }

            ZombieManager.Instance?.DeRegisterZombie(__instance);
        }
        private static void Postfix(MushroomZombie __instance)
        {
            SmartZombiesPlugin.LogMessage(
                "Smart Zombie Start completed. ViewID: " +
                __instance
                    .GetComponent<Photon.Pun.PhotonView>()
                    .ViewID);

            if (!SmartZombieTracking.TryGetGroupId(
                    __instance,
                    out int groupId))
            {
                return;
            }

            // Non-master clients learn group membership here; on the master this repeats the
            // Register done in SpawnGroup.
            SmartZombieManager.Instance?.Register(__instance, groupId);
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "OnDestroy")]
    internal static class SmartZombieTrackingDestroyPatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            // Runs for every destroyed zombie, marked or not.
            SmartZombieManager.Instance?.Unregister(__instance);
        }
    }

    [HarmonyPatch(
        typeof(MushroomZombie),
        nameof(MushroomZombie.currentState),
        MethodType.Setter)]
    internal static class SmartZombieDeathTrackingPatch
    {
        private static void Postfix(
            MushroomZombie __instance,
            MushroomZombie.State value)
        {
            // A setter postfix fires on each assignment, including repeated assignments of Dead.
            if (value != MushroomZombie.State.Dead)
                return;

            if (!SmartZombieTracking.TryGetGroupId(__instance, out int groupId))
                return;

            SmartZombiesPlugin.LogMessage(
                "Smart zombie died. Group: " + groupId);

            SmartZombieManager.Instance?.NotifyZombieDied(__instance);
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), nameof(MushroomZombie.StartSleeping))]
    internal static class SmartZombieWakeOnSpawnPatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            if (!ZombieModeSettings.ActiveData.wakeOnSpawn)
                return;

            if (__instance == null || !__instance.isNPCZombie)
                return;

            if (__instance.photonView == null ||
                !__instance.photonView.IsMine)
            {
                return;
            }

            SmartZombieManager manager = SmartZombieManager.Instance;
            if (manager == null || !manager.SmartZombies.Contains(__instance))
                return;

            Character character =
                __instance.GetComponent<Character>();

            if (character == null)
                return;

            // Clears fall, pass-out and ragdoll-control data and makes the ragdoll non-kinematic.
            // It then calls the private StartIdle through reflection so the zombie idles straight
            // after StartSleeping.
            character.data.fallSeconds = 0.0f;
            character.data.passedOut = false;
            character.data.currentRagdollControll = 0.0f;
            character.refs.animations.ResetForceSpeed();
            character.refs.ragdoll.ToggleKinematic(false);

            Traverse.Create(__instance).Method("StartIdle").GetValue();
        }
    }
}
