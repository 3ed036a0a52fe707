/*
 * Runs automatic zombie-group spawning on whichever client is the Photon master client. During a
 * run, each frame re-checks master status. On gaining it, the spawner subscribes to the manager's
 * group-completed event, republishes completion for recovered interrupted groups, and starts the
 * normal or chaos coroutine chosen by the active settings. Each group targets a random living
 * player and is placed on a grounded, unobstructed ring around them. Every zombie is
 * network-instantiated with a marker and its group id in the instantiation data. Losing master
 * status or ending the run stops the coroutines and removes the subscription.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    internal class SmartZombieSpawner : MonoBehaviour
    {
        /// <summary>
        /// Callers reach the first spawner that woke; any later duplicate component removes itself
        /// in Awake.
        /// </summary>
        internal static SmartZombieSpawner Instance { get; private set; }

        private const string ZombiePrefabName = "MivaRo_SmartZombie";
        /// <summary>
        /// Ids of groups reported complete while they were not the awaited normal group, kept so
        /// NormalSpawnRoutine can notice a group that finished before it started waiting on it;
        /// cleared when the run ends.
        /// </summary>
        private readonly HashSet<int> completedGroups = new HashSet<int>();

        private bool runActive;
        /// <summary>
        /// Mirrors whether this client has taken on spawning duties; UpdateMasterControl only acts
        /// when real master status differs from this flag.
        /// </summary>
        private bool isMasterController;
        private Coroutine automaticSpawnRoutine;
        /// <summary>
        /// Group the normal routine is waiting on; zero means none, and OnGroupCompleted resets it
        /// to zero to end that wait.
        /// </summary>
        private int normalActiveGroupId;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
        }

        internal void OnRunStarted()
        {
            // Repeated calls during a run are ignored, so settings are activated once per run;
            // master control is checked at once instead of waiting for the next Update.
            if (runActive) return;

            ZombieModeSettings.ActivateForRun();
            runActive = true;
            UpdateMasterControl();
        }

        /// <summary>
        /// Runs whether or not this client was master, since removing a handler that was never
        /// added has no effect; the cleared state lets the next OnRunStarted begin fresh.
        /// </summary>
        internal void OnRunEnded()
        {
            isMasterController = false;
            runActive = false;
            normalActiveGroupId = 0;

            completedGroups.Clear();

            SmartZombieManager manager = SmartZombieManager.Instance;
            if (manager != null)
                manager.GroupCompleted -= OnGroupCompleted;

            // Also stops a routine still inside its initial-delay wait.
            StopAllCoroutines();
            automaticSpawnRoutine = null;
            ZombieModeSettings.ResetRun();
        }

        private void Update()
        {
            if (!runActive) return;
            // Per-frame polling is what notices a host change: a new master starts spawning here
            // and the previous one stops.
            UpdateMasterControl();
        }

        private void UpdateMasterControl()
        {
            bool shouldControl = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            // Only transitions do work, so the event subscription below is added once per gain of
            // control.
            if (shouldControl == isMasterController) return;

            if (!shouldControl)
            {
                isMasterController = false;

                SmartZombieManager previousManager = SmartZombieManager.Instance;
                if (previousManager != null)
                    previousManager.GroupCompleted -= OnGroupCompleted;

                StopAllCoroutines();
                automaticSpawnRoutine = null;
                return;
            }

            SmartZombieManager manager = SmartZombieManager.Instance;
            // The flag stays false here, so the next frame retries until a manager exists.
            if (manager == null) return;

            isMasterController = true;
            manager.GroupCompleted += OnGroupCompleted;

            // Groups left mid-spawn by a previous master are recovered; for each returned id,
            // completion is republished with the count currently registered for it.
            List<int> completedInterrupted =
                manager.RecoverInterruptedGroups();

            foreach (int groupId in completedInterrupted)
            {
                manager.PublishGroupSpawnCompleted(
                    groupId,
                    manager.GetGroupRegisteredCount(groupId));
            }

            ZombieModeSettingsData data = ZombieModeSettings.ActiveData;
            // Recovery above runs even with automatic spawning off; only starting a routine
            // depends on it.
            if (!data.automaticZombieSpawning)
                return;

            // Chaos mode takes precedence when both modes are set.
            if (data.chaosMode)
            {
                automaticSpawnRoutine = StartCoroutine(ChaosSpawnRoutine());
                return;
            }

            if (data.normalMode)
            {
                normalActiveGroupId = manager.GetLatestIncompleteGroupId();
                automaticSpawnRoutine = StartCoroutine(NormalSpawnRoutine());
            }
        }

        private void OnGroupCompleted(int groupId)
        {
            // Matching the awaited normal group releases NormalSpawnRoutine's wait; outside chaos
            // mode, other ids are stored so an early completion is not lost.
            if (groupId == normalActiveGroupId)
            {
                normalActiveGroupId = 0;
                return;
            }

            // Chaos mode can have multiple active groups.
            if (!ZombieModeSettings.ActiveData.chaosMode)
                completedGroups.Add(groupId);
        }

        /// <summary>
        /// Keeps one group at a time: after any group left by a previous master completes, spawn,
        /// wait until that group is reported complete or the run ends, then wait spawnInterval
        /// seconds. A failed spawn retries after 2 seconds without the interval.
        /// </summary>
        private IEnumerator NormalSpawnRoutine()
        {
            yield return WaitForInitialSpawnDelay();

            // A group left by a previous master is awaited before the first spawn.
            while (runActive && normalActiveGroupId != 0)
            {
                yield return null;
            }

            while (runActive && ZombieModeSettings.ActiveData.automaticZombieSpawning) 
            {
                if (!ZombieModeSettings.ActiveData.automaticZombieSpawning)
                    yield break;

                int groupId = SpawnAutomaticGroup();

                if (groupId == 0)
                {
                    yield return new WaitForSeconds(2.0f);
                    continue;
                }

                normalActiveGroupId = groupId;

                // Covers a group that completed during SpawnGroup, before normalActiveGroupId was
                // set: OnGroupCompleted stored its id, so the wait below is skipped.
                if (completedGroups.Remove(groupId))
                    normalActiveGroupId = 0;

                while (runActive && normalActiveGroupId == groupId)
                {
                    yield return null;
                }

                if (!runActive)
                    yield break;

                if (!ZombieModeSettings.ActiveData.automaticZombieSpawning)
                    yield break;

                // Negative intervals become no wait; e.g. a spawnInterval of -5 gives 0.
                float interval = Mathf.Max(
                    0.0f,
                    ZombieModeSettings.ActiveData.spawnInterval);

                yield return new WaitForSeconds(interval);
            }
        }

        /// <summary>
        /// Spawns groups on a timer without waiting for earlier groups to finish; with
        /// zombieRespawn off it stops after the first successful group.
        /// </summary>
        private IEnumerator ChaosSpawnRoutine()
        {
            yield return WaitForInitialSpawnDelay();

            while (runActive && ZombieModeSettings.ActiveData.automaticZombieSpawning)
            {
                if (!ZombieModeSettings.ActiveData.automaticZombieSpawning)
                    yield break;

                int groupId = SpawnAutomaticGroup();

                if (groupId == 0)
                {
                    yield return new WaitForSeconds(2.0f);
                    continue;
                }

                if (!ZombieModeSettings.ActiveData.zombieRespawn)
                    yield break;
                
                float interval = Mathf.Max(
                    0.0f,
                    ZombieModeSettings.ActiveData.spawnInterval);

                yield return new WaitForSeconds(interval);
            }
        }

        /// <summary>
        /// Returns the new group id, or 0 when the run is inactive, this client is not master,
        /// there is no manager, no living player or no spawn spot; both routines treat 0 as retry
        /// after 2 seconds.
        /// </summary>
        internal int SpawnAutomaticGroup()
        {
            if (!runActive || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return 0;

            SmartZombieManager manager = SmartZombieManager.Instance;
            if (manager == null) return 0;

            List<Character> players = GetLivePlayers();
            if (players.Count == 0)
            {
                SmartZombiesPlugin.LogMessage(
                    "Spawn skipped: no living players.");

                return 0;
            }

            // The integer Range excludes its maximum, so any index from 0 to Count-1 can be
            // picked.
            Character target = players[UnityEngine.Random.Range(0, players.Count)];

            if (!TryFindSpawnCenter(target, out Vector3 center))
            {
                SmartZombiesPlugin.LogMessage(
                    "Spawn skipped: no suitable ground position.");

                return 0;
            }

            // Faces the group toward the target horizontally. When the horizontal offset is under
            // 0.1 units (squared 0.01), the target's own rotation is used, avoiding a zero-length
            // look direction.
            Vector3 directionFromTarget = target.transform.position - center;
            directionFromTarget.y = 0.0f;

            Quaternion rotation = directionFromTarget.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(directionFromTarget.normalized)
                : target.transform.rotation;

            // E.g. a zombieCount of 0 spawns 1 and 25 spawns 10.
            int count = Mathf.Clamp(
                ZombieModeSettings.ActiveData.zombieCount,
                1,
                10);

            return SpawnGroup(
                manager,
                center,
                rotation,
                count);
        }

        /// <summary>
        /// Creates the group first, places zombie 0 at the center and the others around it. A
        /// zombie whose spot, instantiation or component check fails is skipped, so the group can
        /// be smaller than requested. An empty group is forgotten and 0 returned; otherwise
        /// completion is published with the actual count.
        /// </summary>
        private int SpawnGroup(
            SmartZombieManager manager,
            Vector3 center,
            Quaternion rotation,
            int count)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return 0;

            int groupId = manager.CreateGroup();
            List<Vector3> usedPositions = new List<Vector3>();
            int spawnedCount = 0;

            for (int i = 0; i < count; i++)
            {
                Vector3 position;

                if (i == 0)
                {
                    position = center;
                }
                else if (!TryFindGroupPosition(
                             center,
                             usedPositions,
                             out position))
                {
                    SmartZombiesPlugin.LogMessage(
                        "Group " + groupId +
                        ": no position for zombie " + (i + 1) +
                        "/" + count + ".");

                    continue;
                }

                // Recorded before instantiation, so a spot whose spawn fails still counts for
                // spacing.
                usedPositions.Add(position);

                try
                {
                    // SmartZombieTracking.TryGetGroupId reads this back on each client: slot 0
                    // marks the object as a mod zombie and slot 1 holds the group id; slot 2
                    // carries network time at spawn.
                    object[] data =
                    {
                        SmartZombieTracking.MarkerToken,
                        groupId,
                        PhotonNetwork.Time
                    };

                    GameObject spawnedObject = PhotonNetwork.Instantiate(
                        ZombiePrefabName,
                        position,
                        rotation,
                        0,
                        data);

                    if (spawnedObject == null)
                    {
                        SmartZombiesPlugin.LogMessage(
                            "Group " + groupId + ": Photon returned null.");

                        continue;
                    }

                    MushroomZombie zombie = spawnedObject.GetComponent<MushroomZombie>();
                    if (zombie == null)
                    {
                        SmartZombiesPlugin.LogMessage(
                            "Group " + groupId +
                            ": spawned object has no MushroomZombie.");

                        // Networked removal, so the object without the component is gone for every
                        // client.
                        PhotonNetwork.Destroy(spawnedObject);
                        continue;
                    }

                    // The master registers at once; other clients register from the instantiation
                    // data in the Start patch.
                    manager.Register(zombie, groupId);
                    spawnedCount++;
                }
                catch (Exception exception)
                {
                    SmartZombiesPlugin.LogMessage(
                        "Group " + groupId +
                        ": spawn exception: " + exception);
                }
            }

            if (spawnedCount == 0)
            {
                manager.ForgetGroup(groupId);
                return 0;
            }

            manager.PublishGroupSpawnCompleted(groupId, spawnedCount);
            return groupId;
        }

        /// <summary>
        /// Keeps player-controlled characters with data that are not dead, fully passed out or
        /// warping.
        /// </summary>
        private List<Character> GetLivePlayers()
        {
            List<Character> result = new List<Character>();

            foreach (Character character in Character.AllCharacters)
            {
                if (character == null) 
                    continue;

                if (!character.IsPlayerControlled) 
                    continue;

                if (character.data == null) 
                    continue;

                if (character.data.dead || 
                    character.data.fullyPassedOut) 
                    continue;

                if (character.warping) 
                    continue;

                result.Add(character);
            }

            return result;
        }

        /// <summary>
        /// Samples up to 30 points on a ring around the target. The radius is spawnDistance clamped
        /// to 5–100, plus or minus 1.5. E.g. 20 gives 18.5–21.5, and 2 clamps to 5, giving 3.5–6.5.
        /// The first point that grounds successfully wins.
        /// </summary>
        private bool TryFindSpawnCenter(Character target, out Vector3 position)
        {
            position = Vector3.zero;

            float distance = Mathf.Clamp(
                ZombieModeSettings.ActiveData.spawnDistance,
                5.0f,
                100.0f);

            const float ringHalfWidth = 1.5f;

            float minimumDistance = Mathf.Max(
                1.0f,
                distance - ringHalfWidth);

            float maximumDistance = distance + ringHalfWidth;

            Vector3 targetCenter = target.VirtualCenter;

            const int attempts = 30;

            for (int attempt = 0; attempt < attempts; attempt++)
            {
                Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
                // Normalizing a near-zero vector yields zero, so such a sample is dropped instead
                // of landing on the target.
                if (direction.sqrMagnitude < 0.01f)
                    continue;

                float randomDistance = UnityEngine.Random.Range(
                    minimumDistance,
                    maximumDistance);

                Vector3 candidate = targetCenter
                    + new Vector3(direction.x, 0.0f, direction.y)
                    * randomDistance;

                if (TryFindGroundPosition(candidate, out position))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Up to 20 tries at 1.5–3 units from the center, accepting the first grounded spot at
        /// least 1.5 units from every used position, including the center itself.
        /// </summary>
        private bool TryFindGroupPosition(
            Vector3 center,
            List<Vector3> usedPositions,
            out Vector3 position)
        {
            position = Vector3.zero;

            for (int attempt = 0; attempt < 20; attempt++)
            {
                Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
                if (direction.sqrMagnitude < 0.01f)
                    continue;

                float distance = UnityEngine.Random.Range(1.5f, 3.0f);

                Vector3 candidate = center +
                    new Vector3(direction.x, 0.0f, direction.y) *
                    distance;

                if (!TryFindGroundPosition(candidate, out position))
                    continue;

                bool close = false;

                foreach (Vector3 used in usedPositions)
                {
                    if (Vector3.Distance(position, used) < 1.5f)
                    {
                        close = true;
                        break;
                    }
                }

                if (!close)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Casts 60 units down from 25 above the candidate, finding ground between 25 above and 35
        /// below it. Slopes over 50 degrees are rejected. The point is lifted 0.15, and a capsule
        /// of radius 0.4 with ends 0.6 and 1.6 above the hit, covering about 0.2 to 2.0, must touch
        /// no collider.
        /// </summary>
        private bool TryFindGroundPosition(
            Vector3 candidate,
            out Vector3 position)
        {
            position = Vector3.zero;

            Vector3 start = candidate + Vector3.up * 25.0f;

            if (!Physics.Raycast(
                    start,
                    Vector3.down,
                    out RaycastHit hit,
                    60.0f,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            if (Vector3.Angle(hit.normal, Vector3.up) > 50.0f)
                return false;

            position = hit.point + Vector3.up * 0.15f;

            Vector3 capsuleStart = position + Vector3.up * 0.45f;
            Vector3 capsuleEnd = position + Vector3.up * 1.45f;

            if (Physics.CheckCapsule(
                    capsuleStart,
                    capsuleEnd,
                    0.4f,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
            {
                // Keeps the out value at zero on every failure path.
                position = Vector3.zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Measures from the run start time stored in room properties when present, otherwise from
        /// now. A master taking over mid-run does not restart the delay: with a delay of 30 and
        /// takeover 40 seconds in, it returns at once. It also ends if the run ends or master
        /// status is lost.
        /// </summary>
        private IEnumerator WaitForInitialSpawnDelay()
        {
            float delay = Mathf.Max(
                0.0f,
                ZombieModeSettings.ActiveData.initialSpawnDelay);

            if (delay <= 0.0f)
                yield break;

            double startTime = PhotonNetwork.Time;

            if (PhotonNetwork.InRoom &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
                    ZombieModeSettings.RunStartTimeKey,
                    out object startValue) &&
                startValue is double storedStartTime)
            {
                startTime = storedStartTime;
            }

            while (runActive &&
                   PhotonNetwork.InRoom &&
                   PhotonNetwork.IsMasterClient &&
                   PhotonNetwork.Time - startTime < delay)
            {
                yield return null;
            }
        }
    }
}
