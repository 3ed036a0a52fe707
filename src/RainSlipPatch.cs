/*
 * Makes NPC zombies slip in tropical rain. RainSlipManager scans the scene once a second and
 * attaches a RainSlipReceiver to each NPC zombie whose Character has a PhotonView and no receiver
 * yet. On the owning client, each receiver rolls a chance every five seconds while the zombie is
 * grounded in the Tropics biome inside an active rain wind zone. On success it sends RPCA_RainSlip
 * to all clients, and each client applies a ragdoll fall and limb impulses to its copy unless that
 * copy is already falling.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    internal sealed class RainSlipManager : MonoBehaviour
    {
        private const float SearchInterval = 1f;

        private float nextSearchTime;

        private void Update()
        {
            if (!ZombieModeSettings.ActiveData.rainSlipping)
            {
                return;
            }

            if (Time.time < nextSearchTime)
            {
                return;
            }

            // The next search time is set before scanning, so the whole-scene FindObjectsByType
            // runs at most once per second.
            nextSearchTime = Time.time + SearchInterval;

            MushroomZombie[] allZombies = FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None);
            foreach (MushroomZombie zombie in allZombies)
            {
                if (zombie == null || !zombie.isNPCZombie)
                {
                    continue;
                }

                Character zombieChar = zombie.GetComponent<Character>();
                if (zombieChar == null)
                {
                    continue;
                }

                PhotonView view = zombieChar.GetComponent<PhotonView>();
                if (view == null)
                {
                    continue;
                }

                // Checking for an existing receiver means repeated scans add nothing new: each
                // zombie keeps one receiver.
                if (zombieChar.GetComponent<RainSlipReceiver>() != null)
                {
                    continue;
                }

                // The receiver goes on the same GameObject as the PhotonView found above, which is
                // where PUN looks up the RPCA_RainSlip method.
                zombieChar.gameObject.AddComponent<RainSlipReceiver>();
            }
        }
    }

    internal sealed class RainSlipReceiver : MonoBehaviour
    {
        private const float CheckInterval = 5f;
        private const float SlipChance = 0.15f;

        private Character character;
        private PhotonView photonView;

        private float nextCheckTime;

        private void Awake()
        {
            character = GetComponent<Character>();
            photonView = GetComponent<PhotonView>();

            // A random first check time within the 5 s interval staggers the receivers, so zombies
            // added in the same scan do not all roll on the same frame.
            nextCheckTime = Time.time + UnityEngine.Random.Range(0f, CheckInterval);
        }

        private void Update()
        {
            if (character == null || photonView == null)
            {
                return;
            }

            if (!ZombieModeSettings.ActiveData.rainSlipping)
            {
                return;
            }

            if (!photonView.IsMine)
            {
                return;
            }

            if (Time.time < nextCheckTime)
            {
                return;
            }

            // The timer advances before the grounded, biome and rain tests, so a failed test also
            // waits a full interval.
            nextCheckTime = Time.time + CheckInterval;

            if (character.data == null)
            {
                return;
            }

            if (!character.data.isGrounded)
            {
                return;
            }

            if (!MapHandler.ExistsAndInitialized)
            {
                return;
            }

            if (MapHandler.Instance.GetCurrentBiome() != Biome.BiomeType.Tropics)
            {
                return;
            }

            if (!IsInsideActiveRainZone())
            {
                return;
            }

            // Random.value lies in [0, 1], so a slip happens when it is below 0.15. At one roll
            // every 5 s, that averages about one slip every 33 s of grounded time in rain.
            if (UnityEngine.Random.value >= SlipChance)
            {
                return;
            }

            photonView.RPC("RPCA_RainSlip", RpcTarget.All);
        }

        private bool IsInsideActiveRainZone()
        {
            if (character == null)
            {
                return false;
            }

            // Every StormVisual in the scene is scanned on each check that reaches this point. A
            // storm counts only if it is rain, its parent WindChillZone is active with wind on,
            // and the zombie's center is inside the zone bounds.
            StormVisual[] allStorms = FindObjectsByType<StormVisual>(FindObjectsSortMode.None);
            foreach (StormVisual storm in allStorms)
            {
                if (storm == null)
                {
                    continue;
                }

                if (storm.stormType != StormType.Rain)
                {
                    continue;
                }

                WindChillZone zone = storm.GetComponentInParent<WindChillZone>();
                if (zone == null || !zone.isActiveAndEnabled)
                {
                    continue;
                }

                if (!zone.windActive)
                {
                    continue;
                }

                if (!zone.windZoneBounds.Contains(character.Center))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        [PunRPC]
        public void RPCA_RainSlip()
        {
            if (!ZombieModeSettings.ActiveData.rainSlipping)
            {
                return;
            }

            if (character == null || character.data == null)
            {
                return;
            }

            MushroomZombie zombie = character.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
            {
                return;
            }

            // Each client checks its own copy, so a zombie that is already falling is not knocked
            // down again.
            if (character.data.fallSeconds >= 0.01f)
            {
                return;
            }

            character.RPCA_Fall(2f, 0f);

            // Body parts come from the private GetBodypartRig through Traverse, and a missing
            // rigidbody simply gets no impulse. Unlike the banana and jellyfish slips, no sound is
            // played.
            Rigidbody rightFoot = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Foot_R).GetValue<Rigidbody>();
            Rigidbody leftFoot = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Foot_L).GetValue<Rigidbody>();
            Rigidbody hips = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Hip).GetValue<Rigidbody>();
            Rigidbody head = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Head).GetValue<Rigidbody>();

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
        }
    }
}
