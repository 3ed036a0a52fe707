using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Each peel lying on the ground polls for a nearby, moving NPC zombie owned by this client,
    /// then fires the game's own slip RPC at it.
    /// </summary>
    [HarmonyPatch(typeof(BananaPeel), "Update")]
internal static class BananaPeelZombieUpdatePatch
    {
        /// <summary>
        /// A peel polls at most four times a second. After a slip it stays idle for 3 s.
        /// </summary>
        private const float CheckInterval = 0.25f;
        private const float SlipCooldown = 3f;
        /// <summary>
        /// This is compared squared against sqrMagnitude, so 1 m becomes a threshold of 1.0 and no
        /// square root is taken per zombie.
        /// </summary>
        private const float SlipDistance = 1f;
        private const float MinimumSpeed = 1.5f;

        /// <summary>
        /// Holds per-peel timing keyed by instance ID. An entry is created the first time a ground
        /// peel updates.
        /// </summary>
        private static readonly Dictionary<int, PeelCheckState> States = new Dictionary<int, PeelCheckState>();

        private sealed class PeelCheckState
        {
            public float NextCheckTime;
            public float NextAllowedSlipTime;
        }

        private static void Postfix(BananaPeel __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Item peelItem = __instance.GetComponent<Item>();

            // A held or stored peel never trips a zombie. Only an item lying on the ground counts.
            if (peelItem == null || peelItem.itemState != ItemState.Ground)
            {
                return;
            }

            int peelId = __instance.GetInstanceID();

            if (!States.TryGetValue(peelId, out PeelCheckState state))
            {
                state = new PeelCheckState();
                States[peelId] = state;
            }

            if (Time.time < state.NextCheckTime || Time.time < state.NextAllowedSlipTime)
            {
                return;
            }

            // The next check is scheduled before the scan. A missing PhotonView or no matching
            // zombie therefore still waits the full 0.25 s.
            state.NextCheckTime = Time.time + CheckInterval;

            PhotonView peelView = __instance.GetComponent<PhotonView>();

            if (peelView == null)
            {
                return;
            }

            MushroomZombie[] zombies = Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None);

            foreach (MushroomZombie zombieInstance in zombies)
            {
                if (zombieInstance == null || !zombieInstance.isNPCZombie)
                {
                    continue;
                }

                Character zombieCharacter = zombieInstance.GetComponent<Character>();

                if (zombieCharacter == null || zombieCharacter.data == null)
                {
                    continue;
                }

                PhotonView zombieView = zombieCharacter.GetComponent<PhotonView>();

                // Only the client that owns a zombie may trigger it, so several clients don't send
                // the same slip.
                if (zombieView == null || !zombieView.IsMine)
                {
                    continue;
                }

                // The zombie must be grounded and averaging at least 1.5 m/s. A standing or
                // airborne zombie walks past.
                if (!zombieCharacter.data.isGrounded)
                {
                    continue;
                }

                Vector3 zombiePosition = zombieCharacter.Center;
                Vector3 peelPosition = __instance.transform.position;

                float distanceSquared =
                    (zombiePosition - peelPosition).sqrMagnitude;

                if (distanceSquared > SlipDistance * SlipDistance)
                {
                    continue;
                }

                if (zombieCharacter.data.avarageVelocity.magnitude < MinimumSpeed)
                {
                    continue;
                }

                // The cooldown is set before the RPC, and the loop then breaks, so one peel trips
                // at most one zombie per check.
                state.NextAllowedSlipTime = Time.time + SlipCooldown;

                peelView.RPC(
                    "RPCA_TriggerBanana",
                    RpcTarget.All,
                    zombieView.ViewID
                );

                break;
            }
        }
    }

    /// <summary>
    /// Runs on every client that receives the slip RPC. Returning true lets the original handle
    /// non-zombie targets. NPC zombies get this replacement instead, and the original is skipped.
    /// </summary>
    [HarmonyPatch(typeof(BananaPeel), "RPCA_TriggerBanana")]
    internal static class BananaPeelZombieTriggerPatch
    {
        private static bool Prefix(BananaPeel __instance, int viewID)
        {
            PhotonView photonView = PhotonView.Find(viewID);

            if (photonView == null)
            {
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

            // An NPC zombie without data is still swallowed. Returning false skips the original,
            // so nothing happens.
            if (character.data == null)
            {
                return false;
            }

            Rigidbody peelRigidbody = __instance.GetComponent<Rigidbody>();

            if (peelRigidbody != null)
            {
                // The peel itself is kicked with impulse 40 along the zombie's flat look direction
                // plus up.
                peelRigidbody.AddForce(
                    (character.data.lookDirection_Flat * 0.5f + Vector3.up) * 40f,
                    ForceMode.Impulse
                );
            }

            // Called directly rather than sent, because this prefix already runs on every client.
            character.RPCA_Fall(2f, 0f);

            // Body parts are fetched by reflection. If a lookup returns null, that part simply
            // gets no push.
            Rigidbody headRigidbody =
                Traverse.Create(character)
                    .Method("GetBodypartRig", new object[] { BodypartType.Head })
                    .GetValue<Rigidbody>();

            Rigidbody armRigidbody =
                Traverse.Create(character)
                    .Method("GetBodypartRig", new object[] { BodypartType.Arm_R })
                    .GetValue<Rigidbody>();

            Rigidbody hipRigidbody =
                Traverse.Create(character)
                    .Method("GetBodypartRig", new object[] { BodypartType.Hip })
                    .GetValue<Rigidbody>();

            Rigidbody footRigidbody =
                Traverse.Create(character)
                    .Method("GetBodypartRig", new object[] { BodypartType.Foot_R })
                    .GetValue<Rigidbody>();

            Vector3 forward = character.data.lookDirection_Flat;

            // Head and right arm are pushed forward and up at 200. The hip is pushed straight up
            // at 1500, the largest push. The right foot is pushed backward at 300.
            if (headRigidbody != null)
            {
                headRigidbody.AddForce(
                    (forward + Vector3.up) * 200f,
                    ForceMode.Impulse
                );
            }

            if (armRigidbody != null)
            {
                armRigidbody.AddForce(
                    (forward + Vector3.up) * 200f,
                    ForceMode.Impulse
                );
            }

            if (hipRigidbody != null)
            {
                hipRigidbody.AddForce(
                    Vector3.up * 1500f,
                    ForceMode.Impulse
                );
            }

            if (footRigidbody != null)
            {
                footRigidbody.AddForce(
                    forward * -300f,
                    ForceMode.Impulse
                );
            }

            SFX_Instance[] soundEffects = __instance.slipSFX;
            
            if (soundEffects != null)
            {
                foreach (SFX_Instance soundEffect in soundEffects)
                {
                    if (soundEffect != null)
                        soundEffect.Play(__instance.transform.position);
                }
            }

            return false;
        }
    }
}
