/*
 * Keeps a registry of zombies spawned in numbered groups, decides when each group is finished, and
 * removes zombies on timers. Register puts a zombie in its group and sets a lifetime deadline.
 * Each frame, Update drops dead, null or weapon-held zombies from every open group and calls
 * CheckGroupCompletion, which raises GroupCompleted once the spawn is marked finished, enough
 * zombies have registered and none is left alive. The expected count comes through
 * CompleteGroupSpawn: it is applied directly when offline, arrives through a reliable Photon event
 * the master client sends to everyone, or is cached when it comes before the group exists. Update
 * also kills zombies whose lifetime has run out, destroys corpses ten seconds after death, and
 * once per second removes crisis zombies that have been farther than 800 units from every active
 * player for 120 seconds; network objects are destroyed only by the peer that owns their
 * PhotonView.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Tracks standalone smart zombies and their spawn groups deterministically.
    /// Spawn completion is synchronized before deciding whether a group is empty.
    /// </summary>
    internal class SmartZombieManager : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Set by the first Awake and cleared in OnDestroy only when it still points at this
        /// component.
        /// </summary>
        internal static SmartZombieManager Instance { get; private set; }

        /// <summary>List of currently tracked zombies</summary>
        internal List<MushroomZombie> SmartZombies { get; private set; } = new List<MushroomZombie>();

        /// <summary>
        /// RegisteredCount counts every registration, including zombies already dead or held by a
        /// weapon, while Zombies holds only those still alive. A group can therefore be complete
        /// with a nonzero RegisteredCount and an empty list.
        /// </summary>
        private class ZombieGroup
        {
            /// <summary>
            /// Completion is impossible until this is true. CompleteGroupSpawn, the pending
            /// reconciliation in Register, or RecoverInterruptedGroups sets it.
            /// </summary>
            public bool SpawnFinished;
            /// <summary>
            /// Latches true so GroupCompleted fires at most once per group, and Update stops
            /// pruning the group afterwards.
            /// </summary>
            public bool Completed;
            /// <summary>
            /// Completion waits until RegisteredCount reaches this: with 5 expected and 4
            /// registered, the group stays open even if all 4 are dead.
            /// </summary>
            public int ExpectedZombies;
            public int RegisteredCount;
            public List<MushroomZombie> Zombies = new List<MushroomZombie>();
        }

        private readonly Dictionary<int, ZombieGroup> groups = new Dictionary<int, ZombieGroup>();
        /// <summary>
        /// Reverse map from zombie to group id; Register also uses it to reject a zombie that is
        /// already registered.
        /// </summary>
        private readonly Dictionary<MushroomZombie, int> zombieGroups = new Dictionary<MushroomZombie, int>();
        /// <summary>
        /// Crisis zombies live outside the group and lifetime tracking and are handled only by
        /// UpdateCrisisZombieCleanup.
        /// </summary>
        private readonly HashSet<MushroomZombie> crisisZombies = new HashSet<MushroomZombie>();
        /// <summary>
        /// PhotonNetwork.Time at which a crisis zombie was first seen with no active player within
        /// range. The entry is dropped when a player comes near again, which restarts the delay.
        /// </summary>
        private readonly Dictionary<MushroomZombie, double> crisisFarAwaySince = new Dictionary<MushroomZombie, double>();
        /// <summary>
        /// Holds the PhotonNetwork.Time deadline after which UpdateZombieLifetimes kills the
        /// zombie, not the time at which it died.
        /// </summary>
        private readonly Dictionary<MushroomZombie, double> zombieDeathTimes = new Dictionary<MushroomZombie, double>();
        /// <summary>
        /// PhotonNetwork.Time after which the owning peer destroys a dead zombie's object.
        /// </summary>
        private readonly Dictionary<MushroomZombie, double> zombieCleanupTimes = new Dictionary<MushroomZombie, double>();
        /// <summary>
        /// CreateGroup ids start at 1, so they never equal 0, the value GetLatestIncompleteGroupId
        /// returns when no group qualifies.
        /// </summary>
        private int nextGroupId = 1;
        /// <summary>
        /// Spawned counts for group ids whose completion arrived before any local registration,
        /// keyed by group id.
        /// </summary>
        private readonly Dictionary<int, int> pendingGroupCompletions = new Dictionary<int, int>();
        private const float CrisisCleanupDistance = 800f;
        private const double CrisisCleanupDelay = 120d;
        /// <summary>
        /// Limits the crisis scan to at most once per second of network time.
        /// </summary>
        private double nextCrisisDistanceCheck;
        internal event Action<int> GroupCompleted;
        /// <summary>
        /// Reflected non-public Die method; when it is null, UpdateZombieLifetimes does nothing.
        /// </summary>
        private static readonly MethodInfo zombieDieMethod =
            typeof(MushroomZombie).GetMethod("Die", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Photon event code that OnEvent accepts; events with any other code are ignored.
        /// </summary>
        private const byte GroupSpawnCompletedEvent = 73;

        /// <summary>
        /// Offline, the count is applied locally at once. In a room, only the master client sends
        /// it; ReceiverGroup.All delivers the event to the master as well, so it also applies the
        /// count through OnEvent. If RaiseEvent returns false, the master applies the count locally
        /// so its own group is not left unfinished.
        /// </summary>
        internal void PublishGroupSpawnCompleted(int groupId, int spawnedCount)
        {
            if (!PhotonNetwork.InRoom)
            {
                CompleteGroupSpawn(groupId, spawnedCount);
                return;
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            object[] data = new object[] { groupId, spawnedCount };
            bool success = PhotonNetwork.RaiseEvent(
                GroupSpawnCompletedEvent,
                data,
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable
            );

            if (!success)
            {
                SmartZombiesPlugin.LogMessage("ERROR: Failed to send group completion event. Group: " + groupId);
                CompleteGroupSpawn(groupId, spawnedCount);
            }
        }

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != GroupSpawnCompletedEvent)
            {
                return;
            }

            // A payload that is not an object array of at least two ints is dropped without
            // logging.
            if (!(photonEvent.CustomData is object[] data)
                || data.Length < 2
                || !(data[0] is int groupId)
                || !(data[1] is int spawnedCount))
            {
                return;
            }

            CompleteGroupSpawn(groupId, spawnedCount);
        }

        /// <summary>
        /// Photon calls OnEvent only while the component is registered as a callback target, so
        /// events sent while it is disabled are not seen.
        /// </summary>
        private void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        private void Awake()
        {
            // A duplicate manager removes only this component, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            // Subscribing before the scan lets the weapon types be found whether their assembly
            // loads before or after this manager starts.
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoaded;

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                TryDetectPeakShotgun(assembly);
                TryDetectPeakBazooka(assembly);
            }
        }

        private void OnAssemblyLoaded(object sender, AssemblyLoadEventArgs args)
        {
            TryDetectPeakShotgun(args.LoadedAssembly);
            TryDetectPeakBazooka(args.LoadedAssembly);
        }

        private const string PeakShotgunTypeName =
            "Peak.Shotgun.GunCharacterLaunch";

        private static Type peakShotgunType;
        private static FieldInfo peakShotgunHeldDownField;
        private static bool peakShotgunDetectionLogged;

        private const string PeakBazookaTypeName =
            "Peak.Bazooka.GunCharacterLaunch";

        private static Type peakBazookaType;
        private static FieldInfo peakBazookaHeldDownField;
        private static bool peakBazookaDetectionLogged;

        /// <summary>
        /// Stops searching once any assembly contains the type. If the heldDown field is missing,
        /// the logged flag stops all later lookups and the type stays null, so weapon checks return
        /// false. Assemblies without the type leave both unset, so later loads are still checked.
        /// </summary>
        private static void TryDetectPeakShotgun(Assembly assembly)
        {
            if (peakShotgunType != null || peakShotgunDetectionLogged)
            {
                return;
            }

            Type detectedType = assembly.GetType(PeakShotgunTypeName, throwOnError: false);
            if (detectedType == null)
            {
                return;
            }

            FieldInfo detectedHeldDownField = detectedType.GetField(
                "heldDown",
                BindingFlags.NonPublic | BindingFlags.Instance
            );

            if (detectedHeldDownField == null)
            {
                peakShotgunDetectionLogged = true;
                SmartZombiesPlugin.LogMessage(
                    "PeakShotgun detected, but heldDown field was not found."
                );
                return;
            }

            peakShotgunType = detectedType;
            peakShotgunHeldDownField = detectedHeldDownField;
            peakShotgunDetectionLogged = true;
        }

        /// <summary>
        /// Same one-time detection as TryDetectPeakShotgun, for the bazooka type name.
        /// </summary>
        private static void TryDetectPeakBazooka(Assembly assembly)
        {
            if (peakBazookaType != null || peakBazookaDetectionLogged)
            {
                return;
            }

            Type detectedType = assembly.GetType(PeakBazookaTypeName, throwOnError: false);
            if (detectedType == null)
            {
                return;
            }

            FieldInfo detectedHeldDownField = detectedType.GetField(
                "heldDown",
                BindingFlags.NonPublic | BindingFlags.Instance
            );

            if (detectedHeldDownField == null)
            {
                peakBazookaDetectionLogged = true;
                SmartZombiesPlugin.LogMessage(
                    "PeakBazooka detected, but heldDown field was not found."
                );
                return;
            }

            peakBazookaType = detectedType;
            peakBazookaHeldDownField = detectedHeldDownField;
            peakBazookaDetectionLogged = true;
        }

        // mark zombie as dead for cleanup after some time
        internal void NotifyZombieDied(MushroomZombie zombie)
        {
            if (zombie == null) return;
            // Dropping the lifetime deadline stops UpdateZombieLifetimes from calling Die again on
            // an already dead zombie.
            zombieDeathTimes.Remove(zombie);
            // An existing deadline is kept, so repeated notices do not push it back: a zombie
            // first reported dead at time 50 is cleaned up at 60.
            if (zombieCleanupTimes.ContainsKey(zombie)) return;
            zombieCleanupTimes[zombie] = PhotonNetwork.Time + 10;
        }

        private void UpdateCrisisZombieCleanup()
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            double now = PhotonNetwork.Time;
            if (now < nextCrisisDistanceCheck)
            {
                return;
            }

            // The next scan is scheduled from the current network time, so the scan runs at most
            // once per second no matter the frame rate.
            nextCrisisDistanceCheck = now + 1d;

            // Re-adding a tracked zombie is idempotent, so crisis zombies are
            // picked up here even if they never went through group registration.
            MushroomZombie[] allZombies =
                UnityEngine.Object.FindObjectsByType<MushroomZombie>(
                    FindObjectsSortMode.None
                );

            foreach (MushroomZombie detectedZombie in allZombies)
            {
                if (detectedZombie == null)
                {
                    continue;
                }

                // The scan is the only place in this manager that adds crisis zombies, so newly
                // spawned ones are picked up within about a second.
                if (ZombieCrisisCompatibility.IsCrisisZombie(detectedZombie))
                {
                    RegisterCrisisZombie(detectedZombie);
                }
            }

            // Only living, conscious, non-warping player characters keep crisis zombies alive; if
            // none qualify, every crisis zombie counts as far away.
            List<Character> activePlayers = new List<Character>();
            foreach (Character candidate in Character.AllCharacters)
            {
                if (candidate == null || !candidate.IsPlayerControlled
                    || candidate.data == null
                    || candidate.data.dead
                    || candidate.data.fullyPassedOut
                    || candidate.warping)
                {
                    continue;
                }

                activePlayers.Add(candidate);
            }

            List<MushroomZombie> removeZombies = new List<MushroomZombie>();
            List<MushroomZombie> staleZombies = new List<MushroomZombie>();

            foreach (MushroomZombie zombie in crisisZombies)
            {
                // Destroyed Unity objects compare equal to null. They are collected and removed
                // after the loop, because the set cannot change while it is being enumerated.
                if (zombie == null)
                {
                    staleZombies.Add(zombie);
                    continue;
                }

                bool playerNearby = false;
                foreach (Character player in activePlayers)
                {
                    float distance = Vector3.Distance(player.Center, zombie.transform.position);
                    if (distance <= CrisisCleanupDistance)
                    {
                        playerNearby = true;
                        break;
                    }
                }

                if (playerNearby)
                {
                    crisisFarAwaySince.Remove(zombie);
                    continue;
                }

                // The first far-away observation only records the start time. For example, a
                // zombie first seen far away at t=100 is removed at the first check at or after
                // t=220, if no player comes within 800 units in between.
                if (!crisisFarAwaySince.TryGetValue(zombie, out double farSince))
                {
                    crisisFarAwaySince[zombie] = now;
                    continue;
                }

                if (now - farSince >= CrisisCleanupDelay)
                {
                    removeZombies.Add(zombie);
                }
            }

            foreach (MushroomZombie stale in staleZombies)
            {
                crisisZombies.Remove(stale);
                crisisFarAwaySince.Remove(stale);
            }

            foreach (MushroomZombie redZombie in removeZombies)
            {
                if (redZombie == null)
                {
                    continue;
                }

                // A zombie without a PhotonView only logs a warning and stays tracked, so it is
                // tried again on every scan.
                PhotonView redPhotonView = redZombie.GetComponent<PhotonView>();
                if (redPhotonView == null)
                {
                    SmartZombiesPlugin.LogWarning("[ZombieCrisis] Cannot remove red zombie: PhotonView missing.");
                    continue;
                }

                // Non-owners leave the zombie and its start time in place, so they keep
                // reconsidering it on every scan.
                if (!redPhotonView.IsMine)
                {
                    continue;
                }

                crisisZombies.Remove(redZombie);
                crisisFarAwaySince.Remove(redZombie);

                redPhotonView.RPC("RPC_SpawnSkelly", RpcTarget.All);

                // Keep the visible skeleton created by RPC_SpawnSkelly and
                // only remove the far red zombie itself.
                PhotonNetwork.Destroy(redZombie.gameObject);
            }
        }

        /// <summary>
        /// Adds the zombie to the crisis set only; it joins no group and gets no lifetime deadline.
        /// A null zombie, or one already in the set, changes nothing.
        /// </summary>
        internal void RegisterCrisisZombie(MushroomZombie zombie)
        {
            if (zombie == null)
            {
                return;
            }

            crisisZombies.Add(zombie);
        }

        // despawn zombie after some time
        private void UpdateZombieCleanup()
        {
            if (!PhotonNetwork.InRoom) return;
            double now = PhotonNetwork.Time;
            var cleanup = new List<MushroomZombie>();
            var stale = new List<MushroomZombie>();
            // Deadlines that have passed stay in the dictionary when the zombie has no PhotonView
            // or is owned elsewhere.
            foreach (var kvp in zombieCleanupTimes)
            {
                var zombie = kvp.Key;
                if (zombie == null) { stale.Add(zombie); continue; }
                if (now < kvp.Value) continue;
                // Only the owner may destroy a network object. If ownership moved
                // before the deadline, keep the entry for the new owner to perform
                // the cleanup instead of silently removing it forever.
                var photonView = zombie.GetComponent<PhotonView>();
                if (photonView == null) continue;
                if (photonView.IsMine) cleanup.Add(zombie);
            }
            // Destroyed zombies are dropped after the loop, because the dictionary cannot change
            // while it is being enumerated.
            foreach (var zombie in stale) zombieCleanupTimes.Remove(zombie);
            foreach (var zombie in cleanup)
            {
                if (zombie == null) continue;
                var photonView = zombie.GetComponent<PhotonView>();
                if (photonView == null || !photonView.IsMine) continue;
                // The entry is removed before DestroyZombie, so the zombie is not scheduled again.
                zombieCleanupTimes.Remove(zombie);
                zombie.DestroyZombie();
            }
        }

        /// <summary>
        /// Ids increase by one per call; the new group has no expected count and is not finished
        /// until a completion arrives.
        /// </summary>
        internal int CreateGroup()
        {
            int groupId = nextGroupId++;
            groups[groupId] = new ZombieGroup();
            return groupId;
        }

        /// <summary>
        /// A zombie already mapped to a group is ignored, so it belongs to one group until it is
        /// unregistered. An unknown group id creates the group and moves nextGroupId past it:
        /// registering into group 7 while nextGroupId is 3 sets it to 8.
        /// </summary>
        internal void Register(MushroomZombie zombie, int groupId)
        {
            if (zombie == null) return;
            if (zombieGroups.ContainsKey(zombie)) return;

            if (!groups.TryGetValue(groupId, out var group))
            {
                group = new ZombieGroup();
                groups.Add(groupId, group);

                if (groupId >= nextGroupId)
                    nextGroupId = groupId + 1;
            }

            zombieGroups.Add(zombie, groupId);
            if (!SmartZombies.Contains(zombie)) SmartZombies.Add(zombie);

            PhotonView photonView = zombie.GetComponent<PhotonView>();

            // Re-registration can happen after a rejoin or owner transition.
            // The network instantiation data preserves the remaining lifetime instead
            // of starting a new full lifetime whenever local registration is rebuilt.
            double deathTime = PhotonNetwork.Time;
            // The third instantiation value is a base network time to which the lifetime is added.
            // With a base of 1000 and zombieLifetime 5, the deadline is 1000 + 5 * 60 = 1300.
            // Without that value, the current time is the base.
            if (photonView != null
                && photonView.InstantiationData is object[] instantiationData
                && instantiationData.Length >= 3
                && instantiationData[2] is double sourceDeathTime)
            {
                deathTime = sourceDeathTime;
            }

            float lifetimeSeconds = ZombieModeSettings.ActiveData.zombieLifetime * 60f;
            zombieDeathTimes[zombie] = deathTime + lifetimeSeconds;

            // The count rises even for zombies that are already dead or held by a weapon, so they
            // still count toward the expected total without keeping the group open.
            group.RegisteredCount++;
            if (zombie.currentState != MushroomZombie.State.Dead
                && !IsDefeatedBySupportedWeapon(zombie))
            {
                group.Zombies.Add(zombie);
            }

            // The completion event can arrive before the local spawn coroutine registers
            // zombie #N. Reconcile the cached completion now that a zombie is present.
            if (pendingGroupCompletions.TryGetValue(groupId, out int pendingSpawnedCount))
            {
                group.ExpectedZombies = pendingSpawnedCount;
                group.SpawnFinished = true;
                pendingGroupCompletions.Remove(groupId);
            }

            CheckGroupCompletion(groupId);
        }

        /// <summary>
        /// A zombie that is in no group is only removed from the list and its timers.
        /// </summary>
        internal void Unregister(MushroomZombie zombie)
        {
            if (zombie == null) return;

            zombieCleanupTimes.Remove(zombie);

            if (!zombieGroups.TryGetValue(zombie, out var groupId))
            {
                SmartZombies.Remove(zombie);
                zombieDeathTimes.Remove(zombie);
                return;
            }

            Unregister(zombie, groupId);
        }

        /// <summary>
        /// RegisteredCount is not decreased, so an unregistered zombie still counts toward the
        /// expected total; removing it from Zombies may let the group complete at once.
        /// </summary>
        internal void Unregister(MushroomZombie zombie, int groupId)
        {
            if (zombie == null) return;

            zombieGroups.Remove(zombie);
            SmartZombies.Remove(zombie);
            zombieDeathTimes.Remove(zombie);
            zombieCleanupTimes.Remove(zombie);

            if (!groups.TryGetValue(groupId, out var group)) return;

            group.Zombies.Remove(zombie);
            CheckGroupCompletion(groupId);
        }

        /// <summary>
        /// Unknown group ids report 0.
        /// </summary>
        internal int GetGroupRegisteredCount(int groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return 0;
            return group.RegisteredCount;
        }

        /// <summary>
        /// Marks every group whose spawn never finished as finished, expecting only
        /// the zombies registered so far, so it cannot remain incomplete forever.
        /// </summary>
        internal List<int> RecoverInterruptedGroups()
        {
            List<int> recovered = new List<int>();

            foreach (KeyValuePair<int, ZombieGroup> entry in groups)
            {
                ZombieGroup group = entry.Value;
                if (group.SpawnFinished || group.Completed)
                {
                    continue;
                }

                group.SpawnFinished = true;
                group.ExpectedZombies = group.RegisteredCount;
                recovered.Add(entry.Key);
                // A recovered group whose registered zombies are all gone completes at once, for
                // example 3 registered and none alive.
                CheckGroupCompletion(entry.Key);
            }

            return recovered;
        }

        /// <summary>
        /// Returns the highest group id whose spawn has finished but that has not completed; groups
        /// still spawning are skipped, and 0 means none.
        /// </summary>
        internal int GetLatestIncompleteGroupId()
        {
            int latestGroupId = 0;

            foreach (KeyValuePair<int, ZombieGroup> entry in groups)
            {
                ZombieGroup group = entry.Value;
                if (group.Completed || !group.SpawnFinished)
                {
                    continue;
                }

                if (entry.Key > latestGroupId)
                {
                    latestGroupId = entry.Key;
                }
            }

            return latestGroupId;
        }

        internal void CompleteGroupSpawn(int groupId, int spawnedCount)
        {
            // CompleteGroupSpawn arrived before registration. Cache it until the
            // current zombie is actually present.
            if (!groups.TryGetValue(groupId, out var group))
            {
                // Later completions for the same missing id replace the cached count.
                pendingGroupCompletions[groupId] = spawnedCount;
                SmartZombiesPlugin.LogMessage(
                    "Group " + groupId + ": completion received before registration.");
                return;
            }

            // if spawn coroutine finished on master already, ignore duplicates or stale complete events
            if (group.SpawnFinished) return;

            group.SpawnFinished = true;
            // A group with zombies already registered can complete right here if they are all gone
            // and at least this many registered.
            group.ExpectedZombies = spawnedCount;

            SmartZombiesPlugin.LogMessage(
                "Group " + groupId + ": spawn completion synchronized. Expected: "
                + spawnedCount + ", registered: " + group.RegisteredCount + ".");

            CheckGroupCompletion(groupId);
        }

        /// <summary>
        /// Drops the group and all its zombie registrations and timers without raising
        /// GroupCompleted; an id that has no group changes nothing.
        /// </summary>
        internal void ForgetGroup(int groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return;

            var groupZombies = new List<MushroomZombie>();
            foreach (var kvp in zombieGroups)
            {
                if (kvp.Value == groupId) groupZombies.Add(kvp.Key);
            }
            foreach (var zombie in groupZombies)
            {
                zombieGroups.Remove(zombie);
                SmartZombies.Remove(zombie);
                zombieDeathTimes.Remove(zombie);
                zombieCleanupTimes.Remove(zombie);
            }

            pendingGroupCompletions.Remove(groupId);
            groups.Remove(groupId);
        }

        // despawn the zombie if no interactions for a certain time
        private void UpdateZombieLifetimes()
        {
            if (!PhotonNetwork.InRoom) return;

            // If reflection failed, we can't Die(), so skip cleanly
            if (zombieDieMethod == null) return;

            double now = PhotonNetwork.Time;
            var toRemove = new List<MushroomZombie>();

            // Candidates are gathered first and changed in a second pass, because the dictionary
            // cannot change while it is being enumerated.
            foreach (var kvp in zombieDeathTimes)
            {
                var zombie = kvp.Key;
                if (zombie == null) continue;

                // Already dead
                if (zombie.currentState == MushroomZombie.State.Dead) continue;

                // Not time yet
                if (now < kvp.Value) continue;

                // ONLY the owner should trigger lifetime cleanup
                var photonView = zombie.GetComponent<PhotonView>();
                if (photonView == null || !photonView.IsMine) continue;

                toRemove.Add(zombie);
            }

            foreach (var zombie in toRemove)
            {
                if (zombie == null) continue;
                // The state is checked again because the zombie may have died since the first
                // pass.
                if (zombie.currentState == MushroomZombie.State.Dead) continue;

                // Trigger NPCAi death logic without needing dontDie/scout setters
                zombieDeathTimes.Remove(zombie);
                // With the deadline removed before the call, later frames do not call Die on this
                // zombie again.
                zombieDieMethod.Invoke(zombie, null);
            }
        }

        void Update()
        {
            UpdateZombieLifetimes();
            UpdateZombieCleanup();
            // The lifetime, corpse and crisis timers run before group pruning on every frame.
            UpdateCrisisZombieCleanup();

            // Copying the keys lets the dictionary change during the loop; the TryGetValue check
            // then skips ids that were removed.
            List<int> groupIds = new List<int>(groups.Keys);

            foreach (int groupId in groupIds)
            {
                if (!groups.TryGetValue(groupId, out var group)) continue;
                if (group.Completed) continue;

                // Remove null / dead zombies locally on every peer.
                // This supports zombieHorde after a manual kill: the killed zombie
                // no longer prevents the completed group from reaching 0.
                for (int i = group.Zombies.Count - 1; i >= 0; i--)
                {
                    MushroomZombie zombie = group.Zombies[i];

                    if (zombie == null)
                    {
                        group.Zombies.RemoveAt(i);
                    }
                    else if (zombie.currentState == MushroomZombie.State.Dead)
                    {
                        // Only zombies in the Dead state are scheduled for corpse cleanup;
                        // weapon-held zombies leave the group without a cleanup time.
                        NotifyZombieDied(zombie);
                        group.Zombies.RemoveAt(i);
                    }
                    else if (IsDefeatedBySupportedWeapon(zombie))
                    {
                        group.Zombies.RemoveAt(i);
                    }
                }

                CheckGroupCompletion(groupId);
            }
        }

        /// <summary>
        /// True when either detected weapon component on the zombie reports heldDown; false when
        /// neither type was detected.
        /// </summary>
        private static bool IsDefeatedBySupportedWeapon(MushroomZombie zombie)
        {
            return IsDefeatedByWeapon(
                zombie,
                peakShotgunType,
                peakShotgunHeldDownField
            ) || IsDefeatedByWeapon(
                zombie,
                peakBazookaType,
                peakBazookaHeldDownField
            );
        }

        /// <summary>
        /// Looks for the weapon component on the zombie itself and reads its non-public heldDown
        /// field by reflection; a value that is not a bool counts as false.
        /// </summary>
        private static bool IsDefeatedByWeapon(
            MushroomZombie zombie,
            Type weaponType,
            FieldInfo heldDownField)
        {
            if (weaponType == null || heldDownField == null)
            {
                return false;
            }

            Component weapon = zombie.GetComponent(weaponType);
            if (weapon == null)
            {
                return false;
            }

            return heldDownField.GetValue(weapon) is bool heldDown && heldDown;
        }

        /// <summary>
        /// All four conditions must hold, for example expected 3, registered 3 and no live zombies.
        /// With registered 2 it waits, even with an empty list.
        /// </summary>
        private void CheckGroupCompletion(int groupId)
        {
            if (!groups.TryGetValue(groupId, out var group)) return;
            if (!group.SpawnFinished || group.Completed) return;
            if (group.RegisteredCount < group.ExpectedZombies) return;
            if (group.Zombies.Count > 0) return;

            group.Completed = true;
            GroupCompleted?.Invoke(groupId);
        }

        /// <summary>
        /// Removing the static AssemblyLoad handler stops later assembly loads from calling into
        /// this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoaded;
            if (Instance == this) Instance = null;
            SmartZombies.Clear();
            groups.Clear();
            zombieGroups.Clear();
            zombieDeathTimes.Clear();
            zombieCleanupTimes.Clear();
            crisisZombies.Clear();
            crisisFarAwaySince.Clear();
        }
    }
}
