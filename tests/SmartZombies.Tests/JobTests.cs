// One test per job, each through the plug-in as SmartZombiesPlugin joins it, on the example host's game.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using MivaRo.SmartZombies;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so the constructor and Dispose frame every test. With
/// parallel runs switched off for the assembly, the tests take turns over the engine loop's static
/// lists, the live object list and the one settings file.
/// </summary>
public class JobTests : IDisposable
{
    // The settings path is read once per process, so every test shares one folder.
    internal static readonly string Config = Path.Combine(Path.GetTempPath(), "SmartZombiesTests", "config");
    internal static string SettingsFile => Path.Combine(Config, "SmartZombies.json");

    /// <summary>
    /// The file is overwritten with an empty JSON object before booting, so each test starts from
    /// what the loader fills in for a blank file. The first test relies on this when it finds
    /// "zombieCount": 3 written back.
    /// </summary>
    public JobTests()
    {
        Directory.CreateDirectory(Config);
        File.WriteAllText(SettingsFile, "{}");
        HostGame.Boot(Config);
    }

    /// <summary>
    /// The run is ended first, while its objects are still live. Reset then destroys every object
    /// and clears pending coroutines and delayed actions, so nothing from this test ticks into the
    /// next one.
    /// </summary>
    public void Dispose()
    {
        RunManager.Instance.EndGame();
        EngineLoop.Reset();
    }

    /// <summary>
    /// The settings delegate edits Data, and the result is saved before the kiosk starts the game.
    /// The settings test shows the run keeps the values it had at that point: a later change of
    /// Data to 2 still leaves ActiveData at 7. The player starts at z 17.5, which the grab test's
    /// zombie positions are measured against.
    /// </summary>
    private static Character StartRun(Action<ZombieModeSettingsData> settings)
    {
        settings(ZombieModeSettings.Data);
        ZombieModeSettings.Save();
        HostGame.BuildIsland();
        Character player = HostGame.SpawnPlayer(new Vector3(0f, 0f, 17.5f));
        HostGame.Kiosk.StartGame();
        return player;
    }

