// Stand-in for the host game's character: a body with one rigidbody and box collider that walks by
// its input facing its look direction (a 50 kg body), stands on colliders below it (other characters too), climbs walls it walks into, falls as a ragdoll for
// fallSeconds and can die. Players, bots and zombies all use it.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip, Torso, Head, Hand_R, Hand_L, Foot_R, Foot_L }

/// <summary>The game's own player node (not Photon's Player).</summary>
public class Player : MonoBehaviour { }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;
}

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isGrounded = true, isSprinting, isReaching;
    public bool isClimbing, isRopeClimbing, isVineClimbing;
    public float fallSeconds, currentRagdollControll = 1f, sinceClimbJump = 10f, sinceGrabFriend = 10f;
    public float sinceStandOnPlayer = 10f, currentStamina = 1f;
    public Vector3 lookDirection = Vector3.forward, lookDirection_Flat = Vector3.forward;
    public Vector3 climbNormal, climbPos, avarageVelocity;
    public Item currentItem;
    public Character lastStoodOnPlayer;
    public Condor carrierCondor;
    public ClimbHandle currentClimbHandle;
}

public class ClimbHandle : MonoBehaviour { }

public class CharacterInput
{
    public Vector2 movementInput;
    public bool sprintIsPressed, jumpWasPressed, crouchIsPressed;
}

public class CharacterRagdoll
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
    public bool kinematic;
    public void ToggleKinematic(bool value) { kinematic = value; foreach (Bodypart part in partDict.Values) part.Rig.isKinematic = value; }

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider == null ? null : collider.GetComponentInParent<Character>();
        return character != null;
    }
}

public class CharacterAnimations
{
    public float forceSpeed = 1f;
    public void ResetForceSpeed() => forceSpeed = 1f;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns }
    public bool isStruggling;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
}

public class CharacterRefs
{
    public CharacterRagdoll ragdoll = new CharacterRagdoll();
    public CharacterAnimations animations = new CharacterAnimations();
    public CharacterAfflictions afflictions;
    public Animator animator;
    public CharacterClimbing climbing;
    public CharacterGrabbing grabbing;
    public CharacterMovement movement;
    public CharacterItems items;
}

public static class GlobalEvents
{
    public static Action<Character, float> OnCharacterFell;
    public static Action<Character> OnCharacterPassedOut;
}

