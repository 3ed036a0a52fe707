using UnityEngine;
using Photon.Pun;

/// <summary>
/// Acts only on NPC zombies. Scanning, throwing and dropping are decided on the zombie's PhotonView
/// owner, and the master client approves pickups. Pickup, throw and drop changes run on every
/// client through RPCs.
/// </summary>
public class SmartZombieItemThrow : MonoBehaviourPun
{
    private MushroomZombie zombie;
    private Character character;
    private PhotonView zombieView;

    private Item heldItem;
    private Collider[] heldColliders;
    private bool[] originalColliderStates;

    private float nextPickupTime;
    private float nextThrowTime;
    private float pickupRequestTime;
    private float heldSince;
    private float nextScanDebugTime;
    private float nextThrowDebugTime;

    private bool pickupRequested;
    private bool throwRequested;
    private bool pickupBlockedByFall;
    private float reservationExpiresAt;
    private float lastThrownItemIgnoreUntil;

    private const float PickupRadius = 3f;
    private const float PickupCooldown = 1f;
    private const float PickupRequestTimeout = 3f;
    private const float PickupReservationTimeout = 5f;

    private const float ThrowDelay = 2.5f;
    private const float ThrowCooldown = 2.5f;
    private const float PickupAfterThrowCooldown = 10f;

    private const float ThrowForce = 20f;
    private const float ThrowUpForce = 3f;
    private const float SelfCollisionIgnoreTime = 0.6f;
    private const float RecentlyThrownIgnoreTime = 5f;

    private const float RequiredThrowDistance = 9f;

    private const float LyingRagdollDotThreshold = 0.45f;
    private const float FallRecoveryDotThreshold = 0.6f;
    private const float FallRecoveryDelay = 0.75f;

    /// <summary>
    /// Negative means no upright streak is being timed.
    /// </summary>
    private float uprightSince = -1f;

    private const float PickupChance = 40f;

    /// <summary>
    /// -1 means no reservation. Only the master ever sets one.
    /// </summary>
    private int reservedItemViewID = -1;
    private int lastThrownItemViewID = -1;

    /// <summary>
    /// Item.SetState is non-public and reached through reflection. This is null when the method is
    /// not found, and SetItemState then does nothing.
    /// </summary>
    private static readonly System.Reflection.MethodInfo SetStateMethod =
    typeof(Item).GetMethod(
        "SetState",
        System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.NonPublic);

    private void Awake()
    {
        zombie = GetComponent<MushroomZombie>();
        character = GetComponent<Character>();
        zombieView = GetComponent<PhotonView>();

        GlobalEvents.OnCharacterFell += HandleCharacterFell;
        GlobalEvents.OnCharacterPassedOut += HandleCharacterPassedOut;

        Debug.Log("[Smart Zombies] ItemThrow: Component initialized.");
    }

    /// <summary>
    /// Static events keep a reference to the handler, so it is removed here. A held item's
    /// colliders are restored so it does not stay without collision.
    /// </summary>
    private void OnDestroy()
    {
        GlobalEvents.OnCharacterFell -= HandleCharacterFell;
        GlobalEvents.OnCharacterPassedOut -= HandleCharacterPassedOut;

        RestoreItemColliders();
    }

    private void HandleCharacterFell(Character fallenCharacter, float fallTime)
    {
        if (fallenCharacter != character)
            return;

        if (zombie == null || !zombie.isNPCZombie)
            return;

        // Only the owner reacts, so the drop RPC is sent once.
        if (zombieView == null || !zombieView.IsMine)
            return;

        // Pickups and throws stay blocked until UpdateFallRecovery sees the body upright for
        // FallRecoveryDelay.
        pickupBlockedByFall = true;
        uprightSince = -1f;

        Debug.Log("[Smart Zombies] ItemThrow: NPC fell. Pickup blocked.");

        DropHeldItem("Character fell");
    }

    private void HandleCharacterPassedOut(Character passedOutCharacter)
    {
        if (passedOutCharacter != character)
            return;

        if (zombie == null || !zombie.isNPCZombie)
            return;

        if (zombieView == null || !zombieView.IsMine)
            return;

        pickupBlockedByFall = true;
        uprightSince = -1f;

        Debug.Log("[Smart Zombies] ItemThrow: NPC passed out. Pickup blocked.");

        DropHeldItem("Character passed out");
    }

