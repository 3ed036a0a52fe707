// Stand-in for the host game's mushroom zombie and its manager: a zombie that sleeps, wakes when a
// player comes near, wanders, picks the nearest player in sight, chases, follows climbers, lunges,
// recovers, regains control after a fall, dies and is removed when no longer needed.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// A state machine that runs in Update on the owning client only, though its two timers count on
/// every client. Each frame it first clears movement and sprint input, so the zombie stands still
/// unless the current state writes input through WalkTowards or ClimbTowards, and a fall outside
/// sleeping or lunging sends it to RegainingControl. Sleeping wakes on a player within wakeRange,
/// Wandering rescans once a second, and the chase states share Chase, which switches among Normal,
/// FOLLOW, ReadyToClimb and INVESTIGATE and starts a lunge within lungeRange. Setting currentState
/// always restarts sinceStateChange, which the timed states read. The zombie destroys itself over
/// the network after ten seconds dead, or when players exist but none is within disableRange.
/// ZombieManager lists the zombies as they register on Awake and deregister on destroy.
/// </summary>
public class MushroomZombie : MonoBehaviourPun
{
    public enum State { Sleeping, Wandering, Normal, FOLLOW, INVESTIGATE, ReadyToClimb, Lunging, Recovering, RegainingControl, Eating, Grabbed, Stunned, Dead }

    public bool isNPCZombie;
    public Character currentTarget;
    public float sinceLookForTarget;
    public float sightRange = 40f, wakeRange = 8f, lungeRange = 2.5f, disableRange = 300f;

    private Character character;
    private State state = State.Sleeping;
    private float sinceStateChange;
    private Vector3 lastSeenTargetPosition;
    private Vector3 wanderPoint;

    public State currentState
    {
        get => state;
        set { state = value; sinceStateChange = 0f; }
    }

    private void Awake()
    {
        character = GetComponent<Character>();
        ZombieManager.Instance?.RegisterZombie(this);
    }

    private void Start() => StartSleeping();

    private void OnDestroy() => ZombieManager.Instance?.DeRegisterZombie(this);

    private void Update()
    {
        sinceStateChange += Time.deltaTime;
        sinceLookForTarget += Time.deltaTime;
        if (!photonView.IsMine) return;
        if (ReadyToDisable()) { DestroyZombie(); return; }
        if (state == State.Dead) return;
        if (character.data.dead) { Die(); return; }
        character.input.movementInput = Vector2.zero;
        character.input.sprintIsPressed = false;
        if (character.data.fallSeconds > 0f && state != State.Sleeping && state != State.Lunging)
        {
            currentState = State.RegainingControl;
            return;
        }

        switch (state)
        {
            case State.Sleeping:
                Character near = FindNearestPlayer(wakeRange);
                if (near != null) { WakeUp(); SetCurrentTarget(near, 0f); StartChasing(); }
                break;
            case State.Wandering:
                if (sinceLookForTarget > 1f)
                {
                    sinceLookForTarget = 0f;
                    Character seen = FindNearestPlayer(sightRange);
                    if (seen != null) { SetCurrentTarget(seen, 0f); StartChasing(); break; }
                }
                if (Vector3.Distance(transform.position, wanderPoint) < 1f) PickWanderPoint();
                WalkTowards(wanderPoint, 0.5f, false, false, false);
                break;
            case State.Normal:
            case State.FOLLOW:
            case State.INVESTIGATE:
            case State.ReadyToClimb:
                Chase();
                break;
            case State.Lunging:
                DoLunging();
                break;
            case State.Recovering:
                if (sinceStateChange > 1.5f) StartChasing();
                break;
            case State.RegainingControl:
                if (character.data.fallSeconds <= 0f && sinceStateChange > 0.5f) StartChasing();
                break;
            case State.Eating:
            case State.Grabbed:
            case State.Stunned:
                if (sinceStateChange > 3f) currentState = State.RegainingControl;
                break;
        }
    }

    private void Chase()
    {
        if (currentTarget == null || currentTarget.data.dead) { StartIdle(); return; }
        float distance = Vector3.Distance(character.Center, currentTarget.Center);
        if (distance <= sightRange) lastSeenTargetPosition = currentTarget.Center;
        if (distance > sightRange)
        {
            // Lost sight: go to where the target was last seen, then give up.
            if (state != State.INVESTIGATE) currentState = State.INVESTIGATE;
            if (sinceStateChange > 10f) { StartIdle(); return; }
            WalkTowards(lastSeenTargetPosition, 1f, false, true, false);
            return;
        }
        if (currentTarget.data.isClimbing || currentTarget.Center.y > character.Center.y + 2f)
        {
            if (state != State.FOLLOW && state != State.ReadyToClimb) currentState = State.FOLLOW;
            if (character.data.isClimbing) { ClimbTowards(currentTarget.Center, 1f); return; }
            if (state == State.FOLLOW && Vector3.Distance(Util.ZeroY(character.Center), Util.ZeroY(currentTarget.Center)) < 1.5f) currentState = State.ReadyToClimb;
        }
        else if (state != State.Normal) currentState = State.Normal;
        if (state == State.Normal && distance < lungeRange && character.data.isGrounded)
        {
            currentState = State.Lunging;
            return;
        }
        WalkTowards(currentTarget.Center, 1f, distance > 10f, true, false);
    }

