/*
 * Lets an NPC zombie grab a nearby wall-climbing player and drag them toward itself for a short
 * time. The zombie's owner picks the closest eligible climber in Update and broadcasts
 * RPC_StartGrab. Every client then records the grab and plays a reach animation. Only the grabbed
 * player's owner moves that player in FixedUpdate, and that client later broadcasts RPC_StopGrab,
 * which ends the grab everywhere and starts a cooldown. A static set of grabbed player view IDs,
 * shared by all zombies on a client, keeps two zombies from holding the same player.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Unity runs this component's updates after components with a lower execution order, so the
    /// climbPos change lands after default-order scripts in the same step.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class SmartZombieGrab : MonoBehaviour
    {
        private const float GrabRange = 3.0f;
        private const float PullSpeed = 2.5f;
        private const float GrabDuration = 1.50f;
        private const float StopDistance = 0.7f;
        /// <summary>
        /// Seconds after a grab ends before this zombie may look for a new target. It is set on
        /// every client in RPC_StopGrab but read only by the owner in Update.
        /// </summary>
        private const float GrabCooldown = 20.0f;

        private float nextGrabTime = 0.0f;
        /// <summary>
        /// Animator state saved when a grab starts, so RPC_StopGrab can cross-fade back to the same
        /// state at the same normalized time.
        /// </summary>
        private int previousAnimationHash = 0;
        private float previousAnimationTime = 0.0f;
        private bool hasPreviousAnimation = false;

        private const string GrabAnimation = "A_Scout_Reach";

        private MushroomZombie zombie;
        private Character zombieCharacter;
        private PhotonView zombieView;
        private Animator animator;

        /// <summary>
        /// View IDs of players currently grabbed by any zombie on this client. Entries are added in
        /// RPC_StartGrab and removed in RPC_StopGrab, on every client, or when the zombie is
        /// destroyed.
        /// </summary>
        private static readonly HashSet<int> ActiveTargets =
            new HashSet<int>();

        private Character grabbedCharacter;
        private PhotonView grabbedView;

        private bool isGrabbing;
        private float grabStartedAt;

        public bool IsGrabbing => isGrabbing;

        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();
            zombieCharacter = GetComponent<Character>();
            zombieView = GetComponent<PhotonView>();

            if (zombieCharacter != null)
                animator = zombieCharacter.refs.animator;
        }

        private void Update()
        {
            if (zombie == null ||
                zombieCharacter == null ||
                zombieView == null)
                return;

            if (!zombieView.IsMine)
                return;

            if (!zombie.isNPCZombie)
                return;

            if (!ZombieModeSettings.ActiveData.grabbing)
                return;

            if (Time.time < nextGrabTime)
                return;

            if (isGrabbing)
                return;

            if (zombie.currentState != MushroomZombie.State.FOLLOW &&
                zombie.currentState != MushroomZombie.State.INVESTIGATE)
                return;

            TryFindTarget();
        }

        private void TryFindTarget()
        {
            Character bestTarget = null;
            PhotonView bestView = null;
            // Starting the best distance at GrabRange makes it the range limit. A climber at
            // exactly 3 units still qualifies, because only greater distances are skipped.
            float bestDistance = GrabRange;

            foreach (Character chara in
                     Character.AllCharacters)
            {
                if (chara == null)
                    continue;

                if (chara == zombieCharacter)
                    continue;

                if (!chara.data.isClimbing)
                    continue;

                // Only free wall climbers can be grabbed; rope, vine and handle climbers are
                // skipped.
                if (chara.data.isRopeClimbing ||
                    chara.data.isVineClimbing ||
                    chara.data.currentClimbHandle != null)
                    continue;

                if (chara.data.dead ||
                    chara.data.fullyPassedOut)
                    continue;

                PhotonView playerView =
                    chara.GetComponent<PhotonView>();

                if (playerView == null)
                    continue;

                if (ActiveTargets.Contains(playerView.ViewID))
                    continue;

                float distance =
                    Vector3.Distance(
                        zombieCharacter.Center,
                        chara.Center);

                if (distance > bestDistance)
                    continue;

                bestDistance = distance;
                bestTarget = chara;
                bestView = playerView;
            }

            if (bestTarget == null ||
                bestView == null)
                return;

            // Broadcast to all clients, the owner included, so every copy of this zombie stores
            // the same target.
            zombieView.RPC(
                "RPC_StartGrab",
                RpcTarget.All,
                bestView.ViewID);
        }

        [PunRPC]
        private void RPC_StartGrab(int targetViewID)
        {
            if (!ZombieModeSettings.ActiveData.grabbing)
                return;

            // A second start while a grab is running is ignored, so the first target stays until
            // RPC_StopGrab.
            if (isGrabbing)
                return;

            PhotonView targetView =
                PhotonNetwork.GetPhotonView(targetViewID);

            if (targetView == null)
                return;

            Character targetCharacter =
                targetView.GetComponent<Character>();

            if (targetCharacter == null)
                return;

            grabbedCharacter = targetCharacter;
            grabbedView = targetView;

            isGrabbing = true;
            grabStartedAt = Time.time;
            ActiveTargets.Add(targetViewID);
            if (animator != null)
            {
                // Store current animation state
                AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);

                previousAnimationHash = state.fullPathHash;
                previousAnimationTime = state.normalizedTime;
                hasPreviousAnimation = true;

                // Temporary reach animation
                animator.CrossFade(GrabAnimation, 0.1f);
            }
            SmartZombiesPlugin.LogMessage(
                "Zombie started grabbing player.");
        }

        /// <summary>
        /// Runs on every client, but after the settings check only the grabbed player's owner goes
        /// on, since that client controls the player's position.
        /// </summary>
        void FixedUpdate()
        {
            if (!isGrabbing ||
                zombieCharacter == null)
                return;

            // A grabbed player who left the room or was destroyed ends the grab.
            if (grabbedCharacter == null ||
                grabbedView == null)
            {
                StopGrab();
                return;
            }

            if (!ZombieModeSettings.ActiveData.grabbing)
            {
                StopGrab();
                return;
            }

            // Only owner of grabbed player should move them
            if (!grabbedView.IsMine)
                return;

            Character target = grabbedCharacter;

            if (!target.data.isClimbing ||
                target.data.dead ||
                target.data.fullyPassedOut)
            {
                StopGrab();
                return;
            }

            Vector3 targetNormal =
                target.data.climbNormal.normalized;

            if (targetNormal.sqrMagnitude < 0.01f)
            {
                StopGrab();
                return;
            }

            // The zombie-to-player vector is projected onto the wall plane given by the climb
            // normal, so the player slides along the surface instead of being pulled into or away
            // from it.
            Vector3 toZombie =
                zombieCharacter.Center - target.Center;

            Vector3 projected =
                Vector3.ProjectOnPlane(
                    toZombie,
                    targetNormal);

            float distance = projected.magnitude;

            if (distance <= StopDistance)
            {
                StopGrab();
                return;
            }

            // Example: with PullSpeed 2.5 and a 0.02 s physics step, the player moves 0.05 per
            // step. At a projected distance of 0.72, the clamp to distance minus StopDistance cuts
            // that to 0.02, so the player stops at 0.7.
            Vector3 movement =
                projected.normalized *
                PullSpeed *
                Time.fixedDeltaTime;

            movement =
                Vector3.ClampMagnitude(
                    movement,
                    distance - StopDistance);

            target.data.climbPos += movement;

            // A grab also ends after GrabDuration seconds, counted from when RPC_StartGrab ran on
            // this client.
            if (Time.time - grabStartedAt >= GrabDuration)
            {
                StopGrab();
            }
        }

        /// <summary>
        /// Ends the grab on all clients. Only the grabbed player's owner sends the RPC, so the
        /// client that moves the player decides when the grab ends; once the player is gone, any
        /// client sends it.
        /// </summary>
        private void StopGrab()
        {
            if (!isGrabbing || zombieView == null)
                return;

            // Only the owner of the grabbed player should stop
            // the grab event.
            if (grabbedView != null &&
                !grabbedView.IsMine)
                return;

            zombieView.RPC(
                "RPC_StopGrab",
                RpcTarget.All);
        }

        [PunRPC]
        private void RPC_StopGrab()
        {
            // The view ID is read before grabbedView is cleared, so the right entry leaves the
            // shared set.
            if (grabbedView != null)
                ActiveTargets.Remove(grabbedView.ViewID);
            grabbedCharacter = null;
            grabbedView = null;
            nextGrabTime = Time.time + GrabCooldown;
            isGrabbing = false;
            if(animator != null && hasPreviousAnimation)
            {
                // Restore previous animation
                animator.CrossFade(
                    previousAnimationHash,
                    0.15f,
                    0,
                    previousAnimationTime);

                hasPreviousAnimation = false;
            }
            SmartZombiesPlugin.LogMessage(
                "Zombie finished grabbing player.");
        }

        // A zombie destroyed mid-grab frees its player for other zombies.
        private void OnDestroy()
        {
            if (isGrabbing && grabbedView != null)
                ActiveTargets.Remove(grabbedView.ViewID);
        }

        /// <summary>
        /// Adds the grab component only to NPC zombies, and only once per object.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "Awake")]
        internal static class SmartZombieGrabAwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix(MushroomZombie __instance)
            {
                if (__instance == null)
                    return;

                if (!__instance.isNPCZombie)
                    return;

                if (__instance.
                        GetComponent<SmartZombieGrab>() == null)
                {
                    __instance.gameObject.
                        AddComponent<SmartZombieGrab>();
                }
            }
        }
    }
}