public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public bool isBot;
    public bool warping;
    public CharacterData data = new CharacterData();
    public CharacterInput input = new CharacterInput();
    public CharacterRefs refs = new CharacterRefs();
    public float walkSpeed = 3f, sprintSpeed = 6f, climbSpeed = 2f;

    public Player player => GetComponent<Player>();
    public bool isZombie => GetComponent<MushroomZombie>() != null;
    public bool IsPlayerControlled => !isBot && !isZombie;
    public bool IsLocal => IsPlayerControlled && photonView != null && photonView.IsMine;
    // The centre of mass sits low, half a metre above the feet.
    public Vector3 Center => transform.position + Vector3.up * 0.5f;
    public Vector3 VirtualCenter => Center;
    public Vector3 Head => transform.position + Vector3.up * 1.7f;
    public Rigidbody Rig => GetComponent<Rigidbody>();

    private Vector3 lastPosition;

    private void Awake()
    {
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.animator = GetComponentInChildren<Animator>();
        refs.climbing = GetComponent<CharacterClimbing>();
        refs.grabbing = GetComponent<CharacterGrabbing>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.items = GetComponent<CharacterItems>();
        Rig.mass = 50f;
        // Every body part is a child at its height on the standing body and moves with the character's one rigidbody.
        foreach (BodypartType type in Enum.GetValues(typeof(BodypartType)))
        {
            GameObject partObject = new GameObject(type.ToString());
            partObject.transform.SetParent(transform, false);
            partObject.transform.localPosition = PartOffset(type);
            Bodypart part = partObject.AddComponent<Bodypart>();
            part.partType = type;
            part.Rig = partObject.AddComponent<Rigidbody>();
            part.Rig.jointedTo = Rig;
            refs.ragdoll.partDict[type] = part;
        }
        lastPosition = transform.position;
    }

    private static Vector3 PartOffset(BodypartType type) => type switch
    {
        BodypartType.Hip => new Vector3(0f, 1f, 0f),
        BodypartType.Torso => new Vector3(0f, 1.3f, 0f),
        BodypartType.Head => new Vector3(0f, 1.7f, 0f),
        BodypartType.Hand_R => new Vector3(0.4f, 1.2f, 0.2f),
        BodypartType.Hand_L => new Vector3(-0.4f, 1.2f, 0.2f),
        BodypartType.Foot_R => new Vector3(0.15f, 0.1f, 0f),
        _ => new Vector3(-0.15f, 0.1f, 0f),
    };

    private void Start()
    {
        // NPC zombies are kept out of the list the game's creatures pick targets from.
        if (!isZombie && !AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (IsPlayerControlled && IsLocal && localCharacter == null) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void Update()
    {
        data.sinceClimbJump += Time.deltaTime;
        data.sinceGrabFriend += Time.deltaTime;
        data.sinceStandOnPlayer += Time.deltaTime;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Rigidbody rig = Rig;
        if (data.fallSeconds > 0f)
        {
            data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt);
            data.currentRagdollControll = 0f;
            // A fallen body slides to a stop on the ground.
            if (data.isGrounded) rig.linearVelocity = new Vector3(rig.linearVelocity.x, 0f, rig.linearVelocity.z) * Mathf.Max(0f, 1f - dt * 5f);
        }
        else if (!data.dead && !data.passedOut)
        {
            data.currentRagdollControll = 1f;
            refs.movement?.SetMovementState();
            if (data.isClimbing) refs.climbing?.ClimbStep(dt);
            else Walk(rig);
        }
        if (data.isClimbing && data.fallSeconds <= 0f) rig.linearVelocity = Vector3.zero;
        rig.useGravity = !data.isClimbing;
        StandOnGround(rig);
        data.avarageVelocity = (transform.position - lastPosition) / dt;
        lastPosition = transform.position;
        input.jumpWasPressed = false;
    }

    private void Walk(Rigidbody rig)
    {
        Vector3 flat = data.lookDirection_Flat.sqrMagnitude > 0.001f ? data.lookDirection_Flat.normalized : Vector3.forward;
        transform.rotation = Quaternion.LookRotation(flat);
        Vector3 right = Vector3.Cross(Vector3.up, flat);
        Vector3 move = flat * input.movementInput.y + right * input.movementInput.x;
        data.isSprinting = input.sprintIsPressed && move.sqrMagnitude > 0.01f;
        float speed = input.crouchIsPressed ? walkSpeed * 0.5f : data.isSprinting ? sprintSpeed : walkSpeed;
        Vector3 velocity = Vector3.ClampMagnitude(move, 1f) * speed;
        if (data.isGrounded) rig.linearVelocity = new Vector3(velocity.x, rig.linearVelocity.y, velocity.z);
        if (input.jumpWasPressed && data.isGrounded) rig.AddForce(Vector3.up * 5f, ForceMode.VelocityChange);
        // Walking into a wall starts a climb on it.
        if (move.sqrMagnitude > 0.01f && refs.climbing != null && refs.climbing.TryStartClimb(move.normalized)) rig.linearVelocity = Vector3.zero;
    }

    /// <summary>Height of the highest collider top under the body's footprint, or -infinity; another character's
    /// body counts (half of it while crouching) and is returned as the character stood on.</summary>
    private float GroundHeight(Vector3 at, out Character stoodOn)
    {
        float best = float.NegativeInfinity;
        stoodOn = null;
        Vector3 half = GetComponent<Collider>() is Collider own ? own.bounds.extents : Vector3.zero;
        foreach (Collider c in FindObjectsOfType<Collider>())
        {
            Character other = c.GetComponentInParent<Character>();
            if (!c.enabled || c.isTrigger || other == this) continue;
            Bounds b = c.bounds;
            float top = other != null && other.input.crouchIsPressed ? b.center.y : b.max.y;
            if (at.x < b.min.x - half.x || at.x > b.max.x + half.x || at.z < b.min.z - half.z || at.z > b.max.z + half.z) continue;
            if (top <= at.y + 0.5f && top > best) { best = top; stoodOn = other; }
        }
        return best;
    }

    private void StandOnGround(Rigidbody rig)
    {
        float ground = GroundHeight(transform.position, out Character stoodOn);
        data.isGrounded = !data.isClimbing && transform.position.y <= ground + 0.05f;
        if (data.isGrounded && rig.linearVelocity.y <= 0f)
        {
            transform.position = new Vector3(transform.position.x, ground, transform.position.z);
            rig.linearVelocity = new Vector3(rig.linearVelocity.x, 0f, rig.linearVelocity.z);
        }
        if (data.isGrounded && stoodOn != null) { data.lastStoodOnPlayer = stoodOn; data.sinceStandOnPlayer = 0f; }
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.isClimbing = false;
        GlobalEvents.OnCharacterFell?.Invoke(this, seconds);
    }

    internal void Fall(float seconds, float screenShake)
    {
        photonView.RPC(nameof(RPCA_Fall), RpcTarget.All, seconds, screenShake);
    }

    [PunRPC]
    public void RPCA_Die()
    {
        data.dead = true;
        data.isClimbing = false;
    }

    [PunRPC]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        if (Vector3.Distance(Center, position) <= radius + 1f) Rig.AddForce(force / 50f, ForceMode.VelocityChange);
    }

    internal void AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        photonView.RPC(nameof(RPCA_AddForceAtPosition), RpcTarget.All, force, position, radius);
    }

    private void DragTowards(Vector3 target, float force)
    {
        Vector3 direction = target - Center;
        if (direction.sqrMagnitude > 0.0001f) Rig.AddForce(direction.normalized * force * Time.fixedDeltaTime, ForceMode.VelocityChange);
    }

    private void LimitFalling()
    {
        Rigidbody rig = Rig;
        if (rig.linearVelocity.y < -2f) rig.linearVelocity = new Vector3(rig.linearVelocity.x, -2f, rig.linearVelocity.z);
    }

    private Rigidbody GetBodypartRig(BodypartType type) =>
        refs.ragdoll.partDict.TryGetValue(type, out Bodypart part) ? part.Rig : null;

    public Bodypart GetBodypart(BodypartType type) =>
        refs.ragdoll.partDict.TryGetValue(type, out Bodypart part) ? part : null;

    [PunRPC]
    public void RPCA_SetCrouch(bool crouch) => input.crouchIsPressed = crouch;

    [PunRPC]
    public void JumpRpc(bool isPalJump) => input.jumpWasPressed = true;
}

