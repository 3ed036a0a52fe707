/*
 * Lets a reaching player help an NPC zombie up a wall. The CharacterGrabbing postfix runs on the
 * helper's owning client and picks the nearest climbing NPC zombie within HelpDistance and
 * HelpAngle. At most once per RequestInterval per zombie, it hands the helper to that zombie's
 * SmartZombieHelpingReceiver, either directly or by RPC to the zombie's owner.
 * CatchPlayersCompatibility supplies the pull target and force. It reads a PullStrength setting
 * from another loaded mod when one is found, and otherwise uses a point ahead of the helper and a
 * force of 70.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Finds, once, a static PullStrength field or property on any loaded type named Catch_Players,
    /// then reads its Value each time a strength is needed.
    /// </summary>
    internal static class CatchPlayersCompatibility
    {
        /// <summary>
        /// Set before the search runs, so assemblies are scanned only on the first call; a matching
        /// mod loaded later is not picked up.
        /// </summary>
        private static bool searched;

        private static object pullStrengthEntry;

        private static PropertyInfo valueProperty;

        internal static bool TryGetPullStrength(out float strength)
        {
            // 70 is what callers get whenever the setting is absent, unreadable or null.
            strength = 70f;

            if (!searched)
            {
                searched = true;
                FindCatchPlayersSetting();
            }

            if (pullStrengthEntry == null ||
                valueProperty == null)
                return false;

            try
            {
                object value =
                    valueProperty.GetValue(
                        pullStrengthEntry,
                        null);

                if (value == null)
                    return false;

                // Convert.ToSingle accepts any convertible Value type, such as an int or double
                // setting.
                strength = Convert.ToSingle(value);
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
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;

                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    // When some types fail to load, the ones that did load are still searched.
                    // Failed entries arrive as null and are skipped below.
                    types = exception.Types;
                }
                catch
                {
                    continue;
                }

                foreach (Type type in types)
                {
                    if (type == null || type.Name != "Catch_Players")
                    {
                        continue;
                    }

                    // Fields are tried before properties, and both must be static. The first type
                    // whose entry has a public Value property wins.
                    MemberInfo member =
                        type.GetField(
                            "PullStrength",
                            BindingFlags.Public |
                            BindingFlags.Static |
                            BindingFlags.NonPublic);

                    if (member == null)
                    {
                        member =
                            type.GetProperty(
                                "PullStrength",
                                BindingFlags.Public |
                                BindingFlags.Static |
                                BindingFlags.NonPublic);
                    }

                    if (member == null)
                    {
                        continue;
                    }

                    object entry = null;
                    try
                    {
                        if (member is FieldInfo field)
                        {
                            entry = field.GetValue(null);
                        }
                        else if (member is PropertyInfo property)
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

                    PropertyInfo value =
                        entry.GetType().GetProperty(
                            "Value",
                            BindingFlags.Public |
                            BindingFlags.Instance);

                    if (value == null)
                    {
                        continue;
                    }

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
            // With the other mod present, the pull goes to the helper's own center. Otherwise it
            // goes to a point in front of the helper: extendReachDistance along the look
            // direction, passed through Util.ZeroY.
            if (TryGetPullStrength(out _))
            {
                return helper.Center;
            }

            return helper.Center + Util.ZeroY(helper.data.lookDirection * grabbing.extendReachDistance);
        }

        internal static float GetPullForce()
        {
            return TryGetPullStrength(out float strength)
                ? strength
                : 70f;
        }
    }
    [HarmonyPatch(typeof(CharacterGrabbing), "FixedUpdate")]
    internal static class SmartZombieHelpingPlayerPatch
    {
        internal const float HelpDistance = 4f;
        internal const float HelpAngle = 60f;
        private const float RequestInterval = 0.12f;
        /// <summary>
        /// Earliest time at which each zombie, keyed by view ID, may get another request from this
        /// client. It is static, so all helpers on this client share it.
        /// </summary>
        private static readonly Dictionary<int, float> NextRequestTime =
            new Dictionary<int, float>();

        private static void Postfix(CharacterGrabbing __instance)
        {
            if (__instance == null)
            {
                return;
            }

            if (!ZombieModeSettings.ActiveData.helpingHand)
            {
                return;
            }

            Character helper = __instance.GetComponent<Character>();

            if (helper == null ||
                helper.photonView == null)
            {
                return;
            }

            // Only the helper's owner sends requests, so each reaching player produces one stream
            // of requests.
            if (!helper.photonView.IsMine)
            {
                return;
            }

            if (!helper.data.isReaching)
            {
                return;
            }

            if (__instance.isKickMode)
            {
                return;
            }

            // Helping requires an empty hand and the helper not climbing,
            // rope climbing, or vine climbing.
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

            // Computed once and passed to TargetCanBeHelped for every candidate. It is the same
            // point the receiver drags toward.
            Vector3 pullTarget =
                CatchPlayersCompatibility.GetPullTarget(helper, __instance);

            MushroomZombie bestZombie = null;
            // Among zombies that pass every check, the nearest wins. Ties keep the first one
            // found, since only strictly smaller distances replace it.
            float bestDistance = float.MaxValue;

            foreach (MushroomZombie zombie in manager.zombies)
            {
                if (zombie == null ||
                    zombie.photonView == null)
                {
                    continue;
                }

                if (!zombie.isNPCZombie)
                {
                    continue;
                }

                Character zombieCharacter =
                    SmartZombieReflection.GetZombieCharacter(zombie);

                if (zombieCharacter == null ||
                    !zombieCharacter.data.isClimbing)
                {
                    continue;
                }

                float distance =
                    Vector3.Distance(
                        helper.Center,
                        zombieCharacter.Center);

                // HelpDistance and HelpAngle test the zombie's center against the helper's center
                // and look direction. SmartZombieHelpingReceiver repeats the same test with the
                // literals 4 and 60.
                if (distance > HelpDistance)
                {
                    continue;
                }

                float angle =
                    Vector3.Angle(
                        helper.data.lookDirection,
                        zombieCharacter.Center - helper.Center);

                if (angle > HelpAngle)
                {
                    continue;
                }

                // Same climbing and vine checks as CharacterGrabbing.TargetCanBeHelped.
                if (!CharacterGrabbing.TargetCanBeHelped(
                        zombieCharacter,
                        pullTarget))
                {
                    continue;
                }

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

            int targetViewID = bestZombie.photonView.ViewID;

            // Example: a request at 10.00 s sets the next slot to 10.12 s, so a frame at 10.05 s
            // sends nothing. The 0.12 s spacing sits well inside the receiver's 0.30 s timeout, so
            // a held reach keeps the pull going.
            if (Time.time < GetNextRequestTime(targetViewID))
            {
                return;
            }

            // The slot is taken before the receiver check, so a zombie without a receiver is also
            // tried only every RequestInterval.
            NextRequestTime[targetViewID] = Time.time + RequestInterval;

            SmartZombieHelpingReceiver receiver =
                bestZombie.GetComponent<SmartZombieHelpingReceiver>();

            if (receiver == null)
            {
                return;
            }

            // The zombie's owner runs the pull. A locally owned zombie is told directly; any other
            // gets an RPC sent only to its owner, carrying the helper's view ID.
            if (bestZombie.photonView.IsMine)
            {
                receiver.ReceiveHelpRequest(helper);
            }
            else
            {
                PhotonView photonView = bestZombie.photonView;

                if (photonView.Owner == null)
                {
                    return;
                }

                photonView.RPC(
                    "RPC_RequestHelp",
                    photonView.Owner,
                    helper.photonView.ViewID);
            }
        }

        /// <summary>
        /// A zombie with no entry returns 0, so its first request is never held back.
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
}
