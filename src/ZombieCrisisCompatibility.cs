/*
 * Finds the other zombie mod's marker type among loaded assemblies and patches it with Harmony.
 * Its warning-light method is made to do nothing, and each zombie it initializes is passed to
 * SmartZombieManager. Initialize needs a Harmony instance and the other mod's assembly already
 * loaded; otherwise an error is logged and nothing is patched. IsCrisisZombie recognizes such
 * zombies over the network by the marker string in their Photon instantiation data.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace MivaRo.SmartZombies
{
    internal static class ZombieCrisisCompatibility
    {
        /// <summary>
        /// A zombie counts as a crisis zombie only when the first element of its PhotonView
        /// instantiation data equals this string exactly.
        /// </summary>
        private const string NetworkMarker = "ZombieCrisis:1";

        private const string MarkerTypeName =
            "ZombieCrisis.CrisisZombieMarker";

        internal static void Initialize(Harmony harmony)
        {
            // Stops at the first assembly that defines the marker type, whether patching then
            // succeeds or not; the final error is logged only when no assembly defines it.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type markerType = assembly.GetType(
                    MarkerTypeName,
                    false);

                if (markerType == null)
                {
                    continue;
                }

                MethodInfo createWarningLight =
                    AccessTools.Method(
                        markerType,
                        "CreateWarningLight",
                        Type.EmptyTypes);

                // The parameters must be exactly (MushroomZombie, float), so overloads with other
                // parameters are ignored.
                MethodInfo markerInitialize =
                    AccessTools.Method(
                        markerType,
                        "Initialize",
                        new Type[]
                        {
                            typeof(MushroomZombie),
                            typeof(float)
                        });

                MethodInfo skipWarningLight =
                    typeof(ZombieCrisisCompatibility).GetMethod(
                        nameof(SkipOriginalWarningLight),
                        BindingFlags.NonPublic |
                        BindingFlags.Static);

                MethodInfo trackCrisisZombie =
                    typeof(ZombieCrisisCompatibility).GetMethod(
                        nameof(TrackCrisisZombie),
                        BindingFlags.NonPublic |
                        BindingFlags.Static);

                // Any missing method aborts before either patch is applied, so both patches are
                // installed together or not at all.
                if (createWarningLight == null ||
                    markerInitialize == null ||
                    skipWarningLight == null ||
                    trackCrisisZombie == null)
                {
                    SmartZombiesPlugin.LogError(
                        "[ZombieCrisis] ERROR: Required methods not found.");
                    return;
                }

                harmony.Patch(
                    createWarningLight,
                    prefix: new HarmonyMethod(skipWarningLight));

                harmony.Patch(
                    markerInitialize,
                    postfix: new HarmonyMethod(trackCrisisZombie));

                SmartZombiesPlugin.LogMessage(
                    "[ZombieCrisis] Red Point Light disabled.");

                SmartZombiesPlugin.LogMessage(
                    "[ZombieCrisis] Distance cleanup enabled.");

                return;
            }

            SmartZombiesPlugin.LogError(
                "[ZombieCrisis] ERROR: ZombieCrisis assembly not found. " +
                "Compatibility patches were not installed.");
        }

        /// <summary>
        /// As a Harmony prefix, returning false makes Harmony skip the original CreateWarningLight
        /// body.
        /// </summary>
        private static bool SkipOriginalWarningLight()
        {
            return false;
        }

        /// <summary>
        /// Harmony binds __0 to the patched Initialize's first argument, the MushroomZombie. If no
        /// SmartZombieManager instance exists yet, the zombie goes unregistered.
        /// </summary>
        private static void TrackCrisisZombie(
            MushroomZombie __0)
        {
            if (__0 == null) return;
            SmartZombieManager.Instance?.RegisterCrisisZombie(__0);
        }

        internal static bool IsCrisisZombie(
            MushroomZombie zombie)
        {
            PhotonView photonView =
                zombie.GetComponent<PhotonView>();

            if (photonView == null)
            {
                return false;
            }

            object[] instantiationData =
                photonView.InstantiationData;

            return instantiationData != null &&
                instantiationData.Length > 0 &&
                instantiationData[0] is string marker &&
                marker == NetworkMarker;
        }
    }
}
