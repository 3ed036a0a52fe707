// Stand-in for the host game's items and creatures: items lying on the ground or held, banana
// peels and jellyfish that make characters slip, beetles that bonk, condors that carry, frogs that
// lick, spiders that drop and grab, and venus flytraps that bite. Each acts on the characters in
// Character.AllCharacters, as the game's creatures do, and calls the same methods the game calls.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Most creatures decide on one client (the owner, the master client, or the client whose own
/// character is involved) and send their effect as an RPC to all clients, so every copy applies the
/// same fall, grab or release; the beetle and the frog instead call Fall directly on that one
/// client. TriggerEntries stands in for engine trigger events: the jellyfish, the spider trigger
/// and the flytrap each keep their own set of colliders already inside, and get back only the new
/// overlaps. Beetle reuses Mob's shared loop of targeting every half second, walking up to the
/// target and attacking after a cooldown, and changes only which targets count and what an attack
/// does. An item on the ground is snapped onto the highest non-trigger collider top that lies under
/// its x–z position and at most half a unit above it.
/// </summary>
public enum ItemState { Ground, Held, InBackpack }

public class Item : MonoBehaviourPun
{
    public ItemState itemState = ItemState.Ground;
    public Rigidbody rig;
    public bool rightHandOnly;

    private void Awake() => rig = GetComponent<Rigidbody>();

    private void SetState(ItemState state, Character holder)
    {
        itemState = state;
        if (rig != null) rig.isKinematic = state == ItemState.Held;
    }

    [PunRPC]
    public void RPC_SetThrownData(int throwerViewID, float throwCharge) { }

    private void FixedUpdate()
    {
        // Items on the ground come to rest on what lies under them.
        if (itemState != ItemState.Ground || rig == null || rig.isKinematic) return;
        float ground = float.NegativeInfinity;
        foreach (Collider c in FindObjectsOfType<Collider>())
        {
            if (c.isTrigger || c.GetComponentInParent<Character>() != null || c.GetComponentInParent<Item>() != null) continue;
            Bounds b = c.bounds;
            Vector3 p = transform.position;
            if (p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z && b.max.y <= p.y + 0.5f) ground = Mathf.Max(ground, b.max.y);
        }
        if (transform.position.y <= ground && rig.linearVelocity.y <= 0f)
        {
            transform.position = new Vector3(transform.position.x, ground, transform.position.z);
            rig.linearVelocity = Vector3.zero;
        }
    }
}

/// <summary>Finds the colliders that came to overlap a trigger since the last call, as the engine's OnTriggerEnter would.</summary>
internal static class TriggerEntries
{
    internal static List<Collider> Entered(Collider trigger, HashSet<Collider> inside)
    {
        List<Collider> entered = new List<Collider>();
        HashSet<Collider> now = new HashSet<Collider>();
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
        {
            if (c == trigger || !c.enabled || c.gameObject == trigger.gameObject) continue;
            Bounds a = trigger.bounds, b = c.bounds;
            if (a.min.x > b.max.x || b.min.x > a.max.x || a.min.y > b.max.y || b.min.y > a.max.y || a.min.z > b.max.z || b.min.z > a.max.z) continue;
            now.Add(c);
            if (!inside.Contains(c)) entered.Add(c);
        }
        inside.Clear();
        inside.UnionWith(now);
        return entered;
    }
}

public class BananaPeel : MonoBehaviourPun
{
    public SFX_Instance[] slipSFX = { new SFX_Instance() };

    private void Update()
    {
        Item item = GetComponent<Item>();
        if (item == null || item.itemState != ItemState.Ground) return;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || !c.IsLocal || !c.data.isGrounded || c.data.fallSeconds > 0f) continue;
            if ((c.Center - transform.position).sqrMagnitude > 1f || c.data.avarageVelocity.magnitude < 1.5f) continue;
            photonView.RPC(nameof(RPCA_TriggerBanana), RpcTarget.All, c.photonView.ViewID);
            break;
        }
    }

    [PunRPC]
    public void RPCA_TriggerBanana(int viewID)
    {
        Character character = PhotonView.Find(viewID)?.GetComponent<Character>();
        if (character == null) return;
        character.RPCA_Fall(2f, 0f);
        foreach (SFX_Instance sfx in slipSFX) sfx.Play(transform.position);
    }
}

