using HarmonyLib;
using Photon.Pun;
using System;
using System.Reflection;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    // =====================================================
    // 🆕 Smart Zombies Aggro Component
    // ---------------------------------------
    // 1. 距離觸發加速（Walk <-> Sprint）
    // =====================================================
    internal class SmartZombieAggro : MonoBehaviour
    {
        // 距離判定
        private const float ChaseDistance = 10f;

        // Reflection Cache
        private static readonly MethodInfo SetCurrentTargetMethod =
            AccessTools.Method(
                typeof(MushroomZombie),
                "SetCurrentTarget",
                new Type[] { typeof(Character), typeof(float) }
            );

        /// <summary>
        /// Both methods are looked up once. If either isn't found, the ?. invocations below do
        /// nothing.
        /// </summary>
        private static readonly MethodInfo StartChasingMethod =
            AccessTools.Method(
                typeof(MushroomZombie),
                "StartChasing"
            );

        private MushroomZombie zombie;
        private Character zombieCharacter;
        /// <summary>
        /// The WalkTowards prefix reads this on every call. It stays false on clients that don't
        /// own the zombie, because Update returns before setting it.
        /// </summary>
        private bool isAggressive = false;

        public bool IsAggressive => isAggressive;

        // =========================================================
        // 初始化
        // =========================================================
        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();
            zombieCharacter = GetComponent<Character>();
        }

        // =========================================================
        // 主邏輯
        // =========================================================
        private void Update()
        {
            if (zombie == null || zombieCharacter == null)
            {
                return;
            }

            // Only the owning client decides aggro and retargets.
            if (zombie.photonView == null || !zombie.photonView.IsMine)
            {
                return;
            }

            if (!zombie.isNPCZombie)
            {
                isAggressive = false;
                return;
            }

            // 屍體 / 癱倒 / 被抓 → 不處理
            if (zombie.currentState == MushroomZombie.State.Dead ||
                zombie.currentState == MushroomZombie.State.Stunned ||
                zombie.currentState == MushroomZombie.State.Grabbed)
            {
                isAggressive = false;
                return;
            }

            // 尋找最近玩家（供目標與距離判斷共用）
            Character nearestPlayer = FindNearestPlayer();

            if (nearestPlayer == null)
            {
                isAggressive = false;
                return;
            }

            float distance = Vector3.Distance(
                zombieCharacter.Center,
                nearestPlayer.Center
            );

            // =========================================================
            // 🆕 1. 距離觸發加速（唯一方向控制）
            // =========================================================
            if (distance > ChaseDistance)
            {
                // Aggro means the nearest survivor is more than 10 m away. At 10 m or closer the
                // flag clears and the zombie's own pace is left alone.
                isAggressive = true;

                // Retargets only when the nearest survivor changed, which avoids a reflection call
                // every frame.
                if (zombie.currentTarget != nearestPlayer)
                {
                    SetCurrentTargetMethod?.Invoke(
                        zombie,
                        new object[]
                        {
                            nearestPlayer,
                            0f
                        }
                    );
                }

                // Only a wandering zombie is pushed into chasing. Other states keep their own
                // transitions.
                if (zombie.currentState == MushroomZombie.State.Wander)
                {
                    StartChasingMethod?.Invoke(zombie, null);
                    
                    Debug.Log(
                        "[Smart Zombies] Aggro activated! Distance: " +
                        distance.ToString("F1") + "m"
                    );
                }
            }
            else
            {
                isAggressive = false;
            }
        }

        // =========================================================
        // 尋找最近活著玩家（優化版）
        // 使用 Character.AllCharacters（零 GC）
        // =========================================================
        private Character FindNearestPlayer()
        {
            Character closest = null;
            float closestDist = float.MaxValue;

            foreach (Character c in Character.AllCharacters)
            {
                // 跳過自己
                if (c == null || c == zombieCharacter) continue;

                // 只要「活著」的人
                if (c.isBot || c.isZombie ||
                    c.data.dead ||
                    c.data.passedOut ||
                    c.data.fullyPassedOut) continue;

                // 沒有 PhotonView 的不算玩家實體
                if (c.photonView == null) continue;

                float dist = Vector3.Distance(
                    zombieCharacter.Center,
                    c.Center
                );

                // Strict < keeps the first of several equally distant players.
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = c;
                }
            }

            return closest;
        }
    }

    // =====================================================
    // Awake 注入
    // =====================================================
    [HarmonyPatch(typeof(MushroomZombie), "Awake")]
    internal static class SmartZombieAggroAwakePatch
    {
        /// <summary>
        /// Unlike the other Awake patches, this adds the component to every MushroomZombie. Update
        /// clears aggro for zombies that aren't NPCs.
        /// </summary>
        private static void Postfix(MushroomZombie __instance)
        {
            if (__instance == null)
            {
                return;
            }

            if (__instance.GetComponent<SmartZombieAggro>() == null)
            {
                __instance.gameObject.AddComponent<SmartZombieAggro>();
            }
        }
    }

    // =====================================================
    // 🆕 aggro 時強制 sprinting
    // =====================================================
    [HarmonyPatch(typeof(MushroomZombie), "WalkTowards",
        new Type[] {
            typeof(Vector3),
            typeof(float),
            typeof(bool),
            typeof(bool),
            typeof(bool)
        }
    )]
    internal static class SmartZombieAggroSprintPatch
    {
        // Runs before the original WalkTowards, so every walk call sprints while aggressive.
        // Otherwise the caller's forceSprint value is kept.
        private static void Prefix(
            MushroomZombie __instance,
            ref bool forceSprint
        )
        {
            if (__instance == null)
            {
                return;
            }

            if (__instance.photonView == null)
            {
                return;
            }

            if (!__instance.photonView.IsMine)
            {
                return;
            }

            SmartZombieAggro aggro =
                __instance.GetComponent<SmartZombieAggro>();

            if (aggro != null && aggro.IsAggressive)
            {
                forceSprint = true;
            }
        }
    }
}
