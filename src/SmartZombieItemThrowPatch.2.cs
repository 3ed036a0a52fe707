using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(MushroomZombie), "Awake")]
public static class SmartZombieItemThrowPatch
{
    [HarmonyPostfix]
    private static void Postfix(MushroomZombie __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // Player-controlled zombies are skipped, and the check below keeps a repeated postfix from
        // adding a second thrower.
        if (!__instance.isNPCZombie)
        {
            return;
        }

        if (__instance.GetComponent<SmartZombieItemThrow>() != null)
        {
            return;
        }

        __instance.gameObject.AddComponent<SmartZombieItemThrow>();

        Debug.Log("[Smart Zombies] ItemThrow: Added component to NPC zombie.");
    }
}
