using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// After each grab FixedUpdate, the local reaching player looks for a climbing NPC zombie to
    /// pull up. That zombie's owner is then asked to accept the help.
    /// </summary>
    [HarmonyPatch(typeof(CharacterGrabbing), "FixedUpdate")]
    internal static class SmartZombieHelpingPlayerPatch
    {
        /// <summary>
        /// The zombie must be within 4 m and within 60° of the look direction. Requests are limited
        /// to one per zombie every 0.12 s, about six steps at Unity's default 0.02 s fixed step.
        /// </summary>
        private const float HelpDistance = 4f;
        private const float HelpAngle = 60f;
        private const float RequestInterval = 0.12f;

        private static readonly Dictionary<int, float> NextRequestTime =
            new Dictionary<int, float>();

        private static void Postfix(CharacterGrabbing __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Character helper = __instance.GetComponent<Character>();

            if (helper == null || helper.photonView == null)
            {
                return;
            }

            // Only the helper's own client searches, so a reach produces requests from one
            // machine.
            if (!helper.photonView.IsMine)
            {
                return;
            }

            if (!helper.data.isReaching)
            {
                return;
            }

            // Kick 與抓殭屍、持有物品、攀爬狀態時不啟用
            if (__instance.isKickMode)
            {
                return;
            }

            // Reaching with an item out, or while on a wall, rope or vine, doesn't count as a
            // pull.
            if (helper.data.currentItem != null ||
                helper.data.isClimbing ||
                helper.data.isRopeClimbing ||
                helper.data.isVineClimbing)
            {
                return;
            }

            ZombieManager manager = ZombieManager.Instance;

            if (manager == null || manager.zombies == null)
            {
                return;
            }

            // Computed once before the loop, since it depends only on the helper.
            Vector3 requestedDirection =
                CatchPlayersCompatibility.GetPullTarget(helper, __instance);

            MushroomZombie bestZombie = null;
            float bestDistance = float.MaxValue;

            foreach (MushroomZombie zombie in manager.zombies)
            {
                if (zombie == null || zombie.photonView == null)
                {
                    continue;
                }

                if (!zombie.isNPCZombie)
                {
                    continue;
                }

                Character zombieCharacter =
                    SmartZombieReflection.GetZombieCharacter(zombie);

                if (zombieCharacter == null)
                {
                    continue;
                }

                if (!zombieCharacter.data.isClimbing)
                {
                    continue;
                }

                float distance =
                    Vector3.Distance(
                        helper.Center,
                        zombieCharacter.Center
                    );

                if (distance > HelpDistance)
                {
                    continue;
                }

                // Uses the full 3D look direction, so looking down at a climber below counts.
                float angle =
                    Vector3.Angle(
                        helper.data.lookDirection,
                        zombieCharacter.Center - helper.Center
                    );

                if (angle > HelpAngle)
                {
                    continue;
                }

                // The game's own rule for whether this target can be helped toward
                // requestedDirection.
                if (!CharacterGrabbing.TargetCanBeHelped(
                        zombieCharacter,
                        requestedDirection))
                {
                    continue;
                }

                // The nearest qualifying zombie wins. Ties keep the first in manager order.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestZombie = zombie;
                }
            }

            if (bestZombie == null)
            {
                return;
            }

            int zombieViewID = bestZombie.photonView.ViewID;

            // The throttle is checked after the search. A zombie in cooldown therefore blocks the
            // request instead of falling back to the next candidate.
            if (Time.time < GetNextRequestTime(zombieViewID))
            {
                return;
            }

            // The time is stamped before delivery, so a missing receiver still uses up the slot.
            NextRequestTime[zombieViewID] =
                Time.time + RequestInterval;

            SmartZombieHelpingReceiver receiver =
                bestZombie.GetComponent<SmartZombieHelpingReceiver>();

            if (receiver == null)
            {
                return;
            }

            // A local owner handles the request directly. Otherwise the RPC goes to the owner
            // alone.
            if (bestZombie.photonView.IsMine)
            {
                receiver.ReceiveHelpRequest(helper);
            }
            else
            {
                PhotonView ownerView = bestZombie.photonView;

                // With no owner to address, there is nowhere to send the request.
                if (ownerView.Owner == null)
                {
                    return;
                }

                ownerView.RPC(
                    "RPC_RequestHelp",
                    ownerView.Owner,
                    helper.photonView.ViewID
                );
            }
        }

        /// <summary>
        /// A zombie never asked before returns 0, so its first request always passes.
        /// </summary>
        private static float GetNextRequestTime(int zombieViewID)
        {
            if (NextRequestTime.TryGetValue(
                    zombieViewID,
                    out float nextRequestTime))
            {
                return nextRequestTime;
            }

            return 0f;
        }
    }

    /// <summary>
    /// Optional interop with a Catch_Players type, located by name through reflection with no
    /// compile-time reference.
    /// </summary>
    internal static class CatchPlayersCompatibility
    {
        private static bool searched = false;

        private static object pullStrengthEntry = null;
        private static PropertyInfo valueProperty = null;

        internal static bool TryGetPullStrength(out float strength)
        {
            // 70 is the fallback whenever the setting can't be read.
            strength = 70f;

            // The assembly scan runs only once. A miss is remembered, so an assembly loaded later
            // is never searched.
            if (!searched)
            {
                searched = true;
                FindCatchPlayersSetting();
            }

            if (pullStrengthEntry == null ||
                valueProperty == null)
            {
                return false;
            }

            // The value is read on every call, so setting changes take effect at once. Any read or
            // conversion failure falls back to 70.
            try
            {
                object value =
                    valueProperty.GetValue(
                        pullStrengthEntry,
                        null
                    );

                if (value == null)
                {
                    return false;
                }

                strength =
                    Convert.ToSingle(value);

                return true;
            }
            catch
            {
                strength = 70f;
                return false;
            }
        }

        private static void FindCatchPlayersSetting()
        {
            Assembly[] assemblies =
                AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly assembly in assemblies)
            {
                Type[] types;

                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    // On a partial load, the types that did load are used. Failed entries are null
                    // and are skipped below.
                    types = exception.Types;
                }
                catch
                {
                    continue;
                }

                foreach (Type type in types)
                {
                    if (type == null ||
                        type.Name != "Catch_Players")
                    {
                        continue;
                    }

                    // PullStrength may be a static field or a static property. The field is tried
                    // first.
                    MemberInfo configMember =
                        (MemberInfo)type.GetField(
                            "PullStrength",
                            BindingFlags.Public |
                            BindingFlags.NonPublic |
                            BindingFlags.Static
                        ) ??
                        type.GetProperty(
                            "PullStrength",
                            BindingFlags.Public |
                            BindingFlags.NonPublic |
                            BindingFlags.Static
                        );

                    if (configMember == null)
                    {
                        continue;
                    }

                    object entry = null;

                    try
                    {
                        if (configMember is FieldInfo field)
                        {
                            entry = field.GetValue(null);
                        }
                        else if (configMember is PropertyInfo property)
                        {
                            entry = property.GetValue(null, null);
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    if (entry == null)
                    {
                        continue;
                    }

                    // Only a public Value property is required, as a BepInEx config entry has, so
                    // the entry's type is never referenced.
                    PropertyInfo value =
                        entry.GetType().GetProperty(
                            "Value",
                            BindingFlags.Public | BindingFlags.Instance
                        );

                    if (value == null)
                    {
                        continue;
                    }

                    // The first match wins and the scan stops.
                    pullStrengthEntry = entry;
                    valueProperty = value;
                    return;
                }
            }
        }

        internal static Vector3 GetPullTarget(
            Character helper,
            CharacterGrabbing grabbing)
        {
            // When the setting is found, the pull target is the helper's own center. Otherwise it
            // is center plus Util.ZeroY of look times reach. For example, look (0.6,0.8,0) and
            // reach 2 give (1.2,1.6,0) before ZeroY.
            if (TryGetPullStrength(out _))
            {
                return helper.Center;
            }

            return helper.Center +
                   Util.ZeroY(
                        helper.data.lookDirection *
                        grabbing.extendReachDistance
                   );
        }

        internal static float GetPullForce()
        {
            return TryGetPullStrength(out float strength)
                ? strength
                : 70f;
        }
    }
}
