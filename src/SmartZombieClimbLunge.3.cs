using HarmonyLib;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    // =====================================================
    // Awake 時附加 Smart Zombie Climb Lunge 元件
    // =====================================================
    [HarmonyPatch(typeof(MushroomZombie), "Awake")]
    internal static class SmartZombieClimbLungeAwakePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            if (__instance == null || !__instance.isNPCZombie)
            {
                return;
            }

            if (__instance.GetComponent<SmartZombieClimbLunge>() == null)
            {
                __instance.gameObject.AddComponent<SmartZombieClimbLunge>();

                Debug.Log("[Smart Zombies][ClimbLunge] Component added to zombie.");
            }
        }
    }

    // =====================================================
    // MushroomZombie.Update 完成後觸發
    // =====================================================
    [HarmonyPatch(typeof(MushroomZombie), "Update")]
    internal static class SmartZombieClimbLungeUpdatePatch
    {
        /// <summary>
        /// Driven from MushroomZombie.Update's postfix rather than its own Update, so the timer
        /// sees climbing state after the zombie has updated this frame.
        /// </summary>
        private static void Postfix(MushroomZombie __instance)
        {
            if (__instance == null)
            {
                return;
            }

            SmartZombieClimbLunge component =
                __instance.GetComponent<SmartZombieClimbLunge>();

            if (component != null)
            {
                component.AfterZombieUpdate();
            }
        }
    }

    // =====================================================
    // Smart Zombie Climb Lunge Component
    // =====================================================
    internal class SmartZombieClimbLunge : Photon.Pun.MonoBehaviourPun
    {
        /// <summary>
        /// Every 3 s of continuous climbing, playerSlide gains 8 along the input direction. For
        /// example, input (0,1) adds (0,8).
        /// </summary>
        private const float LungeInterval = 3f;
        private const float LungeForce = 8f;

        private MushroomZombie zombie;
        private Character character;
        private CharacterClimbing climbing;

        private float lungeTimer = 0f;
        private bool wasClimbing = false;

        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();

            character = GetComponent<Character>();

            climbing = GetComponent<CharacterClimbing>();

            Debug.Log(
                "[Smart Zombies][ClimbLunge] Awake. " +
                $"Character: {(character != null)}, " +
                $"Climbing: {(climbing != null)}"
            );
        }

        // =====================================================
        // Update 完成後處理 Lunge Timer 與 RPC
        // =====================================================
        public void AfterZombieUpdate()
        {
            if (zombie == null ||
                character == null ||
                climbing == null)
            {
                return;
            }

            // Only the owner counts time and sends the RPC. Every client, the owner included,
            // applies it.
            if (!photonView.IsMine)
            {
                return;
            }

            // 離開攀爬狀態
            if (!character.data.isClimbing)
            {
                // Leaving the climb resets the timer, so the 3 s must be uninterrupted.
                if (wasClimbing)
                {
                    Debug.Log("[Smart Zombies][ClimbLunge] Zombie stopped climbing. Timer reset.");
                }

                wasClimbing = false;
                lungeTimer = 0f;

                return;
            }

            // 剛開始攀爬
            if (!wasClimbing)
            {
                Debug.Log("[Smart Zombies][ClimbLunge] Zombie started climbing. Lunge timer started.");

                wasClimbing = true;
                // A fresh climb starts from zero, so the first lunge comes 3 s in.
                lungeTimer = 0f;
            }

            lungeTimer += Time.deltaTime;

            if (lungeTimer < LungeInterval)
            {
                return;
            }

            // Reset to zero rather than reduced by 3, so leftover frame time is dropped.
            lungeTimer = 0f;

            // 直接讀取輸入方向（移動方向）
            Vector2 direction =
                character.input.movementInput.normalized;

            // normalized of a zero vector is zero, so no input falls back to straight up.
            if (direction.sqrMagnitude < 0.001f)
            {
                // 若沒有輸入方向，向上躍起
                direction = Vector2.up;

                Debug.LogWarning(
                    "[Smart Zombies][ClimbLunge] Movement input is zero. Using upward direction."
                );
            }

            Debug.Log(
                "[Smart Zombies][ClimbLunge] Lunge triggered! " +
                $"Direction: {direction}, Force: {LungeForce}"
            );

            // The owner's direction is sent so that all clients add the same slide.
            photonView.RPC(
                "RPC_ApplyClimbLunge",
                Photon.Pun.RpcTarget.All,
                direction
            );
        }

        // =====================================================
        // 多人同步 RPC
        // =====================================================
        [Photon.Pun.PunRPC]
        private void RPC_ApplyClimbLunge(Vector2 direction)
        {
            if (character == null || climbing == null)
            {
                Debug.LogWarning(
                    "[Smart Zombies][ClimbLunge] RPC failed: Character or CharacterClimbing is missing."
                );
                return;
            }

            // The climb may have ended between sending and receipt. In that case the receiver
            // drops the lunge.
            if (!character.data.isClimbing)
            {
                Debug.LogWarning(
                    "[Smart Zombies][ClimbLunge] RPC received, but zombie is no longer climbing."
                );
                return;
            }

            character.data.sinceClimbJump = 0f;

            // Added rather than assigned, so it stacks with any existing slide. The direction is
            // normalized again after arriving over the network.
            climbing.playerSlide +=
                direction.normalized * LungeForce;

            Debug.Log(
                "[Smart Zombies][ClimbLunge] RPC applied successfully. " +
                $"PlayerSlide: {climbing.playerSlide}"
            );
        }
    }
}
