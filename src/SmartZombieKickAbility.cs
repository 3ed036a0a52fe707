/*
 * Harmony postfixes give each MushroomZombie a SmartZombieKick on Awake and call its
 * AfterZombieUpdate after every Update. On the client that owns the zombie, AfterZombieUpdate acts
 * only while the zombie is Lunging. It walks or climbs the zombie toward the nearest player, and
 * within kick range it sends RPC_ApplyKick to all clients. Each client plays the trigger and
 * voice, waits, rechecks target and range, then plays the impact. Only the target's owner applies
 * Fall and the push force. A static set of live components is shared so any instance can count the
 * zombies around a target.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MivaRo.SmartZombies;

[HarmonyPatch(typeof(MushroomZombie), "Awake")]
internal static class SmartZombieKickAwakePatch
{
    private static void Postfix(MushroomZombie __instance)
    {
        if (__instance == null)
            return;

        // The check stops a repeated Awake from adding a second component.
        if (__instance.GetComponent<SmartZombieKick>() == null)
            __instance.gameObject.AddComponent<SmartZombieKick>();
    }
}

[HarmonyPatch(typeof(MushroomZombie), "Update")]
internal static class SmartZombieKickUpdatePatch
{
    /// <summary>
    /// Running after Update means the kick logic reads the state Update has just set this frame.
    /// </summary>
    private static void Postfix(MushroomZombie __instance)
    {
        if (__instance == null)
            return;

        SmartZombieKick kick = __instance.GetComponent<SmartZombieKick>();
        if (kick != null)
            kick.AfterZombieUpdate();
    }
}

internal class SmartZombieKick : MonoBehaviourPun
{
    /// <summary>
    /// Added in Awake and removed in OnDestroy. CountNearbyZombies walks this set, so destroyed
    /// zombies drop out of crowd counts.
    /// </summary>
    private static readonly HashSet<SmartZombieKick> ActiveZombies =
        new HashSet<SmartZombieKick>();

    /// <summary>
    /// Static, but FindZombieKickAudio replaces it with a fresh two-slot array on every Awake. Slot
    /// 0 and slot 1 hold the two voice clips.
    /// </summary>
    private static AudioClip[] zombieKickVoices;
    private static AudioClip kickImpactClip;

    /// <summary>
    /// Compared against the 3D center-to-center distance, both when deciding to kick and again when
    /// the impact lands.
    /// </summary>
    private const float KickRange = 2.8f;
    private const float KickFallTime = 1.5f;
    private const float HorizontalForce = 150f;
    private const float VerticalForce = 80f;
    private const float ForceRadius = 2f;
    /// <summary>
    /// Seconds between firing the trigger and the impact checks, which gives the animation time to
    /// reach the hit.
    /// </summary>
    private const float KickImpactDelay = 0.45f;
    private const string KickTrigger = "Kick";
    /// <summary>
    /// Together with CrowdRadius: four or more NPC zombies within 3.5 of the target cancel the
    /// kick. The kicking zombie is not excluded from the count.
    /// </summary>
    private const int RequiredZombiesForCrowd = 4;
    private const float CrowdRadius = 3.5f;

    /// <summary>
    /// These are null when no method with this exact signature exists. Callers then skip the call.
    /// </summary>
    private static readonly MethodInfo ClimbTowardsMethod =
        AccessTools.Method(
            typeof(MushroomZombie),
            "ClimbTowards",
            new[] { typeof(Vector3), typeof(float) });

    private static readonly MethodInfo WalkTowardsMethod =
        AccessTools.Method(
            typeof(MushroomZombie),
            "WalkTowards",
            new[]
            {
            typeof(Vector3),
            typeof(float),
            typeof(bool),
            typeof(bool),
            typeof(bool)
            });

    private static readonly MethodInfo FallMethod =
        AccessTools.Method(
            typeof(Character),
            "Fall",
            new[] { typeof(float), typeof(float) });

    private MushroomZombie zombie;
    private Character zombieCharacter;
    private Animator zombieAnimator;
    /// <summary>
    /// Set when the kick RPC is sent. Cleared whenever the zombie leaves Lunging or kicking is
    /// switched off, so each Lunging stretch sends at most one kick.
    /// </summary>
    private bool kickedThisRecovery;

    private void OnDestroy()
    {
        ActiveZombies.Remove(this);
    }

    private int CountNearbyZombies(Character target)
    {
        int count = 0;

        foreach (SmartZombieKick other in ActiveZombies)
        {
            // The Unity null check also skips components whose objects were destroyed but are
            // still in the set.
            if (other == null || other.zombie == null || other.zombieCharacter == null)
                continue;

            if (!other.zombie.isNPCZombie)
                continue;

            if (other.zombieCharacter.data.dead)
                continue;

            // Full 3D distance, so zombies on a ledge above the player still count if their
            // centers are within 3.5.
            float distance = Vector3.Distance(
                other.zombieCharacter.Center,
                target.Center);

            if (distance <= CrowdRadius)
                count++;
        }

        return count;
    }

    private bool IsPlayerSurrounded(Character target)
    {
        return CountNearbyZombies(target) >= RequiredZombiesForCrowd;
    }

    private void FindZombieKickAudio()
    {
        // Scans every loaded clip by exact name. If names repeat, the last match wins. Clips not
        // found stay null, and the log line reports which ones loaded.
        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();

        zombieKickVoices = new AudioClip[2];

        foreach (AudioClip clip in clips)
        {
            if (clip == null)
                continue;

            switch (clip.name)
            {
                case "Au_Voice_Zombie_KnockedOut1":
                    zombieKickVoices[0] = clip;
                    break;

                case "Au_Voice_Zombie_KnockedOut2":
                    zombieKickVoices[1] = clip;
                    break;

                case "Au_DMG_Bodyhit_3":
                    kickImpactClip = clip;
                    break;
            }
        }

        Debug.Log(
            "[Smart Zombies] Kick audio loaded: " +
            $"Voice 1: {zombieKickVoices[0] != null}, " +
            $"Voice 2: {zombieKickVoices[1] != null}, " +
            $"Impact: {kickImpactClip != null}");
    }

    /// <summary>
    /// Registers the component even when the animator or Character is missing; AfterZombieUpdate
    /// and the RPC check those for null themselves.
    /// </summary>
    private void Awake()
    {
        FindZombieKickAudio();

        zombie = GetComponent<MushroomZombie>();
        zombieCharacter = GetComponent<Character>();

        if (zombieCharacter != null && zombieCharacter.refs != null)
        {
            zombieAnimator = zombieCharacter.refs.animator;
        }

        if (zombieAnimator == null)
        {
            Debug.LogError("[Smart Zombies] Zombie Animator not found!");
        }

        if (FallMethod == null)
        {
            Debug.LogError("[Smart Zombies] Could not find Character.Fall!");
        }

        ActiveZombies.Add(this);

        Debug.Log("[Smart Zombies] Kick component registered: " + name);
    }

    public void AfterZombieUpdate()
    {
        if (zombie == null || zombieCharacter == null)
            return;

        // Resetting here lets a lunge already in progress kick once the setting is turned back on.
        if (!ZombieModeSettings.ActiveData.kicking)
        {
            kickedThisRecovery = false;
            return;
        }

        // Only the owner drives movement and sends the kick. Other clients receive the kick
        // through the RPC.
        if (!photonView.IsMine)
            return;

        if (zombie.currentState != MushroomZombie.State.Lunging)
        {
            kickedThisRecovery = false;
            return;
        }

        if (kickedThisRecovery)
            return;

        bool knockedOutOrFalling =
            zombieCharacter.data.fallSeconds > 0f ||
            zombieCharacter.data.passedOut ||
            zombieCharacter.data.fullyPassedOut;

        // The flag stays false here, so the zombie can still kick later in the same Lunging
        // stretch once it is back up.
        if (knockedOutOrFalling)
            return;

        Character player = FindNearestPlayer();

        if (player == null)
        {
            zombieCharacter.input.movementInput = Vector2.zero;
            return;
        }

        if (IsPlayerSurrounded(player))
        {
            zombieCharacter.input.movementInput = Vector2.zero;
            zombieCharacter.input.sprintIsPressed = false;
            return;
        }

        // The 3D length decides kick range, while the flattened vector sets the push direction.
        Vector3 toPlayer = player.Center - zombieCharacter.Center;
        float distance = toPlayer.magnitude;

        Vector3 horizontalDirection = toPlayer;
        horizontalDirection.y = 0f;

        // A climbing zombie only climbs toward the head and never kicks; the RPC and the impact
        // also refuse to act while it climbs.
        if (zombieCharacter.data.isClimbing || zombieCharacter.data.isRopeClimbing)
        {
            if (ClimbTowardsMethod != null)
            {
                ClimbTowardsMethod.Invoke(
                    zombie,
                    new object[] { player.Head, 1.2f });
            }

            return;
        }

        if (distance <= KickRange)
        {
            zombieCharacter.input.movementInput = Vector2.zero;
            zombieCharacter.input.sprintIsPressed = false;

            Vector3 direction;

            // When the player is almost straight above or below (horizontal length under about
            // 0.03), normalizing would be unstable, so the zombie's facing direction is used
            // instead.
            if (horizontalDirection.sqrMagnitude > 0.001f)
            {
                direction = horizontalDirection.normalized;
            }
            else
            {
                direction = zombieCharacter.transform.forward;
            }

            // Set before the RPC so later frames in this stretch return early even before the RPC
            // arrives.
            kickedThisRecovery = true;

            // The integer overload excludes the max, giving 0 or 1. Choosing it here makes every
            // client play the same voice.
            int voiceIndex = UnityEngine.Random.Range(0, 2);

            // RpcTarget.All includes this client, so the owner runs RPC_ApplyKick too.
            photonView.RPC(
                "RPC_ApplyKick",
                RpcTarget.All,
                player.photonView.ViewID,
                direction,
                voiceIndex);

            return;
        }

        if (WalkTowardsMethod != null)
        {
            WalkTowardsMethod.Invoke(
                zombie,
                new object[] { player.Head, 1.2f, true, true, true });
        }
    }

    /// <summary>
    /// Ranks by horizontal squared distance and ignores height. Example: player A is 2 across and
    /// 10 up (4), player B is 3 across on level ground (9), so A wins. A is then about 10.2 away in
    /// 3D, beyond KickRange, so the zombie walks. On a tie, the first player found is kept.
    /// </summary>
    private Character FindNearestPlayer()
    {
        Character nearest = null;
        float nearestSqrDistance = float.MaxValue;

        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character == zombieCharacter)
                continue;

            if (character.isBot || character.isZombie || character.data.dead)
                continue;

            if (character.data.fullyPassedOut)
                continue;

            if (character.photonView == null)
                continue;

            Vector3 offset = character.Center - zombieCharacter.Center;
            offset.y = 0f;

            float sqrDistance = offset.sqrMagnitude;

            if (sqrDistance >= nearestSqrDistance)
                continue;

            nearestSqrDistance = sqrDistance;
            nearest = character;
        }

        return nearest;
    }

    private void PlayRandomZombieKickVoice(int voiceIndex)
    {
        // Indices outside the array are ignored.
        if (voiceIndex < 0 || voiceIndex >= zombieKickVoices.Length)
            return;

        AudioClip clip = zombieKickVoices[voiceIndex];

        if (clip == null)
        {
            Debug.LogWarning(
                "[Smart Zombies] Zombie kick voice not loaded: " +
                voiceIndex);
            return;
        }

        GameObject soundObject = new GameObject("ZombieKickVoice");
        soundObject.transform.position = zombieCharacter.Center;

        AudioSource source = soundObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = 1f;
        source.spatialBlend = 1f;
        source.minDistance = 1f;
        source.maxDistance = 30f;

        source.Play();

        // The temporary 3D audio object is destroyed 0.2 s after the clip ends.
        UnityEngine.Object.Destroy(
            soundObject,
            clip.length + 0.2f);
    }

    private void PlayKickImpactSound(Character target)
    {
        if (kickImpactClip == null)
        {
            Debug.LogError("[Smart Zombies] Au_DMG_Bodyhit_3 not found!");
            return;
        }

        GameObject soundObject = new GameObject("ZombieKickImpactSound");
        // Placed at the target rather than the zombie, so the hit is heard where the player is.
        soundObject.transform.position = target.Center;

        AudioSource source = soundObject.AddComponent<AudioSource>();
        source.clip = kickImpactClip;
        source.volume = 1f;
        source.spatialBlend = 1f;
        source.minDistance = 1f;
        source.maxDistance = 30f;

        source.Play();

        UnityEngine.Object.Destroy(
            soundObject,
            kickImpactClip.length + 0.2f);
    }

    /// <summary>
    /// Runs on every client, and each client rechecks the setting, target, climbing and crowd
    /// against its own view of the game.
    /// </summary>
    [PunRPC]
    private void RPC_ApplyKick(
        int targetViewID,
        Vector3 direction,
        int voiceIndex)
    {
        if (!ZombieModeSettings.ActiveData.kicking)
            return;

        PhotonView targetPhotonView = PhotonNetwork.GetPhotonView(targetViewID);

        if (targetPhotonView == null)
            return;

        Character target = targetPhotonView.GetComponent<Character>();

        if (target == null ||
            target.data.dead ||
            target.data.fullyPassedOut)
        {
            return;
        }

        if (zombieCharacter == null ||
            zombieCharacter.data.isClimbing ||
            zombieCharacter.data.isRopeClimbing)
        {
            return;
        }

        if (IsPlayerSurrounded(target))
        {
            Debug.Log(
                "[Smart Zombies] Kick cancelled: " +
                "player is surrounded by 4 or more zombies.");
            return;
        }

        // Retries the lookup in case the animator was not yet assigned when Awake ran.
        if (zombieAnimator == null &&
            zombieCharacter != null &&
            zombieCharacter.refs != null)
        {
            zombieAnimator = zombieCharacter.refs.animator;
        }

        if (zombieAnimator != null)
        {
            bool hasKickTrigger = false;

            // The trigger and voice fire only if the controller has a Trigger named "Kick". The
            // impact is scheduled either way.
            foreach (AnimatorControllerParameter parameter in zombieAnimator.parameters)
            {
                if (parameter.name == KickTrigger &&
                    parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    hasKickTrigger = true;
                    break;
                }
            }

            if (hasKickTrigger)
            {
                // Clearing any pending trigger first makes this call fire the kick exactly once.
                zombieAnimator.ResetTrigger(KickTrigger);
                zombieAnimator.SetTrigger(KickTrigger);
                PlayRandomZombieKickVoice(voiceIndex);
            }
            else
            {
                Debug.LogWarning("[Smart Zombies] Kick Trigger not found!");
            }
        }

        // The coroutine lives on this component, so destroying the zombie during the delay cancels
        // the impact.
        StartCoroutine(ApplyKickImpactAfterAnimation(
            targetViewID,
            direction));
    }

    /// <summary>
    /// After the delay it repeats the validity and crowd checks. It then drops the kick if the
    /// target is now more than 2.8 away in 3D, so a player who steps back escapes. Every client
    /// that passes the checks hears the impact.
    /// </summary>
    private IEnumerator ApplyKickImpactAfterAnimation(
    int targetViewID,
    Vector3 direction)
    {
        yield return new WaitForSeconds(KickImpactDelay);

        if (!ZombieModeSettings.ActiveData.kicking)
            yield break;

        PhotonView targetView = PhotonNetwork.GetPhotonView(targetViewID);

        if (targetView == null)
            yield break;

        Character target = targetView.GetComponent<Character>();

        if (target == null ||
            target.data.dead ||
            target.data.fullyPassedOut)
        {
            yield break;
        }

        if (IsPlayerSurrounded(target))
            yield break;

        if (zombieCharacter == null ||
            zombieCharacter.data.isClimbing ||
            zombieCharacter.data.isRopeClimbing)
        {
            yield break;
        }

        float distance = Vector3.Distance(
            zombieCharacter.Center,
            target.Center);

        if (distance > KickRange)
            yield break;

        PlayKickImpactSound(target);

        // Only the client owning the target applies Fall. It then sends the force to all clients.
        if (!targetView.IsMine)
            yield break;

        if (FallMethod != null)
        {
            FallMethod.Invoke(
                target,
                new object[] { KickFallTime, 0f });
        }

        // Example: direction (1,0,0) gives force (150,80,0), a sideways shove with lift.
        Vector3 force =
            direction * HorizontalForce +
            Vector3.up * VerticalForce;

        targetView.RPC(
            "RPCA_AddForceAtPosition",
            RpcTarget.All,
            force,
            target.Center,
            ForceRadius);
    }
}
