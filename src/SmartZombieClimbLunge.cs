/*
 * Harmony postfixes on MushroomZombie attach a SmartZombieClimbLunge component to NPC zombies on
 * Awake and call its AfterZombieUpdate after every Update.
 */
using HarmonyLib;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    // ---------------------------------------------------------------------- //
    //  Harmony patches                                                       //
    // ---------------------------------------------------------------------- //

    // Attach the climb-lunge component to every NPC zombie at creation.
    [HarmonyPatch(typeof(MushroomZombie), "Awake")]
    internal static class SmartZombieClimbLungeAwakePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            // Non-NPC zombies never get the component, so the Update postfix finds none for them
            // and does nothing.
            if (__instance == null || !__instance.isNPCZombie) return;
            // This check keeps a repeated Awake from adding a duplicate component.
            if (__instance.GetComponent<SmartZombieClimbLunge>() != null) return;
            __instance.gameObject.AddComponent<SmartZombieClimbLunge>();
            Debug.Log("[Smart Zombies][ClimbLunge] Component added to zombie.");
        }
    }

    // Drive the climb-lunge state machine after the zombie's own Update runs.
    [HarmonyPatch(typeof(MushroomZombie), "Update")]
    internal static class SmartZombieClimbLungeUpdatePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            if (__instance == null) return;
            SmartZombieClimbLunge cl = __instance.GetComponent<SmartZombieClimbLunge>();
            if (cl != null) cl.AfterZombieUpdate();
        }
    }
}
