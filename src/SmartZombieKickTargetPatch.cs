/*
 * While CharacterGrabbing.KickCast runs, the Characters of the manager's smart zombies are added
 * to Character.AllCharacters and then removed again. The prefix records in __state only the
 * entries it added, and Harmony hands that list to the finalizer. The finalizer runs even when
 * KickCast throws, removes those entries, and returns the exception so it is rethrown (null when
 * none).
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;

namespace MivaRo.SmartZombies;

[HarmonyPatch(typeof(CharacterGrabbing), "KickCast")]
internal static class SmartZombieKickTargetPatch
{
    private static void Prefix(out List<Character> __state)
    {
        __state = null;

        SmartZombieManager manager =
            SmartZombieManager.Instance;

        if (manager == null || manager.SmartZombies == null)
            return;

        List<Character> temporary = new List<Character>();

        foreach (MushroomZombie zombie in manager.SmartZombies)
        {
            if (zombie == null)
                continue;

            Character character = zombie.GetComponent<Character>();

            if (character == null ||
                character.photonView == null)
            {
                continue;
            }

            // Characters already listed are skipped, so the finalizer never removes entries it did
            // not add.
            if (Character.AllCharacters.Contains(character))
                continue;

            Character.AllCharacters.Add(character);
            temporary.Add(character);
        }

        // __state stays null when nothing was added, and the finalizer then has nothing to undo.
        if (temporary.Count > 0)
            __state = temporary;
    }

    private static Exception Finalizer(
        Exception __exception,
        List<Character> __state)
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
