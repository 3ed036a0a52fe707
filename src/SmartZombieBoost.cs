/*
 * Pairs two nearby NPC zombies so that one crouches beside a climbable wall as a step, and the
 * other runs at it, jumps onto it and is then retargeted at the nearest living player. Harmony
 * patches attach a SmartZombieBoost to each NPC zombie. After every MushroomZombie.Update they
 * call AfterZombieUpdate and, on the owning client, TryStartPair, and they hold crouch input while
 * a zombie is the support. TryStartPair scans the static ActiveZombies set and tests walls and
 * positions, and BeginPair sends RPCs that give each side its role and its partner's ViewID on
 * every client. The owner then drives UpdateSupport or UpdateClimber each frame. The support calls
 * PerformBoostJump when the climber lands on it, and EndPair or a timeout clears both sides and
 * starts a 12 second retry cooldown.
 */
using Photon.Pun;
using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Reflection;

namespace MivaRo.SmartZombies
{
    public class SmartZombieBoost : MonoBehaviourPun
    {
        /// <summary>
        /// A zombie holds at most one role at a time; None means it is free to be chosen by
        /// TryStartPair, and every pair-ending path returns it to None.
        /// </summary>
        private enum BoostRole
        {
            None,
            Support,
            Climber
        }

        /// <summary>
        /// Shared by all instances: Awake adds each zombie that has its required components,
        /// OnDestroy removes it, and TryStartPair scans the set for partners while skipping null
        /// entries.
        /// </summary>
        private static readonly HashSet<SmartZombieBoost> ActiveZombies =
            new HashSet<SmartZombieBoost>();

        /// <summary>
        /// Private game methods are looked up once by reflection, and each may be null if no
        /// matching signature exists; every caller checks for null before invoking, LookAt through
        /// the null-conditional call.
        /// </summary>
        private static readonly MethodInfo LookAtMethod =
            AccessTools.Method(typeof(MushroomZombie), "LookAt", new System.Type[] { typeof(Vector3) });

        private static readonly MethodInfo SetCurrentTargetMethod =
    AccessTools.Method(
        typeof(MushroomZombie),
        "SetCurrentTarget",
        new System.Type[]
        {
        typeof(Character),
        typeof(float)
        });

        private static readonly MethodInfo AcceptableGrabAngleMethod =
    AccessTools.Method(
        typeof(CharacterClimbing),
        "AcceptableGrabAngle",
        new System.Type[]
        {
        typeof(Vector3),
        typeof(Collider)
        });

        /// <summary>
        /// Distances are in world units and times in seconds: partners must be under 5 apart, a
        /// pair that has not boosted ends after 8, and a zombie that has left a pair waits 12
        /// before searching again.
        /// </summary>
        private const float SearchRadius = 5f;
        private const float PairTimeout = 8f;
        private const float RetryCooldown = 12f;

        /// <summary>
        /// Throttle timestamps compared with Time.time: pair searches run at most once per
        /// PairSearchInterval, and verbose search logs at most once every 2 seconds.
        /// </summary>
        private float nextPairSearchTime = 0f;
        private float nextDebugLogTime = 0f;
        private float nextStandDebugLogTime = 0f;

        /// <summary>
        /// JumpDistance is the flat distance at which the climber jumps; MaxSideOffset and
        /// MinBehindDistance bound where the climber may stand relative to the support and the
        /// wall.
        /// </summary>
        private const float JumpDistance = 1.7f;
        private const float WallSearchDistance = 2f;
        private const float MaxSideOffset = 2f;
        private const float MinBehindDistance = 0.2f;

        /// <summary>
        /// A character counts as above the support when it is at least 1.5 higher and within 5
        /// horizontally. BoostHoldTime is the post-boost hold in seconds in both update methods.
        /// </summary>
        private const float PlayerAboveSearchRadius = 5f;
        private const float PlayerAboveMinHeight = 1.5f;
        private const float BoostHoldTime = 1.5f;

        private const float PairSearchInterval = 0.5f;

        private MushroomZombie zombie;
        private Character character;
        private PhotonView view;

        private BoostRole role = BoostRole.None;

        /// <summary>
        /// ViewID of the partner's PhotonView, or -1 when unpaired; GetPartner resolves it on
        /// demand instead of holding a reference.
        /// </summary>
        private int partnerViewId = -1;

        /// <summary>
        /// pairStartTime is set on pairing and set again when the boost starts, so one field times
        /// both the 8 second pair timeout and the 1.5 second post-boost hold; nextAttemptTime is
        /// the earliest time TryStartPair may search again.
        /// </summary>
        private float pairStartTime;
        private float nextAttemptTime;

        /// <summary>
        /// jumpIssued limits the climber to one jump per pair; boostTriggered switches both roles
        /// into the post-boost wait.
        /// </summary>
        private bool jumpIssued;
        private bool boostTriggered;

