/*
 * After the game's DoLunging, on the owning client, an NPC zombie still in Lunging gets
 * fallSeconds set to 0.5 and its private PushState called through reflection. While fallSeconds is
 * above zero, SmartZombieKick.AfterZombieUpdate skips the chase and kick for that zombie.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;

namespace MivaRo.SmartZombies;

[HarmonyPatch(typeof(MushroomZombie), "DoLunging")]
internal static class SmartZombieKickRecoveryPatch
{
    private static readonly MethodInfo PushStateMethod =
        AccessTools.Method(typeof(MushroomZombie), "PushState");

    private static void Postfix(MushroomZombie __instance)
    {
        if (__instance == null ||
            !__instance.photonView.IsMine)
        {
            return;
        }

        if (!__instance.isNPCZombie)
            return;

        if (__instance.currentState != MushroomZombie.State.Lunging)
        {
            return;
        }

        Character character = __instance.GetComponent<Character>();

        if (character == null)
            return;

        character.data.fallSeconds = 0.5f;

        if (PushStateMethod != null)
        {
            PushStateMethod.Invoke(__instance, null);
        }
    }
}
