/*
 * Makes NPC zombies slip on jellyfish, routing the slip through the jellyfish's TriggerRelay. The
 * OnTriggerEnter prefix blocks the original for every NPC zombie. Only the client that owns the
 * zombie broadcasts RPCA_TriggerWithTarget, carrying the jellyfish's sibling index and the
 * zombie's view ID. The Trigger prefix looks up its target by view ID. For NPC zombies it replaces
 * the original with a two-second ragdoll fall, limb impulses and the slip sounds; players and
 * other targets go through the original.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    [HarmonyPatch(typeof(SlipperyJellyfish), "OnTriggerEnter")]
    internal static class JellyfishOnTriggerEnterPatch
    {
        private static bool Prefix(SlipperyJellyfish __instance, Collider other)
        {
            if (!ZombieModeSettings.ActiveData.jellyfishInteraction)
            {
                return true;
            }

            if (__instance == null || other == null)
            {
                return true;
            }

            // The collider can belong to any ragdoll part. This lookup resolves it to its
            // Character, and anything that is not a character gets the original behaviour.
            if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character hitCharacter))
            {
                return true;
            }

            if (hitCharacter == null)
            {
                return true;
            }

            MushroomZombie zombie = hitCharacter.GetComponent<MushroomZombie>();
            if (zombie == null || !zombie.isNPCZombie)
            {
                return true;
            }

            PhotonView zombieView = hitCharacter.GetComponent<PhotonView>();
            if (zombieView == null || !zombieView.IsMine)
            {
                // Clients that do not own the zombie return false, so the contact does nothing on
                // their copy and only the owner's copy sends an RPC.
                return false;
            }

            // The relay and its view are private fields read through Traverse; if either is
            // missing, the contact is dropped.
            TriggerRelay triggerRelay = Traverse.Create(__instance).Field("relay").GetValue<TriggerRelay>();
            if (triggerRelay == null)
            {
                return false;
            }

            PhotonView relayView = Traverse.Create(triggerRelay).Field("view").GetValue<PhotonView>();
            if (relayView == null)
            {
                return false;
            }

            relayView.RPC("RPCA_TriggerWithTarget", RpcTarget.All, __instance.transform.GetSiblingIndex(), zombieView.ViewID);
            return false;
        }
    }

    [HarmonyPatch(typeof(SlipperyJellyfish), "Trigger")]
    internal static class JellyfishZombieTriggerPatch
    {
        private static bool Prefix(SlipperyJellyfish __instance, int targetID)
        {
            PhotonView photonView = PhotonView.Find(targetID);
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

            if (character.data == null)
            {
                return false;
            }

            // The fall is applied as a local call on whichever client runs this prefix.
            character.RPCA_Fall(2f, 0f);

            Rigidbody rightFoot = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Foot_R).GetValue<Rigidbody>();
            Rigidbody leftFoot = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Foot_L).GetValue<Rigidbody>();
            Rigidbody hips = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Hip).GetValue<Rigidbody>();
            Rigidbody head = Traverse.Create(character).Method("GetBodypartRig", BodypartType.Head).GetValue<Rigidbody>();

            // These are the same impulses as the banana slip: feet forward and up at 200, hips up
            // at 1500, head back at 300. A look direction of (0, 0, 1), for example, gives the
            // feet (0, 200, 200) and the head (0, 0, -300).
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

            // Returning false keeps the original Trigger from also acting on the zombie.
            return false;
        }
    }
}