public class Mob : MonoBehaviourPun
{
    public Character target;
    public float targetRange = 20f, attackRange = 1.5f, attackCooldown = 2f, speed = 3f;
    private float sinceTargeting, sinceAttack = 10f;

    protected virtual bool TargetValid(Character target) => target != null && !target.data.dead;

    /// <summary>Picks the nearest valid character in range.</summary>
    private void Targeting()
    {
        target = null;
        float best = targetRange;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || !TargetValid(c)) continue;
            float d = Vector3.Distance(c.Center, transform.position);
            if (d <= best) { best = d; target = c; }
        }
    }

    protected virtual void Attack(Character character) { }

    private void Update()
    {
        if (!photonView.IsMine) return;
        sinceTargeting += Time.deltaTime;
        sinceAttack += Time.deltaTime;
        if (sinceTargeting > 0.5f) { sinceTargeting = 0f; Targeting(); }
        if (target == null) return;
        Vector3 toTarget = Zorro.Core.Util.ZeroY(target.Center - transform.position);
        if (toTarget.sqrMagnitude > 0.0001f) transform.forward = toTarget.normalized;
        if (toTarget.magnitude > attackRange) transform.position += toTarget.normalized * speed * Time.deltaTime;
        else if (sinceAttack > attackCooldown) { sinceAttack = 0f; Attack(target); }
    }
}

public class Beetle : Mob
{
    public Vector2 allBeetlesIgnoreAfterAttackTime = new Vector2(3f, 6f);
    public float ragdollTime = 1.5f, bonkForce = 500f, bonkForceUp = 300f, bonkRange = 2f;
    public Transform bonkPoint;

    private void Awake() => bonkPoint = transform;

    protected override bool TargetValid(Character target) => base.TargetValid(target) && !target.data.fullyPassedOut;

    protected override void Attack(Character character) => InflictAttack(character);

    private void InflictAttack(Character character)
    {
        character.Fall(ragdollTime, 0f);
        character.AddForceAtPosition(transform.forward * bonkForce + transform.up * bonkForceUp, bonkPoint.position, bonkRange);
    }
}

public class Condor : MonoBehaviourPun
{
    public enum CondorState { Idle, Hunting, Carrying, Win }
    public enum CondorActionType { Grab, Drop, Dead }

    public PhotonView view;
    public float scanRange = 30f, speed = 8f, carryTime = 4f, carryHeight = 15f;
    private CondorState _state;
    private Character _targetChar;
    private float sinceScan, sinceGrab;

    private void Awake() => view = GetComponent<PhotonView>();

    private void Scan()
    {
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || c.data.dead || c.photonView == null || Vector3.Distance(c.Center, transform.position) > scanRange) continue;
            _targetChar = c;
            _state = CondorState.Hunting;
            return;
        }
    }

    private void FixedUpdate()
    {
        if (!view.IsMine) return;
        float dt = Time.fixedDeltaTime;
        switch (_state)
        {
            case CondorState.Idle:
                sinceScan += dt;
                if (sinceScan > 1f) { sinceScan = 0f; Scan(); }
                break;
            case CondorState.Hunting:
                if (_targetChar == null || _targetChar.data.dead) { _state = CondorState.Idle; break; }
                transform.position += Vector3.ClampMagnitude(_targetChar.Center - transform.position, speed * dt);
                if (Vector3.Distance(transform.position, _targetChar.Center) < 1f) view.RPC(nameof(RPCA_CondorAction), RpcTarget.All, _targetChar.photonView, CondorActionType.Grab);
                break;
            case CondorState.Carrying:
                sinceGrab += dt;
                transform.position += Vector3.up * (carryHeight / carryTime) * dt;
                _targetChar.transform.position = transform.position - Vector3.up;
                if (sinceGrab > carryTime) view.RPC(nameof(RPCA_CondorAction), RpcTarget.All, _targetChar.photonView, CondorActionType.Drop);
                break;
        }
    }

    [PunRPC]
    public void RPCA_CondorAction(PhotonView targetView, CondorActionType action)
    {
        Character character = targetView?.GetComponent<Character>();
        switch (action)
        {
            case CondorActionType.Grab:
                _state = CondorState.Carrying;
                sinceGrab = 0f;
                character.data.carrierCondor = this;
                break;
            case CondorActionType.Drop:
                // A drop from the carry height is deadly; the condor has won.
                character.data.carrierCondor = null;
                character.RPCA_Fall(3f, 0f);
                character.RPCA_Die();
                _state = CondorState.Win;
                break;
            case CondorActionType.Dead:
                _state = CondorState.Idle;
                _targetChar = null;
                break;
        }
    }
}

