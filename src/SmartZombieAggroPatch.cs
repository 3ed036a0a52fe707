/*
 * Two Harmony patches on MushroomZombie work together: the Awake postfix gives each zombie a
 * SmartZombieAggro component if it lacks one. The WalkTowards prefix reads that component on the
 * owning client, so a zombie flagged aggressive walks with forceSprint set.
 */
using HarmonyLib;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    // Patch: make sure every MushroomZombie gets a SmartZombieAggro component attached.
    [HarmonyPatch(typeof(MushroomZombie), "Awake")]
    internal static class SmartZombieAggroAwakePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            // These comparisons use Unity's overloaded equality, so a destroyed object also
            // counts as null.
            if (__instance == null) return;

            // Ensure component exists.
            if (__instance.GetComponent<SmartZombieAggro>() == null)
            {
                __instance.gameObject.AddComponent<SmartZombieAggro>();
            }
        }
    }

    // Patch: if a zombie is in aggro mode, force it to
    // sprint by always passing forceSprint = true into WalkTowards.
    [HarmonyPatch(typeof(MushroomZombie), "WalkTowards",
        new System.Type[] { typeof(Vector3), typeof(float), typeof(bool), typeof(bool), typeof(bool) })]
    internal static class SmartZombieAggroSprintPatch
    {
        // Prefix receives the original method args so we can override forceSprint.
        private static void Prefix(MushroomZombie __instance, ref bool forceSprint)
        {
            if (__instance == null) return;
            // Only the owner (the one with IsMine) may modify this.
            if (__instance.photonView == null || !__instance.photonView.IsMine) return;

            var aggro = __instance.GetComponent<SmartZombieAggro>();
            // The global aggressiveRunning setting and this zombie's IsAggressive flag must both
            // be true; otherwise the caller's forceSprint value passes through unchanged.
            if (ZombieModeSettings.ActiveData.aggressiveRunning && aggro != null && aggro.IsAggressive)
            {
                forceSprint = true;
            }
        }
    }
}