    /// <summary>
    /// The console writer is restored in finally even when run throws, so a failing test does not
    /// leave later output going into a discarded StringWriter.
    /// </summary>
    private static string Logged(Action run)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { run(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// The constructor's boot alone must have rewritten the blank settings file with a zombie count
    /// of 3. It must also have patched these three methods and added the spawner and manager to the
    /// plug-in's object.
    /// </summary>
    [Fact]
    public void Loading_writes_settings_applies_patches_and_adds_components()
    {
        Assert.Contains("\"zombieCount\": 3", File.ReadAllText(SettingsFile));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("BoardingPass.Initialize", patched);
        Assert.Contains("MushroomZombie.WalkTowards", patched);
        Assert.Contains("DefaultPool.Instantiate", patched);
        Assert.NotNull(SmartZombiesPlugin.Instance.GetComponent<SmartZombieSpawner>());
        Assert.NotNull(SmartZombiesPlugin.Instance.GetComponent<SmartZombieManager>());
    }

    [Fact]
    public void Menu_saves_changes_resets_defaults_and_switches_icon()
    {
        // Initialize is called first so the menu controls exist to be looked up by name. The
        // button click must come before the controls are used.
        HostGame.Pass.Initialize();
        Image icon = HostGame.Control<Image>("ZombieModeButton");
        Sprite original = icon.sprite;
        HostGame.Control<Button>("ZombieModeButton").Click();
        HostGame.Control<Toggle>("Automatic Zombie Spawning").isOn = true;
        // The icon is sampled after automatic spawning is switched on and again after chaos mode.
        // The test expects three distinct sprites: the original, this one and the chaos one.
        Sprite normal = icon.sprite;
        HostGame.Control<Toggle>("Chaos Mode").isOn = true;
        HostGame.Control<InputField>("Zombie Count").Edit("25");
        HostGame.Control<Toggle>("Kicking").isOn = false;
        // Each pair is the typed value and the text the field must show afterwards. "0" and "-4"
        // leave the earlier "12" in place, while "3" is raised to "5" and "250" is lowered to
        // "100".
        foreach (var (typed, kept) in new[] { ("0", "12"), ("-4", "12"), ("3", "5"), ("250", "100") })
        {
            HostGame.Control<InputField>("Spawn Distance").Edit(typed);
            Assert.Equal(kept, HostGame.Control<InputField>("Spawn Distance").text);
        }
        string json = File.ReadAllText(SettingsFile);
        // The typed count of 25 must be saved as 10.
        Assert.Contains("\"zombieCount\": 10", json);
        Assert.Contains("\"chaosMode\": true", json);
        Assert.Contains("\"normalMode\": false", json);
        Assert.Contains("\"kicking\": false", json);
        Assert.NotSame(original, normal);
        Assert.NotSame(normal, icon.sprite);

        // The reset button must bring back the original icon and a zombie count of 3. Kicking,
        // switched off above, must still read false in the file.
        HostGame.Control<Button>("Button " + ZombieModeLocalization.Get("SPAWN SETTINGS")).Click();
        Assert.Same(original, icon.sprite);
        Assert.Equal("3", HostGame.Control<InputField>("Zombie Count").text);
        Assert.Contains("\"kicking\": false", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void Settings_are_published_clamped_restored_on_join_and_cleared_at_run_end()
    {
        StartRun(d => { d.zombieCount = 7; d.automaticZombieSpawning = true; });
        ZombieModeSettings.Data.zombieCount = 2;
        Assert.True(ZombieModeSettings.IsRunActive);
        Assert.Equal(7, ZombieModeSettings.ActiveData.zombieCount);
        // Joining again with the room's current properties stands in for a client arriving
        // mid-run: the published count of 7 must be read back from the room. After EndGame the run
        // flag must be off and the room property removed.
        PhotonNetwork.JoinOfflineRoom("Island", PhotonNetwork.CurrentRoom.CustomProperties);
        Assert.Equal(7, ZombieModeSettings.ActiveData.zombieCount);
        RunManager.Instance.EndGame();
        Assert.False(ZombieModeSettings.IsRunActive);
        Assert.False(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("MivaRo_SZ_RunSettings"));
    }

    [Fact]
    public void Chaos_mode_spawns_groups_on_the_interval_after_the_delay()
    {
        // The numbers give a 5 s delay and then a new group of 2 every 20 s. 200 frames of 0.02 s
        // reach 4 s with no zombie yet; 100 more reach 6 s and the first group of 2. 1000 more
        // reach 26 s, after the second group at 25 s, so there must be 4.
        StartRun(d => { d.automaticZombieSpawning = true; d.chaosMode = true; d.normalMode = false; d.zombieRespawn = true; d.zombieCount = 2; d.initialSpawnDelay = 5f; d.spawnInterval = 20f; });
        EngineLoop.Run(200, 0.02f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MushroomZombie>());
        EngineLoop.Run(100, 0.02f);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MushroomZombie>().Length);
        EngineLoop.Run(1000, 0.02f);
        Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<MushroomZombie>().Length);
    }

    [Fact]
    public void Normal_mode_waits_for_the_group_to_be_cleared()
    {
        // With a 10 s interval and a 0 s delay, 20 s of frames would allow two groups if spawning
        // went by time alone. Single below therefore checks that only one zombie exists while it
        // is still alive.
        StartRun(d => { d.automaticZombieSpawning = true; d.zombieCount = 1; d.initialSpawnDelay = 0f; d.spawnInterval = 10f; });
        EngineLoop.Run(1000, 0.02f);
        // Master control is lost for a frame and taken again: the group still alive is awaited.
        var properties = PhotonNetwork.CurrentRoom.CustomProperties;
        // The property is set through reflection because its setter is not public, and it is
        // cleared for exactly one tick.
        typeof(PhotonNetwork).GetProperty("CurrentRoom").SetValue(null, null);
        EngineLoop.Tick(0.02f);
        PhotonNetwork.JoinOfflineRoom("Island", properties);
        EngineLoop.Run(100, 0.02f);
        MushroomZombie zombie = UnityEngine.Object.FindObjectsOfType<MushroomZombie>().Single();
        zombie.GetComponent<Character>().RPCA_Die();
        // After the zombie dies, 1200 frames (24 s) must bring a different zombie.
        EngineLoop.Run(1200, 0.02f);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<MushroomZombie>(), z => z != zombie);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void Smart_abilities_act_only_while_their_settings_are_on(bool on)
    {
        // The random seed is fixed so that which abilities fire, and when, repeats from run to
        // run.
        UnityEngine.Random.InitState(7);
        string log = Logged(() =>
        {
            Character player = StartRun(d =>
            {
                d.automaticZombieSpawning = true; d.chaosMode = true; d.normalMode = false; d.zombieRespawn = true;
                d.initialSpawnDelay = 2f; d.spawnInterval = 45f; d.spawnDistance = 45f;
                d.climbingLunge = d.helpingHand = d.itemThrowing = d.kicking = d.grabbing = d.aggressiveRunning = d.zombieBoost = on;
            });
            // The player hangs on the cliff, within a grab's reach from its foot.
            player.input.movementInput = Vector2.up;
            EngineLoop.Run(40, 0.02f);
            player.input.movementInput = Vector2.zero;
            // 3000 frames give 60 s. The 45 s interval and distance keep a chaos group arriving
            // after the 2 s delay.
            EngineLoop.Run(3000, 0.02f);
        });
        // Each log phrase must appear exactly when the abilities are on, and a failure names the
        // phrase.
        foreach (string act in new[] { "Aggro activated", "Lunge timer started", "Picked up", "STARTING PAIR", "Boost triggered", "started grabbing" })
            Assert.True(on == log.Contains(act), act);
    }

    [Fact]
    public void A_grab_frees_its_player_when_the_zombie_goes_and_ends_when_the_player_goes()
    {
        Character player = StartRun(d =>
        {
            d.automaticZombieSpawning = true; d.zombieCount = 2; d.initialSpawnDelay = 0f; d.spawnDistance = 12f;
            d.climbingLunge = d.helpingHand = d.itemThrowing = d.kicking = d.aggressiveRunning = d.zombieBoost = false;
        });
        EngineLoop.Run(200, 0.02f);
        player.input.movementInput = Vector2.up;
        EngineLoop.Run(40, 0.02f);
        player.input.movementInput = Vector2.zero;
        SmartZombieGrab[] zombies = UnityEngine.Object.FindObjectsOfType<SmartZombieGrab>();
        foreach (SmartZombieGrab zombie in zombies)
            zombie.transform.position = new Vector3(zombie == zombies[0] ? -1f : 1f, 0f, 15.5f);
        EngineLoop.Tick(0.02f);
        SmartZombieGrab grabber = zombies.Single(z => z.IsGrabbing), other = zombies.Single(z => !z.IsGrabbing);
        // Destroy takes effect at once in the engine stub, so the next tick already sees the
        // grabber gone. The second zombie must then take the grab over, and must let go one tick
        // after the player is destroyed.
        UnityEngine.Object.Destroy(grabber.gameObject);
        EngineLoop.Tick(0.02f);
        Assert.True(other.IsGrabbing);
        UnityEngine.Object.Destroy(player.gameObject);
        EngineLoop.Tick(0.02f);
        Assert.False(other.IsGrabbing);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void Creatures_act_on_smart_zombies_only_while_their_settings_are_on(bool on)
    {
        StartRun(d =>
        {
            // Spawning 50 units away with waking and aggressive running off gives the zombie less
            // reason to move on its own, so movement measured below can be put down to the
            // creature.
            d.automaticZombieSpawning = true; d.zombieCount = 1; d.initialSpawnDelay = 0f; d.spawnDistance = 50f; d.wakeOnSpawn = false; d.aggressiveRunning = false;
            d.beetleInteraction = d.condorInteraction = d.jellyfishInteraction = d.spiderInteraction = d.venusFlytrapInteraction = on;
        });
        EngineLoop.Run(1000, 0.02f);
        Character zombie = UnityEngine.Object.FindObjectsOfType<MushroomZombie>()[0].GetComponent<Character>();
        foreach (Type creature in new[] { typeof(Beetle), typeof(SlipperyJellyfish), typeof(VenusFlyTrap), typeof(Condor), typeof(Spider) })
        {
            // The start point is taken again for each creature, so movement left over from an
            // earlier creature does not count toward this one.
            Vector3 start = zombie.Center;
            GameObject go = new GameObject(creature.Name, typeof(PhotonView));
            go.transform.position = zombie.transform.position + Vector3.up * (creature == typeof(Spider) ? 6f : 1f);
            if (creature == typeof(SlipperyJellyfish) || creature == typeof(VenusFlyTrap)) go.AddComponent<Collider>().size = Vector3.one * 3f;
            if (creature == typeof(SlipperyJellyfish)) go.transform.SetParent(new GameObject("Jellyfish", typeof(PhotonView), typeof(TriggerRelay)).transform, true);
            if (creature == typeof(Spider)) new GameObject("Trigger", typeof(Collider), typeof(SpiderTrigger)).transform.SetParent(go.transform, false);
            // The creature's component is added last, after its collider, parent and trigger
            // exist. On an active object the engine stub runs Awake and OnEnable inside
            // AddComponent, so anything they look up is already in place.
            go.AddComponent(creature);
            float moved = 0f;
            for (int i = 0; i < 100; i++)
            {
                EngineLoop.Tick(0.02f);
                moved = Mathf.Max(moved, Vector3.Distance(start, zombie.Center));
            }
            // Over 100 frames (2 s) the zombie's centre must move more than 0.5 units exactly when
            // the interactions are on. Each creature is then destroyed, and 20 frames pass before
            // the next one is built.
            Assert.True(on == moved > 0.5f, creature.Name);
            UnityEngine.Object.Destroy(go);
            EngineLoop.Run(20, 0.02f);
        }
    }

    [Theory, InlineData(true), InlineData(false)]
    public void A_chasing_zombie_slips_on_a_peel_only_while_the_setting_is_on(bool on)
    {
        UnityEngine.Random.InitState(7);
        Character player = StartRun(d => { d.automaticZombieSpawning = true; d.zombieCount = 1; d.initialSpawnDelay = 0f; d.aggressiveRunning = false; d.bananaPeelSlipping = on; });
        player.transform.position = new Vector3(0f, 0f, -100f);
        EngineLoop.Run(1000, 0.02f);
        Character zombie = UnityEngine.Object.FindObjectsOfType<MushroomZombie>().Single().GetComponent<Character>();
        // The zombie is placed 12 units along x from the player, and the peel at 6 units, halfway
        // on its straight path.
        zombie.transform.position = player.transform.position + new Vector3(12f, 0f, 0f);
        GameObject peel = new GameObject("Peel", typeof(Rigidbody), typeof(Collider), typeof(PhotonView), typeof(Item), typeof(BananaPeel));
        peel.GetComponent<Collider>().size = new Vector3(0.2f, 0.05f, 0.2f);
        peel.transform.position = player.transform.position + new Vector3(6f, 0f, 0f);
        float fall = 0f;
        for (int i = 0; i < 300; i++)
        {
            EngineLoop.Tick(0.02f);
            fall = Mathf.Max(fall, zombie.data.fallSeconds);
        }
        // Over 300 frames (6 s) the zombie's longest fall must reach 2 s exactly when slipping is
        // on.
        Assert.Equal(on, fall >= 2f);
    }

    [Fact]
    public void Spawned_zombies_are_tracked_apart_from_the_game_woken_and_dropped_when_dead()
    {
        StartRun(d => { d.automaticZombieSpawning = true; d.zombieCount = 1; d.initialSpawnDelay = 0f; });
        EngineLoop.Run(1000, 0.02f);
        MushroomZombie zombie = UnityEngine.Object.FindObjectsOfType<MushroomZombie>().Single();
        Assert.DoesNotContain(zombie, ZombieManager.Instance.zombies);
        Assert.Contains(zombie, SmartZombieManager.Instance.SmartZombies);
        // The spawned zombie must be kept off the game's own list, be tracked by the plug-in's
        // manager and be awake.
        Assert.NotEqual(MushroomZombie.State.Sleeping, zombie.currentState);
        // No tick runs between this state change and the check, so the manager's list must already
        // drop a dead zombie when it is read.
        zombie.currentState = MushroomZombie.State.Dead;
        Assert.DoesNotContain(zombie, SmartZombieManager.Instance.SmartZombies);
    }

    [Fact]
    public void Crisis_zombie_mod_is_used_when_present_and_a_missing_mod_is_logged_and_skipped()
    {
        // The second boot's log is captured to check that the crisis-zombie mod is found and that
        // a missing mod's type is reported.
        string log = Logged(() => HostGame.Boot(Config));
        Assert.Contains("[ZombieCrisis] Red Point Light disabled.", log);
        Assert.Contains("plugin type not found!", log);
        // The marker's own method body would set the flag, so the flag staying false shows a patch
        // kept that body from running.
        new ZombieCrisis.CrisisZombieMarker().CreateWarningLight();
        Assert.False(ZombieCrisis.CrisisZombieMarker.LightCreated);
    }
}

namespace ZombieCrisis
{
    // The crisis-zombie mod's marker, as the compatibility patch looks it up by name.
    public class CrisisZombieMarker
    {
        /// <summary>
        /// Only CreateWarningLight's own body sets this static flag.
        /// </summary>
        public static bool LightCreated;
        public void CreateWarningLight() => LightCreated = true;
        public void Initialize(MushroomZombie zombie, float delay) { }
    }
}