    /// <summary>
    /// Owner side: captures the item's pose and the hip velocity so the dropped item keeps the
    /// zombie's momentum, then broadcasts the drop.
    /// </summary>
    private void DropHeldItem(string reason)
    {
        if (heldItem == null || zombieView == null)
            return;

        if (heldItem.photonView == null)
            return;

        int itemID = heldItem.photonView.ViewID;
        Vector3 position = heldItem.transform.position;
        Quaternion rotation = heldItem.transform.rotation;

        Vector3 velocity = Vector3.zero;

        if (character != null)
        {
            var parts = character.refs.ragdoll.partDict;
            if (parts.TryGetValue(BodypartType.Hip, out Bodypart hip))
            {
                if (hip != null && hip.Rig != null)
                    velocity = hip.Rig.linearVelocity;
            }
        }

        Debug.Log($"[Smart Zombies] ItemThrow: {reason} | Dropping held item: {heldItem.name}");

        zombieView.RPC(
            "RPC_DropHeldItem",
            RpcTarget.All,
            itemID,
            position,
            rotation,
            velocity
        );
    }

    /// <summary>
    /// Only the owner of an NPC zombie runs the decision logic.
    /// </summary>
    private void Update()
    {
        if (zombie == null || character == null || zombieView == null)
            return;

        if (!zombie.isNPCZombie)
            return;

        if (!zombieView.IsMine)
            return;

        // A dead zombie drops its item and does nothing else.
        if (zombie.currentState == MushroomZombie.State.dead)
        {
            if (heldItem != null)
                DropHeldItem("NPC died");

            return;
        }

        UpdateFallRecovery();

        if (heldItem != null)
        {
            // The item left Held through something other than this component. Colliders are
            // restored, and pickup resumes after PickupCooldown.
            if (heldItem.itemState != ItemState.Held)
            {
                Debug.LogWarning("[Smart Zombies] ItemThrow: Held item was lost.");

                RestoreItemColliders();

                heldItem = null;
                throwRequested = false;
                nextPickupTime = Time.time + PickupCooldown;
            }
            else
            {
                // While an item is held no pickup is attempted. Throws wait while the zombie is
                // lying or fall-blocked.
                if (!IsPickupBlocked())
                    TryThrowItem();

                return;
            }
        }

        // If the master has not answered within PickupRequestTimeout seconds, the request is
        // cleared so scanning resumes.
        if (pickupRequested && Time.time - pickupRequestTime > PickupRequestTimeout)
        {
            Debug.LogWarning("[Smart Zombies] ItemThrow: Pickup request timed out.");

            pickupRequested = false;
            nextPickupTime = Time.time + PickupCooldown;
        }

        TryPickupItem();
    }

    private Transform GetBodypartTransform(BodypartType type)
    {
        if (character == null)
            return null;

        var parts = character.refs.ragdoll.partDict;

        if (!parts.TryGetValue(type, out Bodypart part))
            return null;

        if (part == null || part.Rig == null)
            return null;

        return part.Rig.transform;
    }

    /// <summary>
    /// Distances are measured from the hip, falling back to the character root and then to this
    /// object.
    /// </summary>
    private Vector3 GetPickupOrigin()
    {
        Transform hip = GetBodypartTransform(BodypartType.Hip);

        if (hip != null)
            return hip.position;

        if (character != null)
            return character.transform.position;

        return transform.position;
    }

    private Vector3 GetTargetVelocity(Character target)
    {
        var parts = target.refs.ragdoll.partDict;

        if (parts.TryGetValue(BodypartType.Hip, out Bodypart hip))
        {
            if (hip != null && hip.Rig != null)
                return hip.Rig.linearVelocity;
        }

        return Vector3.zero;
    }

    /// <summary>
    /// Aims at the torso body. Without one, it aims one unit above the character's root.
    /// </summary>
    private Vector3 GetTargetPosition(Character target)
    {
        var parts = target.refs.ragdoll.partDict;

        if (parts.TryGetValue(BodypartType.Torso, out Bodypart torso))
        {
            if (torso != null && torso.Rig != null)
                return torso.Rig.position;
        }

        return target.transform.position + Vector3.up;
    }

    private float GetTargetDistance(Character target)
    {
        return Vector3.Distance(
            GetPickupOrigin(),
            GetTargetPosition(target)
        );
    }

    /// <summary>
    /// The zombie counts as lying when the hip-to-head vector is more than about 63° from vertical
    /// (dot below 0.45). If a body part is missing, it counts as not lying.
    /// </summary>
    private bool IsLyingInRagdoll()
    {
        Transform head = GetBodypartTransform(BodypartType.Head);
        Transform hips = GetBodypartTransform(BodypartType.Hip);

        if (head == null || hips == null)
            return false;

        Vector3 up = (head.position - hips.position).normalized;

        float dot = Vector3.Dot(up, Vector3.up);

        return dot < LyingRagdollDotThreshold;
    }

    private bool IsPickupBlocked()
    {
        if (zombie == null || character == null)
            return true;

        if (zombie.currentState == MushroomZombie.State.dead)
            return true;

        if (pickupBlockedByFall)
            return true;

        if (IsLyingInRagdoll())
            return true;

        return false;
    }