public class CharacterMovement : MonoBehaviour
{
    /// <summary>Picks walk, sprint or crouch from the character's input each physics step.</summary>
    public void SetMovementState()
    {
        Character character = GetComponent<Character>();
        character.data.isSprinting = character.input.sprintIsPressed && !character.input.crouchIsPressed;
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public Vector2 playerSlide;
    private Collider wall;
    private Vector3 steppedClimbPos;

    private bool AcceptableGrabAngle(Vector3 normal, Collider collider) =>
        collider != null && !collider.isTrigger && Vector3.Angle(normal, Vector3.up) > 50f;

    /// <summary>Starts a climb when a wall stands within half a unit in the walking direction.</summary>
    internal bool TryStartClimb(Vector3 direction)
    {
        Character character = GetComponent<Character>();
        Vector3 origin = transform.position + Vector3.up * 0.5f;
        if (!Physics.Raycast(origin, direction, out RaycastHit hit, 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
        if (hit.collider.GetComponentInParent<Character>() != null || !AcceptableGrabAngle(hit.normal, hit.collider)) return false;
        wall = hit.collider;
        character.data.isClimbing = true;
        character.data.climbNormal = hit.normal;
        character.data.climbPos = steppedClimbPos = hit.point;
        return true;
    }

    /// <summary>Moves up or sideways along the wall by input plus slide; leaves the wall at its top.</summary>
    internal void ClimbStep(float dt)
    {
        Character character = GetComponent<Character>();
        if (wall == null) { character.data.isClimbing = false; return; }
        Vector3 up = Vector3.up, side = Vector3.Cross(character.data.climbNormal, Vector3.up);
        Vector2 move = character.input.movementInput * character.climbSpeed + playerSlide;
        // A change made to climbPos since the last step (a pull by another script) moves the climber too.
        transform.position += (up * move.y + side * move.x) * dt + character.data.climbPos - steppedClimbPos;
        playerSlide *= Mathf.Max(0f, 1f - dt * 5f);
        character.data.climbPos = steppedClimbPos = transform.position;
        Bounds b = wall.bounds;
        if (transform.position.y >= b.max.y)
        {
            // Over the top: step onto it.
            transform.position = new Vector3(transform.position.x, b.max.y, transform.position.z) - character.data.climbNormal * 0.6f;
            character.data.isClimbing = false;
        }
        else if (transform.position.y <= b.min.y && move.y < 0f) character.data.isClimbing = false;
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    public bool isKickMode;
    public float extendReachDistance = 1.5f;

    public static bool TargetCanBeHelped(Character target, Vector3 from) =>
        target != null && !target.data.dead && target.data.isClimbing && Vector3.Distance(target.Center, from) < 4f;

    private void FixedUpdate()
    {
        Character character = GetComponent<Character>();
        character.data.isReaching = character.input.sprintIsPressed && character.input.movementInput.sqrMagnitude < 0.01f;
        if (isKickMode) KickCast();
    }

    /// <summary>Casts forward from the chest for a character to kick, returning the hit character's collider point.</summary>
    public void KickCast()
    {
        Character character = GetComponent<Character>();
        Vector3 origin = character.Center + character.data.lookDirection_Flat * 0.5f;
        if (!Physics.Raycast(origin, character.data.lookDirection_Flat, out RaycastHit hit, 1.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
        if (CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out Character kicked) && kicked != character)
            kicked.photonView.RPC(nameof(Character.RPCA_Fall), RpcTarget.All, 1f, 0f);
        isKickMode = false;
    }
}

public class CharacterItems : MonoBehaviour
{
    public bool subscribed;

    private void Start() => StartCoroutine(SubscribeRoutine());

    /// <summary>Waits for the character's player node, then marks the items subscribed to it.</summary>
    private IEnumerator SubscribeRoutine()
    {
        Character character = GetComponent<Character>();
        while (character.player == null) yield return null;
        subscribed = true;
    }
}

public static class PlayerHandler
{
    public static bool Exists => UnityEngine.Object.FindObjectOfType<Player>() != null;
}
