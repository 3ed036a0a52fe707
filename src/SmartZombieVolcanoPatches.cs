/*
 * Lets spiders and venus flytraps take NPC zombies as prey. For spiders, the trigger and scan
 * prefixes grab or drop onto NPC zombies instead of the game's handling. A grab attaches a timer
 * that has the owning spider let go after 8 seconds, and any let-go kills the held zombie on its
 * owner. For flytraps, a FixedUpdate postfix releases a held NPC zombie after 8 seconds, and a
 * collision prefix decides bites for NPC zombies. With the interaction settings off, these
 * creatures do not grab or bite NPC zombies.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(SpiderTrigger), "OnTriggerEnter")]
    internal static class SpiderTriggerZombiePatch
    {
        /// <summary>
        /// Characters that are not NPC zombies go to the original handler; for NPC zombies it is
        /// always skipped, and only the spider's owner grabs a living one that is not already
        /// struggling.
        /// </summary>
        private static bool Prefix(
            SpiderTrigger __instance,
            Collider other)
        {
            if (other == null || other.attachedRigidbody == null)
                return true;

            if (!CharacterRagdoll.TryGetCharacterFromCollider(
                    other,
                    out Character character))
            {
                return true;
            }

            MushroomZombie zombie =
                character.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
                return true;

            if (!ZombieModeSettings.ActiveData.spiderInteraction)
                return false;

            if (__instance.spider == null ||
                __instance.spider.photonView == null ||
                !__instance.spider.photonView.IsMine)
            {
                return false;
            }

            if (character.data == null ||
                character.data.dead)
            {
                return false;
            }

            if (character.refs.afflictions.isStruggling)
                return false;

            __instance.spider.GrabCharacter(character.photonView);
            return false;
        }
    }

    [HarmonyPatch(typeof(Spider), nameof(Spider.Scan))]
    internal static class SpiderZombieGrabPatch
    {
        /// <summary>
        /// Replaces Scan for owned hunting spiders. Culling, stun and hit checks are repeated
        /// through reflection. A hit on a character that is not an NPC zombie falls through to the
        /// original Scan. Culled or stunned spiders, empty hits, non-character hits and every
        /// NPC-zombie case return false.
        /// </summary>
        private static bool Prefix(Spider __instance)
        {
            if (__instance == null)
                return true;

            if (!__instance.photonView.IsMine)
                return true;

            if (__instance.spiderState != Spider.EnemyState.Hunting)
                return true;

            Traverse.Create(__instance)
                .Method("UpdateCulled")
                .GetValue();

            if (__instance.isCulled)
                return false;

            float stunnedTime =
                Traverse.Create(__instance)
                    .Field("_stunnedTime")
                    .GetValue<float>();

            if (stunnedTime > 0.0f)
                return false;

            RaycastHit hit =
                Traverse.Create(__instance)
                    .Method("GetHit")
                    .GetValue<RaycastHit>();

            if (!hit.transform)
                return false;

            if (!CharacterRagdoll.TryGetCharacterFromCollider(
                    hit.collider,
                    out Character character))
            {
                return false;
            }

            MushroomZombie zombie =
                character.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
                return true;

            if (!ZombieModeSettings.ActiveData.spiderInteraction)
                return false;

            if (character.data == null || character.data.dead)
                return false;

            // The spider must start more than 1 unit above the hit; e.g. start y 10 and hit y 9.5
            // is refused, since 10 is at most 10.5.
            if (__instance.startPoint.position.y <= hit.point.y + 1.0f)
                return false;

            float hitDistance =
                Vector3.Distance(
                    __instance.startPoint.position,
                    hit.point);

            // All clients receive the zombie's view and the drop length.
            __instance.photonView.RPC(
                "RPCA_DropSpider",
                RpcTarget.All,
                character.photonView,
                hitDistance);

            return false;
        }
    }

    /// <summary>
    /// Per-spider component remembering the captured zombie's view; the 8-second countdown runs
    /// only on the spider's owner.
    /// </summary>
    internal sealed class SpiderZombieCaptureTimer : MonoBehaviour
    {
        private const float CaptureDuration = 8.0f;

        private PhotonView spiderView;
        private PhotonView zombieView;
        private bool started;

        public void Begin(PhotonView targetView)
        {
            // Later grabs are ignored until the let-go postfix destroys this component.
            if (started)
                return;

            if (!ZombieModeSettings.ActiveData.spiderInteraction)
                return;

            started = true;
            spiderView = GetComponent<PhotonView>();
            zombieView = targetView;

            if (spiderView != null && spiderView.IsMine)
                StartCoroutine(ReleaseRoutine());
        }

        /// <summary>
        /// The let-go is sent only if the owner still holds the spider and the zombie still exists;
        /// its postfix then kills the zombie and removes this timer.
        /// </summary>
        private System.Collections.IEnumerator ReleaseRoutine()
        {
            yield return new WaitForSeconds(CaptureDuration);
            if (spiderView == null || !spiderView.IsMine)
                yield break;

            if (zombieView == null)
                yield break;

            MushroomZombie zombie = zombieView.GetComponent<MushroomZombie>();
            if (zombie == null)
                yield break;

            spiderView.RPC(
                "RPCA_LetGo",
                RpcTarget.All);
        }

        /// <summary>
        /// Called from the let-go postfix on each client; only the zombie's owner sets Dead, which
        /// the death-tracking patch reports for marked zombies.
        /// </summary>
        public void KillCapturedZombie()
        {
            if (zombieView == null)
                return;

            MushroomZombie zombie = zombieView.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
                return;

            if (!zombieView.IsMine)
                return;

            zombie.currentState = MushroomZombie.State.Dead;
        }
    }

    [HarmonyPatch(typeof(Spider), nameof(Spider.RPCA_GrabCharacter))]
    internal static class SpiderZombieGrabbedPatch
    {
        /// <summary>
        /// Runs on each client where RPCA_GrabCharacter executes, so non-owners also hold the
        /// zombie view needed later to kill it.
        /// </summary>
        private static void Postfix(
            Spider __instance,
            PhotonView characterView)
        {
            if (characterView == null)
                return;

            if (!ZombieModeSettings.ActiveData.spiderInteraction)
                return;

            MushroomZombie zombie =
                characterView.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
                return;

            SpiderZombieCaptureTimer timer =
                __instance.GetComponent<SpiderZombieCaptureTimer>();

            if (timer == null)
            {
                timer = __instance.gameObject.AddComponent<SpiderZombieCaptureTimer>();
            }

            timer.Begin(characterView);
        }
    }

    [HarmonyPatch(typeof(Spider), nameof(Spider.RPCA_LetGo))]
    internal static class SpiderZombieReleasedPatch
    {
        /// <summary>
        /// Any let-go of a spider holding a timer kills the held NPC zombie, whatever caused the
        /// release; removing the timer lets the next grab begin fresh.
        /// </summary>
        private static void Postfix(Spider __instance)
        {
            SpiderZombieCaptureTimer timer =
                __instance.GetComponent<SpiderZombieCaptureTimer>();

            if (timer == null)
                return;

            timer.KillCapturedZombie();
            UnityEngine.Object.Destroy(timer);
        }
    }

    [HarmonyPatch(typeof(VenusFlyTrap), "FixedUpdate")]
    internal static class VenusFlyTrapZombieCapturePatch
    {
        private const float ZombieCaptureDuration = 8.0f;
        /// <summary>
        /// Which zombie a trap holds and when it was first seen holding it.
        /// </summary>
        private sealed class CaptureInfo
        {
            public int ViewID;
            public float StartTime;
        }

        /// <summary>
        /// Shared by all traps and keyed by trap; an entry goes away on release, when the target is
        /// gone or is not an NPC zombie, or when the setting is off.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<
            VenusFlyTrap,
            CaptureInfo> ActiveCaptures =
                new System.Collections.Generic.Dictionary<
                    VenusFlyTrap,
                    CaptureInfo>();

        /// <summary>
        /// Runs on the trap's owner each physics step. The first step a zombie is the target stores
        /// the time, and 8 seconds later RPC_LetGo goes to all clients. A different zombie restarts
        /// the count; e.g. held from 12.0 s, released at the first step at or after 20.0 s.
        /// </summary>
        private static void Postfix(VenusFlyTrap __instance)
        {
            if (__instance.view == null || !__instance.view.IsMine)
                return;

            if (!ZombieModeSettings.ActiveData.venusFlytrapInteraction)
            {
                ActiveCaptures.Remove(__instance);
                return;
            }

            Character targetCharacter =
                Traverse.Create(__instance)
                    .Field("_targetPlayer")
                    .GetValue<Character>();

            if (targetCharacter == null)
            {
                ActiveCaptures.Remove(__instance);
                return;
            }

            MushroomZombie zombie =
                targetCharacter.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
            {
                ActiveCaptures.Remove(__instance);
                return;
            }

            if (targetCharacter.photonView == null)
                return;

            int zombieViewId = targetCharacter.photonView.ViewID;

            if (!ActiveCaptures.TryGetValue(
                    __instance,
                    out CaptureInfo captureInfo) ||
                captureInfo.ViewID != zombieViewId)
            {
                ActiveCaptures[__instance] = new CaptureInfo
                {
                    ViewID = zombieViewId,
                    StartTime = Time.time
                };

                return;
            }

            if (Time.time - captureInfo.StartTime <
                ZombieCaptureDuration)
            {
                return;
            }

            ActiveCaptures.Remove(__instance);

            __instance.view.RPC(
                "RPC_LetGo",
                RpcTarget.All);
        }
    }

    [HarmonyPatch(typeof(VenusFlyTrap), nameof(VenusFlyTrap.OnCollide))]
    internal static class VenusFlyTrapZombieCollisionPatch
    {
        /// <summary>
        /// For NPC zombies the original handler is always skipped. Only the trap's owner bites, and
        /// only when the zombie is not warping, the part is not head, torso or hip, and its Hot
        /// status is at most 0.001.
        /// </summary>
        private static bool Prefix(
            VenusFlyTrap __instance,
            Character character,
            CollisionModifier modifier,
            Collision collision,
            Bodypart bodypart)
        {
            if (character == null)
                return true;

            MushroomZombie zombie =
                character.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
                return true;

            if (!ZombieModeSettings.ActiveData.venusFlytrapInteraction)
                return false;

            if (character.warping)
                return false;

            if (bodypart.partType == BodypartType.Head ||
                bodypart.partType == BodypartType.Torso ||
                bodypart.partType == BodypartType.Hip)
            {
                return false;
            }

            if (character.refs.afflictions.GetCurrentStatus(
                    CharacterAfflictions.STATUSTYPE.Hot) > 0.001f)
            {
                return false;
            }

            if (character.photonView == null)
                return false;

            if (!__instance.view.IsMine)
                return false;

            __instance.view.RPC(
                "RPC_BitePlayer",
                RpcTarget.All,
                character.photonView);

            return false;
        }
    }
}
