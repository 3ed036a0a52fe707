/*
 * Handles the fart knockback RPC on a zombie. The owning client makes the character fall for
 * FallTime seconds through the game's Fall(float, float) method, found once by reflection. It then
 * broadcasts the game's RPCA_AddForceAtPosition so every client applies the same force.
 */
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace MivaRo.SmartZombies
{
    internal class SmartZombieFartTarget : MonoBehaviourPun
    {
        private const float FallTime = 1.5f;

        private static readonly MethodInfo FallMethod =
            AccessTools.Method(
                typeof(Character),
                "Fall",
                new[]
                {
                    typeof(float),
                    typeof(float)
                });

        private Character character;

        private void Awake()
        {
            character = GetComponent<Character>();
        }

        [PunRPC]
        private void RPC_ApplyFartKnockback(
            Vector3 force,
            Vector3 position,
            float forceRadius)
        {
            if (character == null)
                character = GetComponent<Character>();

            if (character == null)
                return;

            // The RPC reaches every client, but only the owner acts, so the fall and the force
            // broadcast happen once.
            if (!photonView.IsMine)
                return;

            // Apply knockback locally and synchronize it to everyone.
            if (FallMethod != null)
            {
                // When Fall could not be found, only the fall is skipped; the force below is still
                // sent.
                FallMethod.Invoke(
                    character,
                    new object[]
                    {
                        FallTime,
                        0f
                    });
            }
            else
            {
                Debug.LogError(
                    "[Smart Zombies] Character.Fall method not found!");
            }

            photonView.RPC(
                "RPCA_AddForceAtPosition",
                RpcTarget.All,
                force,
                position,
                forceRadius);
        }
    }
}
