/*
 * Keeps two copies of the zombie-mode options: an editable local copy saved as JSON in the BepInEx
 * config folder, and a separate copy that a run actually uses. When a run starts, the initiating
 * player writes their options into Photon room custom properties with PublishLaunchSettings. The
 * master client then clamps them and republishes them as run settings, along with an active flag
 * and a start time. Each client copies them into ActiveData with ActivateForRun or
 * RestoreActiveRunSettings, and ResetRun clears the room keys and reverts to the local copy.
 */
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.IO;
using UnityEngine;
using Zorro.Core;

namespace MivaRo.SmartZombies
{
    /// <summary>
    /// Serializable so JsonUtility can write and read its public fields. The field initializers are
    /// the defaults used for a fresh file and by both reset methods.
    /// </summary>
    [System.Serializable]
    internal class ZombieModeSettingsData
    {
        public bool automaticZombieSpawning = false;
        public int zombieCount = 3;
        public bool normalMode = true;
        public bool chaosMode = false;
        public float spawnDistance = 32f;
        public bool zombieRespawn = false;
        /// <summary>
        /// 60 * 10 = 600, inside the 10..1200 range that Normalize enforces.
        /// </summary>
        public float spawnInterval = 60f * 10;
        /// <summary>
        /// 60 * 2 = 120, inside Normalize's 0..600 range.
        /// </summary>
        public float initialSpawnDelay = 60f * 2;
        /// <summary>
        /// Equals the lower bound of Normalize's 3..10 clamp.
        /// </summary>
        public float zombieLifetime = 3f;
        public bool wakeOnSpawn = true;
        public bool climbingLunge = true;
        public bool helpingHand = true;
        public bool itemThrowing = true;
        public bool kicking = true;
        public bool grabbing = true;
        public bool aggressiveRunning = true;
        public bool zombieBoost = true;
        public bool bananaPeelSlipping = true;
        public bool beetleInteraction = true;
        public bool condorInteraction = true;
        public bool frogInteraction = true;
        public bool jellyfishInteraction = true;
        public bool rainSlipping = true;
        public bool spiderInteraction = true;
        public bool venusFlytrapInteraction = true;
    }

    internal static class ZombieModeSettings
    {
        /// <summary>
        /// Launch keys hold the initiator's actor number and options. Run keys hold the master's
        /// clamped copy, the active flag and the start time. ResetRun clears all five.
        /// </summary>
        private const string LaunchActorKey = "MivaRo_SZ_LaunchActor";
        private const string LaunchSettingsKey = "MivaRo_SZ_LaunchSettings";
        private const string RunActiveKey = "MivaRo_SZ_RunActive";
        private const string RunSettingsKey = "MivaRo_SZ_RunSettings";
        internal const string RunStartTimeKey = "MivaRo_SZ_RunStartTime";
        private static readonly string SettingsPath = Path.Combine(Paths.ConfigPath, "SmartZombies.json");

        /// <summary>
        /// Data is edited and saved locally; ActiveData is read during a run. They are separate
        /// objects, so changing Data mid-run does not alter ActiveData.
        /// </summary>
        internal static ZombieModeSettingsData Data { get; private set; } = new ZombieModeSettingsData();
        internal static ZombieModeSettingsData ActiveData { get; private set; } = new ZombieModeSettingsData();
        /// <summary>
        /// Set by ActivateForRun and RestoreActiveRunSettings; cleared only by ResetRun. It stops
        /// ActivateForRun from running twice.
        /// </summary>
        internal static bool IsRunActive { get; private set; }

        /// <summary>
        /// With no file, the current Data, which is the defaults on first start, is kept, and Save
        /// creates the file. A null parse result also keeps the previous Data.
        /// </summary>
        internal static void Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    var loaded = JsonUtility.FromJson<ZombieModeSettingsData>(json);
                    if (loaded != null)
                        Data = loaded;
                }

