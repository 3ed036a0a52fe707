/*
 * Harmony patches and a Photon callback that tie run settings and the zombie spawner to the game's
 * run lifecycle and keep player-only code away from non-player characters. Starting the game at
 * the kiosk publishes the launch settings, loading the island publishes run settings from them on
 * the master client, and joining a room restores the active run settings. Run start and end are
 * passed to the spawner when one exists. Bots and NPC zombies get a null Character.player and an
 * empty item-subscription routine.
 */
using HarmonyLib;
using System.Collections;
using Photon.Pun;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.StartGame))]
    internal static class SmartZombieLaunchSettingsPatch
    {
        /// <summary>
        /// Publishes the selected launch values into run-owned state before the
        /// game starts.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            ZombieModeSettings.PublishLaunchSettings();
        }
    }

    [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.LoadIslandMaster))]
    internal static class SmartZombiePublishRunSettingsPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Only the master client publishes the run settings; other clients skip this step.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            ZombieModeSettings.PublishRunSettingsFromLaunch();
        }
    }

    /// <summary>
    /// Restores the published run settings after joining a room.
    /// </summary>
    internal sealed class SmartZombieNetworkCallbacks : MonoBehaviourPunCallbacks
    {
        public override void OnJoinedRoom() =>
            ZombieModeSettings.RestoreActiveRunSettings();
    }

    /// <summary>
    /// Returning false from the prefix skips the original getter and returns __result; returning
    /// true runs the original.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.player), MethodType.Getter)]
    internal static class SmartZombieCharacterPlayerGuardPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __instance, ref Player __result)
        {
            // A null instance falls through to the original getter unchanged.
            if (__instance == null)
            {
                return true;
            }

            // Synchronized NPCs are registered as Character instances before they
            // necessarily have a Player node, so answer the ownership question explicitly.
            if (IsPlayerlessNpc(__instance))
            {
                __result = null;
                return false;
            }

            // Return null for characters without an owned PhotonView or before the
            // player handler exists, instead of letting the original getter run.
            PhotonView photonView = __instance.GetComponent<PhotonView>();
            if (photonView == null || photonView.Owner == null || !PlayerHandler.Exists)
            {
                __result = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null character or a bot counts as playerless; otherwise only a MushroomZombie flagged
        /// as an NPC zombie does.
        /// </summary>
        internal static bool IsPlayerlessNpc(Character character)
        {
            if (character == null || character.isBot)
            {
                return true;
            }

            MushroomZombie zombie = character.GetComponent<MushroomZombie>();
            return zombie != null && zombie.isNPCZombie;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "SubscribeRoutine")]
    internal static class SmartZombieCharacterItemsSubscribePatch
    {
        /// <summary>
        /// Non-player characters (bots and NPC zombies) do not need player-item
        /// subscription, so their SubscribeRoutine is replaced by an empty routine
        /// while real players keep the original one.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(CharacterItems __instance, ref IEnumerator __result)
        {
            if (__instance == null)
            {
                return true;
            }

            Character character = __instance.GetComponent<Character>();
            // A CharacterItems with no Character component also gets the empty routine, because
            // only a found character that is not playerless passes this check.
            if (character != null
                && !SmartZombieCharacterPlayerGuardPatch.IsPlayerlessNpc(character))
            {
                return true;
            }

            __result = EmptyRoutine();
            return false;
        }

        private static IEnumerator EmptyRoutine()
        {
            yield break;
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRun))]
    internal static class SmartZombieRunStartPatch
    {
        /// <summary>
        /// Runs after StartRun; when no spawner instance exists, nothing happens.
        /// </summary>
        private static void Postfix()
        {
            SmartZombieSpawner.Instance?.OnRunStarted();
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.EndGame))]
    internal static class SmartZombieRunEndPatch
    {
        private static void Postfix()
        {
            SmartZombieSpawner.Instance?.OnRunEnded();
        }
    }
}
