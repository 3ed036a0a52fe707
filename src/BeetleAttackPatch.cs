/*
 * Lets beetles target and attack NPC zombies, controlled by the beetleInteraction setting. Around
 * Mob.Targeting, smart zombies not already in Character.AllCharacters are added for the length of
 * the call and removed afterwards, so the beetle's search can see them. TargetValid decides
 * whether an NPC zombie is a valid target. InflictAttack replaces a hit on a zombie with a fall
 * and a bonk force, then records an ignore window. TargetValid honours that window through the
 * shared ZombiesIgnoredUntil table, keyed by view ID.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(Beetle), "InflictAttack")]
    internal static class BeetleZombieAttackPatch
    {
        private static bool Prefix(Beetle __instance, Character character)
        {
            if (character == null)
            {
                return true;
            }

            MushroomZombie zombie = character.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
            {
                return true;
            }

            // With the setting off, an attack on an NPC zombie is dropped entirely rather than
            // falling back to the original.
            if (!ZombieModeSettings.ActiveData.beetleInteraction)
            {
                return false;
            }

            PhotonView targetView = character.photonView;
            if (targetView == null)
            {
                return false;
            }

            // The ignore duration is drawn between the beetle's two range bounds. A range of (2,
            // 4), for example, makes this zombie an invalid target for every beetle for 2 to 4
            // seconds.
            float ignoreDuration = Random.Range(__instance.allBeetlesIgnoreAfterAttackTime.x, __instance.allBeetlesIgnoreAfterAttackTime.y);
            BeetleZombieTargetPatch.IgnoreZombie(targetView.ViewID, ignoreDuration);

            // Fall and AddForceAtPosition are called by name through Traverse, using the beetle's
            // ragdoll time and its bonk force, point and range.
            Traverse.Create(character).Method("Fall", __instance.ragdollTime, 0f).GetValue();

            Vector3 bonkForce = __instance.transform.forward * __instance.bonkForce + __instance.transform.up * __instance.bonkForceUp;
            Traverse.Create(character).Method("AddForceAtPosition", bonkForce, __instance.bonkPoint.position, __instance.bonkRange).GetValue();

            return false;
        }
    }

    [HarmonyPatch(typeof(Mob), "Targeting")]
    internal static class BeetleZombieTargetingPatch
    {
        private static void Prefix(Mob __instance, out List<Character> __state)
        {
            __state = null;

            if (!ZombieModeSettings.ActiveData.beetleInteraction)
            {
                return;
            }

            if (!(__instance is Beetle))
            {
                return;
            }

            SmartZombieManager manager = SmartZombieManager.Instance;
            if (manager == null)
            {
                return;
            }

            List<Character> injected = new List<Character>();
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

                // Characters already listed are not added, so the finalizer removes only what this
                // prefix inserted.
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
        /// Runs after Targeting whether or not it throws, removes the injected zombies, and returns
        /// the exception unchanged so it still propagates.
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

    [HarmonyPatch(typeof(Beetle), "TargetValid")]
    internal static class BeetleZombieTargetPatch
    {
        private static bool Prefix(Character target, ref bool __result)
        {
            if (target == null)
            {
                return true;
            }

            MushroomZombie zombie = target.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
            {
                return true;
            }

            PhotonView targetView = target.photonView;

            if (!ZombieModeSettings.ActiveData.beetleInteraction)
            {
                __result = false;
                return false;
            }

            if (targetView == null)
            {
                __result = false;
                return false;
            }

            if (target.data.dead)
            {
                __result = false;
                return false;
            }

            int viewID = targetView.ViewID;
            if (ZombiesIgnoredUntil.TryGetValue(viewID, out float ignoredUntil))
            {
                if (Time.time < ignoredUntil)
                {
                    __result = false;
                    return false;
                }

                // An expired ignore entry is deleted the first time it is checked after it
                // expires.
                ZombiesIgnoredUntil.Remove(viewID);
            }

            // A living NPC zombie that is not being ignored is reported valid, and the original
            // check is skipped.
            __result = true;
            return false;
        }

        /// <summary>
        /// Overwrites any earlier window, so a second hit restarts the timer from now.
        /// </summary>
        internal static void IgnoreZombie(int viewID, float duration)
        {
            ZombiesIgnoredUntil[viewID] = Time.time + duration;
        }

        private static readonly Dictionary<int, float> ZombiesIgnoredUntil = new Dictionary<int, float>();
    }
}
