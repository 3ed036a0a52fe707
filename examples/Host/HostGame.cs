// Stand-in for the host game's part: it builds the airport (menus, boarding pass, kiosk) and the
// island (ground, a cliff, items, the mushroom-zombie resource, the player character) as plain
// objects, loads the plug-in as BepInEx would, and ticks frames.
using System.IO;
using BepInEx;
using MivaRo.SmartZombies;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Boot has to run first: it resets the engine and builds the boarding pass and kiosk that Pass,
/// Kiosk and Control rely on, and BuildIsland and SpawnPlayer then add their objects to that fresh
/// engine.
/// </summary>
public static class HostGame
{
    public static BoardingPass Pass;
    public static AirportCheckInKiosk Kiosk;

    /// <summary>Starts the engine afresh with a config folder of its own and loads the plug-in.</summary>
    public static SmartZombiesPlugin Boot(string configPath)
    {
        EngineLoop.Reset();
        Directory.CreateDirectory(configPath);
        // The config folder is set before the plug-in component is added, so it is already in
        // place when the plug-in exists.
        Paths.ConfigPath = configPath;
        BuildAirport();
        SmartZombiesPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<SmartZombiesPlugin>();
        PhotonNetwork.JoinOfflineRoom("Airport");
        EngineLoop.Tick(0.02f);
        return plugin;
    }

    private static void BuildAirport()
    {
        new GameObject("RunManager").AddComponent<RunManager>();
        new GameObject("ZombieManager").AddComponent<ZombieManager>();
        Texture2D icon = new Texture2D(4, 4, TextureFormat.ARGB32, false);
        Color[] pixels = icon.GetPixels();
        // The pixels alternate by index, with even indexes green. With a width of four, every row
        // starts on an even index, so columns 0 and 2 are green and columns 1 and 3 are near
        // black.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i % 2 == 0 ? new Color(0.2f, 0.7f, 0.3f, 1f) : new Color(0.1f, 0.1f, 0.1f, 1f);
        icon.SetPixels(pixels);
        icon.Apply();
        GameObject gui = new GameObject("GUIManager");
        GUIManager manager = gui.AddComponent<GUIManager>();
        manager.mainBadgeManager = gui.AddComponent<BadgeManager>();
        manager.mainBadgeManager.badgeData = new[] { new BadgeData { visualID = 3 }, new BadgeData { visualID = 46, icon = icon } };
        // The pass gets a RectTransform and a child Panel and starts inactive. ZombieModeUI later
        // builds its menu under this pass, and Control searches it with inactive children
        // included.
        Pass = new GameObject("BoardingPass", typeof(RectTransform)).AddComponent<BoardingPass>();
        new GameObject("Panel", typeof(RectTransform)).transform.SetParent(Pass.transform, false);
        Pass.gameObject.SetActive(false);
        Kiosk = new GameObject("Kiosk").AddComponent<AirportCheckInKiosk>();
    }

    /// <summary>The island: flat ground, a ten-metre cliff to climb, a few items, and the zombie resource.</summary>
    public static void BuildIsland()
    {
        // The ground is one metre thick and centred half a metre below zero, so its top is at y =
        // 0. The cliff spans y 0 to 10 and z 18 to 22.
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Box("Cliff", new Vector3(0f, 5f, 20f), new Vector3(30f, 10f, 4f));
        Biome biome = new GameObject("Tropics").AddComponent<Biome>();
        biome.biomeType = Biome.BiomeType.Tropics;
        biome.bounds = new Bounds(Vector3.zero, new Vector3(400f, 200f, 400f));
        new GameObject("Map").AddComponent<MapHandler>().biomes = new[] { biome };
        for (int i = 0; i < 24; i++)
        {
            GameObject item = new GameObject("Coconut", typeof(Rigidbody), typeof(Collider), typeof(PhotonView), typeof(Item));
            // Two rows of twelve, 3 m apart from x = -18 to 15. For example, i = 13 gives x = -18
            // + 1·3 = -15 and, being 12 or more, z = 13.
            item.transform.position = new Vector3(-18f + (i % 12) * 3f, 0f, i < 12 ? 6f : 13f);
            item.GetComponent<Collider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            foreach (string hand in new[] { "Hand_R", "Hand_L" })
            {
                Transform grip = new GameObject(hand).transform;
                grip.SetParent(item.transform, false);
                grip.localPosition = new Vector3(hand == "Hand_R" ? 0.2f : -0.2f, 0f, 0f);
            }
        }
        foreach (string clip in new[] { "Au_Voice_Zombie_KnockedOut1", "Au_Voice_Zombie_KnockedOut2", "Au_DMG_Bodyhit_3" })
            Resources.Add("Audio/" + clip, AudioClip.Create(clip, 0.5f));
        // The zombie is built inactive and registered in Resources as a template; its animator
        // declares one trigger, Kick.
        GameObject zombie = CharacterObject("MushroomZombie", Vector3.zero, false);
        zombie.GetComponent<Animator>().parameters = new[] { new AnimatorControllerParameter { name = "Kick", type = AnimatorControllerParameterType.Trigger } };
        zombie.AddComponent<MushroomZombie>().isNPCZombie = true;
        Resources.Add("MushroomZombie", zombie);
    }

    public static Character SpawnPlayer(Vector3 position)
    {
        GameObject player = CharacterObject("Player", position, true);
        player.AddComponent<Player>();
        return player.GetComponent<Character>();
    }

    private static GameObject CharacterObject(string name, Vector3 position, bool active)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        Collider body = go.AddComponent<Collider>();
        body.center = new Vector3(0f, 1f, 0f);
        // The collider is 2 m tall and centred 1 m up, so it reaches from the feet at the object's
        // position to 2 m above them.
        body.size = new Vector3(0.6f, 2f, 0.6f);
        go.AddComponent<PhotonView>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterClimbing>();
        go.AddComponent<CharacterGrabbing>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<Animator>();
        // Character is added after every component its Awake looks up (rigidbody, afflictions,
        // climbing, grabbing, movement, items, animator), and the object stays inactive until all
        // of them are attached.
        go.AddComponent<Character>();
        go.SetActive(active);
        return go;
    }

    private static void Box(string name, Vector3 position, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Collider>().size = size;
    }

    /// <summary>
    /// Returns the first component of type T under the pass, inactive ones included, whose object
    /// has the given name, or null. ZombieModeUI names each control after its setting key and each
    /// button "Button " plus its label.
    /// </summary>
    public static T Control<T>(string name) where T : Component
    {
        foreach (T control in Pass.GetComponentsInChildren<T>(true))
            if (control.name == name) return control;
        return null;
    }
}
