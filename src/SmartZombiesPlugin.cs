/*
 * Acts as the BepInEx entry point. Awake loads settings, initializes the boost system and adds the
 * manager, spawner, network-callback and rain-slip components to the plugin's own GameObject. It
 * then applies every Harmony patch in this assembly along with a compatibility patch set, and one
 * more compatibility patch waits until Start. On destroy, the patches made under the plugin's id
 * are removed.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MivaRo.SmartZombies
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class SmartZombiesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "MivaRo.SmartZombies";
        public const string PluginName = "Smart Zombies";
        public const string PluginVersion = "1.0.0";

        internal static SmartZombiesPlugin Instance { get; private set; }

        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// These helpers log nothing before Awake sets Instance or after it is cleared.
        /// </summary>
        internal static void LogMessage(string message)
        {
            Instance?.Logger.LogInfo(message);
        }

        internal static void LogWarning(string message)
        {
            Instance?.Logger.LogWarning(message);
        }

        internal static void LogError(string message)
        {
            Instance?.Logger.LogError(message);
        }

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            ZombieModeSettings.Load();
            SmartZombieBoost.Initialize(Logger);
            // Added to the plugin's own GameObject, so these components exist as long as the
            // plugin object does.
            gameObject.AddComponent<SmartZombieManager>();
            gameObject.AddComponent<SmartZombieSpawner>();
            gameObject.AddComponent<SmartZombieNetworkCallbacks>();

            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            ZombieCrisisCompatibility.Initialize(harmony);

            gameObject.AddComponent<RainSlipManager>();

            Logger.LogInfo("Smart Zombies loaded!");
            Logger.LogInfo("Rain slipping system initialized!");
            Logger.LogInfo("Zombie boost system initialized!");
        }

        private void Start()
        {
            SmartZombieFartCompatibility.Patch(harmony);
        }

        private void OnDestroy()
        {
            if (harmony != null)
            {
                // UnpatchAll(Id) removes only patches made with this Harmony instance's id.
                harmony.UnpatchAll(harmony.Id);
                harmony = null;
            }

            // A newer instance that replaced this one keeps its reference.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
