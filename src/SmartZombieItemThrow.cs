/*
 * Lets an NPC zombie pick up loose ground items, hold them in its hands and throw them at distant
 * targets. On the client that owns the zombie, Update checks fall recovery and the held item, then
 * either tries a throw or scans for a pickup. Pickups go through a request to the master client,
 * which checks the request and broadcasts approval or rejection. Pickup, rejection, throw and drop
 * are applied on every client by RPCs sent to all, so each copy of this component tracks the same
 * heldItem and collider state. Every client's FixedUpdate keeps a held item pinned to the hand
 * pose. Fall and pass-out events block pickups and drop the held item until the body has stood
 * upright long enough.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Derives from MonoBehaviourPun so the PunRPC methods below are reached through the GameObject's
/// PhotonView, which Awake also caches as zombieView for sending them.
/// </summary>
public class SmartZombieItemThrow : MonoBehaviourPun
{
    // Sphere size for item detection. Equal to 3m pickup range.
    private const float PickupScanInterval = 0.5f;
    /// <summary>
    /// This is PickupRadius squared (3 × 3 = 9). The scan loop compares it with sqrMagnitude so it
    /// needs no square roots, so the two values must change together.
    /// </summary>
    private const float PickupRadiusSqr = 9f;
    /// <summary>
    /// Earliest Time.time for the next overlap scan. It is pushed PickupScanInterval (0.5s) ahead
    /// on every scan, which allows at most two scans per second.
    /// </summary>
    private float nextPickupScanTime;

    // 3m radius around body/head
    private const float PickupRadius = 3f;

    // 1s cooldown after item pickup
    private const float PickupCooldown = 1f;

    // 3s wait for Master approval
    private const float PickupRequestTimeout = 3f;

    // Temporary item reservation to prevent pickup duplication
    private const float PickupReservationTimeout = 5f;

    // 2.5s - The item must be held for at least 2.5 seconds.
    // Otherwise, it may snap back to the hand after being thrown.
    private const float ThrowDelay = 2.5f;

    // 2.5s cooldown between throws
    private const float ThrowCooldown = 2.5f;

    // 10s cooldown after throwing an item before picking up another one
    private const float PickupAfterThrowCooldown = 10f;

    // how strong the throw is
    private const float ThrowForce = 20f;

    // a little upward lift
    private const float ThrowUpForce = 3f;

    // 0.6s - Prevents the thrown item from colliding
    // with the NPC that just threw it.
    private const float SelfCollisionIgnoreTime = 0.6f;

    // Grace period to prevent the NPC from immediately picking up the thrown item
    private const float RecentlyThrownIgnoreTime = 5f;

    // required throw distance
    // No throwing if the target is within 9m
    private const float RequiredThrowDistance = 9f;

    // Detects whether the Ragdoll has fallen.
    // 0.45 = Lying down indeterminately.
    // 0.6 = Has recovered sufficiently to stand.
    // 0.6 prevents the item from being recognized as a pickup while the Ragdoll is still lying down.
    private const float LyingRagdollDotThreshold = 0.45f;
    /// <summary>
    /// Both thresholds are compared with the cosine of the hip-to-head line's tilt from vertical.
    /// 0.45 is about 63 degrees and 0.6 about 53 degrees, so a body tilted between them is not
    /// lying down but does not yet count toward recovery either.
    /// </summary>
    private const float FallRecoveryDotThreshold = 0.6f;

    // The NPC must remain upright for a certain amount of time before it is allowed to pick up the item.
    private const float FallRecoveryDelay = 0.75f;

    // 40% chance to pick up an item
    // 60% - Item is not picked up; moves on
    private const float PickupChance = 40f;


    // a collection of controllers, components, and temporary data required for the process: searching, picking up, holding, throwing, and cleaning up
    private MushroomZombie zombie;
    /// <summary>
    /// Supplies the ragdoll part dictionary used for every hand, hip and head position, and is the
    /// holder passed to SetItemState.
    /// </summary>
    private Character character;
    /// <summary>
    /// IsMine on this view gates all decision-making in Update, and this view carries every pickup,
    /// rejection, throw and drop RPC.
    /// </summary>
    private PhotonView zombieView;

    // a structure that remembers the current held item, the last pickup time, the last throw time, and the stored collider states.
    private Item heldItem;
    /// <summary>
    /// Parallel arrays filled by DisableItemColliders: originalColliderStates[i] holds the enabled
    /// flag of heldColliders[i]. RestoreItemColliders writes the flags back and sets both arrays to
    /// null.
    /// </summary>
    private Collider[] heldColliders;
    private bool[] originalColliderStates;

    // a guard against repeated RPCs, repeated pickups, and error logs
    private float nextPickupTime;
    /// <summary>
    /// Set ThrowCooldown (2.5s) ahead when a throw RPC is sent.
    /// </summary>
    private float nextThrowTime;
    /// <summary>
    /// Time the pickup request was sent. Update compares it with PickupRequestTimeout to recover
    /// when no reply arrives.
    /// </summary>
    private float pickupRequestTime;
    /// <summary>
    /// Time the item was taken. TryThrowItem requires ThrowDelay (2.5s) to have passed since then.
    /// </summary>
    private float heldSince;

    // Since the methods run at different times,
    // the variables are stored as fields (state machine)
    private float nextScanDebugTime;
    private float nextThrowDebugTime;

    // occurs Each time it is called
    private readonly HashSet<Item> nearbyItems = new HashSet<Item>();



    // Pickup requests sent via RPC are only honored once by a Master Client,
    // thereby preventing duplicate pickups.
    private bool pickupRequested;
    /// <summary>
    /// Set in TryThrowItem and cleared by RPC_ThrowItem, so a second throw is not sent while the
    /// first RPC is pending.
    /// </summary>
    private bool throwRequested;
    /// <summary>
    /// Set by the fall and pass-out handlers and cleared only by UpdateFallRecovery.
    /// </summary>
    private bool pickupBlockedByFall;

    // Stores the time elapsed since the NPC remained upright following a fall.
    private float uprightSince = -1f;

    // Pickup reservation
    private int reservedItemViewID = -1;
    /// <summary>
    /// A reservation older than PickupReservationTimeout (5s) is discarded on the next request,
    /// even if no pickup or rejection ever cleared it.
    /// </summary>
    private float reservationExpiresAt;

    // Recently thrown items
    private int lastThrownItemViewID = -1;
    private float lastThrownItemIgnoreUntil;

    // Re-use this instead of a new collider array for every scan
    private static readonly Collider[] NearbyItemColliders = new Collider[1024];

    // Item's non-public SetState, looked up by reflection
    private static readonly MethodInfo SetStateMethod =
        typeof(Item).GetMethod(
            "SetState",
            BindingFlags.Instance |
            BindingFlags.NonPublic
        );

    // Initialize when the component is created
    private void Awake()
    {
        // No null checks here. Every later method tests these fields before using them, because a
        // missing component leaves the field null.
        zombie = GetComponent<MushroomZombie>();
        character = GetComponent<Character>();
        zombieView = GetComponent<PhotonView>();

        // These global events fire for every character, so both handlers first filter on their own
        // character.
        GlobalEvents.OnCharacterFell +=
            HandleCharacterFell;
        GlobalEvents.OnCharacterPassedOut += HandleCharacterPassedOut;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Component initialized."
        );
    }

    // NPC Destroyed (Missing Reference). Clean up.
    private void OnDestroy()
    {
        // Unsubscribing stops the static events from calling into a destroyed component.
        // RestoreItemColliders re-enables any held item's colliders before the item is left
        // behind.
        GlobalEvents.OnCharacterFell -=
            HandleCharacterFell;
        GlobalEvents.OnCharacterPassedOut -= HandleCharacterPassedOut;

        RestoreItemColliders();
    }

    // When the NPC enters a falling/ragdoll state, stop it from picking up items; if it's carrying something, drop it
    private void HandleCharacterFell(
        Character fallenCharacter,
        float fallTime
    )
    {
        // Each check must pass: the event is about this character, the zombie is an NPC, and this
        // client owns it. Only the owner blocks pickups and sends the drop RPC.
        if (fallenCharacter != character)
            return;

        if (zombie == null || !zombie.isNPCZombie)
            return;

        if (zombieView == null || !zombieView.IsMine)
            return;

        // Resetting uprightSince makes recovery time start from zero even if the body was upright
        // just before.
        pickupBlockedByFall = true;
        uprightSince = -1f;

        Debug.Log(
            "[Smart Zombies] ItemThrow: NPC fell. Pickup blocked."
        );

        // Returns at once when nothing is held, so a fall with empty hands only blocks pickups.
        DropHeldItem("Character fell");
    }

    // When the NPC "passes out," stop it from picking up items; if it's carrying one, drop it
    private void HandleCharacterPassedOut(
        Character passedOutCharacter
    )
    {
        if (passedOutCharacter != character)
            return;

        if (zombie == null || !zombie.isNPCZombie)
            return;

        if (zombieView == null || !zombieView.IsMine)
            return;

        // Same blocking as a fall, so recovery is handled by UpdateFallRecovery in both cases.
        pickupBlockedByFall = true;
        uprightSince = -1f;

        Debug.Log(
            "[Smart Zombies] ItemThrow: NPC passed out. Pickup blocked."
        );

        DropHeldItem("Character passed out");
    }

    // Drop the currently held item to the ground
    private void DropHeldItem(
        string reason
    )
    {
        // Only the item's view ID is sent. Each receiver looks up its own copy of the item.
        if (heldItem == null || zombieView == null)
            return;

        if (heldItem.photonView == null)
            return;

        int itemViewID =
            heldItem.photonView.ViewID;

        // The owner's current pose is sent so every client places the item at the same spot, not
        // where its own hand happens to be.
        Vector3 dropPosition =
            heldItem.transform.position;

        Quaternion dropRotation =
            heldItem.transform.rotation;

        // Stays zero when the hip part or its rigidbody is missing, so the item then just falls
        // from rest.
        Vector3 lowerBodyVelocity =
            Vector3.zero;

        if (character != null)
        {
            var parts = character.refs.ragdoll.partDict;

            if (
                parts.TryGetValue(
                    BodypartType.Hip,
                    out Bodypart hipPart
                )
            )
            {
                if (
                    hipPart != null &&
                    hipPart.Rig != null
                )
                {
                    // The hip's velocity is handed to the item so a dropped item keeps moving with
                    // the falling body.
                    lowerBodyVelocity =
                        hipPart.Rig.linearVelocity;
                }
            }
        }

        Debug.Log(
            "[Smart Zombies] ItemThrow: " +
            reason +
            " | Dropping held item: " +
            heldItem.name
        );

        // RpcTarget.All also runs RPC_DropHeldItem on this client, which clears heldItem here.
        // That stops Update from sending the drop again on the next frame.
        zombieView.RPC(
            nameof(RPC_DropHeldItem),
            RpcTarget.All,
            itemViewID,
            dropPosition,
            dropRotation,
            lowerBodyVelocity
        );
    }

    // Runs on every frame
    private void Update()
    {
        // Any missing component disables the whole behaviour for this object.
        if (
            zombie == null ||
            character == null ||
            zombieView == null
        )
            return;

        if (!zombie.isNPCZombie)
            return;

        // Non-owning clients make no decisions. They only react to RPCs from the owner or master.
        if (!zombieView.IsMine)
            return;

        // Turn off item throwing/pickup, drop the item if one is being held, and clear both the request state and the reservation state.
        if (!MivaRo.SmartZombies.ZombieModeSettings.ActiveData.itemThrowing)
        {
            if (heldItem != null)
            {
                DropHeldItem(
                    "Item throwing disabled"
                );
            }

            // Clearing the flags and the reservation means turning the setting back on starts from
            // an idle state.
            pickupRequested = false;
            throwRequested = false;

            ClearPickupReservation();

            return;
        }

        // If the NPC dies while holding an item, drop it
        if (zombie.currentState == MushroomZombie.State.Dead)
        {
            if (heldItem != null)
            {
                DropHeldItem(
                    "NPC died"
                );
            }

            return;
        }

        // Track the recovery state after a fall
        UpdateFallRecovery();

        // If an item is held, make sure it is still held and try to throw it
        if (heldItem != null)
        {
            // Something outside this component changed the item's state. Only this client's held
            // state is cleared, and no RPC is sent; other clients stop pinning it in FixedUpdate.
            if (heldItem.itemState != ItemState.Held)
            {
                Debug.LogWarning(
                    "[Smart Zombies] ItemThrow: Held item was lost."
                );

                // The item is gone: release the held item and reset that state.
                RestoreItemColliders();

                heldItem = null;
                throwRequested = false;

                nextPickupTime =
                    Time.time + PickupCooldown;
            }
            else
            {
                // ThrowItem
                if (!IsPickupBlocked())
                    TryThrowItem();

                return;
            }
        }

        // If no answer came for too long, reset the request state and give it another chance
        if (
            pickupRequested &&
            Time.time - pickupRequestTime >
            PickupRequestTimeout
        )
        {
            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: Pickup request timed out."
            );

            pickupRequested = false;

            nextPickupTime =
                Time.time + PickupCooldown;
        }

        // Reached only when nothing is held. TryPickupItem applies its own cooldowns and block
        // checks.
        TryPickupItem();
    }

    // Get a transform from any part of the body (e.g., hand, foot, etc.)
    // Return `null` if it is missing
    private Transform GetBodypartTransform(
        BodypartType type
    )
    {
        // Returns the rigidbody's transform, so positions follow the simulated ragdoll rather than
        // the animated root.
        if (character == null)
            return null;

        var parts =
            character.refs.ragdoll.partDict;

        if (
            !parts.TryGetValue(
                type,
                out Bodypart part
            )
        )
            return null;

        if (
            part == null ||
            part.Rig == null
        )
            return null;

        return part.Rig.transform;
    }

    // Returns the approximate location (center of the hips) of the NPC's body
    private Vector3 GetPickupOrigin()
    {
        // Fallback order is hip rigidbody, then the character's transform, then this object's
        // transform. The result is always a usable position.
        Transform lower =
            GetBodypartTransform(
                BodypartType.Hip
            );

        if (lower != null)
            return lower.position;

        if (character != null)
        {
            return character.transform.position;
        }

        return transform.position;
    }

    // Reads the target player/NPC's velocity (ideally from the Hip; if that's not available, uses 0)
    private Vector3 GetTargetVelocity(
        Character target
    )
    {
        // Uses the hip rigidbody's velocity as the whole target's velocity for throw leading.
        // Callers must pass a non-null target.
        var parts =
            target.refs.ragdoll.partDict;

        if (
            parts.TryGetValue(
                BodypartType.Hip,
                out Bodypart hipPart
            )
        )
        {
            if (
                hipPart != null &&
                hipPart.Rig != null
            )
            {
                return hipPart.Rig.linearVelocity;
            }
        }

        return Vector3.zero;
    }

    // Gets the target's position (preferably the torso; if not available, then approximately 1 meter above the character's origin)
    private Vector3 GetTargetPosition(
        Character target
    )
    {
        // The torso is aimed at first because its rigidbody sits near the middle of the body.
        var parts =
            target.refs.ragdoll.partDict;

        if (
            parts.TryGetValue(
                BodypartType.Torso,
                out Bodypart torsoPart
            )
        )
        {
            if (
                torsoPart != null &&
                torsoPart.Rig != null
            )
            {
                return torsoPart.Rig.position;
            }
        }

        // Use the torso position if available;
        // otherwise, use the character position plus approximately one meter as an approximation.
        return target.transform.position + Vector3.up;
    }

    // Calculates the distance between the NPC and the target/player; we will use this when deciding whether the NPC is close enough to throw the item
    private float GetTargetDistance(
        Character target
    )
    {
        // Measured from the thrower's hip, not from the held item or the release point.
        return Vector3.Distance(
            GetPickupOrigin(),
            GetTargetPosition(target)
        );
    }

    // Computes the NPC's body direction in Ragdoll state not from Animator, but from the vector between the hip (lower reference) and the head (upper reference)
    private bool IsLyingInRagdoll()
    {
        Transform lower =
            GetBodypartTransform(
                BodypartType.Hip
            );

        Transform upper =
            GetBodypartTransform(
                BodypartType.Head
            );

        if (lower == null || upper == null)
            return false;

        Vector3 direction =
            (upper.position - lower.position).normalized;

        float dot =
            Vector3.Dot(direction, Vector3.up);

        return dot < LyingRagdollDotThreshold;
    }

    // Block the pickup even if an item is detected when: the NPC is Dead, has fallen, has been blocked, or is still lying down
    private bool IsPickupBlocked()
    {
        // Also used by Update and TryThrowItem to stop throwing while down, so it covers both
        // holding and pickup.
        if (zombie == null || character == null)
            return true;

        if (zombie.currentState ==
            MushroomZombie.State.Dead)
            return true;

        if (pickupBlockedByFall)
            return true;

        if (IsLyingInRagdoll())
            return true;

        return false;
    }

    // After a fall, confirm "recovery" rather than resuming pickup immediately: even if the vector returns to vertical, the NPC won't be allowed to pick up the item until that state is maintained continuously for a certain period of time.
    private void UpdateFallRecovery()
    {
        // Does nothing unless a fall or pass-out has set the block.
        if (!pickupBlockedByFall ||
            character == null ||
            zombie == null)
            return;

        // If the character is Dead, do not attempt recovery.
        if (zombie.currentState ==
            MushroomZombie.State.Dead)
        {
            uprightSince = -1f;
            return;
        }

        Transform lower =
            GetBodypartTransform(
                BodypartType.Hip
            );

        Transform upper =
            GetBodypartTransform(
                BodypartType.Head
            );

        if (lower == null || upper == null)
        {
            uprightSince = -1f;
            return;
        }

        Vector3 direction =
            (upper.position - lower.position)
            .normalized;

        float dot =
            Vector3.Dot(
                direction,
                Vector3.up
            );

        // Example: the block is set at t=5 and the body reaches a dot of 0.6 or more at t=7.0.
        // That frame only records uprightSince=7.0. At t=7.75 the elapsed 0.75s is not below
        // FallRecoveryDelay, so the block clears. Any frame below 0.6 before then restarts the
        // wait.
        if (dot < FallRecoveryDotThreshold)
        {
            uprightSince = -1f;
            return;
        }

        if (uprightSince < 0f)
        {
            uprightSince = Time.time;
            return;
        }

        if (
            Time.time - uprightSince <
            FallRecoveryDelay
        )
            return;

        pickupBlockedByFall = false;
        uprightSince = -1f;

        Debug.Log(
            "[Smart Zombies] ItemThrow: NPC recovered. Pickup enabled."
        );
    }

    // Calculates the correct positioning/foundation for the held item.
    // Cancels the item's local offset and aligns the item with the correct orientation so it doesn't appear in the middle of the air or misaligned in the hand.
    private bool TryCalculateHoldPose(
        Item item,
        out Vector3 position,
        out Quaternion rotation
    )
    {
        // The outputs default to the item's current pose so they hold defined values whenever the
        // method returns false.
        position = item.transform.position;
        rotation = item.transform.rotation;

        Transform rightHand =
            GetBodypartTransform(
                BodypartType.Hand_R
            );

        // Without a right-hand rigidbody there is nothing to attach to. RPC_PickupItem then
        // reverts the pickup, and FixedUpdate leaves the item where it is.
        if (rightHand == null)
            return false;

        // Transform.Find with a plain name searches only direct children, so the marker must be an
        // immediate child of the item.
        Transform itemRightHand =
            item.transform.Find("Hand_R");

        if (itemRightHand == null)
        {
            Debug.LogError(
                "[Smart Zombies] ItemThrow: Item has no Hand_R marker: " +
                item.name
            );

            return false;
        }

        // One-handed grip: the rotation is chosen so the marker's world rotation equals the
        // hand's. The position is chosen so the marker lands on the hand. Example: marker at local
        // (0, 0.2, 0), scale 1, no rotation, hand at (1, 1, 1) gives the item position (1, 0.8,
        // 1).
        if (item.rightHandOnly)
        {
            rotation =
                rightHand.rotation *
                Quaternion.Inverse(
                    itemRightHand.localRotation
                );

            // The marker's local offset is scaled by lossyScale so scaled items still put their
            // marker on the hand.
            Vector3 grip =
                Vector3.Scale(
                    itemRightHand.localPosition,
                    item.transform.lossyScale
                );

            position =
                rightHand.position -
                (rotation * grip);

            return true;
        }

        Transform leftHand =
            GetBodypartTransform(
                BodypartType.Hand_L
            );

        Transform itemLeftHand =
            item.transform.Find("Hand_L");

        // If either left-side reference is missing, this falls back to the same one-handed pose as
        // above.
        if (
            leftHand == null ||
            itemLeftHand == null
        )
        {
            rotation =
                rightHand.rotation *
                Quaternion.Inverse(
                    itemRightHand.localRotation
                );

            Vector3 grip =
                Vector3.Scale(
                    itemRightHand.localPosition,
                    item.transform.lossyScale
                );

            position =
                rightHand.position -
                (rotation * grip);

            return true;
        }

        // differenceVector is the right-to-left marker axis in item space, and alignVector is the
        // right-to-left hand axis in world space. Mapping one onto the other lines the item up
        // across both hands.
        Vector3 differenceVector =
            itemLeftHand.localPosition -
            itemRightHand.localPosition;

        Vector3 alignVector =
            leftHand.position -
            rightHand.position;

        // A squared length below 0.0001 means under 1cm. Such an axis has no usable direction, and
        // the method returns false instead of falling back to one hand.
        if (
            differenceVector.sqrMagnitude <
            0.0001f ||
            alignVector.sqrMagnitude <
            0.0001f
        )
        {
            return false;
        }

        // Each forward vector is projected perpendicular to its own axis so it can serve, together
        // with that axis as up, to build a frame.
        Vector3 sourceForward =
            itemRightHand.localRotation *
            Vector3.forward;

        Vector3 targetForward =
            rightHand.forward;

        sourceForward =
            Vector3.ProjectOnPlane(
                sourceForward,
                differenceVector.normalized
            ).normalized;

        targetForward =
            Vector3.ProjectOnPlane(
                targetForward,
                alignVector.normalized
            ).normalized;

        // A forward vector parallel to its axis projects to zero and normalizes to zero. This
        // check catches that case before LookRotation gets a degenerate input.
        if (
            sourceForward.sqrMagnitude <
            0.0001f ||
            targetForward.sqrMagnitude <
            0.0001f
        )
        {
            return false;
        }

        Quaternion sourceRotation =
            Quaternion.LookRotation(
                sourceForward,
                differenceVector.normalized
            );

        Quaternion targetRotation =
            Quaternion.LookRotation(
                targetForward,
                alignVector.normalized
            );

        // targetRotation times the inverse of sourceRotation turns the item-space frame into the
        // hand frame. The marker axis then points along the hand-to-hand line, and the marker's
        // forward matches the hand's forward around it.
        rotation =
            targetRotation *
            Quaternion.Inverse(
                sourceRotation
            );

        // Only the right marker is pinned to the right hand. If the hands are spaced differently
        // from the markers, the left marker lines up in direction but not in distance.
        Vector3 grip2 =
            Vector3.Scale(
                itemRightHand.localPosition,
                item.transform.lossyScale
            );

        position =
            rightHand.position -
            (rotation * grip2);

        return true;
    }

    // Even when an item is detected nearby, a 40% probability determines whether the NPC actually picks it up.
    private bool RollPickupChance()
{
    // The float Random.Range covers 0 to 100, so a roll below 40 gives about a 40% success rate.
    float roll = UnityEngine.Random.Range(0f, 100f);
    bool success = roll < PickupChance;

    Debug.Log(
        "[Smart Zombies] ItemThrow: Pickup chance | " +
        $"Roll={roll:F1} | " +
        $"Chance={PickupChance}% | " +
        $"Result={(success ? "SUCCESS" : "FAILED")}"
    );

    return success;
}

    // Prevents the item that was just released from being immediately re-attached before the throw cooldown has elapsed.
    private bool IsRecentlyThrownItem(Item item)
    {
        // Checked both in the owner's scan and in the master's validation. RPC_ThrowItem runs on
        // every client, so each copy records the same thrown item.
        if (item == null || item.photonView == null)
            return false;

        return
            item.photonView.ViewID ==
            lastThrownItemViewID
            &&
            Time.time <
            lastThrownItemIgnoreUntil;
    }

    /// <summary>
    /// Picks the nearest valid ground item within PickupRadius of the hip. After a chance roll it
    /// asks the master client for it. Runs on the owning client only.
    /// </summary>
    private void TryPickupItem()
    {
        // Cooldowns for scanning/RPC/pickup requests
        if (
            pickupRequested ||
            Time.time < nextPickupTime
            ||
            Time.time < nextPickupScanTime
        )
            return;

        // Preconditions: missing component
        if (character == null || zombieView == null)
            return;

        // If the character is incapacitated, exit early without scanning the area.
        if (IsPickupBlocked())
            return;

        // Set before scanning, so a scan that finds nothing still waits PickupScanInterval before
        // the next one.
        nextPickupScanTime =
            Time.time + PickupScanInterval;

        // Rather than using Physics.OverlapSphere directly, Physics.OverlapSphereNonAlloc is preferred, as it reuses a static array. This eliminates garbage collection churn, which can cause frame drops.
        Vector3 pickupOrigin =  // Spherical center
            GetPickupOrigin();

        // ~0 includes every layer, and QueryTriggerInteraction.Collide also returns trigger
        // colliders.
        int hitCount =
            Physics.OverlapSphereNonAlloc(
                pickupOrigin,       // Spherical center
                PickupRadius,
                NearbyItemColliders,// Reusable collider buffer
                ~0,                 // All layers + QueryTriggerInteraction.Collide
                QueryTriggerInteraction.Collide
            );

        Item nearestItem = null;

        // Starting at the radius squared means an item exactly on the edge is counted as valid but
        // never chosen. Example: distanceSqr 9 passes the > 9 check and then fails the >= 9 check.
        float nearestDistanceSqr =
            PickupRadiusSqr;

        float nearestDistance =
            PickupRadius;


        int nearbyCount = 0;
        int validItemCount = 0;

        // Distinguish by Item instance rather than collider count.
        // Otherwise, one nearby item might be counted multiple times if the item is "torn into multiple colliders."
        nearbyItems.Clear();
        for (int i = 0; i < hitCount; i++)
        {
            Collider hit = NearbyItemColliders[i];

            if (hit == null)
                continue;

            // GetComponentInParent maps colliders on child objects back to the Item that owns
            // them.
            Item item =
                hit.GetComponentInParent<Item>();

            if (item == null)
                continue;

            if (!nearbyItems.Add(item))
                continue;

            nearbyCount++;

            // Items that are held or in any other non-Ground state are counted as nearby but are
            // not candidates.
            if (item.itemState != ItemState.Ground)
                continue;

            // Kinematic rigidbodies are skipped, which also excludes an item another NPC holds,
            // since holding makes it kinematic.
            if (
                item.rig == null ||
                item.photonView == null ||
                item.rig.isKinematic
            )
                continue;

            if (IsRecentlyThrownItem(item))
                continue;

            // Distance is measured to the item's transform, not to the collider hit. A large item
            // whose collider is inside the sphere but whose pivot is beyond 3m is skipped.
            Vector3 toItem =
                item.transform.position -
                pickupOrigin;

            float distanceSqr =
                toItem.sqrMagnitude;

            if (distanceSqr >
                PickupRadiusSqr)
                continue;

            validItemCount++;

            if (distanceSqr >=
                nearestDistanceSqr)
                continue;

            nearestDistanceSqr =
                distanceSqr;

            nearestDistance =
                Mathf.Sqrt(
                    distanceSqr
                );

            nearestItem = item;
        }  // End of the loop
        // Clearing the used slots keeps the static buffer from holding references to objects after
        // the scan.
        for (int i = 0; i < hitCount; i++)
            NearbyItemColliders[i] = null;

        // This log shows how many colliders the NPC itself sees, whether any valid items exist within 3m, and how far away the closest one is.
        // Time.time means Game Timer
        if (Time.time >= nextScanDebugTime)
        {
            nextScanDebugTime = Time.time + 3f;

            Debug.Log(
                "[Smart Zombies] ItemThrow: LOCAL SCAN | " +
                $"Colliders={hitCount} | " +
                $"NearbyItems={nearbyCount} | " +
                $"Valid={validItemCount} | " +
                $"Nearest=" +
                (
                    nearestItem != null
                        ? nearestItem.name
                        : "NONE"
                ) +
                $" | Distance={nearestDistance:F2}"
            );
        }
        // End of the debug log block

        if (nearestItem == null)
            return;

        // A failed roll waits PickupCooldown, so the next attempt can come about 1s later.
        if (!RollPickupChance())
        {
            nextPickupTime =
                Time.time +
                PickupCooldown;

            return;
        }

        // Set before the RPC so Update's timeout starts counting even if the reply never comes.
        pickupRequested = true;
        pickupRequestTime = Time.time;

        nextPickupTime =
            Time.time + PickupCooldown;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Requesting pickup: " +
            nearestItem.name +
            " | Distance=" +
            nearestDistance.ToString(
                "F2"
            )
        );

        // Local/NPC detection only sends a request to the Master Client.
        // Master is the only one authorized to grant the pickup permission.
        zombieView.RPC(
            nameof(RPC_RequestPickup),
            RpcTarget.MasterClient,
            nearestItem.photonView.ViewID
        );
    }

    // Since the Master Client is the source of truth, it performs server-side validation; only if approved does it send a response (PickupItem) to all clients, preventing duplicate pickups.
    [PunRPC]
    private void RPC_RequestPickup(
        int itemViewID
    )
    {
        // [Server Client]
        if (!PhotonNetwork.IsMasterClient)
            return;

        // If the setting is disabled, reject the request.
        if (!MivaRo.SmartZombies.ZombieModeSettings.ActiveData.itemThrowing)
        {
            RejectPickup();
            return;
        }

        // A missing component returns with no reply. The requester then relies on the 3s timeout
        // in Update.
        if (
            zombie == null ||
            character == null ||
            zombieView == null
        )
            return;

        // heldItem here is the master's copy, which RPC_PickupItem keeps in step on every client.
        if (
            !zombie.isNPCZombie ||
            IsPickupBlocked() ||
            heldItem != null
        )
        {
            RejectPickup();
            return;
        }

        // Release expired reservations
        if (
            reservedItemViewID != -1 &&
            Time.time >=
            reservationExpiresAt
        )
        {
            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: Expired pickup reservation released."
            );

            reservedItemViewID = -1;
        }

        // Do not admit another item to the pickup if one is reserved
        if (reservedItemViewID != -1)
        {
            RejectPickup();
            return;
        }

        PhotonView itemView =
            PhotonNetwork.GetPhotonView(
                itemViewID
            );

        if (itemView == null)
        {
            RejectPickup();
            return;
        }

        Item item =
            itemView.GetComponent<Item>();

        if (
            item == null ||
            item.rig == null ||
            item.itemState != ItemState.Ground ||
            item.rig.isKinematic
        )
        {
            RejectPickup();
            return;
        }

        // If the item has not cleared the cooldown time after being thrown,
        // the Master will not admit it into the pickup process.
        if (IsRecentlyThrownItem(item))
        {
            RejectPickup();
            return;
        }

        float distance =
            Vector3.Distance(
                GetPickupOrigin(),
                item.transform.position
            );

        // 0.5m of slack allows for movement since the scan. Example: an item now 3.2m away is
        // accepted, but one at 3.6m is rejected.
        if (distance > PickupRadius + 0.5f)
        {
            Debug.Log(
                "[Smart Zombies] ItemThrow: Master rejected pickup by distance. " +
                $"Distance={distance:F2}"
            );

            RejectPickup();
            return;
        }

        // Server-side validation completed: Reserve the item and send an RPC to everyone to perform the actual pickup.
        // The third layer of protection to prevent the same instance from being held by multiple NPCs
        // - (overlap reservation).
        reservedItemViewID = itemViewID;
        reservationExpiresAt =
            Time.time + PickupReservationTimeout;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Master approved and reserved pickup: " +
            item.name
        );

        // Sent to all so every client applies the same held state, kinematic switch and collider
        // changes to its copy.
        zombieView.RPC(
            nameof(RPC_PickupItem),
            RpcTarget.All,
            itemViewID
        );
    }

    // Handles rejection immediately in the NPC context, without relying on RpcTarget.Sender, because the local NPC's PhotonView may be unstable due to replacement/ownership transfer.
    private void RejectPickup()
    {
        if (zombieView == null)
            return;

        // Broadcast to all so every copy resets its request and reservation state, the requesting
        // owner's included.
        zombieView.RPC(
            nameof(RPC_PickupRejected),
            RpcTarget.All
        );
    }

    [PunRPC]
    private void RPC_PickupRejected()
    {
        // Both rejection and approval end with no reservation. Only the master's copy ever held
        // one.
        reservedItemViewID = -1;
        reservationExpiresAt = 0f;

        pickupRequested = false;

        // The owner waits PickupCooldown before scanning again.
        nextPickupTime =
            Time.time +
            PickupCooldown;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Pickup rejected."
        );
    }

    [PunRPC]
    private void RPC_PickupItem(
        int itemViewID
    )
    {
        // If the setting is off, release any reservation and finish the pickup.
        if (!MivaRo.SmartZombies.ZombieModeSettings.ActiveData.itemThrowing)
        {
            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        if (character == null)
            return;

        // Double-pickup guard: ignore the same item if it was approved a second time.
        if (heldItem != null)
        {
            if (
                heldItem.photonView != null &&
                heldItem.photonView.ViewID ==
                itemViewID
            )
            {
                return;
            }

            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: Pickup RPC received while another item is held."
            );

            return;
        }

        PhotonView itemView =
            PhotonNetwork.GetPhotonView(
                itemViewID
            );

        // Each abort path clears the reservation and the request flag so the owner can scan again
        // after its cooldown.
        if (itemView == null)
        {
            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        Item item =
            itemView.GetComponent<Item>();

        if (
            item == null ||
            item.rig == null
        )
        {
            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        // If the item has been picked up by another player or is otherwise unavailable while the NPC is still attempting to pick it up,
        // cancel the process.
        if (item.itemState != ItemState.Ground)
        {
            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: Pickup aborted. Item is no longer Ground: " +
                item.name +
                " | State=" +
                item.itemState.ToString()
            );

            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        // Make the instance "held" while it is in this NPC's control
        SetItemState(
            item,
            ItemState.Held,
            character
        );

        // The state is read back instead of trusting SetItemState's result, because the invoked
        // method may leave the item in another state.
        if (item.itemState != ItemState.Held)
        {
            Debug.LogError(
                "[Smart Zombies] ItemThrow: Failed to set item state to Held: " +
                item.name
            );

            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        // If no hold pose can be computed, the pickup is undone: the item goes back to Ground with
        // physics on.
        if (
            !TryCalculateHoldPose(
                item,
                out Vector3 holdPosition,
                out Quaternion holdRotation
            )
        )
        {
            Debug.LogError(
                "[Smart Zombies] ItemThrow: Could not calculate hold pose: " +
                item.name
            );

            SetItemState(
                item,
                ItemState.Ground,
                null
            );

            item.rig.isKinematic = false;
            item.rig.useGravity = true;

            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        // Velocities are zeroed before switching to kinematic so no motion carries over when
        // physics is restored.
        item.rig.linearVelocity =
            Vector3.zero;

        item.rig.angularVelocity =
            Vector3.zero;

        // Kinematic with no gravity lets FixedUpdate move the item with MovePosition and
        // MoveRotation instead of having physics push it.
        item.rig.useGravity = false;
        item.rig.isKinematic = true;

        DisableItemColliders(item);

        item.transform.SetPositionAndRotation(
            holdPosition,
            holdRotation
        );

        // heldSince starts the ThrowDelay timer used by TryThrowItem.
        heldItem = item;
        heldSince = Time.time;

        pickupRequested = false;
        ClearPickupReservation();

        Debug.Log(
            "[Smart Zombies] ItemThrow: Picked up: " +
            item.name +
            " | TwoHanded=" +
            (!item.rightHandOnly) +
            " | ItemOwner=" +
            item.photonView.OwnerActorNr
        );
    }

    // Returns the reservation value to -1 to allow another NPC to pick up the item.
    private void ClearPickupReservation()
    {
        // Called after every pickup outcome as well as on throw and drop, so a reservation lasts
        // no longer than one pickup attempt.
        reservedItemViewID = -1;
        reservationExpiresAt = 0f;
    }

    private void FixedUpdate()
    {
        // Unlike Update, this has no ownership check. Every client pins its own copy of the held
        // item to its view of the hands each physics step.
        if (
            zombie == null ||
            character == null
        )
            return;

        if (!zombie.isNPCZombie)
            return;

        // An item that left Held state, e.g. taken by another character, is no longer pinned.
        if (
            heldItem == null ||
            heldItem.rig == null ||
            heldItem.itemState != ItemState.Held
        )
            return;

        // If the pose can't be computed this step, the item stays where it is until a later step
        // succeeds.
        if (
            !TryCalculateHoldPose(
                heldItem,
                out Vector3 holdPosition,
                out Quaternion holdRotation
            )
        )
            return;

        heldItem.rig.MovePosition(
            holdPosition
        );

        heldItem.rig.MoveRotation(
            holdRotation
        );
    }

    // Try to throw the held item at the current target
    private bool TryThrowItem()
    {
        // Runs only on the owning client, from Update, while an item is held and the NPC is not
        // blocked.
        if (
            heldItem == null ||
            throwRequested
        )
            return false;

        // Duplicate throw prevention and throw cooldown
        if (Time.time < nextThrowTime)
            return false;

        if (
            character == null ||
            zombie == null ||
            zombieView == null
        )
            return false;

        if (
            zombie.currentState ==
            MushroomZombie.State.Dead
        )
            return false;

        if (IsPickupBlocked())
            return false;

        // Item must be held for at least 2.5 seconds, preventing it from snapping back to its hand after being thrown.
        if (
            Time.time - heldSince <
            ThrowDelay
        )
            return false;

        Character target =
            zombie.currentTarget;

        if (target == null)
            return false;

        // Throw only if distance > 9m
        float distance =
            GetTargetDistance(target);

        if (
            Time.time >= nextThrowDebugTime
        )
        {
            nextThrowDebugTime =
                Time.time + 1f;

            Debug.Log(
                "[Smart Zombies] ItemThrow: THROW CHECK | " +
                $"Target={target.name} | " +
                $"Distance={distance:F2} | " +
                $"RequiredDistance={RequiredThrowDistance} | " +
                $"Held={heldItem.name} | " +
                $"HeldTime={(Time.time - heldSince):F2}"
            );
        }

        // The target must be strictly farther than 9m. At exactly 9.0m there is no throw.
        if (
            distance <=
            RequiredThrowDistance
        )
            return false;

        if (
            heldItem.photonView == null ||
            heldItem.rig == null
        )
            return false;

        // Calculate target position + velocity → direction + impulse
        Vector3 targetPosition =
            GetTargetPosition(target);

        Vector3 targetVelocity =
            GetTargetVelocity(target);

        // Release point slightly in front of the NPC along its look direction
        Vector3 lookDirection =
            character.data.lookDirection.normalized;

        if (lookDirection.sqrMagnitude < 0.01f)
            lookDirection = character.transform.forward;

        // The release point is 0.9m ahead of the item's current position along the look direction.
        Vector3 throwOrigin =
            heldItem.transform.position +
            lookDirection * 0.9f;

        Vector3 predictedTargetPosition =
            targetPosition;

        Vector3 throwVelocity =
            Vector3.zero;

        float flightTime =
            0f;

        // Prediction error correction: approaching 4x
        // Recalculate using the velocity for the next flight time
        bool solved = false;

        // Each pass solves for the predicted position and then moves the prediction by the
        // target's velocity times the new flight time. Example: a level target 15m away gives t ≈
        // 0.76s. Moving at 2 m/s, its aim point shifts about 1.5m on the next pass.
        for (int i = 0; i < 4; i++)
        {
            solved =
                TrySolveBallisticVelocity(
                    throwOrigin,
                    predictedTargetPosition,
                    ThrowForce,
                    out throwVelocity,
                    out flightTime
                );

            if (!solved)
                break;

            predictedTargetPosition =
                targetPosition +
                targetVelocity *
                flightTime;
        }

        // Fallback to a linear direct shot if a ballistic solution is not found
        if (!solved)
        {
            Vector3 fallbackDirection =
                (
                    predictedTargetPosition -
                    throwOrigin
                ).normalized;

            if (
                fallbackDirection.sqrMagnitude <
                0.01f
            )
                return false;

            throwVelocity =
                fallbackDirection *
                ThrowForce +
                Vector3.up * ThrowUpForce;

            // A flight time of 0 in the aim log marks a throw that used this fallback.
            flightTime = 0f;
        }

        // Safety: Immediately before launch, ensure the target hasn't come within 9m.
        distance =
            GetTargetDistance(target);

        if (
            distance <=
            RequiredThrowDistance
        )
        {
            Debug.Log(
                "[Smart Zombies] ItemThrow: " +
                "Throw cancelled. " +
                $"Target is too close: {distance:F2}m"
            );

            return false;
        }

        // RPC data: throw point/rotation + velocity → item direction
        Quaternion itemRotation =
            heldItem.transform.rotation;

        int itemViewID =
            heldItem.photonView.ViewID;

        // Both are set before the RPC so later frames can't send a second throw before
        // RPC_ThrowItem clears throwRequested.
        throwRequested = true;
        nextThrowTime = Time.time + ThrowCooldown;

        // Throw starts: beginning of flight (no wall collision yet)
        Debug.Log(
            "[Smart Zombies] ItemThrow: AIM | " +
            $"Target={target.name} | " +
            $"Distance={distance:F2} | " +
            $"TargetPosition={targetPosition} | " +
            $"TargetVelocity={targetVelocity} | " +
            $"FlightTime={flightTime:F2} | " +
            $"Velocity={throwVelocity}"
        );

        // Physics sync must apply to all clients, so broadcast the RPC to everyone.
        // Physics.IgnoreCollision is local-dependent, so each client must calculate it independently.
        zombieView.RPC(
            nameof(RPC_ThrowItem),
            RpcTarget.All,
            itemViewID,
            throwOrigin,
            itemRotation,
            throwVelocity
        );

        return true;
    }

    // Solve the ballistic equation to obtain the throw velocity
    private bool TrySolveBallisticVelocity(
        Vector3 origin,
        Vector3 target,
        float speed,
        out Vector3 velocity,
        out float flightTime
    )
    {
        // Finds a velocity of length speed such that origin + v·t + ½·g·t² = target. Rearranged, v
        // = (delta − ½·g·t²)/t. Setting |v|² = speed² gives ¼|g|²·T² − (delta·g + speed²)·T +
        // |delta|² = 0 with T = t², which a, b and c below encode.
        velocity = Vector3.zero;
        flightTime = 0f;

        Vector3 delta =
            target - origin;

        Vector3 gravity =
            Physics.gravity;

        float a =
            0.25f *
            gravity.sqrMagnitude;

        float b =
            -(
                Vector3.Dot(
                    delta,
                    gravity
                ) +
                speed * speed
            );

        float c =
            delta.sqrMagnitude;

        // a is zero only when gravity is zero, and then the equation is not quadratic.
        if (Mathf.Abs(a) < 0.000001f)
            return false;

        float discriminant =
            b * b - 4f * a * c;

        // A negative discriminant means the target is out of range at this speed.
        if (discriminant < 0f)
            return false;

        float discriminantRoot =
            Mathf.Sqrt(discriminant);

        float tSquaredA =
            (-b - discriminantRoot) /
            (2f * a);

        float tSquaredB =
            (-b + discriminantRoot) /
            (2f * a);

        // The smaller positive root is chosen, which gives the flatter, shorter-flight arc. The
        // other root gives the high lob.
        float tSquared = float.MaxValue;

        if (tSquaredA > 0f)
            tSquared = tSquaredA;

        if (
            tSquaredB > 0f &&
            tSquaredB < tSquared
        )
        {
            tSquared = tSquaredB;
        }

        if (tSquared == float.MaxValue)
            return false;

        flightTime = Mathf.Sqrt(tSquared);

        // Near-zero flight times are rejected because velocity divides by flightTime.
        if (flightTime <= 0.001f)
            return false;

        // Required velocity to hit a point with Δposition and gravity g
        velocity =
            (
                delta -
                0.5f *
                gravity *
                tSquared
            ) / flightTime;

        return true;
    }

    // Throwing starts. NPC releases the item.
    [PunRPC]
    private void RPC_ThrowItem(
        int itemViewID,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity
    )
    {
        // Ignore the RPC if the setting has been turned off.
        if (!MivaRo.SmartZombies.ZombieModeSettings.ActiveData.itemThrowing)
            return;

        if (
            character == null ||
            zombieView == null
        )
            return;

        PhotonView itemView =
            PhotonNetwork.GetPhotonView(
                itemViewID
            );

        if (itemView == null)
            return;

        Item item =
            itemView.GetComponent<Item>();

        if (
            item == null ||
            item.rig == null
        )
            return;

        Debug.Log(
            "[Smart Zombies] ItemThrow: THROW START | " +
            $"Item={item.name} | " +
            $"ItemOwner={item.photonView.OwnerActorNr} | " +
            $"LocalActor={PhotonNetwork.LocalPlayer.ActorNumber} | " +
            $"IsMine={item.photonView.IsMine} | " +
            $"Velocity={velocity}"
        );

        // Colliders are restored before the item returns to Ground, and before the coroutine
        // gathers them to ignore the thrower.
        RestoreItemColliders();

        heldItem = null;
        throwRequested = false;

        pickupRequested = false;
        ClearPickupReservation();

        // A thrown item starts the longer 10s pickup cooldown instead of the 1s one.
        nextPickupTime =
            Time.time +
            PickupAfterThrowCooldown;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Pickup cooldown started | " +
            "10 seconds."
        );

        // Marks the item so neither the owner's scan nor the master's check accepts it again for
        // 5s.
        lastThrownItemViewID =
            itemViewID;

        lastThrownItemIgnoreUntil =
            Time.time +
            RecentlyThrownIgnoreTime;

        SetItemState(
            item,
            ItemState.Ground,
            null
        );

        // The sender's release point and rotation are applied on every client so all copies start
        // the flight from the same pose.
        item.transform.SetPositionAndRotation(
            position,
            rotation
        );

        item.rig.isKinematic = false;
        item.rig.useGravity = true;
        item.rig.linearVelocity = Vector3.zero;
        item.rig.angularVelocity = Vector3.zero;

        // Immediately cancel collisions between the item and the NPC itself, to prevent the thrown item from immediately colliding with the NPC that threw it.
        StartCoroutine(
            IgnoreZombieCollision(item)
        );

        // Synchronize the item's state across all clients holding it, so that its physics remain consistent.
        item.photonView.RPC(
            nameof(Item.RPC_SetThrownData),
            RpcTarget.All,
            zombieView.ViewID,
            1f
        );

        // Apply velocity only to the "item owner." This is because Unity's forces modify the Rigidbody on the owner's device first, and then propagate the result to other devices.
        if (item.photonView.IsMine)
        {
            item.rig.linearVelocity =
                velocity;

            item.rig.angularVelocity =
                Vector3.Cross(
                    velocity.normalized,
                    Vector3.up
                ) * 3f;

            Debug.Log(
                "[Smart Zombies] ItemThrow: " +
                $"VELOCITY APPLIED | " +
                $"Velocity={velocity}"
            );
        }
        else
        {
            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: " +
                $"VELOCITY NOT APPLIED! " +
                $"ItemOwner=" +
                $"{item.photonView.OwnerActorNr} | " +
                $"LocalActor=" +
                $"{PhotonNetwork.LocalPlayer.ActorNumber}"
            );
        }
    }

    /// <summary>
    /// Invokes Item's non-public state setter by reflection. It returns true only when the item
    /// reads back the requested state, and false on a missing method or an exception.
    /// </summary>
    private static bool SetItemState(
        Item item,
        ItemState state,
        Character holder = null
    )
    {
        if (item == null)
            return false;

        if (SetStateMethod == null)
        {
            Debug.LogError(
                "[Smart Zombies] ItemThrow: " +
                "Could not find Item.SetState!"
            );

            return false;
        }

        try
        {
            // The argument array must match the method's parameters in order: the state, then the
            // holder.
            SetStateMethod.Invoke(
                item,
                new object[]
                {
                    state,
                    holder
                }
            );

            return item.itemState == state;
        }
        catch (Exception error)
        {
            Debug.LogError(
                "[Smart Zombies] ItemThrow: " +
                "SetItemState failed: " +
                error
            );

            return false;
        }
    }

    // When the NPC briefly holds an item, turn off the item's colliders to prevent dragging due to clipping through walls or objects.
    private void DisableItemColliders(
        Item item
    )
    {
        // Passing true includes colliders on inactive children, so those are recorded and restored
        // as well.
        heldColliders =
            item.GetComponentsInChildren<Collider>(
                true
            );

        originalColliderStates =
            new bool[heldColliders.Length];

        for (
            int i = 0;
            i < heldColliders.Length;
            i++
        )
        {
            if (
                heldColliders[i] == null
            )
                continue;

            originalColliderStates[i] =
                heldColliders[i].enabled;

            heldColliders[i].enabled =
                false;
        }

        Debug.Log(
            "[Smart Zombies] ItemThrow: " +
            "Disabled held item colliders."
        );
    }

    // Restore the colliders to their original states before returning the items to the world.
    private void RestoreItemColliders()
    {
        // A second call returns at once because both arrays are null after the first. It is called
        // on destroy, on a lost item, on throw and on drop.
        if (
            heldColliders == null ||
            originalColliderStates == null
        )
            return;

        for (
            int i = 0;
            i < heldColliders.Length;
            i++
        )
        {
            if (
                heldColliders[i] == null
            )
                continue;

            heldColliders[i].enabled =
                originalColliderStates[i];
        }

        heldColliders = null;
        originalColliderStates = null;

        Debug.Log(
            "[Smart Zombies] ItemThrow: " +
            "Restored item colliders."
        );
    }

    // Disable collisions between the NPC's own colliders and the temporarily released item's colliders. Otherwise, the item might immediately collide with the NPC that just threw it.
    private IEnumerator IgnoreZombieCollision(
        Item item
    )
    {
        // Each item collider is paired with each character collider, so the cost is the product of
        // the two collider counts.
        if (
            character == null ||
            item == null
        )
            yield break;

        Collider[] itemColliders =
            item.GetComponentsInChildren<Collider>(
                true
            );

        Collider[] characterColliders =
            character.GetComponentsInChildren<Collider>(
                true
            );

        foreach (
            Collider itemCollider
            in itemColliders
        )
        {
            if (itemCollider == null)
                continue;

            foreach (
                Collider characterCollider
                in characterColliders
            )
            {
                if (
                    characterCollider == null
                )
                    continue;

                Physics.IgnoreCollision(
                    itemCollider,
                    characterCollider,
                    true
                );
            }
        }

        // After 0.6s every pair collides normally again. Colliders destroyed in the meantime
        // compare equal to null and are skipped.
        yield return new WaitForSeconds(
            SelfCollisionIgnoreTime
        );

        foreach (
            Collider itemCollider
            in itemColliders
        )
        {
            if (itemCollider == null)
                continue;

            foreach (
                Collider characterCollider
                in characterColliders
            )
            {
                if (
                    characterCollider == null
                )
                    continue;

                Physics.IgnoreCollision(
                    itemCollider,
                    characterCollider,
                    false
                );
            }
        }
    }

    // Handles dropping: releases the held item to the ground on every client, keeping the NPC's lower-body velocity on the item owner.
    [PunRPC]
    private void RPC_DropHeldItem(
        int itemViewID,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity
    )
    {
        // Runs on every client, the owner included. Each one releases its copy of the item at the
        // owner's pose.
        PhotonView itemView =
            PhotonNetwork.GetPhotonView(
                itemViewID
            );

        if (itemView == null)
            return;

        Item item =
            itemView.GetComponent<Item>();

        if (
            item == null ||
            item.rig == null
        )
            return;

        // A client holding a different item ignores the drop. A client holding nothing still
        // places and releases the item.
        if (
            heldItem != null &&
            heldItem.photonView != null &&
            heldItem.photonView.ViewID !=
            itemViewID
        )
        {
            return;
        }

        RestoreItemColliders();

        heldItem = null;
        throwRequested = false;

        pickupRequested = false;
        ClearPickupReservation();

        // Drops use the short 1s pickup cooldown, unlike throws.
        nextPickupTime =
            Time.time + PickupCooldown;

        SetItemState(
            item,
            ItemState.Ground,
            null
        );

        item.transform.SetPositionAndRotation(
            position,
            rotation
        );

        item.rig.isKinematic = false;
        item.rig.useGravity = true;
        item.rig.linearVelocity = Vector3.zero;
        item.rig.angularVelocity = Vector3.zero;

        // Only the item's owner applies the hip velocity. Other clients leave the item at rest,
        // since its motion comes from the owner.
        if (
            item.photonView.IsMine
        )
        {
            item.rig.linearVelocity =
                velocity;
        }

        Debug.Log(
            "[Smart Zombies] ItemThrow: " +
            "Item dropped because NPC fell | " +
            $"Item={item.name} | " +
            $"Velocity={velocity}"
        );
    }
}