public class FrogTongue : MonoBehaviourPun
{
    public float range = 6f;
    public Character hitCharacter;
    private float sinceCheck;

    private void Update()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        sinceCheck += Time.deltaTime;
        if (sinceCheck < 0.5f) return;
        sinceCheck = 0f;
        CheckAllCharacters();
    }

    /// <summary>Licks the nearest living character in range, knocking it over.</summary>
    private void CheckAllCharacters()
    {
        hitCharacter = null;
        float best = range;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || c.data.dead) continue;
            float d = Vector3.Distance(c.Center, transform.position);
            if (d <= best) { best = d; hitCharacter = c; }
        }
        if (hitCharacter != null && hitCharacter.data.fallSeconds <= 0f) hitCharacter.Fall(1f, 0f);
    }
}

public class TriggerRelay : MonoBehaviour
{
    private PhotonView view;

    private void Awake() => view = GetComponent<PhotonView>();

    [PunRPC]
    public void RPCA_TriggerWithTarget(int childIndex, int targetID) =>
        transform.GetChild(childIndex).GetComponent<SlipperyJellyfish>().Trigger(targetID);
}

public class SlipperyJellyfish : MonoBehaviour
{
    public SFX_Instance[] slipSFX = { new SFX_Instance() };
    private TriggerRelay relay;
    private readonly HashSet<Collider> inside = new HashSet<Collider>();

    private void Awake() => relay = GetComponentInParent<TriggerRelay>();

    private void Update()
    {
        foreach (Collider other in TriggerEntries.Entered(GetComponent<Collider>(), inside)) OnTriggerEnter(other);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character) || !character.IsLocal) return;
        relay.GetComponent<PhotonView>().RPC(nameof(TriggerRelay.RPCA_TriggerWithTarget), RpcTarget.All, transform.GetSiblingIndex(), character.photonView.ViewID);
    }

    public void Trigger(int targetID)
    {
        Character character = PhotonView.Find(targetID)?.GetComponent<Character>();
        if (character == null) return;
        character.RPCA_Fall(2f, 0f);
        foreach (SFX_Instance sfx in slipSFX) sfx.Play(transform.position);
    }
}

public class Spider : MonoBehaviourPun
{
    public enum EnemyState { Idle, Hunting, Grabbing }

    public EnemyState spiderState = EnemyState.Hunting;
    public bool isCulled;
    public Transform startPoint;
    public Character heldCharacter;
    public float holdTime = 10f, cullRange = 60f;
    private float _stunnedTime;
    private float sinceScan, sinceGrab;

    private void Awake() => startPoint = transform;

    private void Update()
    {
        if (!photonView.IsMine) return;
        _stunnedTime = Mathf.Max(0f, _stunnedTime - Time.deltaTime);
        if (spiderState == EnemyState.Hunting)
        {
            sinceScan += Time.deltaTime;
            if (sinceScan > 0.5f) { sinceScan = 0f; Scan(); }
        }
        else if (spiderState == EnemyState.Grabbing)
        {
            sinceGrab += Time.deltaTime;
            if (heldCharacter != null) heldCharacter.transform.position = transform.position - Vector3.up;
            if (sinceGrab > holdTime) photonView.RPC(nameof(RPCA_LetGo), RpcTarget.All);
        }
    }

