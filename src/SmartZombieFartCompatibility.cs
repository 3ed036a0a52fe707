/*
 * Adds a knockback for NPC zombies to another mod's gameplay fart. Patch hooks that mod's
 * TriggerGameplayFart(Character) by reflection when it is loaded. The postfix runs only on the
 * client that owns the farting character, finds nearby living NPC zombies and sends each a force
 * through SmartZombieFartTarget's RPC. The nested Awake patch attaches that target component to
 * zombies so the RPC has a receiver.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    internal static class SmartZombieFartCompatibility
    {
        private const float ExplosionRadius = 4f;
        private const float HorizontalForce = 270f;
        private const float VerticalForce = 160f;
        private const float ForceRadius = 3.5f;

        /// <summary>
        /// Looks up the other mod's type and method by name at runtime, so no reference to it is
        /// needed. If either is missing, it logs and leaves the game unpatched.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            var fartPluginType =
                AccessTools.TypeByName("PEAK_Farts.PEAKFartsPlugin");

            if (fartPluginType == null)
            {
                SmartZombiesPlugin.LogMessage(
                    "PEAK Farts plugin type not found!");
                return;
            }

            var triggerMethod =
                AccessTools.Method(
                    fartPluginType,
                    "TriggerGameplayFart",
                    new Type[] { typeof(Character) });

            if (triggerMethod == null)
            {
                SmartZombiesPlugin.LogMessage(
                    "TriggerGameplayFart method not found!");
                return;
            }

            var postfix =
                AccessTools.Method(
                    typeof(SmartZombieFartCompatibility),
                    nameof(TriggerGameplayFartPostfix));

            harmony.Patch(
                triggerMethod,
                postfix: new HarmonyMethod(postfix));

            SmartZombiesPlugin.LogMessage(
                "PEAK Farts compatibility patched successfully!");
        }

        /// <summary>
        /// Harmony's __0 name binds the patched method's first argument, which is the farting
        /// character.
        /// </summary>
        private static void TriggerGameplayFartPostfix(Character __0)
        {
            Character sourceCharacter = __0;

            if (sourceCharacter == null)
            {
                SmartZombiesPlugin.LogMessage(
                    "Fart detected, but source Character is null.");
                return;
            }

            if (sourceCharacter.photonView == null)
            {
                SmartZombiesPlugin.LogMessage(
                    "Fart detected, but source PhotonView is null.");
                return;
            }

            // Only the owner of the farting character scans and sends RPCs, so one fart produces
            // one set of knockbacks instead of one set per client.
            if (!sourceCharacter.photonView.IsMine)
            {
                return;
            }

            Vector3 explosionCenter =
                sourceCharacter.Center;

            float explosionRadiusSqr =
                ExplosionRadius * ExplosionRadius;

            // Finds every MushroomZombie in the scene. The isNPCZombie check below keeps only NPC
            // ones.
            MushroomZombie[] zombies =
                UnityEngine.Object.FindObjectsByType<MushroomZombie>(
                    FindObjectsSortMode.None);

            int totalZombies = 0;
            int affectedZombies = 0;

            foreach (var zombie in zombies)
            {
                if (zombie == null ||
                    !zombie.isNPCZombie)
                {
                    continue;
                }

                totalZombies++;

                Character zombieCharacter =
                    zombie.GetComponent<Character>();

                if (zombieCharacter == null ||
                    zombieCharacter.data == null ||
                    zombieCharacter.photonView == null)
                {
                    continue;
                }

                if (zombieCharacter.data.dead ||
                    zombieCharacter.data.fullyPassedOut)
                {
                    continue;
                }

                Vector3 offset =
                    zombieCharacter.Center -
                    explosionCenter;

                // The distance is compared squared to avoid a square root. With ExplosionRadius 4
                // the limit is 16, so an offset of (3, 1, 0), with squared length 10, is in range.
                if (offset.sqrMagnitude >
                    explosionRadiusSqr)
                {
                    continue;
                }

                Vector3 horizontalDirection =
                    offset;

                horizontalDirection.y = 0f;

                // A zombie straight above or below the source has no horizontal offset, so it is
                // pushed along the source's facing instead.
                if (horizontalDirection.sqrMagnitude < 0.001f)
                {
                    horizontalDirection =
                        sourceCharacter.transform.forward;

                    horizontalDirection.y = 0f;
                }

                horizontalDirection.Normalize();

                // Example: offset (3, 1, 0) flattens and normalizes to (1, 0, 0), giving a force
                // of (270, 160, 0).
                Vector3 finalForce =
                    horizontalDirection * HorizontalForce +
                    Vector3.up * VerticalForce;

                var fartTarget =
                    zombie.GetComponent<
                        SmartZombieFartTarget>();

                if (fartTarget == null)
                {
                    SmartZombiesPlugin.LogMessage(
                        "SmartZombieFartTarget missing on zombie: " +
                        zombie.name);

                    continue;
                }

                // Sent to all clients with the zombie's center as the force position.
                // SmartZombieFartTarget acts only on the client that owns the zombie.
                zombieCharacter.photonView.RPC(
                    "RPC_ApplyFartKnockback",
                    RpcTarget.All,
                    finalForce,
                    zombieCharacter.Center,
                    ForceRadius);

                // Counts zombies an RPC was sent to, not zombies that actually moved.
                affectedZombies++;
            }

            SmartZombiesPlugin.LogMessage(
                $"Fart processed. Zombies found: {totalZombies}, " +
                $"affected: {affectedZombies}.");
        }

        /// <summary>
        /// Adds the target to every MushroomZombie, NPC or not. The GetComponent check stops a
        /// second copy on the same object.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "Awake")]
        internal static class SmartZombieFartAwakePatch
        {
            private static void Postfix(
                MushroomZombie __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                if (__instance
                        .GetComponent<SmartZombieFartTarget>() == null)
                {
                    __instance.gameObject
                        .AddComponent<SmartZombieFartTarget>();
                }
            }
        }
    }
}