    private Character FindNearestPlayer(float range)
    {
        Character best = null;
        float bestDistance = range;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || !c.IsPlayerControlled || c.data.dead || c.data.fullyPassedOut) continue;
            float d = Vector3.Distance(c.Center, character.Center);
            if (d <= bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }

    private void PickWanderPoint()
    {
        Vector2 offset = Random.insideUnitCircle * 8f;
        wanderPoint = transform.position + new Vector3(offset.x, 0f, offset.y);
    }

    public void StartSleeping()
    {
        currentState = State.Sleeping;
        character.data.passedOut = true;
        character.refs.animations.forceSpeed = 0f;
        character.refs.ragdoll.ToggleKinematic(true);
    }

    private void WakeUp()
    {
        character.data.passedOut = false;
        character.refs.animations.ResetForceSpeed();
        character.refs.ragdoll.ToggleKinematic(false);
    }

    private void StartIdle()
    {
        currentTarget = null;
        PickWanderPoint();
        currentState = State.Wandering;
    }

    private void StartChasing()
    {
        if (currentTarget == null) currentTarget = FindNearestPlayer(sightRange);
        if (currentTarget == null) { StartIdle(); return; }
        currentState = State.Normal;
    }

    private void SetCurrentTarget(Character target, float forceTime)
    {
        currentTarget = target;
        sinceLookForTarget = -forceTime;
        lastSeenTargetPosition = target.Center;
    }

    private void LookAt(Vector3 position)
    {
        Vector3 direction = position - character.Center;
        if (direction.sqrMagnitude < 0.0001f) return;
        character.data.lookDirection = direction.normalized;
        Vector3 flat = Util.ZeroY(direction);
        if (flat.sqrMagnitude > 0.0001f) character.data.lookDirection_Flat = flat.normalized;
    }

    private void WalkTowards(Vector3 position, float speed, bool sprint, bool allowClimb, bool forceSprint)
    {
        LookAt(position);
        character.input.movementInput = new Vector2(0f, speed);
        character.input.sprintIsPressed = sprint || forceSprint;
    }

    private void ClimbTowards(Vector3 position, float speed)
    {
        LookAt(position);
        Vector3 direction = (position - character.Center).normalized;
        Vector3 side = Vector3.Cross(character.data.climbNormal, Vector3.up);
        character.input.movementInput = new Vector2(Vector3.Dot(direction, side), Mathf.Max(0.5f, direction.y)) * speed;
    }

    /// <summary>Jumps at the target once, bites it on contact, and ends the lunge after a second.</summary>
    private void DoLunging()
    {
        if (currentTarget == null) { PushState(); return; }
        LookAt(currentTarget.Center);
        if (sinceStateChange <= Time.deltaTime)
            character.Rig.AddForce(character.data.lookDirection_Flat * 6f + Vector3.up * 2f, ForceMode.VelocityChange);
        if (Vector3.Distance(character.Center, currentTarget.Center) < 1.2f)
        {
            currentTarget.photonView.RPC(nameof(Character.RPCA_Fall), RpcTarget.All, 2f, 0f);
            currentState = State.Eating;
            return;
        }
        if (sinceStateChange > 1f) PushState();
    }

    /// <summary>Moves the lunge on to its recovery.</summary>
    private void PushState() => currentState = State.Recovering;

    private void Die()
    {
        currentState = State.Dead;
        character.RPCA_Die();
    }

    /// <summary>Dead for ten seconds, or no living player within disableRange.</summary>
    private bool ReadyToDisable()
    {
        if (state == State.Dead) return sinceStateChange > 10f;
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.IsPlayerControlled && Vector3.Distance(c.Center, character.Center) < disableRange) return false;
        return Character.AllCharacters.Exists(c => c != null && c.IsPlayerControlled);
    }

    public void DestroyZombie() => PhotonNetwork.Destroy(gameObject);

    [PunRPC]
    public void RPC_SpawnSkelly()
    {
        GameObject skelly = new GameObject("Skelly");
        skelly.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }
}

public class ZombieManager : MonoBehaviour
{
    public static ZombieManager Instance;
    public List<MushroomZombie> zombies = new List<MushroomZombie>();

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void RegisterZombie(MushroomZombie zombie) { if (!zombies.Contains(zombie)) zombies.Add(zombie); }
    public void DeRegisterZombie(MushroomZombie zombie) => zombies.Remove(zombie);
}