    private void UpdateCulled()
    {
        isCulled = !Character.AllCharacters.Exists(c => c != null && c.IsPlayerControlled && Vector3.Distance(c.Center, transform.position) < cullRange);
    }

    private RaycastHit GetHit()
    {
        Physics.Raycast(startPoint.position, Vector3.down, out RaycastHit hit, 30f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        return hit;
    }

    /// <summary>Looks straight down for a character and drops onto it.</summary>
    public void Scan()
    {
        UpdateCulled();
        if (isCulled || _stunnedTime > 0f) return;
        RaycastHit hit = GetHit();
        if (!hit.transform || !CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out Character character) || character.data.dead) return;
        photonView.RPC(nameof(RPCA_DropSpider), RpcTarget.All, character.photonView, Vector3.Distance(startPoint.position, hit.point));
    }

    public void GrabCharacter(PhotonView characterView) =>
        photonView.RPC(nameof(RPCA_GrabCharacter), RpcTarget.All, characterView);

    [PunRPC]
    public void RPCA_DropSpider(PhotonView characterView, float distance)
    {
        transform.position += Vector3.down * Mathf.Max(0f, distance - 1f);
        if (photonView.IsMine) GrabCharacter(characterView);
    }

    [PunRPC]
    public void RPCA_GrabCharacter(PhotonView characterView)
    {
        heldCharacter = characterView.GetComponent<Character>();
        heldCharacter.refs.afflictions.isStruggling = true;
        spiderState = EnemyState.Grabbing;
        sinceGrab = 0f;
    }

    [PunRPC]
    public void RPCA_LetGo()
    {
        if (heldCharacter != null) heldCharacter.refs.afflictions.isStruggling = false;
        heldCharacter = null;
        spiderState = EnemyState.Hunting;
        _stunnedTime = 2f;
    }
}

public class SpiderTrigger : MonoBehaviour
{
    public Spider spider;
    private readonly HashSet<Collider> inside = new HashSet<Collider>();

    private void Awake() => spider = GetComponentInParent<Spider>();

    private void Update()
    {
        foreach (Collider other in TriggerEntries.Entered(GetComponent<Collider>(), inside)) OnTriggerEnter(other);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.attachedRigidbody == null || !CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character)) return;
        if (!spider.photonView.IsMine || character.data.dead || character.refs.afflictions.isStruggling) return;
        spider.GrabCharacter(character.photonView);
    }
}

public class CollisionModifier : MonoBehaviour { }

public class VenusFlyTrap : MonoBehaviourPun
{
    public PhotonView view;
    public float holdTime = 10f;
    private Character _targetPlayer;
    private float sinceBite;
    private readonly HashSet<Collider> inside = new HashSet<Collider>();

    private void Awake() => view = GetComponent<PhotonView>();

    private void FixedUpdate()
    {
        if (!view.IsMine) return;
        if (_targetPlayer != null)
        {
            sinceBite += Time.fixedDeltaTime;
            _targetPlayer.transform.position = transform.position;
            if (sinceBite > holdTime) view.RPC(nameof(RPC_LetGo), RpcTarget.All);
            return;
        }
        foreach (Collider other in TriggerEntries.Entered(GetComponent<Collider>(), inside))
        {
            if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character)) continue;
            OnCollide(character, GetComponent<CollisionModifier>(), new Collision { collider = other }, character.GetBodypart(BodypartType.Foot_R));
        }
    }

    /// <summary>Something stepped into the trap: it bites whoever stepped in when it holds no one.</summary>
    public void OnCollide(Character character, CollisionModifier modifier, Collision collision, Bodypart bodypart)
    {
        if (_targetPlayer != null || character.data.dead || !view.IsMine) return;
        view.RPC(nameof(RPC_BitePlayer), RpcTarget.All, character.photonView);
    }

    [PunRPC]
    public void RPC_BitePlayer(PhotonView characterView)
    {
        _targetPlayer = characterView.GetComponent<Character>();
        _targetPlayer.RPCA_Fall(1f, 0f);
        sinceBite = 0f;
    }

    [PunRPC]
    public void RPC_LetGo() => _targetPlayer = null;
}
