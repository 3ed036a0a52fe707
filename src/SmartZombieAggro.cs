/*
 * Keeps NPC zombies chasing the nearest living player once that player is more than 17 m away. On
 * the client that owns the zombie, each frame finds the nearest eligible player. If that player is
 * beyond the chase distance, it points the zombie's target at them through the private
 * SetCurrentTarget and, if the zombie is wandering, calls StartChasing; both calls go through
 * reflection. IsAggressive reports whether the last owner-side update found that player beyond the
 * chase distance.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Smart Zombie Aggro component.
    /// Forces a chase toward the nearest player when that player is farther than 17m.
    /// </summary>
    internal class SmartZombieAggro : MonoBehaviour
    {
        // Cached reflection methods
        private static readonly MethodInfo SetCurrentTargetMethod = AccessTools.Method(typeof(MushroomZombie), "SetCurrentTarget", new System.Type[] { typeof(Character), typeof(float) });
        /// <summary>
        /// Both lookups run once for the class. If either method is not found, its field is null
        /// and the ?.Invoke calls below do nothing.
        /// </summary>
        private static readonly MethodInfo StartChasingMethod = AccessTools.Method(typeof(MushroomZombie), "StartChasing");

        private MushroomZombie zombie;
        private Character zombieCharacter;
        private bool isAggressive = false;
        private const float ChaseDistance = 17f;

        public bool IsAggressive => isAggressive;

        private void Awake()
        {
            zombie = GetComponent<MushroomZombie>();
            zombieCharacter = GetComponent<Character>();
        }

        private void Update()
        {
            if (zombie == null || zombieCharacter == null) return;
            
            // Only run logic on the owner of the Character
            if (zombie.photonView == null || !zombie.photonView.IsMine) return;
            // Each exit after the ownership check clears isAggressive, so the flag matches this
            // frame's decision.
            if (!ZombieModeSettings.ActiveData.aggressiveRunning)
            {
                isAggressive = false;
                return;
            }

            // Only for SmartZombies
            if (!zombie.isNPCZombie)
            {
                isAggressive = false;
                return;
            }

            // No forced chase in these states
            if (zombie.currentState == MushroomZombie.State.RegainingControl || zombie.currentState == MushroomZombie.State.Eating || zombie.currentState == MushroomZombie.State.Recovering ||
                zombie.currentState == MushroomZombie.State.Dead || zombie.currentState == MushroomZombie.State.Stunned || zombie.currentState == MushroomZombie.State.Grabbed)
            {
                isAggressive = false;
                return;
            }

            // Look for the nearest player
            Character nearestPlayer = FindNearestPlayer();
            
            if (nearestPlayer == null)
            {
                isAggressive = false;
                return;
            }

            // Distances are measured between character centers. For example, a player at 20 m
            // turns on aggressive mode, while a player at 10 m leaves the zombie to its own
            // behaviour.
            float distance = Vector3.Distance(zombieCharacter.Center, nearestPlayer.Center);
            
            if (distance > ChaseDistance)
            {
                isAggressive = true;
                
                // If target isn't set, set it
                if (zombie.currentTarget != nearestPlayer)
                {
                   // Setting the target only when it changes avoids a reflective call every frame
                   // while the same player stays nearest.
                   SetCurrentTargetMethod?.Invoke(zombie, new object[] { nearestPlayer, 0f });
                }
                
                // If currently wandering, force chase
                if (zombie.currentState == MushroomZombie.State.Wandering)
                {
                     // Only a wandering zombie is forced into a chase; in any other state it keeps
                     // the new target without calling StartChasing.
                     StartChasingMethod?.Invoke(zombie, null);
                     Debug.Log("[Smart Zombies] Aggro activated! Distance: " + distance.ToString("F1") + "m");
                }
            }
            else
            {
                isAggressive = false;
            }
        }

        /// <summary>
        /// Finds the nearest valid player (not a zombie/bot, not dead)
        /// </summary>
        private Character FindNearestPlayer()
        {
            Character nearest = null;
            // Starting at float.MaxValue makes the first eligible character the nearest. If no
            // character is eligible, the method returns null and Update clears the aggressive
            // flag.
            float nearestDistance = float.MaxValue;

            foreach (Character character in Character.AllCharacters)
            {
                // Skip self
                if (character == null || character == zombieCharacter) continue;
                
                // Skip bots/zombies
                if (character.isBot || character.isZombie) continue;
                // Dead and passed-out players are skipped, as is any character without a
                // PhotonView.
                if (character.data.dead || character.data.passedOut || character.data.fullyPassedOut) continue;
                if (character.photonView == null) continue;

                float dist = Vector3.Distance(zombieCharacter.Center, character.Center);
                if (dist < nearestDistance)
                {
                    nearestDistance = dist;
                    nearest = character;
                }
            }

            return nearest;
        }
    }
}
