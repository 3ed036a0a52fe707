using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Replaces contact handling for NPC zombies only. Any other collider runs the original
    /// OnTriggerEnter.
    /// </summary>
    [HarmonyPatch(typeof(SlipperyJellyfish), "OnTriggerEnter")]
    internal static class JellyfishOnTriggerEnterPatch
    {
        private static readonly Dictionary<int, float> Cooldowns = new Dictionary<int, float>();

        private static bool Prefix(SlipperyJellyfish __instance, Collider other)
        {
            if (__instance == null || other == null)
            {
                return true;
            }

            if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character))
            {
                return true;
            }

            if (character == null)
            {
                return true;
            }

            MushroomZombie zombie = character.GetComponent<MushroomZombie>();

            if (zombie == null || !zombie.isNPCZombie)
            {
                return true;
            }

            PhotonView characterView = character.GetComponent<PhotonView>();

            // A zombie owned by another client is left to that client. Returning false skips the
            // original here too.
            if (characterView == null || !characterView.IsMine)
            {
                return false;
            }

            int jellyfishId = __instance.GetInstanceID();

            // Each jellyfish has a 3 s cooldown, measured from the last trigger it sent.
            if (Cooldowns.TryGetValue(jellyfishId, out float lastTime) && Time.time - lastTime < 3f)
            {
                return false;
            }

            // The relay and its view are read by reflection. If either is missing, the contact is
            // dropped without running the original.
            var relayTraverse = Traverse.Create(__instance).Field("relay");

            TriggerRelay relay = relayTraverse.GetValue<TriggerRelay>();

            if (relay == null)
            {
                return false;
            }

            var viewTraverse = Traverse.Create(relay).Field("view");

            PhotonView view = viewTraverse.GetValue<PhotonView>();

            if (view == null)
            {
                return false;
            }

            // The timestamp is recorded only once an RPC is actually going out.
            Cooldowns[jellyfishId] = Time.time;

            // Sent to every client with this jellyfish's sibling index and the zombie's view ID.
            view.RPC("RPCA_TriggerWithTarget", RpcTarget.All, __instance.transform.GetSiblingIndex(), characterView.ViewID);
            
            return false;
        }
    }

    [HarmonyPatch(typeof(SlipperyJellyfish), "Trigger")]
    internal static class JellyfishZombieTriggerPatch
    {
        /// <summary>
        /// Same split as the banana peel. Non-zombie targets run the original Trigger. NPC zombies
        /// get the fall, the same four impulses and the slip sounds, and the original is skipped.
        /// </summary>
        private static bool Prefix(SlipperyJellyfish __instance, int targetID)
        {
            PhotonView targetView = PhotonView.Find(targetID);

            if (targetView == null)
            {
                return true;
            }

            Character character = targetView.GetComponent<Character>();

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

            // Runs locally on every client, so the fall is applied directly rather than sent.
            character.RPCA_Fall(2f, 0f);

            Rigidbody headRigidbody = Traverse.Create(character).Method("GetBodypartRig", new object[] { BodypartType.Head }).GetValue<Rigidbody>();
            Rigidbody armRigidbody = Traverse.Create(character).Method("GetBodypartRig", new object[] { BodypartType.Arm_R }).GetValue<Rigidbody>();
            Rigidbody hipRigidbody = Traverse.Create(character).Method("GetBodypartRig", new object[] { BodypartType.Hip }).GetValue<Rigidbody>();
            Rigidbody footRigidbody = Traverse.Create(character).Method("GetBodypartRig", new object[] { BodypartType.Foot_R }).GetValue<Rigidbody>();
            Vector3 forward = character.data.lookDirection_Flat;

            if (headRigidbody != null)
            {
                headRigidbody.AddForce((forward + Vector3.up) * 200f, ForceMode.Impulse);
            }

            if (armRigidbody != null)
            {
                armRigidbody.AddForce((forward + Vector3.up) * 200f, ForceMode.Impulse);
            }

            if (hipRigidbody != null)
            {
                hipRigidbody.AddForce(Vector3.up * 1500f, ForceMode.Impulse);
            }

            if (footRigidbody != null)
            {
                footRigidbody.AddForce(forward * -300f, ForceMode.Impulse);
            }

            // 播放音效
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
