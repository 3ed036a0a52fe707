// Stand-in for the host game's run flow, airport and menus: the check-in kiosk that starts the
// game and loads the island, the run manager, the boarding pass with its Panel, the badge list
// the GUI manager holds, the map's biome, storms and wind zones, the language setting, and sound
// effects that record where they were played.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    public bool runStarted;

    private void Awake() => Instance = this;

    public void StartRun() => runStarted = true;

    public void EndGame() => runStarted = false;
}

public class AirportCheckInKiosk : MonoBehaviour
{
    /// <summary>The interacting player starts the game; the master then loads the island.</summary>
    public void StartGame()
    {
        if (PhotonNetwork.IsMasterClient) LoadIslandMaster();
    }

    /// <summary>Loads the island, which starts the run.</summary>
    public void LoadIslandMaster()
    {
        RunManager.Instance?.StartRun();
    }
}

public class BoardingPass : MonoBehaviour
{
    public void Initialize() => gameObject.SetActive(true);
}

public class BadgeData
{
    public int visualID;
    public Texture icon;
}

public class BadgeManager : MonoBehaviour
{
    public BadgeData[] badgeData;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public BadgeManager mainBadgeManager;
    private void Awake() => instance = this;
}

public static class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }
    public static Language CURRENT_LANGUAGE = Language.English;
}

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Mesa, Volcano, Peak }
    public BiomeType biomeType;
    public Bounds bounds;
}

public class MapHandler : MonoBehaviour
{
    public static MapHandler Instance;
    public Biome[] biomes = new Biome[0];
    public static bool ExistsAndInitialized => Instance != null && Instance.biomes.Length > 0;

    private void Awake() => Instance = this;

    /// <summary>The biome whose bounds hold the local player, else the first one.</summary>
    public Biome.BiomeType GetCurrentBiome()
    {
        Character local = Character.localCharacter;
        foreach (Biome biome in biomes)
            if (local != null && biome.bounds.Contains(local.Center)) return biome.biomeType;
        return biomes[0].biomeType;
    }
}

public enum StormType { Snow, Rain }

public class StormVisual : MonoBehaviour
{
    public StormType stormType;
}

public class WindChillZone : MonoBehaviour
{
    public bool windActive;
    public Bounds windZoneBounds;
}

public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap, Terrain, Map }

    /// <summary>First non-character collider on the segment from one point to another; radius widens nothing here.</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius)
    {
        Vector3 direction = to - from;
        Physics.Raycast(from, direction, out RaycastHit hit, direction.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (hit.collider != null && hit.collider.GetComponentInParent<Character>() != null) return default;
        return hit;
    }
}

public class SFX_Instance
{
    public void Play(Vector3 position) { }
}