    /// <summary>
    /// Lifts the fall block only after the hip-to-head vector stays within about 53° of vertical
    /// (dot ≥ 0.6) for FallRecoveryDelay seconds in a row. Any dip resets the timer. The lying
    /// threshold of 0.45 (about 63°) is lower, leaving a band between lying and recovered.
    /// </summary>
    private void UpdateFallRecovery()
    {
        if (!pickupBlockedByFall || character == null || zombie == null)
            return;

        if (zombie.currentState == MushroomZombie.State.dead)
        {
            uprightSince = -1f;
            return;
        }

        Transform head = GetBodypartTransform(BodypartType.Head);
        Transform hips = GetBodypartTransform(BodypartType.Hip);

        if (head == null || hips == null)
        {
            uprightSince = -1f;
            return;
        }

        Vector3 up = (head.position - hips.position).normalized;
        float dot = Vector3.Dot(up, Vector3.up);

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

        if (Time.time - uprightSince < FallRecoveryDelay)
            return;

        pickupBlockedByFall = false;
        uprightSince = -1f;

        Debug.Log("[Smart Zombies] ItemThrow: NPC recovered. Pickup enabled.");
    }

    /// <summary>
    /// Finds the world pose that puts the item's Hand_R child marker on the character's right hand.
    /// For two-handed items it also lines the Hand_R→Hand_L axis up with the character's hands.
    /// Returns false when a needed transform is missing or the frame is degenerate. position and
    /// rotation then keep the item's current pose.
    /// </summary>
    private bool TryCalculateHoldPose(
        Item item,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = item.transform.position;
        rotation = item.transform.rotation;

        Transform rightHand =
            GetBodypartTransform(BodypartType.Hand_R);

        if (rightHand == null)
            return false;

        // Transform.Find with a plain name searches direct children only. The marker's
        // localPosition is used as an offset in item space.
        Transform itemRightHand = item.transform.Find("Hand_R");

        if (itemRightHand == null)
        {
            Debug.LogError("[Smart Zombies] ItemThrow: Item has no Hand_R marker: " + item.name);
            return false;
        }

        if (item.rightHandOnly)
        {
            // Chosen so that rotation * marker.localRotation equals the hand rotation.
            rotation = rightHand.rotation * Quaternion.Inverse(itemRightHand.localRotation);

            // The marker offset is scaled by lossyScale and rotated into world space. Subtracting
            // it from the hand position lands the marker on the hand.
            Vector3 offsetOneHanded =
                Vector3.Scale(itemRightHand.localPosition, item.transform.lossyScale);

            position = rightHand.position - rotation * offsetOneHanded;

            return true;
        }

        Transform leftHand =
            GetBodypartTransform(BodypartType.Hand_L);

        Transform itemLeftHand = item.transform.Find("Hand_L");

        // If either left hand is missing, the item is placed one-handed.
        if (leftHand == null || itemLeftHand == null)
        {
            rotation = rightHand.rotation * Quaternion.Inverse(itemRightHand.localRotation);

            Vector3 offsetFallback =
                Vector3.Scale(itemRightHand.localPosition, item.transform.lossyScale);

            position = rightHand.position - rotation * offsetFallback;

            return true;
        }

        Vector3 itemHandDirectionLocal =
            itemLeftHand.localPosition - itemRightHand.localPosition;

        Vector3 characterHandDirectionWorld =
            leftHand.position - rightHand.position;

        // If either hand pair is under 0.01 units apart, there is no usable axis.
        if (
            itemHandDirectionLocal.sqrMagnitude < 0.0001f ||
            characterHandDirectionWorld.sqrMagnitude < 0.0001f
        )
        {
            return false;
        }

        // Each frame uses its hand axis as up. Its forward is the right-hand marker's forward,
        // projected perpendicular to that axis. LookRotation needs the two to be non-parallel,
        // which the next length check ensures.
        Vector3 itemForward =
            itemRightHand.localRotation * Vector3.forward;

        Vector3 characterForward =
            rightHand.forward;

        itemForward =
            Vector3.ProjectOnPlane(
                itemForward,
                itemHandDirectionLocal.normalized
            ).normalized;

        characterForward =
            Vector3.ProjectOnPlane(
                characterForward,
                characterHandDirectionWorld.normalized
            ).normalized;

        if (
            itemForward.sqrMagnitude < 0.0001f ||
            characterForward.sqrMagnitude < 0.0001f
        )
        {
            return false;
        }

        Quaternion itemFrame =
            Quaternion.LookRotation(
                itemForward,
                itemHandDirectionLocal.normalized
            );

        Quaternion characterFrame =
            Quaternion.LookRotation(
                characterForward,
                characterHandDirectionWorld.normalized
            );

        // Maps the item-space frame onto the world frame, so the item's hand axis lands on the
        // character's hand axis.
        rotation =
            characterFrame *
            Quaternion.Inverse(itemFrame);

        Vector3 localOffset =
            Vector3.Scale(itemRightHand.localPosition, item.transform.lossyScale);

        position =
            rightHand.position -
            rotation * localOffset;

        return true;
    }