        /// <summary>
        /// Read by the SetMovementState patch to keep crouch input pressed while this zombie is the
        /// step.
        /// </summary>
        public bool IsSupport
        {
            get => role == BoostRole.Support;
        }

        private static ManualLogSource Log;

        /// <summary>
        /// Until this is called Log is null, so every Log?. call is skipped.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Log = logger;
        }

        /// <summary>
        /// Caches the three components. If any is missing, the component disables itself and is
        /// never added to ActiveZombies, and AfterZombieUpdate then returns early because enabled
        /// is false.
        /// </summary>
        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();
            character = GetComponent<Character>();
            view = GetComponent<PhotonView>();

            if (
                zombie == null ||
                character == null ||
                view == null
            )
            {
                Log?.LogError(
                    "[SmartZombieBoost] Required components missing: " +
                    name
                );

                enabled = false;
                return;
            }

            ActiveZombies.Add(this);

            Log?.LogInfo(
                $"[SmartZombieBoost] Registered: {name} | ViewID={view.ViewID}"
            );

            Log?.LogInfo($"[SmartZombieBoost] LookAt method found: {LookAtMethod != null}");
        }

        /// <summary>
        /// Removing the zombie here keeps destroyed zombies out of later partner scans.
        /// </summary>
        private void OnDestroy()
        {
            ActiveZombies.Remove(this);
        }

        /// <summary>
        /// Looks for a grabbable wall within 2 units of the support's center by casting in eight
        /// horizontal directions, 45 degrees apart, starting from its flat look direction. The
        /// first direction in array order whose hit passes AcceptableGrabAngle wins, so a wall
        /// straight ahead is preferred over one behind or to the side.
        /// </summary>
        private bool TryGetWallDirection(
    Character support,
    out Vector3 wallDirection
)
        {
            // Set first so the out parameter is zero on every false return.
            wallDirection = Vector3.zero;

            CharacterClimbing climbing =
                support.GetComponent<CharacterClimbing>();

            if (
                climbing == null ||
                AcceptableGrabAngleMethod == null
            )
            {
                return false;
            }

            Vector3 center = support.Center;

            Vector3 forward =
                Vector3.ProjectOnPlane(
                    support.data.lookDirection_Flat,
                    Vector3.up
                ).normalized;

            // A vertical or zero look direction flattens to almost nothing, so the transform's
            // forward is used instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward =
                    Vector3.ProjectOnPlane(
                        support.transform.forward,
                        Vector3.up
                    ).normalized;
            }

            // Up crossed with forward gives the horizontal right axis; for forward (0,0,1) it is
            // (1,0,0).
            Vector3 right =
                Vector3.Cross(
                    Vector3.up,
                    forward
                ).normalized;

            Vector3[] directions =
            {
        forward,
        -forward,

        right,
        -right,

        (forward + right).normalized,
        (forward - right).normalized,

        (-forward + right).normalized,
        (-forward - right).normalized
    };

            foreach (Vector3 dir in directions)
            {
                Vector3 end =
                    center + dir * WallSearchDistance;

                RaycastHit hit =
                    HelperFunctions.LineCheck(
                        center,
                        end,
                        HelperFunctions.LayerType.TerrainMap,
                        0f
                    );

                // Each miss retries the same segment with the last argument raised to 0.05 and
                // then to 0.1, so a wall missed by the first check can still be found.
                if (!hit.transform)
                {
                    hit =
                        HelperFunctions.LineCheck(
                            center,
                            end,
                            HelperFunctions.LayerType.TerrainMap,
                            0.05f
                        );
                }

                if (!hit.transform)
                {
                    hit =
                        HelperFunctions.LineCheck(
                            center,
                            end,
                            HelperFunctions.LayerType.TerrainMap,
                            0.1f
                        );
                }

                // A hit without a collider cannot be passed to the grab test, so that direction is
                // skipped.
                if (
                    !hit.transform ||
                    hit.collider == null
                )
                {
                    continue;
                }

                // AcceptableGrabAngle is the game's climbing test for a surface normal; it is
                // invoked through reflection on the support's own CharacterClimbing.
                object result =
                    AcceptableGrabAngleMethod.Invoke(
                        climbing,
                        new object[]
                        {
                    hit.normal,
                    hit.collider
                        }
                    );

                // A null or non-bool result is treated the same as a rejection.
                if (!(result is bool acceptable) || !acceptable)
                {
                    continue;
                }

                // The hit normal points out of the wall, so its negated horizontal part points
                // into the wall; a normal close to vertical leaves almost nothing and is skipped
                // below.
                wallDirection =
                    -Vector3.ProjectOnPlane(
                        hit.normal,
                        Vector3.up
                    ).normalized;

                if (wallDirection.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The climber must stand on the side away from the wall by more than MinBehindDistance and
        /// within MaxSideOffset sideways. Example: with wall direction (0,0,1) and the climber at
        /// offset (1.5,0,-1) from the support, the along-wall dot is -1, which is below -0.2, and
        /// the sideways offset is 1.5, which is within 2, so the check passes.
        /// </summary>
        private bool IsClimberBehindSupport(
    Character support,
    Character climber,
    Vector3 wallDirection
)
        {
            Vector3 toClimber =
                climber.transform.position -
                support.transform.position;

            float behindDot =
                Vector3.Dot(
                    toClimber,
                    wallDirection
                );

            // Must be behind support relative to wall.
            if (behindDot > -MinBehindDistance)
                return false;

            Vector3 wallRight =
                Vector3.Cross(
                    Vector3.up,
                    wallDirection
                ).normalized;

            float sideOffset =
                Mathf.Abs(
                    Vector3.Dot(
                        toClimber,
                        wallRight
                    )
                );

            if (sideOffset > MaxSideOffset)
                return false;

            return true;
        }

        /// <summary>
        /// Allows only a live, conscious MushroomZombie in the Normal or ReadyToClimb state that is
        /// not falling, wall climbing or rope climbing; the local variable zombie hides the field
        /// of the same name.
        /// </summary>
        private bool CanParticipate(Character targetCharacter)
        {
            if (targetCharacter == null)
                return false;

            CharacterData data =
                targetCharacter.data;

            if (data == null)
                return false;

            MushroomZombie zombie =
                targetCharacter.GetComponent<MushroomZombie>();

            if (zombie == null)
                return false;

            MushroomZombie.State state =
                zombie.currentState;

            // Only Normal and ReadyToClimb can participate.
            if (
                state != MushroomZombie.State.Normal &&
                state != MushroomZombie.State.ReadyToClimb
            )
            {
                return false;
            }

            if (
                data.dead ||
                data.passedOut ||
                data.fullyPassedOut
            )
            {
                return false;
            }

            // Prevent chaining into boosts already in progress.
            if (data.fallSeconds > 0f)
                return false;

            // Do not interrupt existing climbing.
            if (
                data.isClimbing ||
                data.isRopeClimbing
            )
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Checks every other character in Character.AllCharacters, zombies included, not only
        /// players; the first match returns true.
        /// </summary>
        private bool HasPlayerAboveSupport(Character support)
        {
            int characterCount = 0;

            foreach (Character target in Character.AllCharacters)
            {
                if (target == null || target == support)
                    continue;

                characterCount++;

                Vector3 offset =
                    target.transform.position -
                    support.transform.position;

                Vector3 flatOffset =
                    Vector3.ProjectOnPlane(
                        offset,
                        Vector3.up
                    );

                // Example: a live, grounded character that is 2 higher and 3 away horizontally
                // passes, since 2 is at least 1.5 and 3 is at most 5.
                bool isAbove =
                    !target.data.dead &&
                    target.data.isGrounded &&
                    !target.data.isClimbing &&
                    !target.data.isRopeClimbing &&

                    offset.y >= PlayerAboveMinHeight &&
                    flatOffset.magnitude <= PlayerAboveSearchRadius;

                if (isAbove)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on every client after the zombie's Update but acts only on the owner. Turning the
        /// zombieBoost setting off, losing NPC status or dying ends any current pair; otherwise the
        /// role's per-frame update runs, and a free zombie does nothing here.
        /// </summary>
        public void AfterZombieUpdate()
        {
            if (
                !enabled ||
                view == null ||
                !view.IsMine
            )
            {
                return;
            }

            if (!ZombieModeSettings.ActiveData.zombieBoost)
            {
                if (role != BoostRole.None)
                    EndPair();

                return;
            }

            if (
                !zombie.isNPCZombie ||
                character.data.dead
            )
            {
                if (role != BoostRole.None)
                    EndPair();

                return;
            }

            if (role == BoostRole.Support)
            {
                UpdateSupport();
                return;
            }

            if (role == BoostRole.Climber)
            {
                UpdateClimber();
                return;
            }
        }

        /// <summary>
        /// Searches ActiveZombies for a partner, at most once per 0.5 seconds and not before the
        /// retry cooldown ends. For each free, eligible NPC zombie with a higher ViewID within 5
        /// units, it tests both role assignments. It keeps the closest pair whose support has a
        /// character above it and, separately, the closest pair without one.
        /// </summary>
        public void TryStartPair()
        {
            if (!ZombieModeSettings.ActiveData.zombieBoost)
                return;
            if (role != BoostRole.None)
                return;

            if (Time.time < nextAttemptTime)
                return;

            if (Time.time < nextPairSearchTime)
                return;

            // Stamped before the eligibility return below, so a failed search still waits the full
            // interval.
            nextPairSearchTime =
                Time.time + PairSearchInterval;

            // When shouldLog is false the whole search runs without logging.
            bool shouldLog =
    Time.time >= nextDebugLogTime;

            if (shouldLog)
            {
                nextDebugLogTime =
                    Time.time + 2f;

                Log?.LogInfo(
                    $"[SmartZombieBoost] " +
                    $"SEARCH {name} | " +
                    $"Grounded={character.data.isGrounded} | " +
                    $"Climbing={character.data.isClimbing} | " +
                    $"Dead={character.data.dead} | " +
                    $"ViewID={view.ViewID}"
                );
            }

            // This zombie's own eligibility is checked once, before the partner scan.
            if (!CanParticipate(character))
                return;


            SmartZombieBoost supportCandidate = null;
            SmartZombieBoost wallClimberCandidate = null;

            SmartZombieBoost fallbackSupport = null;
            SmartZombieBoost fallbackClimber = null;

            // Both thresholds start at SearchRadius, so only candidates strictly closer than 5 can
            // be chosen, and each threshold shrinks to the best distance found in its class.
            float prioritizedDistance = SearchRadius;
            float fallbackDistance = SearchRadius;

            foreach (SmartZombieBoost other in ActiveZombies)
            {
                if (other == null || other == this)
                    continue;

                // Only free zombies are considered, so a zombie already in a pair, or still in its
                // retry cooldown, cannot be taken.
                if (
                    !other.enabled ||
                    other.role != BoostRole.None ||
                    Time.time < other.nextAttemptTime ||
                    other.zombie == null ||
                    other.character == null
                )
                {
                    continue;
                }

                if (other.view == null)
                        continue;

                if (!other.zombie.isNPCZombie)
                        continue;

                if (!CanParticipate(other.character))
                    {
                    if (shouldLog)
                    {
                        Log?.LogInfo(
                            $"[SmartZombieBoost] " +
                            $"REJECT {other.name} | " +
                            $"Grounded={other.character.data.isGrounded} | " +
                            $"Climbing={other.character.data.isClimbing}"
                        );
                    }
                    continue;
                    }

                // Only the zombie with the lower ViewID evaluates a given pair, so each pair is
                // considered from one side only; for IDs 1003 and 1007, only 1003 looks at 1007.
                if (view.ViewID >= other.view.ViewID)
                    continue;

                float distance =
                    Vector3.Distance(
                        transform.position,
                        other.transform.position
                    );

                // Exactly 5 apart is rejected.
                if (distance >= SearchRadius)
                    continue;

                if (shouldLog)
                {
                    Log?.LogInfo(
                        $"[SmartZombieBoost] CANDIDATE " +
                        $"{name} -> " +
                        $"{other.name} | " +
                        $"Distance={distance:F2}"
                    );
                }

                // CASE 1:
                // this = support, other = climber

                 bool thisWallFound =
                     TryGetWallDirection(
                         character,
                         out Vector3 thisWallDirection
                     );

                if (shouldLog)
                {
                    Log?.LogInfo(
                        $"[SmartZombieBoost] " +
                        $"WALL {name}: {thisWallFound} | " +
                        $"Direction={thisWallDirection}"
                    );
                }

                // Case one needs a wall beside this zombie and the other zombie standing behind
                // it.
                if (
                    thisWallFound &&
                    IsClimberBehindSupport(
                        character,
                        other.character,
                        thisWallDirection
                    )
                )
                {
                    // A character above the support makes this a prioritized pair; otherwise it
                    // competes only as a fallback.
                    bool otherPlayerAbove =
                        HasPlayerAboveSupport(
                            character
                        );

                    if (otherPlayerAbove)
                    {
                        if (distance < prioritizedDistance)
                        {
                            prioritizedDistance = distance;

                            supportCandidate = this;
                            wallClimberCandidate = other;
                        }
                    }
                    else
                    {
                        if (distance < fallbackDistance)
                        {
                            fallbackDistance = distance;

                            fallbackSupport = this;
                            fallbackClimber = other;
                        }
                    }
                }

                // CASE 2:
                // other = support, this = climber

                bool otherWallFound =
                    other.TryGetWallDirection(
                        other.character,
                        out Vector3 otherWallDirection
                    );

                if (shouldLog)
                {
                    Log?.LogInfo(
                        $"[SmartZombieBoost] " +
                        $"WALL {other.name}: {otherWallFound} | " +
                        $"Direction={otherWallDirection}"
                    );
                }

                // Same tests with the roles swapped, using the other zombie's wall and its check
                // for characters above. Both cases use the same distance and the comparison is
                // strict, so case one wins when both match in the same class.
                if (
                    otherWallFound &&
                    IsClimberBehindSupport(
                        other.character,
                        character,
                        otherWallDirection
                    )
                )
                {
                    bool otherPlayerAbove =
                        other.HasPlayerAboveSupport(
                            other.character
                        );

                    if (otherPlayerAbove)
                    {
                        if (distance < prioritizedDistance)
                        {
                            prioritizedDistance = distance;

                            supportCandidate = other;
                            wallClimberCandidate = this;
                        }
                    }
                    else
                    {
                        if (distance < fallbackDistance)
                        {
                            fallbackDistance = distance;

                            fallbackSupport = other;
                            fallbackClimber = this;
                        }
                    }
                }
            }

            // supportCandidate and wallClimberCandidate are always set together, as are the two
            // fallbacks, so both finals come from the same class; any prioritized pair beats any
            // fallback pair regardless of distance.
            SmartZombieBoost finalSupport =
                supportCandidate ?? fallbackSupport;

            SmartZombieBoost finalClimber =
                wallClimberCandidate ?? fallbackClimber;

            // Unity's bool conversion on components also treats destroyed objects as missing.
            if (
                !finalSupport ||
                !finalClimber
            )
            {
                if (shouldLog)
                {
                    Log?.LogInfo(
                        $"[SmartZombieBoost] NO VALID PAIR | " +
                        $"Zombie={name} | " +
                        $"ActiveZombies={ActiveZombies.Count}"
                    );
                }

                return;
            }

            bool prioritizedPlayerAbove =
                supportCandidate != null;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"STARTING PAIR: " +
                $"{finalSupport.name} -> {finalClimber.name} | " +
                $"PlayerAbovePriority={prioritizedPlayerAbove}"
            );

            BeginPair(finalSupport, finalClimber);
        }

        /// <summary>
        /// Checks again that both zombies are still free, then sends three RPCs to all clients:
        /// each role with the other's ViewID, and crouch on the support; the distance computed
        /// first is only logged.
        /// </summary>
        private void BeginPair(
            SmartZombieBoost support,
            SmartZombieBoost climber
        )
        {
            float pairDistance =
    Vector3.Distance(
        support.character.transform.position,
        climber.character.transform.position
    );

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"PAIR DISTANCE CHECK | " +
                $"Support={support.name} | " +
                $"Climber={climber.name} | " +
                $"Distance={pairDistance:F2}"
            );

            if (
                support.role != BoostRole.None ||
                climber.role != BoostRole.None
            )
            {
                return;
            }

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"Wall pair created: " +
                $"{support.name} (Support) -> " +
                $"{climber.name} (Climber)"
            );
 
        support.view.RPC(
                nameof(RPC_BeginSupport),
                RpcTarget.All,
                climber.view.ViewID
            );

            climber.view.RPC(
                nameof(RPC_BeginClimber),
                RpcTarget.All,
                support.view.ViewID
            );

            // RPCA_SetCrouch is called by string name on the support's PhotonView, so it is
            // handled by a game component on that object rather than by this class.
            support.view.RPC(
                "RPCA_SetCrouch",
                RpcTarget.All,
                true
            );
        }

        /// <summary>
        /// Runs on every client; a client whose zombieBoost setting is off leaves this zombie's
        /// role at None. Clearing jumpIssued and boostTriggered starts the pair fresh.
        /// </summary>
        [PunRPC]
        private void RPC_BeginSupport(
            int partnerId
        )
        {
            if (!ZombieModeSettings.ActiveData.zombieBoost)
                return;
            role = BoostRole.Support;

            partnerViewId =
                partnerId;

            pairStartTime =
                Time.time;

            jumpIssued = false;
            boostTriggered = false;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"SUPPORT: {name}"
            );
        }

        /// <summary>
        /// Climber counterpart of RPC_BeginSupport, with the same setting check and reset.
        /// </summary>
        [PunRPC]
        private void RPC_BeginClimber(
            int partnerId
        )
        {
            if (!ZombieModeSettings.ActiveData.zombieBoost)
                return;
            role = BoostRole.Climber;

            partnerViewId =
                partnerId;

            pairStartTime =
                Time.time;

            jumpIssued = false;
            boostTriggered = false;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"CLIMBER: {name}"
            );
        }

        /// <summary>
        /// Only a zombie still in the support role is released, so a repeated or late call does
        /// nothing; the climber keeps its role until its own post-boost hold ends.
        /// </summary>
        [PunRPC]
        private void RPC_ReleaseSupport()
        {
            if (role != BoostRole.Support)
                return;

            role = BoostRole.None;

            partnerViewId = -1;

            jumpIssued = false;
            boostTriggered = false;

            nextAttemptTime =
                Time.time + RetryCooldown;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"Support released, returning to normal AI: {name}"
            );
        }

        /// <summary>
        /// Restarting pairStartTime makes the 1.5 second post-boost hold count from the boost
        /// rather than from pairing.
        /// </summary>
        [PunRPC]
        private void RPC_BoostStarted()
        {
            pairStartTime =
                Time.time;

            boostTriggered =
                true;
        }

        /// <summary>
        /// Resolves the partner each time from the stored ViewID. It returns null when unpaired,
        /// when the view no longer exists, or when that view carries no SmartZombieBoost, and
        /// callers end the pair on null.
        /// </summary>
        private SmartZombieBoost GetPartner()
        {
            if (partnerViewId < 0)
                return null;

            PhotonView partnerView =
                PhotonNetwork.GetPhotonView(
                    partnerViewId
                );

            if (partnerView == null)
                return null;

            return partnerView.GetComponent<SmartZombieBoost>();
        }

        /// <summary>
        /// Owner-side per-frame logic for the step: it ends the pair if this zombie starts climbing
        /// or the partner is gone, and otherwise stands still without sprinting while the crouch
        /// patch keeps it low.
        /// </summary>
        private void UpdateSupport()
        {
            if (
                character.data.isClimbing ||
                character.data.isRopeClimbing
            )
            {
                EndPair();
                return;
            }

            SmartZombieBoost partner =
                GetPartner();

            if (partner == null)
            {
                EndPair();
                return;
            }

            character.input.movementInput =
                Vector2.zero;

            character.input.sprintIsPressed =
                false;

            character.data.isSprinting =
                false;

            // After the boost the support waits 1.5 seconds from the boost before ending the pair;
            // for example, a boost at 20.0 ends it from 21.5 on.
            if (boostTriggered)
            {
                // Hold support pose briefly,
                // then release.

                if (
    Time.time >=
    pairStartTime + BoostHoldTime
)
                {
                    Log?.LogInfo(
                        $"[SmartZombieBoost] " +
                        $"Boost finished: {name}"
                    );

                    EndPair();
                }

                return;
            }

            CharacterData climberData =
                partner.character.data;

            // The climber counts as landed when its stand-on-player data names this support and
            // that contact is under 0.3 seconds old, so an older contact does not trigger a boost.
            bool standingOnSupport =
                climberData.lastStoodOnPlayer == character;

            float age =
                climberData.sinceStandOnPlayer;

            if (Time.time >= nextStandDebugLogTime)
            {
                nextStandDebugLogTime =
                    Time.time + 0.5f;
            }

            if (
                standingOnSupport &&
                age < 0.3f
            )
            {
                PerformBoostJump();
                return;
            }

            // Without a landing, the pair ends 8 seconds after it began; for a pair begun at 10.0
            // that is 18.0.
            if (
                Time.time >=
                pairStartTime + PairTimeout
            )
            {
                Log?.LogInfo(
                    $"[SmartZombieBoost] " +
                    $"Support timeout: {name}"
                );

                EndPair();
            }
        }

        /// <summary>
        /// Owner-side per-frame logic for the climber. After the boost it waits out the hold.
        /// Before the boost it steers toward a point just above the support's head and jumps once
        /// when close, and it gives up beyond 6 units or after the pair timeout.
        /// </summary>
        private void UpdateClimber()
        {
            // Boost already triggered by support
            if (boostTriggered)
            {
                if (
    Time.time >=
    pairStartTime + BoostHoldTime
)
                {
                    EndPair();
                }

                return;
            }

            SmartZombieBoost partner =
                GetPartner();

            if (partner == null)
            {
                EndPair();
                return;
            }

            Character supportCharacter =
                partner.character;

            float pairDistance =
    Vector3.Distance(
        transform.position,
        supportCharacter.transform.position
    );

            // The limit of 6 allows a little drift beyond the 5 unit pairing radius before the
            // pair is dropped.
            if (pairDistance > 6f)
            {
                Log?.LogWarning(
                    $"[SmartZombieBoost] " +
                    $"Partner too far! " +
                    $"{name} -> {partner.name} | " +
                    $"Distance={pairDistance:F2}"
                );

                EndPair();
                return;
            }

            // WORLD-SPACE TARGET DIRECTION

            Vector3 targetPoint =
    supportCharacter.Head + Vector3.up * 0.15f;

            // The aim point is 0.15 above the support's head, measured from the climber's center.
            Vector3 toTarget =
                targetPoint -
                character.Center;

            // Native zombie aiming first.
            LookAtMethod?.Invoke(
                zombie,
                new object[]
                {
        targetPoint
                }
            );

            // Horizontal direction toward the aim point; flatDistance drives the jump test, while
            // targetDistance also includes height.
            Vector3 moveDirection =
                Vector3.ProjectOnPlane(
                    toTarget,
                    Vector3.up
                ).normalized;

            float targetDistance =
                toTarget.magnitude;

            float flatDistance =
                Vector3.ProjectOnPlane(
                    toTarget,
                    Vector3.up
                ).magnitude;

            // CONVERT MOVE DIRECTION
            // INTO LOCAL SPACE

            Vector3 localMoveDirection =
                transform.InverseTransformDirection(
                    moveDirection
                );

            // ACTIVE CHARACTER CONTROLLER
            // DO NOT MUTATE FACING

            if (character.data.isClimbing)
            {
                    // The x component is the sideways part of the direction in the zombie's own
                    // frame, so the zombie strafes toward the line while always pushing forward at
                    // full input; facing comes from LookAt, not from this input.
                    character.input.movementInput =
        new Vector2(
            localMoveDirection.x,
            1f
        );

                // Stamina is kept full on every frame the climber is on the wall.
                character.data.currentStamina =1f;
            }
            else
            {
                    // Same steering on the ground, with sprint cleared for the approach.
                    character.input.movementInput =
        new Vector2(
            localMoveDirection.x,
            1f);
                {
                    character.input.sprintIsPressed =
                        false;

                    character.data.isSprinting =
                        false;

                    // JUMP NEAR SUPPORT

                    if (
                        !jumpIssued &&
                        character.data.isGrounded &&
                        flatDistance <= JumpDistance &&
                        targetDistance <= 3f
                    )
                    {
                        // The jump fires at most once per pair, only from the ground, within 1.7
                        // flat and 3 total of the aim point. Example: flat 1.5 and height 1.35
                        // give a total of about 2.02, so the climber jumps.
                        character.input.jumpWasPressed =
                            true;

                        jumpIssued =
                            true;

                        Log?.LogInfo(
                            $"[SmartZombieBoost] " +
                            $"Climber jumping: {name}"
                        );
                    }
                }
            }

            // This check sits after both branches, so a climber already on the wall also ends at 8
            // seconds.
            if (
                Time.time >=
                pairStartTime + PairTimeout
            )
            {
                Log?.LogInfo(
                    $"[SmartZombieBoost] " +
                    $"Climber timeout: {name}"
                );

                EndPair();
            }
        }

        /// <summary>
        /// Picks the living, conscious, non-bot character nearest this zombie's center that is
        /// neither flagged isZombie nor carrying a MushroomZombie; returns null when there is none.
        /// </summary>
        private Character FindClosestPlayer()
        {
            Character closest =
                null;

            float closestDistance =
                float.MaxValue;

            foreach (Character target in Character.AllCharacters)
            {
                if (
                    target == null ||
                    target.data == null
                )
                {
                    continue;
                }

                // Players only

                if (target.isBot)
                    continue;

                if (
                    target.isZombie ||
                    target.GetComponent<MushroomZombie>() != null
                )
                {
                    continue;
                }

                if (
                    target.data.dead ||
                    target.data.fullyPassedOut ||
                    target.data.passedOut
                )
                {
                    continue;
                }

                float distance =
                    Vector3.Distance(
                        character.Center,
                        target.Center
                    );

                // Strict less-than keeps the first of equally near players in AllCharacters order.
                if (distance < closestDistance)
                {
                    closestDistance =
                        distance;

                    closest =
                        target;
                }
            }

            return closest;
        }

        /// <summary>
        /// Sent to all clients, but only the owner of a living NPC zombie sets the target, so the
        /// retarget happens once.
        /// </summary>
        [PunRPC]
        private void RPC_RetargetClimberToPlayer()
        {
            if (view == null || !view.IsMine)
                return;

            if (
                zombie == null ||
                !zombie.isNPCZombie
            )
            {
                return;
            }

            if (character.data.dead)
                return;

            if (SetCurrentTargetMethod == null)
            {
                Log?.LogError(
                    "[SmartZombieBoost] " +
                    "SetCurrentTarget method not found!"
                );

                return;
            }

            Character target =
                FindClosestPlayer();

            if (target == null)
            {
                Log?.LogWarning(
                    $"[SmartZombieBoost] " +
                    $"No valid player found for climber: {name}"
                );

                return;
            }

            SetCurrentTargetMethod.Invoke(
                zombie,
                new object[]
                {
        target,
        5f
                }
            );

            zombie.sinceLookForTarget =
                0f;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"CLIMBER RETARGETED | " +
                $"Zombie={name} | " +
                $"Target={target.name}"
            );
        }

        /// <summary>
        /// Runs on the support's owner once the climber lands. It sends, in order: boost start to
        /// both zombies, the game's JumpRpc on the support, a retarget on the climber, release of
        /// the support so it returns to normal AI at once, and crouch off.
        /// </summary>
        private void PerformBoostJump()
        {
            if (boostTriggered)
                return;

            SmartZombieBoost partner =
                GetPartner();

            if (partner == null)
            {
                EndPair();
                return;
            }

            // Set locally before the RPCs go out, so a second call for the same boost returns at
            // the guard above.
            boostTriggered =
                true;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"Boost triggered by: {name}"
            );

            view.RPC(
                nameof(RPC_BoostStarted),
                RpcTarget.All
            );

            // Both views get RPC_BoostStarted, so each side's boostTriggered and pairStartTime
            // change on every client.
            partner.view.RPC(
                nameof(RPC_BoostStarted),
                RpcTarget.All
            );

            // SUPPORT JUMP

            view.RPC(
                "JumpRpc",
                RpcTarget.All,
                false
            );

            // FORCE CLIMBER RETARGET

            partner.view.RPC(
                nameof(RPC_RetargetClimberToPlayer),
                RpcTarget.All
            );

            // SUPPORT RETURNS
            // TO NORMAL AI

            view.RPC(
                nameof(RPC_ReleaseSupport),
                RpcTarget.All
            );

            // EXIT CROUCH

            view.RPC(
                "RPCA_SetCrouch",
                RpcTarget.All,
                false
            );
        }

        /// <summary>
        /// Ends the pair from either side. Partner, partner ID and role are read first because
        /// RPC_ClearPair resets them. Both zombies are then cleared on all clients, whichever
        /// zombie is the support leaves crouch, and both get the 12 second retry cooldown.
        /// </summary>
        private void EndPair()
        {
            if (role == BoostRole.None)
                return;

            SmartZombieBoost partner =
                GetPartner();

            int partnerId =
                partnerViewId;

            BoostRole endingRole =
                role;

            Log?.LogInfo(
                $"[SmartZombieBoost] " +
                $"Ending pair: {name}"
            );

            view.RPC(
                nameof(RPC_ClearPair),
                RpcTarget.All
            );

            if (partner != null)
            {
                partner.view.RPC(
                    nameof(RPC_ClearPair),
                    RpcTarget.All
                );
            }

            // Whoever is currently in the
            // support/crouch role must exit crouch.
            if (endingRole == BoostRole.Support)
            {
                view.RPC(
                    "RPCA_SetCrouch",
                    RpcTarget.All,
                    false
                );
            }
            else
            {
                // When this zombie is the climber, the partner is the support, so its crouch is
                // cleared through the saved ViewID even when GetPartner returned null because the
                // view has no SmartZombieBoost.
                PhotonView partnerView =
                    PhotonNetwork.GetPhotonView(partnerId);

                if (partnerView != null)
                {
                    partnerView.RPC(
                        "RPCA_SetCrouch",
                        RpcTarget.All,
                        false
                    );
                }
            }

            nextAttemptTime =
                Time.time + RetryCooldown;

            // The partner's cooldown is also set directly on this client, in addition to the one
            // RPC_ClearPair sets on every client.
            if (partner != null)
            {
                partner.nextAttemptTime =
                    Time.time + RetryCooldown;
            }
        }

        /// <summary>
        /// Unlike RPC_ReleaseSupport, this resets any role without checking it, and it also starts
        /// the retry cooldown on every client that runs it.
        /// </summary>
        [PunRPC]
        private void RPC_ClearPair()
        {
            role = BoostRole.None;

            partnerViewId = -1;

            jumpIssued = false;
            boostTriggered = false;

            nextAttemptTime =
                Time.time + RetryCooldown;
        }
    }

    [HarmonyPatch(
    typeof(MushroomZombie),
    "Awake"
    )]
    internal static class SmartZombieBoostAwakePatch
    {
        /// <summary>
        /// Only NPC zombies get the boost component, and a second Awake does not add a duplicate.
        /// </summary>
        private static void Postfix(
            MushroomZombie __instance
        )
        {
            if (
                __instance == null ||
                !__instance.isNPCZombie
            )
            {
                return;
            }

            if (
                __instance
                    .GetComponent<SmartZombieBoost>() != null
            )
            {
                return;
            }

            __instance.gameObject
                .AddComponent<SmartZombieBoost>();
        }
    }

    [HarmonyPatch(
    typeof(MushroomZombie),
    "Update"
)]
    internal static class SmartZombieBoostUpdatePatch
    {
        /// <summary>
        /// AfterZombieUpdate runs on every client and checks ownership itself; the pair search runs
        /// only on the owner, after this frame's role update.
        /// </summary>
        private static void Postfix(
            MushroomZombie __instance
        )
        {
            if (__instance == null)
                return;

            SmartZombieBoost booster =
                __instance
                    .GetComponent<SmartZombieBoost>();

            if (booster == null)
                return;

            booster.AfterZombieUpdate();

            // Owner / master client only

            if (!__instance.photonView.IsMine)
                return;

            booster.TryStartPair();
        }
    }

    [HarmonyPatch(
    typeof(CharacterMovement),
    "SetMovementState"
)]
    internal static class SmartZombieBoostCrouchPatch
    {
        /// <summary>
        /// Before the game picks a movement state, a zombie in the support role has crouch input
        /// forced on, so it stays crouched for as long as IsSupport is true on that client.
        /// </summary>
        private static void Prefix(
            CharacterMovement __instance
        )
        {
            if (__instance == null)
                return;

            Character character =
                __instance.GetComponent<Character>();

            if (character == null)
                return;

            SmartZombieBoost booster =
                character
                    .GetComponent<SmartZombieBoost>();

            if (
                booster == null ||
                !booster.IsSupport
            )
            {
                return;
            }

            // Keep crouch pose alive
            character.input.crouchIsPressed = true;
        }
    }
}
