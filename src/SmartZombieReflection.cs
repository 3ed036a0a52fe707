/*
 * Looks up the zombie's private `character` field and the Character methods `DragTowards` and
 * `LimitFalling` once, then exposes typed wrappers that call them. If a lookup failed, the wrapper
 * does nothing or returns null instead of throwing.
 */
#nullable disable
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MivaRo.SmartZombies;

internal static class SmartZombieReflection
{
    private static readonly FieldInfo ZombieCharacterField =
        AccessTools.Field(typeof(MushroomZombie), "character");

    private static readonly MethodInfo DragTowardsMethod =
        AccessTools.Method(
            typeof(Character),
            "DragTowards",
            new[] { typeof(Vector3), typeof(float) });

    private static readonly MethodInfo LimitFallingMethod =
        AccessTools.Method(typeof(Character), "LimitFalling");

    internal static Character GetZombieCharacter(MushroomZombie zombie)
    {
        // The `as` cast also yields null when the field holds something that is not a Character.
        return ZombieCharacterField?.GetValue(zombie) as Character;
    }

    internal static void DragTowards(Character character, Vector3 target, float force)
    {
        DragTowardsMethod?.Invoke(character, new object[] { target, force });
    }

    internal static void LimitFalling(Character character)
    {
        LimitFallingMethod?.Invoke(character, null);
    }
}
