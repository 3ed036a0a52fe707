/*
 * Extends condor behaviour to NPC zombies under the condorInteraction setting. On the master
 * client, a Scan prefix temporarily adds smart zombies to Character.AllCharacters so the condor
 * can pick one, and a finalizer takes them out again. While a condor is carrying a zombie,
 * ReadyToDisable is forced to false so the zombie stays enabled. Once a condor reaches its Win
 * state with a dead NPC zombie as its target, the master broadcasts the Dead action for it.
 */
using HarmonyLib;
using Photon.Pun;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(Condor), "FixedUpdate")]
    internal static class CondorZombieDeathPatch
    {
        private static void Postfix(Condor __instance)
        {
            if (!ZombieModeSettings.ActiveData.condorInteraction)
            {
                return;
            }

            // Only the master sends the Dead action, so the clients do not each broadcast it.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (__instance.view == null)
            {
                return;
            }

            // The state and target are private fields, read by name through Traverse.
            Condor.CondorState state = Traverse.Create(__instance).Field("_state").GetValue<Condor.CondorState>();
            if (state != Condor.CondorState.Win)
            {
                return;
            }

            Character targetChar = Traverse.Create(__instance).Field("_targetChar").GetValue<Character>();
            if (targetChar == null)
            {
                return;
            }

            MushroomZombie zombie = targetChar.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
            {
                return;
            }

            if (!targetChar.data.dead)
            {
                return;
            }

            // The check runs every physics step, so this RPC is sent on each step in which the
            // condition still holds.
            __instance.view.RPC("RPCA_CondorAction", RpcTarget.All, targetChar.photonView, Condor.CondorActionType.Dead);
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "ReadyToDisable")]
    internal static class CondorZombieProtectionPatch
    {
        private static bool Prefix(MushroomZombie __instance, ref bool __result)
        {
            if (!ZombieModeSettings.ActiveData.condorInteraction)
            {
                return true;
            }

            if (__instance == null || !__instance.isNPCZombie)
            {
                return true;
            }

            Character character = Traverse.Create(__instance).Field("character").GetValue<Character>();
            if (character == null)
            {
                return true;
            }

            // A zombie that has a carrier condor reports that it is not ready, so it is not
            // disabled while being carried; in every other case the original decides.
            if (character.data.carrierCondor != null)
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Condor), "Scan")]
    internal static class CondorZombieTargetingPatch
    {
        private static void Prefix(Condor __instance, out System.Collections.Generic.List<Character> __state)
        {
            __state = null;

            if (!ZombieModeSettings.ActiveData.condorInteraction)
            {
                return;
            }

            // Scanning is extended only on the master client; other clients run Scan with the
            // unchanged list.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            SmartZombieManager manager = SmartZombieManager.Instance;
            if (manager == null)
            {
                return;
            }

            System.Collections.Generic.List<Character> injected = new System.Collections.Generic.List<Character>();
            foreach (MushroomZombie zombie in manager.SmartZombies)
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

                if (zombieChar.photonView == null)
                {
                    continue;
                }

                // Only zombies that have a PhotonView and are not already in the list are added,
                // so the finalizer undoes exactly this call's additions.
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
        /// Runs even when Scan throws, and passes the exception on unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, System.Collections.Generic.List<Character> __state)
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
