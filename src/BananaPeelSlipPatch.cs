/*
 * Lets NPC zombies slip on banana peels lying on the ground, using the game's own networked banana
 * trigger. An Update postfix on each peel checks at most every quarter second for an NPC zombie
 * that this client owns and that is grounded, moving and within one unit of the peel. When it
 * finds one, it sends RPCA_TriggerBanana to all clients with that zombie's view ID. A prefix on
 * RPCA_TriggerBanana then handles the call on every client. For NPC zombies it replaces the
 * original with a ragdoll fall, limb impulses, a kick to the peel and the slip sounds; for any
 * other target it lets the original run.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(BananaPeel), "Update")]
    internal static class BananaPeelZombieUpdatePatch
    {
        private const float CheckInterval = 0.25f;
        private const float SlipCooldown = 0f;
        private const float SlipDistance = 1f;
        private const float MinimumSpeed = 1.5f;

        /// <summary>
        /// Per-peel timing, keyed by the peel component's instance ID and created on the peel's
        /// first Update while it lies on the ground.
        /// </summary>
        private static readonly Dictionary<int, PeelCheckState> States = new Dictionary<int, PeelCheckState>();

        private static void Postfix(BananaPeel __instance)
        {
            if (!ZombieModeSettings.ActiveData.bananaPeelSlipping)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            Item item = __instance.GetComponent<Item>();
            if (item == null || item.itemState != ItemState.Ground)
            {
                return;
            }

            int instanceId = __instance.GetInstanceID();
            if (!States.TryGetValue(instanceId, out PeelCheckState state))
            {
                state = new PeelCheckState();
                States[instanceId] = state;
            }

            if (Time.time < state.NextCheckTime || Time.time < state.NextAllowedSlipTime)
            {
                return;
            }

            // The check time advances before the zombie search, so a peel that has no PhotonView
            // or no zombie nearby still waits 0.25 s before the next whole-scene FindObjectsByType
            // scan.
            state.NextCheckTime = Time.time + CheckInterval;

            PhotonView bananaView = __instance.GetComponent<PhotonView>();
            if (bananaView == null)
            {
                return;
            }

            MushroomZombie[] allZombies = Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None);
            foreach (MushroomZombie zombie in allZombies)
            {
                if (zombie == null || !zombie.isNPCZombie)
                {
                    continue;
                }

                Character zombieCharacter = zombie.GetComponent<Character>();
                if (zombieCharacter == null || zombieCharacter.data == null)
                {
                    continue;
                }

                PhotonView zombieView = zombieCharacter.GetComponent<PhotonView>();
                // Only the client that owns the zombie starts a slip, so one slip sends one RPC
                // rather than one per client.
                if (zombieView == null || !zombieView.IsMine)
                {
                    continue;
                }

                if (!zombieCharacter.data.isGrounded)
                {
                    continue;
                }

                // The squared distance is compared with SlipDistance directly; because 1 squared
                // is 1, the radius is one unit. For example, an offset of (0.6, 0, 0.7) gives
                // 0.85, which is inside the radius, so the zombie slips.
                if ((zombieCharacter.Center - __instance.transform.position).sqrMagnitude > SlipDistance)
                {
                    continue;
                }

                if (zombieCharacter.data.avarageVelocity.magnitude < MinimumSpeed)
                {
                    continue;
                }

                // With SlipCooldown at zero, this sets the allowed time to the current time, so
                // CheckInterval is the only spacing between slips. The break limits each check to
                // one zombie.
                state.NextAllowedSlipTime = Time.time + SlipCooldown;
                bananaView.RPC("RPCA_TriggerBanana", RpcTarget.All, zombieView.ViewID);
                break;
            }
        }

        private sealed class PeelCheckState
        {
            public float NextCheckTime;
            public float NextAllowedSlipTime;
        }
    }

    [HarmonyPatch(typeof(BananaPeel), "RPCA_TriggerBanana")]
    internal static class BananaPeelZombieTriggerPatch
    {
        private static bool Prefix(BananaPeel __instance, int viewID)
        {
            PhotonView photonView = PhotonView.Find(viewID);
            if (photonView == null)
            {
                // Unknown view IDs and targets that are not NPC zombies fall through to the game's
                // own slip handling.
                return true;
            }

            Character character = photonView.GetComponent<Character>();
            if (character == null)
            {
                return true;
            }

            MushroomZombie zombie = character.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
            {
                return true;
            }

            if (character.data == null)
            {
                // An NPC zombie without character data is swallowed: neither the original nor the
                // replacement runs.
                return false;
            }

            Rigidbody peelRb = __instance.GetComponent<Rigidbody>();
            if (peelRb != null)
            {
                peelRb.AddForce((character.data.lookDirection_Flat * 0.5f + Vector3.up) * 40f, ForceMode.Impulse);
            }

            character.RPCA_Fall(2f, 0f);

            Rigidbody rightFoot = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Foot_R).GetValue<Rigidbody>();
            Rigidbody leftFoot = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Foot_L).GetValue<Rigidbody>();
            Rigidbody hips = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Hip).GetValue<Rigidbody>();
            Rigidbody head = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Head).GetValue<Rigidbody>();

            // The feet get (look + up) * 200, for example (200, 200, 0) for a look direction of
            // (1, 0, 0). The hips get 1500 straight up and the head 300 backward, so the legs kick
            // out ahead while the head is pushed back.
            Vector3 direction = character.data.lookDirection_Flat;
            if (rightFoot != null)
            {
                rightFoot.AddForce((direction + Vector3.up) * 200f, ForceMode.Impulse);
            }

            if (leftFoot != null)
            {
                leftFoot.AddForce((direction + Vector3.up) * 200f, ForceMode.Impulse);
            }

            if (hips != null)
            {
                hips.AddForce(Vector3.up * 1500f, ForceMode.Impulse);
            }

            if (head != null)
            {
                head.AddForce(direction * -300f, ForceMode.Impulse);
            }

            if (__instance.slipSFX != null)
            {
                foreach (SFX_Instance sfxInstance in __instance.slipSFX)
                {
                    if (sfxInstance != null)
                    {
                        sfxInstance.Play(__instance.transform.position);
                    }
                }
            }

            return false;
        }
    }
}
