/*
 * A Harmony postfix on MushroomZombie.Awake gives each NPC zombie one SmartZombieItemThrow
 * component. It skips null instances, non-NPC zombies and objects that already have the component,
 * so running Awake again does not add a second copy.
 */
using HarmonyLib;
using MivaRo.SmartZombies;
using UnityEngine;

/// <summary>
/// Adds SmartZombieItemThrow component to NPC zombies.
/// </summary>
[HarmonyPatch(typeof(MushroomZombie), "Awake")]
public static class SmartZombieItemThrowPatch
{
    [HarmonyPostfix]
    static void Postfix(MushroomZombie __instance)
    {
        if (__instance == null) return;
        if (!__instance.isNPCZombie) return;
        if (__instance.GetComponent<SmartZombieItemThrow>() != null) return; // Already added
        
        __instance.gameObject.AddComponent<SmartZombieItemThrow>();
        Debug.Log("[Smart Zombies] ItemThrow: Added component to NPC zombie.");
    }
}