    private bool RollPickupChance()
    {
        float roll = Random.Range(0f, 100f);
        bool passed = roll < PickupChance;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Pickup chance | " +
            $"Roll={roll:F1} | " +
            $"Chance={PickupChance}% | " +
            $"Result={(passed ? "SUCCESS" : "FAILED")}"
        );

        return passed;
    }

    private bool IsRecentlyThrownItem(Item item)
    {
        if (item == null || item.photonView == null)
            return false;

        return
            item.photonView.ViewID == lastThrownItemViewID &&
            Time.time < lastThrownItemIgnoreUntil;
    }

    /// <summary>
    /// Owner side: looks for the nearest Ground, non-kinematic item inside PickupRadius, then rolls
    /// PickupChance before asking the master.
    /// </summary>
    private void TryPickupItem()
    {
        if (pickupRequested)
            return;

        if (Time.time < nextPickupTime)
            return;

        if (character == null || zombieView == null)
            return;

        if (IsPickupBlocked())
            return;

        Item bestItem = null;
        // Starting at PickupRadius with a strict comparison means an item exactly at the radius is
        // counted as nearby but never chosen.
        float bestDistance = PickupRadius;

        int totalItems = 0;
        int groundItems = 0;
        int validItems = 0;
        int nearbyItems = 0;

        Vector3 pickupOrigin = GetPickupOrigin();

        for (int i = 0; i < Item.ALL_ITEMS.Count; i++)
        {
            Item item = Item.ALL_ITEMS[i];

            if (item == null)
                continue;

            totalItems++;

            float distance = Vector3.Distance(
                pickupOrigin,
                item.transform.position
            );

            if (distance <= PickupRadius)
                nearbyItems++;

            if (item.itemState != ItemState.Ground)
                continue;

            groundItems++;

            if (item.rig == null || item.photonView == null)
                continue;

            // Kinematic bodies are skipped; held items are made kinematic in RPC_PickupItem.
            if (item.rig.isKinematic)
                continue;

            if (IsRecentlyThrownItem(item))
                continue;

            validItems++;

            if (distance >= bestDistance)
                continue;

            bestDistance = distance;
            bestItem = item;
        }

        if (Time.time >= nextScanDebugTime)
        {
            nextScanDebugTime = Time.time + 3f;

            Debug.Log(
                "[Smart Zombies] ItemThrow: SCAN | " +
                $"Total={totalItems} | " +
                $"Ground={groundItems} | " +
                $"Valid={validItems} | " +
                $"Nearby={nearbyItems} | " +
                $"Nearest={(bestItem != null ? bestItem.name : "NONE")} | " +
                $"Distance={bestDistance:F2} | " +
                $"Origin={pickupOrigin} | " +
                $"Held={(heldItem != null ? heldItem.name : "NONE")}"
            );
        }

        if (bestItem == null)
            return;

        // A failed roll waits PickupCooldown, so a zombie beside an item gets one 40% chance about
        // every second.
        if (!RollPickupChance())
        {
            nextPickupTime = Time.time + PickupCooldown;
            return;
        }

        // Stays set until the master's approval or rejection arrives, or until the timeout in
        // Update clears it.
        pickupRequested = true;
        pickupRequestTime = Time.time;
        nextPickupTime = Time.time + PickupCooldown;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Requesting pickup: " +
            bestItem.name +
            " | Distance=" + bestDistance.ToString("F2")
        );

        zombieView.RPC(
            "RPC_RequestPickup",
            RpcTarget.MasterClient,
            bestItem.photonView.ViewID
        );
    }

    /// <summary>
    /// Runs only on the master client. It checks the item against its own view of the world and
    /// holds at most one reservation per zombie, so approvals cannot overlap.
    /// </summary>
    [PunRPC]
    private void RPC_RequestPickup(int itemViewID)
    {
        if (!PhotonNetwork.IsMasterClient)
            return;

        if (zombie == null || character == null || zombieView == null)
            return;

        if (!zombie.isNPCZombie || IsPickupBlocked() || heldItem != null)
        {
            RejectPickup();
            return;
        }

        // A reservation not cleared by RPC_PickupItem or a rejection lapses after
        // PickupReservationTimeout seconds.
        if (reservedItemViewID != -1 && Time.time >= reservationExpiresAt)
        {
            Debug.LogWarning("[Smart Zombies] ItemThrow: Expired pickup reservation released.");

            reservedItemViewID = -1;
        }

        if (reservedItemViewID != -1)
        {
            RejectPickup();
            return;
        }

        PhotonView view = PhotonNetwork.GetPhotonView(itemViewID);

        if (view == null)
        {
            RejectPickup();
            return;
        }

        Item item = view.GetComponent<Item>();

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

        if (IsRecentlyThrownItem(item))
        {
            RejectPickup();
            return;
        }

        float distance = Vector3.Distance(
            GetPickupOrigin(),
            item.transform.position
        );

        // Half a unit of slack over PickupRadius covers positions that differ between the
        // requesting owner and the master.
        if (distance > PickupRadius + 0.5f)
        {
            Debug.Log(
                "[Smart Zombies] ItemThrow: Master rejected pickup by distance. " +
                $"Distance={distance:F2}"
            );

            RejectPickup();
            return;
        }

        reservedItemViewID = itemViewID;
        reservationExpiresAt = Time.time + PickupReservationTimeout;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Master approved and reserved pickup: " +
            item.name
        );

        zombieView.RPC(
            "RPC_PickupItem",
            RpcTarget.All,
            itemViewID
        );
    }

    private void RejectPickup()
    {
        if (zombieView == null)
            return;

        zombieView.RPC(
            "RPC_PickupRejected",
            RpcTarget.All
        );
    }

    /// <summary>
    /// Runs on all clients. Only the owner's request flag and the master's reservation matter, but
    /// both are reset everywhere.
    /// </summary>
    [PunRPC]
    private void RPC_PickupRejected()
    {
        reservedItemViewID = -1;
        reservationExpiresAt = 0f;
        pickupRequested = false;
        nextPickupTime = Time.time + PickupCooldown;

        Debug.Log("[Smart Zombies] ItemThrow: Pickup rejected.");
    }

    /// <summary>
    /// Runs on every client, and each one marks the item Held and poses it locally. A repeat for
    /// the item already held is ignored.
    /// </summary>
    [PunRPC]
    private void RPC_PickupItem(int itemViewID)
    {
        if (character == null)
            return;

        if (heldItem != null)
        {
            if (heldItem.photonView != null)
            {
                if (heldItem.photonView.ViewID == itemViewID)
                    return;
            }

            Debug.LogWarning("[Smart Zombies] ItemThrow: Pickup RPC received while another item is held.");
            return;
        }

        PhotonView view = PhotonNetwork.GetPhotonView(itemViewID);

        if (view == null)
        {
            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        Item item = view.GetComponent<Item>();

        if (item == null || item.rig == null)
        {
            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        if (item.itemState != ItemState.Ground)
        {
            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: Pickup aborted. Item is no longer Ground: " +
                item.name +
                " | State=" +
                item.itemState
            );

            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        // The state is set before the pose is computed, so a pose failure can revert it to Ground.
        SetItemState(item, ItemState.Held, character);

        if (item.itemState != ItemState.Held)
        {
            Debug.LogError("[Smart Zombies] ItemThrow: Failed to set item state to Held: " + item.name);
            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        if (!TryCalculateHoldPose(
                item,
                out Vector3 holdPosition,
                out Quaternion holdRotation))
        {
            Debug.LogError("[Smart Zombies] ItemThrow: Could not calculate hold pose: " + item.name);

            SetItemState(item, ItemState.Ground);

            item.rig.isKinematic = false;
            item.rig.useGravity = true;

            ClearPickupReservation();
            pickupRequested = false;
            return;
        }

        // Velocities are cleared while the body is still dynamic. It then becomes kinematic with
        // gravity off, so only FixedUpdate moves it.
        item.rig.linearVelocity = Vector3.zero;
        item.rig.angularVelocity = Vector3.zero;
        item.rig.useGravity = false;
        item.rig.isKinematic = true;

        // With its colliders off, the carried item collides with nothing.
        DisableItemColliders(item);

        item.transform.SetPositionAndRotation(
            holdPosition,
            holdRotation
        );

        heldItem = item;
        heldSince = Time.time;
        pickupRequested = false;

        reservedItemViewID = -1;
        reservationExpiresAt = 0f;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Picked up: " +
            item.name +
            " | TwoHanded=" +
            (!item.rightHandOnly)
            + " | ItemOwner=" + item.photonView.OwnerActorNr
        );
    }

    private void ClearPickupReservation()
    {
        reservedItemViewID = -1;
        reservationExpiresAt = 0f;
    }

    /// <summary>
    /// Runs on every client, not only the owner, so each client keeps its copy of the held item on
    /// the hands. MovePosition and MoveRotation move the kinematic body with the physics step.
    /// </summary>
    private void FixedUpdate()
    {
        if (zombie == null || character == null)
            return;

        if (!zombie.isNPCZombie)
            return;

        if (heldItem == null || heldItem.rig == null)
            return;

        if (!TryCalculateHoldPose(
                heldItem,
                out Vector3 holdPosition,
                out Quaternion holdRotation))
        {
            return;
        }

        heldItem.rig.MovePosition(holdPosition);
        heldItem.rig.MoveRotation(holdRotation);
    }

    private bool TryThrowItem()
    {
        if (heldItem == null)
            return false;

        if (throwRequested)
            return false;

        if (Time.time < nextThrowTime)
            return false;

        if (character == null || zombie == null || zombieView == null)
            return false;

        if (zombie.currentState == MushroomZombie.State.dead)
            return false;

        if (IsPickupBlocked())
            return false;

        // The item must have been held for ThrowDelay seconds before any throw.
        if (Time.time - heldSince < ThrowDelay)
            return false;

        Character target = zombie.currentTarget;

        if (target == null)
            return false;

        float distance = GetTargetDistance(target);

        if (Time.time >= nextThrowDebugTime)
        {
            nextThrowDebugTime = Time.time + 1.0f;

            Debug.Log(
                "[Smart Zombies] ItemThrow: THROW CHECK | " +
                $"Target={target.name} | " +
                $"Distance={distance:F2} | " +
                $"RequiredDistance={RequiredThrowDistance} | " +
                $"Held={heldItem.name} | " +
                $"HeldTime={(Time.time - heldSince):F2}"
            );
        }

        // Throws happen only at targets farther than RequiredThrowDistance. A closer target leaves
        // the item held.
        if (distance <= RequiredThrowDistance)
            return false;

        if (heldItem.photonView == null || heldItem.rig == null)
            return false;

        Vector3 targetPosition =
            GetTargetPosition(target);

        Vector3 targetVelocity =
            GetTargetVelocity(target);

        Vector3 aimDirection =
            character.data.lookDirection.normalized;

        if (aimDirection.sqrMagnitude < 0.01f)
            aimDirection = character.transform.forward;

        // The release point is moved 0.9 units along the look direction. aimDirection only shifts
        // the origin; the launch direction comes from the solver.
        Vector3 throwOrigin =
            heldItem.transform.position +
            aimDirection * 0.9f;

        Vector3 throwVelocity = Vector3.zero;
        float flightTime = 0f;
        bool trajectorySolved = false;

        Vector3 predictedTargetPosition = targetPosition;

        const int trajectoryIterations = 4;

        // Each pass solves toward where the target will be after the previous pass's flight time.
        // The lead is always added to the current targetPosition, never to the last prediction. If
        // a pass fails, predictedTargetPosition keeps the last good prediction.
        for (int i = 0; i < trajectoryIterations; i++)
        {
            trajectorySolved = TrySolveBallisticVelocity(
                throwOrigin,
                predictedTargetPosition,
                ThrowForce,
                out throwVelocity,
                out flightTime
            );

            if (!trajectorySolved)
                break;

            predictedTargetPosition =
                targetPosition +
                targetVelocity * flightTime;
        }

        // On failure the solver has zeroed throwVelocity. It is replaced by a straight shot at the
        // last predicted position with a fixed upward lift.
        if (!trajectorySolved)
        {
            Vector3 fallbackDirection =
                predictedTargetPosition -
                throwOrigin;

            fallbackDirection = fallbackDirection.normalized;

            // Normalizing a zero vector gives zero, so this catches an origin that coincides with
            // the target.
            if (fallbackDirection.sqrMagnitude < 0.01f)
                return false;

            throwVelocity =
                (fallbackDirection * ThrowForce) +
                Vector3.up * ThrowUpForce;

            flightTime = 0f;
        }

        distance =
            GetTargetDistance(target);

        if (distance <= RequiredThrowDistance)
        {
            Debug.Log(
                "[Smart Zombies] ItemThrow: Throw cancelled. " +
                $"Target is too close: {distance:F2}m"
            );

            return false;
        }

        Quaternion rotation = heldItem.transform.rotation;
        int itemViewID = heldItem.photonView.ViewID;

        // Blocks sending another throw until RPC_ThrowItem runs here and clears the flag.
        throwRequested = true;
        nextThrowTime = Time.time + ThrowCooldown;

        Debug.Log(
            "[Smart Zombies] ItemThrow: AIM | " +
            $"Target={target.name} | " +
            $"Distance={distance:F2} | " +
            $"TargetPosition={targetPosition} | " +
            $"TargetVelocity={targetVelocity} | " +
            $"FlightTime={flightTime:F2} | " +
            $"Velocity={throwVelocity}"
        );

        zombieView.RPC(
            "RPC_ThrowItem",
            RpcTarget.All,
            itemViewID,
            throwOrigin,
            rotation,
            throwVelocity
        );

        return true;
    }

    private bool TrySolveBallisticVelocity(
        Vector3 origin,
        Vector3 target,
        float speed,
        out Vector3 velocity,
        out float flightTime)
    {
        velocity = Vector3.zero;
        flightTime = 0f;

        Vector3 delta = target - origin;
        Vector3 gravity = Physics.gravity;

        // Solves |delta - g*T/2|² = speed²*T for T, the squared flight time. This is the quadratic
        // 0.25|g|²T² - (delta·g + speed²)T + |delta|² = 0. Example: delta (10,0,0), g (0,-9.81,0),
        // speed 20 gives a ≈ 24.06, b = -400, c = 100.
        float a = 0.25f * gravity.sqrMagnitude;
        float b = -(
            Vector3.Dot(delta, gravity) +
            speed * speed
        );
        float c = delta.sqrMagnitude;

        // With zero gravity a is zero and the quadratic degenerates, so no solve is attempted.
        if (Mathf.Abs(a) < 0.000001f)
            return false;

        float discriminant = (b * b) - (4f * a * c);

        // A negative discriminant means the target cannot be reached at this launch speed.
        if (discriminant < 0f)
            return false;

        float sqrt = Mathf.Sqrt(discriminant);

        float t1 = (-b - sqrt) / (2f * a);
        float t2 = (-b + sqrt) / (2f * a);

        // The smaller positive root is kept, which gives the flatter, shorter flight. In the
        // example the roots are T ≈ 0.254 and ≈ 16.4, so T ≈ 0.254 is chosen.
        float selectedTime = float.MaxValue;

        if (t1 > 0f)
            selectedTime = t1;

        if (t2 > 0f && t2 < selectedTime)
            selectedTime = t2;

        if (selectedTime == float.MaxValue)
            return false;

        // selectedTime is the squared flight time and is only converted to seconds here. In the
        // example flightTime ≈ 0.504 s.
        flightTime = Mathf.Sqrt(selectedTime);

        if (flightTime <= 0.001f)
            return false;

        // This launch velocity puts the ballistic path through the target after flightTime, and
        // its length equals speed. In the example it is about (19.86, 2.47, 0), length 20.
        velocity = (delta - (0.5f * gravity * selectedTime)) / flightTime;

        return true;
    }

    [PunRPC]
    private void RPC_ThrowItem(
        int itemViewID,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity)
    {
        if (character == null || zombieView == null)
            return;

        PhotonView view =
            PhotonNetwork.GetPhotonView(itemViewID);

        if (view == null)
            return;

        Item item = view.GetComponent<Item>();

        if (item == null || item.rig == null)
            return;

        Debug.Log(
            "[Smart Zombies] ItemThrow: THROW START | " +
            $"Item={item.name} | " +
            $"ItemOwner={item.photonView.OwnerActorNr} | " +
            $"LocalActor={PhotonNetwork.LocalPlayer.ActorNumber} | " +
            $"IsMine={item.photonView.IsMine} | " +
            $"Velocity={velocity}"
        );

        // Colliders come back before physics resumes on the item.
        RestoreItemColliders();

        heldItem = null;
        throwRequested = false;
        pickupRequested = false;
        ClearPickupReservation();

        // The zombie waits PickupAfterThrowCooldown seconds before its next pickup attempt.
        nextPickupTime = Time.time + PickupAfterThrowCooldown;
        Debug.Log("[Smart Zombies] ItemThrow: Pickup cooldown started | 10 seconds.");

        // Scans and the master skip this item for RecentlyThrownIgnoreTime seconds.
        lastThrownItemViewID = itemViewID;
        lastThrownItemIgnoreUntil = Time.time + RecentlyThrownIgnoreTime;

        SetItemState(item, ItemState.Ground);

        item.transform.SetPositionAndRotation(
            position,
            rotation
        );

        item.rig.isKinematic = false;
        item.rig.useGravity = true;
        item.rig.linearVelocity = Vector3.zero;
        item.rig.angularVelocity = Vector3.zero;

        // The item starts next to the zombie. Collisions between its colliders and the zombie's
        // are ignored for SelfCollisionIgnoreTime seconds.
        StartCoroutine(
            IgnoreZombieCollision(item)
        );

        item.photonView.RPC(
            "RPC_SetThrownData",
            RpcTarget.All,
            zombieView.ViewID,
            1f
        );

        // Every client has zeroed the item's motion. Only the item's PhotonView owner applies the
        // launch velocity; other clients log a warning.
        if (item.photonView.IsMine)
        {
            item.rig.linearVelocity =
                velocity;

            // The spin axis is horizontal and perpendicular to the flight. It is about 3 rad/s for
            // a level throw and zero for a vertical one.
            item.rig.angularVelocity =
                Vector3.Cross(
                    velocity.normalized,
                    Vector3.up
                ) * 3f;

            Debug.Log(
                "[Smart Zombies] ItemThrow: VELOCITY APPLIED | " +
                $"Velocity={velocity}"
            );
        }
        else
        {
            Debug.LogWarning(
                "[Smart Zombies] ItemThrow: VELOCITY NOT APPLIED! " +
                $"ItemOwner={item.photonView.OwnerActorNr} | " +
                $"LocalActor={PhotonNetwork.LocalPlayer.ActorNumber}"
            );
        }
    }

    /// <summary>
    /// Returns true only when the item reports the requested state afterwards. Exceptions from the
    /// reflected call are logged and returned as false.
    /// </summary>
    private static bool SetItemState(
        Item item,
        ItemState state,
        Character holder = null)
    {
        if (item == null)
            return false;

        if (SetStateMethod == null)
        {
            Debug.LogError("[Smart Zombies] ItemThrow: Could not find Item.SetState!");
            return false;
        }

        try
        {
            SetStateMethod.Invoke(item, new object[]
            {
                state,
                holder
            });

            return item.itemState == state;
        }
        catch (System.Exception ex)
        {
            Debug.LogError("[Smart Zombies] ItemThrow: SetItemState failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Records each collider's enabled flag, including those on inactive children.
    /// RestoreItemColliders then puts back the original states instead of enabling everything. Only
    /// one set is stored at a time.
    /// </summary>
    private void DisableItemColliders(Item item)
    {
        heldColliders =
            item.GetComponentsInChildren<Collider>(true);

        originalColliderStates =
            new bool[heldColliders.Length];

        for (int i = 0; i < heldColliders.Length; i++)
        {
            if (heldColliders[i] == null)
                continue;

            originalColliderStates[i] =
                heldColliders[i].enabled;

            heldColliders[i].enabled = false;
        }

        Debug.Log(
            "[Smart Zombies] ItemThrow: Disabled held item colliders."
        );
    }

    /// <summary>
    /// Does nothing when no set is stored, and forgets the set after restoring, so repeated calls
    /// have no effect.
    /// </summary>
    private void RestoreItemColliders()
    {
        if (heldColliders == null ||
            originalColliderStates == null)
        {
            return;
        }

        for (int i = 0; i < heldColliders.Length; i++)
        {
            if (heldColliders[i] == null)
                continue;

            heldColliders[i].enabled =
                originalColliderStates[i];
        }

        heldColliders = null;
        originalColliderStates = null;

        Debug.Log(
            "[Smart Zombies] ItemThrow: Restored item colliders."
        );
    }

    /// <summary>
    /// Runs on all clients. A drop for an item other than the one held here is ignored. If nothing
    /// is held here, the item is still released.
    /// </summary>
    [PunRPC]
    private void RPC_DropHeldItem(int itemViewID, Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        PhotonView view = PhotonNetwork.GetPhotonView(itemViewID);

        if (view == null)
            return;

        Item item = view.GetComponent<Item>();

        if (item == null || item.rig == null)
            return;

        if (heldItem != null && heldItem.photonView != null)
        {
            if (heldItem.photonView.ViewID != itemViewID)
                return;
        }

        RestoreItemColliders();

        heldItem = null;
        throwRequested = false;
        pickupRequested = false;
        ClearPickupReservation();
        nextPickupTime = Time.time + PickupCooldown;

        SetItemState(item, ItemState.Ground);

        item.transform.SetPositionAndRotation(
            position,
            rotation
        );

        item.rig.isKinematic = false;
        item.rig.useGravity = true;
        item.rig.linearVelocity = Vector3.zero;
        item.rig.angularVelocity = Vector3.zero;

        // Only the item's owner gives it the zombie's hip velocity. Other clients leave it at
        // rest.
        if (item.photonView.IsMine)
        {
            item.rig.linearVelocity = velocity;
        }

        Debug.Log(
            "[Smart Zombies] ItemThrow: Item dropped because NPC fell | " +
            $"Item={item.name} | Velocity={velocity}"
        );
    }

    private System.Collections.IEnumerator IgnoreZombieCollision(Item item)
    {
        if (character == null || item == null)
            yield break;

        Collider[] itemColliders =
            item.GetComponentsInChildren<Collider>(true);

        Collider[] zombieColliders =
            character.GetComponentsInChildren<Collider>(true);

        foreach (Collider itemCollider in itemColliders)
        {
            if (itemCollider == null)
                continue;

            foreach (Collider zombieCollider in zombieColliders)
            {
                if (zombieCollider == null)
                    continue;

                Physics.IgnoreCollision(itemCollider, zombieCollider, true);
            }
        }

        yield return new WaitForSeconds(SelfCollisionIgnoreTime);

        foreach (Collider itemCollider in itemColliders)
        {
            if (itemCollider == null)
                continue;

            foreach (Collider zombieCollider in zombieColliders)
            {
                if (zombieCollider == null)
                    continue;

                Physics.IgnoreCollision(itemCollider, zombieCollider, false);
            }
        }
    }
}