                Normalize(Data);
                ActiveData = Clone(Data);
                // Rewrites the file with the clamped values, so out-of-range numbers edited into
                // it are corrected on disk.
                Save();
                ZombieModeBoardingPassPatch.RestoreIconFromSettings();
                SmartZombiesPlugin.LogMessage("[Settings] Settings loaded successfully!");
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from the icon restore, resets both copies to
                // defaults. The file on disk is left as it was.
                Data = new ZombieModeSettingsData();
                ActiveData = Clone(Data);
                SmartZombiesPlugin.LogMessage($"[Settings] Failed to load settings: {ex}");
            }
        }

        internal static void Save()
        {
            try
            {
                // Pretty-printed for the local file; the network copies use the compact form.
                var json = JsonUtility.ToJson(Data, true);
                File.WriteAllText(SettingsPath, json);
            }
            catch (System.Exception ex)
            {
                SmartZombiesPlugin.LogMessage($"[Settings] Failed to save settings: {ex}");
            }
        }

        /// <summary>
        /// Restores only the spawning and timing fields; the behaviour toggles are left as they
        /// are. The result is then saved.
        /// </summary>
        internal static void ResetSpawnSettings()
        {
            var defaults = new ZombieModeSettingsData();
            Data.automaticZombieSpawning = defaults.automaticZombieSpawning;
            Data.zombieCount = defaults.zombieCount;
            Data.normalMode = defaults.normalMode;
            Data.chaosMode = defaults.chaosMode;
            Data.spawnDistance = defaults.spawnDistance;
            Data.zombieRespawn = defaults.zombieRespawn;
            Data.spawnInterval = defaults.spawnInterval;
            Data.initialSpawnDelay = defaults.initialSpawnDelay;
            Data.zombieLifetime = defaults.zombieLifetime;
            Data.wakeOnSpawn = defaults.wakeOnSpawn;
            Normalize(Data);
            Save();
        }

        /// <summary>
        /// Restores only the behaviour toggles; spawning and timing fields keep their current
        /// values.
        /// </summary>
        internal static void ResetSmartFeatures()
        {
            var defaults = new ZombieModeSettingsData();
            Data.climbingLunge = defaults.climbingLunge;
            Data.helpingHand = defaults.helpingHand;
            Data.itemThrowing = defaults.itemThrowing;
            Data.kicking = defaults.kicking;
            Data.grabbing = defaults.grabbing;
            Data.aggressiveRunning = defaults.aggressiveRunning;
            Data.zombieBoost = defaults.zombieBoost;
            Data.bananaPeelSlipping = defaults.bananaPeelSlipping;
            Data.beetleInteraction = defaults.beetleInteraction;
            Data.condorInteraction = defaults.condorInteraction;
            Data.frogInteraction = defaults.frogInteraction;
            Data.jellyfishInteraction = defaults.jellyfishInteraction;
            Data.rainSlipping = defaults.rainSlipping;
            Data.spiderInteraction = defaults.spiderInteraction;
            Data.venusFlytrapInteraction = defaults.venusFlytrapInteraction;
            Normalize(Data);
            Save();
        }

        /// <summary>
        /// Called by the player starting a run; it does nothing outside a room. Normalize clamps
        /// Data itself here, so the local copy is corrected too, though not saved.
        /// </summary>
        internal static void PublishLaunchSettings()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
                return;

            Normalize(Data);

            var props = new Hashtable
            {
                [LaunchActorKey] = PhotonNetwork.LocalPlayer.ActorNumber,
                [LaunchSettingsKey] = JsonUtility.ToJson(Data)
            };

            // A true result means the request was accepted for sending; other clients receive the
            // change later.
            var result = PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            SmartZombiesPlugin.LogMessage(result
                ? "[Settings] Launch settings submitted by the initiating player."
                : "[Settings] WARNING: Failed to submit launch settings.");
        }

        /// <summary>
        /// Only the master client acts. Both launch entries must exist with the expected types; the
        /// actor number is used only in the log.
        /// </summary>
        internal static void PublishRunSettingsFromLaunch()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;

            var room = PhotonNetwork.CurrentRoom;
            if (!room.CustomProperties.TryGetValue(LaunchActorKey, out var actorObj) || !(actorObj is int actorNumber))
            {
                SmartZombiesPlugin.LogMessage("[Settings] WARNING: Launch initiator was not found.");
                return;
            }

            if (!room.CustomProperties.TryGetValue(LaunchSettingsKey, out var dataObj) || !(dataObj is string json))
            {
                SmartZombiesPlugin.LogMessage("[Settings] WARNING: Launch settings were not found.");
                return;
            }

            // Deserialize logs and returns null on malformed JSON, which leaves the run
            // unpublished.
            var settings = Deserialize(json);
            if (settings == null)
                return;

            Normalize(settings);

            // Serializes again after clamping, so every client reads identical, in-range values
            // rather than the initiator's raw copy.
            var normalizedJson = JsonUtility.ToJson(settings);
            var props = new Hashtable
            {
                [RunSettingsKey] = normalizedJson,
                [RunActiveKey] = true,
                [RunStartTimeKey] = PhotonNetwork.Time
            };

            var result = room.SetCustomProperties(props);
            SmartZombiesPlugin.LogMessage(result
                ? $"[Settings] Run settings published. Initiator ActorNumber: {actorNumber}"
                : "[Settings] WARNING: Failed to publish run settings.");
        }

        /// <summary>
        /// Picks settings in order: the run settings if the room flags a run as active, then the
        /// launch settings, then local Data. For example, a client that activates before the master
        /// publishes finds no active flag and takes the launch settings.
        /// </summary>
        internal static void ActivateForRun()
        {
            if (IsRunActive)
                return;

            ZombieModeSettingsData settings = null;

            if (PhotonNetwork.InRoom)
            {
                var room = PhotonNetwork.CurrentRoom;
                var hasRun = room.CustomProperties.TryGetValue(RunActiveKey, out var runActiveObj)
                    && runActiveObj is bool runActive
                    && runActive;

                if (hasRun && room.CustomProperties.TryGetValue(RunSettingsKey, out var runDataObj) && runDataObj is string runJson)
                {
                    settings = Deserialize(runJson);
                }

                if (settings == null && room.CustomProperties.TryGetValue(LaunchSettingsKey, out var launchDataObj) && launchDataObj is string launchJson)
                {
                    settings = Deserialize(launchJson);
                }
            }
            else
            {
                // Offline, the local options are used directly. Clone never returns null, so the
                // warning below does not fire in this case.
                settings = Clone(Data);
            }

            if (settings == null)
            {
                SmartZombiesPlugin.LogMessage("[Settings] WARNING: Network run settings were not found. Using local settings as fallback.");
                settings = Clone(Data);
            }

            // Clamped again because the launch settings and local Data may not have passed through
            // the master's normalization.
            Normalize(settings);
            ActiveData = settings;
            IsRunActive = true;
            SmartZombiesPlugin.LogMessage("[Settings] Active run settings initialized.");
        }

        /// <summary>
        /// Unlike ActivateForRun, this ignores IsRunActive and has no fallback. It changes nothing
        /// unless the room flags a run as active and holds readable run JSON, and it overwrites
        /// ActiveData even when a run is already active.
        /// </summary>
        internal static void RestoreActiveRunSettings()
        {
            if (!PhotonNetwork.InRoom)
                return;

            var room = PhotonNetwork.CurrentRoom;
            if (!room.CustomProperties.TryGetValue(RunActiveKey, out var runActiveObj)
                || !(runActiveObj is bool runActive)
                || !runActive)
            {
                return;
            }

            if (!room.CustomProperties.TryGetValue(RunSettingsKey, out var runDataObj) || !(runDataObj is string runJson))
            {
                SmartZombiesPlugin.LogMessage("[Settings] WARNING: Active run settings are missing.");
                return;
            }

            var settings = Deserialize(runJson);
            if (settings == null)
                return;

            Normalize(settings);
            ActiveData = settings;
            IsRunActive = true;
            SmartZombiesPlugin.LogMessage("[Settings] Active run settings restored.");
        }

        internal static void ResetRun()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                // Setting a Photon room property to null removes it, so later launches start
                // without stale launch or run entries.
                var props = new Hashtable
                {
                    [RunActiveKey] = false,
                    [RunSettingsKey] = null,
                    [RunStartTimeKey] = null,
                    [LaunchActorKey] = null,
                    [LaunchSettingsKey] = null
                };

                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }

            // Every client resets its local state, whether or not it could clear the room keys.
            IsRunActive = false;
            // A clone, so later edits to Data do not leak into ActiveData.
            ActiveData = Clone(Data);
            SmartZombiesPlugin.LogMessage("[Settings] Active run settings reset.");
        }

        private static ZombieModeSettingsData Deserialize(string json)
        {
            try
            {
                return JsonUtility.FromJson<ZombieModeSettingsData>(json);
            }
            catch (System.Exception ex)
            {
                SmartZombiesPlugin.LogMessage($"[Settings] Failed to deserialize network settings: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Copies by a JSON round trip, which duplicates every serialized field into a new object;
        /// the fallback ensures a non-null result.
        /// </summary>
        private static ZombieModeSettingsData Clone(ZombieModeSettingsData source)
        {
            var json = JsonUtility.ToJson(source);
            return JsonUtility.FromJson<ZombieModeSettingsData>(json) ?? new ZombieModeSettingsData();
        }

        /// <summary>
        /// Clamps numbers into fixed ranges: zombieCount 0 becomes 1 and 25 becomes 10. A
        /// spawnDistance of 0 or less becomes 12, which then stays 12, while 3 is positive and is
        /// clamped up to 5.
        /// </summary>
        internal static void Normalize(ZombieModeSettingsData settings)
        {
            settings.zombieCount = Mathf.Clamp(settings.zombieCount, 1, 10);
            settings.spawnInterval = Mathf.Clamp(settings.spawnInterval, 10f, 1200f);
            settings.zombieLifetime = Mathf.Clamp(settings.zombieLifetime, 3f, 10f);
            if (settings.spawnDistance <= 0f) settings.spawnDistance = 12f;
            settings.spawnDistance = Mathf.Clamp(settings.spawnDistance, 5f, 100f);
            settings.initialSpawnDelay = Mathf.Clamp(settings.initialSpawnDelay, 0f, 600f);

            // Exactly one mode must be on. If both are on or both are off, the result is normal
            // mode only; a single enabled mode is kept.
            if (settings.normalMode == settings.chaosMode)
            {
                settings.normalMode = true;
                settings.chaosMode = false;
            }
        }
    }
}
