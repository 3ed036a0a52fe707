/*
 * Runs the help pull on the zombie's owning client. Help requests arrive by RPC or by a direct
 * call, are checked, and store the latest helper's view ID and time. FixedUpdate then drags the
 * climbing zombie toward that helper's pull target each physics step, until requests stop for
 * RequestTimeout seconds or a check fails. The Awake patch below attaches this component to NPC
 * zombies.
 */
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace MivaRo.SmartZombies
{
    internal class SmartZombieHelpingReceiver : MonoBehaviourPun
    {
        /// <summary>
        /// The sender repeats requests every 0.12 s, so a gap longer than 0.30 s, about two missed
        /// requests, ends the pull.
        /// </summary>
        private const float RequestTimeout = 0.30f;

        private MushroomZombie zombie;
        private Character zombieCharacter;

        /// <summary>
        /// -1 means no helper. Only one helper is held, and a newer request replaces the older one.
        /// </summary>
        private int helperViewID = -1;
        private float lastRequestTime;

        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();
            zombieCharacter = GetComponent<Character>();
        }

        [PunRPC]
        public void RPC_RequestHelp(
            int requestingPlayerViewID,
            PhotonMessageInfo info)
        {
            if (!ZombieModeSettings.ActiveData.helpingHand)
            {
                return;
            }

            if (!photonView.IsMine)
                return;

            PhotonView playerView =
                PhotonNetwork.GetPhotonView(requestingPlayerViewID);

            if (playerView == null)
                return;

            Character playerCharacter =
                playerView.GetComponent<Character>();

            if (playerCharacter == null || playerCharacter.photonView == null)
                return;

            // PUN fills info with the caller. The request counts only if it came from the client
            // that owns the named helper, so a client can ask for help only as its own character.
            if (playerView.Owner == null ||
                info.Sender == null ||
                playerView.Owner.ActorNumber != info.Sender.ActorNumber)
                return;

            StoreHelpRequest(playerCharacter);
        }

        public void ReceiveHelpRequest(Character helper)
        {
            if (!ZombieModeSettings.ActiveData.helpingHand)
            {
                return;
            }

            if (!photonView.IsMine)
                return;

            // The local path accepts only a helper owned by this client, matching the RPC path's
            // ownership check.
            if (helper == null || helper.photonView == null || !helper.photonView.IsMine)
                return;

            StoreHelpRequest(helper);
        }

        /// <summary>
        /// Refuses the request unless the helper is still reaching and the zombie is a climbing
        /// NPC. On success it refreshes the timeout.
        /// </summary>
        private void StoreHelpRequest(Character helper)
        {
            if (helper == null ||
                !helper.data.isReaching ||
                zombie == null ||
                zombieCharacter == null ||
                !zombie.isNPCZombie ||
                !zombieCharacter.data.isClimbing)
                return;

            helperViewID = helper.photonView.ViewID;
            lastRequestTime = Time.time;
        }

        private void FixedUpdate()
        {
            // Clearing before the ownership check drops any stored helper on every client when the
            // setting is turned off.
            if (!ZombieModeSettings.ActiveData.helpingHand)
            {
                helperViewID = -1;
                return;
            }

            if (!photonView.IsMine)
                return;

            if (helperViewID < 0)
                return;

            if (Time.time - lastRequestTime > RequestTimeout)
            {
                helperViewID = -1;
                return;
            }

            if (zombie == null ||
                zombieCharacter == null ||
                !zombie.isNPCZombie ||
                !zombieCharacter.data.isClimbing)
            {
                helperViewID = -1;
                return;
            }

            PhotonView helperView =
                PhotonNetwork.GetPhotonView(helperViewID);

            if (helperView == null)
            {
                helperViewID = -1;
                return;
            }

            Character helper =
                helperView.GetComponent<Character>();

            // These conditions are rechecked every step, because the helper may stop reaching,
            // pick up an item or start climbing between requests.
            if (helper == null ||
                !helper.data.isReaching ||
                helper.data.currentItem != null ||
                helper.data.isClimbing ||
                helper.data.isRopeClimbing ||
                helper.data.isVineClimbing)
            {
                helperViewID = -1;
                return;
            }

            CharacterGrabbing grabbing =
                helper.GetComponent<CharacterGrabbing>();

            if (grabbing == null)
            {
                helperViewID = -1;
                return;
            }

            Vector3 pullTarget =
                CatchPlayersCompatibility.GetPullTarget(helper, grabbing);

            // Keep the same geometry test used inside CharacterGrabbing.
            float distance =
                Vector3.Distance(
                    helper.Center,
                    zombieCharacter.Center);

            float angle =
                Vector3.Angle(
                    helper.data.lookDirection,
                    zombieCharacter.Center - helper.Center);

            // HelpDistance and HelpAngle are SmartZombieHelpingPlayerPatch's own, so the sender
            // and this check agree on the geometry.
            if (distance > SmartZombieHelpingPlayerPatch.HelpDistance ||
                angle > SmartZombieHelpingPlayerPatch.HelpAngle ||
                !CharacterGrabbing.TargetCanBeHelped(
                zombieCharacter,
                pullTarget))
            {
                helperViewID = -1;
                return;
            }

            // While the request is fresh, each physics step passes the zombie, pull target and
            // pull force to DragTowards, then calls LimitFalling, then resets the zombie's
            // sinceGrabFriend.
            SmartZombieReflection.DragTowards(
                zombieCharacter,
                pullTarget,
                CatchPlayersCompatibility.GetPullForce());

            SmartZombieReflection.LimitFalling(
                zombieCharacter);

            zombieCharacter.data.sinceGrabFriend = 0f;
        }
    }

    /// <summary>
    /// Adds the receiver only to NPC zombies, and only once per object.
    /// </summary>
    [HarmonyPatch(
        typeof(MushroomZombie),
        "Awake")]
    internal static class SmartZombieHelpingZombiePatch
    {
        private static void Postfix(MushroomZombie __instance)
        {
            if (__instance == null || !__instance.isNPCZombie)
                return;

            if (__instance
                    .GetComponent<SmartZombieHelpingReceiver>() == null)
            {
                __instance.gameObject
                    .AddComponent<SmartZombieHelpingReceiver>();
            }
        }
    }
}
