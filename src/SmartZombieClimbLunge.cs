/*
 * Makes a climbing zombie lunge at a fixed interval. The owning client counts unbroken climbing
 * time in AfterZombieUpdate. Every LungeInterval seconds it broadcasts a direction, and every
 * client then pushes its copy of the zombie's climb slide that way in RPC_ApplyClimbLunge. The
 * timer and the climbing flag are reset whenever climbing stops or the setting is off.
 *
 * Harmony postfixes on MushroomZombie attach a SmartZombieClimbLunge component to NPC zombies on
 * Awake and call its AfterZombieUpdate after every Update.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    internal class SmartZombieClimbLunge : MonoBehaviourPun
    {
        /// <summary>
        /// Seconds of unbroken climbing between lunges. The timer adds Time.deltaTime, so this
        /// holds only if AfterZombieUpdate runs once per frame.
        /// </summary>
        private const float LungeInterval = 3f;
        private const float LungeForce = 8f;

        private MushroomZombie zombie;
        private Character character;
        private CharacterClimbing climbing;

        private float lungeTimer;
        private bool wasClimbing;

        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();
            character = GetComponent<Character>();
            climbing = GetComponent<CharacterClimbing>();

            Debug.Log("[Smart Zombies][ClimbLunge] Awake. " +
                      $"Character: {character != null}, " +
                      $"Climbing: {climbing != null}");
        }

        public void AfterZombieUpdate()
        {
            if (zombie == null || character == null || climbing == null)
            {
                return;
            }

            // This check comes before the ownership check, so turning the setting off clears the
            // timer on every client, and a re-enabled zombie waits a full interval before lunging.
            if (!ZombieModeSettings.ActiveData.climbingLunge)
            {
                wasClimbing = false;
                lungeTimer = 0f;
                return;
            }

            if (!photonView.IsMine)
            {
                return;
            }

            if (!character.data.isClimbing)
            {
                if (wasClimbing)
                {
                    Debug.Log("[Smart Zombies][ClimbLunge] Zombie stopped climbing. Timer reset.");
                }

                wasClimbing = false;
                lungeTimer = 0f;
                return;
            }

            // The first climbing frame after a stop restarts the count, so a lunge needs
            // LungeInterval seconds of climbing with no break.
            if (!wasClimbing)
            {
                Debug.Log("[Smart Zombies][ClimbLunge] Zombie started climbing. Lunge timer started.");
                wasClimbing = true;
                lungeTimer = 0f;
            }

            lungeTimer += Time.deltaTime;

            if (lungeTimer < LungeInterval)
            {
                return;
            }

            lungeTimer = 0f;

            // Example: input (0.6, 0.8) is sent as is, and the RPC then adds (4.8, 6.4) to
            // playerSlide with LungeForce 8.
            Vector2 direction = character.input.movementInput.normalized;

            if (direction.sqrMagnitude < 0.001f)
            {
                direction = Vector2.up;
                Debug.LogWarning("[Smart Zombies][ClimbLunge] Movement input is zero. Using upward direction.");
            }

            Debug.Log("[Smart Zombies][ClimbLunge] Lunge triggered! " +
                      $"Direction: {direction}, Force: {LungeForce}");

            // Sent to all clients, this one included, so each applies the push to its own copy of
            // the zombie.
            photonView.RPC(nameof(RPC_ApplyClimbLunge), RpcTarget.All, direction);
        }

        [PunRPC]
        private void RPC_ApplyClimbLunge(Vector2 direction)
        {
            if (!ZombieModeSettings.ActiveData.climbingLunge)
            {
                return;
            }

            if (character == null || climbing == null)
            {
                Debug.LogWarning("[Smart Zombies][ClimbLunge] RPC failed: Character or CharacterClimbing is missing.");
                return;
            }

            // Each receiver checks its own copy's climbing state, so a client where the zombie has
            // already let go skips the push.
            if (!character.data.isClimbing)
            {
                Debug.LogWarning("[Smart Zombies][ClimbLunge] RPC received, but zombie is no longer climbing.");
                return;
            }

            character.data.sinceClimbJump = 0f;
            climbing.playerSlide += direction.normalized * LungeForce;

            Debug.Log("[Smart Zombies][ClimbLunge] RPC applied successfully. " +
                      $"PlayerSlide: {climbing.playerSlide}");
        }
    }

    // ---------------------------------------------------------------------- //
    //  Harmony patches                                                       //
    // ---------------------------------------------------------------------- //

    // Attach the climb-lunge component to every NPC zombie at creation.
    [HarmonyPatch(typeof(MushroomZombie), "Awake")]
    internal static class SmartZombieClimbLungeAwakePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            // Non-NPC zombies never get the component, so the Update postfix finds none for them
            // and does nothing.
            if (__instance == null || !__instance.isNPCZombie) return;
            // This check keeps a repeated Awake from adding a duplicate component.
            if (__instance.GetComponent<SmartZombieClimbLunge>() != null) return;
            __instance.gameObject.AddComponent<SmartZombieClimbLunge>();
            Debug.Log("[Smart Zombies][ClimbLunge] Component added to zombie.");
        }
    }

    // Drive the climb-lunge state machine after the zombie's own Update runs.
    [HarmonyPatch(typeof(MushroomZombie), "Update")]
    internal static class SmartZombieClimbLungeUpdatePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            if (__instance == null) return;
            SmartZombieClimbLunge climbLunge = __instance.GetComponent<SmartZombieClimbLunge>();
            if (climbLunge != null) climbLunge.AfterZombieUpdate();
        }
    }
}
