/*
 * Harmony prefix on SmartZombieKick.AfterZombieUpdate; returning false skips that method for the
 * frame. It picks the character closest in 3D within 2.8 that is not a bot, dead or fully passed
 * out; zombies are not excluded from this pick. It then counts NPC zombies within 3.5 of that
 * character through Character.AllCharacters. Unlike CountNearbyZombies, this count does not skip
 * dead zombies. Four or more block the update; with no such character, the update runs normally.
 */
using HarmonyLib;
using UnityEngine;

namespace MivaRo.SmartZombies;

[HarmonyPatch(typeof(SmartZombieKick), "AfterZombieUpdate")]
internal static class SmartZombieKickCrowdPatch
{
    private const int RequiredZombies = 4;
    private const float PlayerSearchRange = 2.8f;
    private const float CrowdRadius = 3.5f;

    [HarmonyPrefix]
    private static bool Prefix(SmartZombieKick __instance)
    {
        Character zombieCharacter =
            __instance.GetComponent<Character>();

        if (zombieCharacter == null)
            return true;

        Character target = null;
        // Starting at the range means only characters strictly closer than 2.8 can be picked.
        float nearestDistance = PlayerSearchRange;

        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character == zombieCharacter)
                continue;

            if (character.isBot || character.data.dead)
                continue;

            if (character.data.fullyPassedOut)
                continue;

            float distance = Vector3.Distance(
                zombieCharacter.Center,
                character.Center);

            if (distance >= nearestDistance)
                continue;

            nearestDistance = distance;
            target = character;
        }

        if (target == null)
            return true;

        int nearbyZombieCount = 0;

        foreach (Character character in Character.AllCharacters)
        {
            if (character == null)
                continue;

            MushroomZombie zombie =
                character.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
                continue;

            float distance = Vector3.Distance(
                character.Center,
                target.Center);

            if (distance <= CrowdRadius)
                nearbyZombieCount++;
        }

        // Example: three NPC zombies near the target give 3 < 4, so AfterZombieUpdate runs.
        return nearbyZombieCount < RequiredZombies;
    }
}
