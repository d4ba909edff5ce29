// Stand-in for the game's own classes, written from the plug-in's calls: the round (StartOfRound),
// the day's clock and weather effects (TimeOfDay, WeatherEffect, LevelWeatherType), the moons
// (SelectableLevel) and the level's generation (RoundManager). Each patched method does the
// game's plain part of the job, so a patch has something to change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;
using Random = System.Random;

/// <summary>
/// The game's weathers. A weather's number is also its effect's index in TimeOfDay.effects.
/// </summary>
public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

/// <summary>
/// One weather's effect objects, an entry of TimeOfDay.effects.
/// </summary>
[Serializable]
public class WeatherEffect
{
    public string name;
    public GameObject effectObject;
    public GameObject effectPermanentObject;
    public bool lerpPosition;
    public string sunAnimatorBool;
}

/// <summary>
/// A moon and its weather for the day.
/// </summary>
public class SelectableLevel
{
    public string PlanetName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    /// <summary>
    /// False for a moon whose day has no clock; the game gives it no weather.
    /// </summary>
    public bool planetHasTime = true;
    /// <summary>
    /// A moon that always has overrideWeatherType instead of a rolled weather.
    /// </summary>
    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
}

/// <summary>
/// The round: the moons, where the ship is, the players, and the map seed every client shares.
/// </summary>
public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    // How long the ship takes from the start of its departure to being back in orbit.
    private const float ShipLeaveSeconds = 10f;

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipDoorsEnabled;
    public bool shipIsLeaving;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    /// <summary>
    /// The building's layers: Room (8) and Colliders (11), and with Default (0).
    /// </summary>
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    /// <summary>
    /// What the ship's map screen shows, set by SetMapScreenInfoToCurrentLevel.
    /// </summary>
    public string mapScreenText = "";

    private float shipLeaveTimer;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The round begins in orbit over the current moon.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (currentLevel == null && levels.Length > 0)
            ChangeLevel(Mathf.Clamp(currentLevelID, 0, levels.Length - 1));
    }

    /// <summary>
    /// Routes the ship to a moon; the level generator follows it.
    /// </summary>
    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (RoundManager.Instance != null)
            RoundManager.Instance.currentLevel = currentLevel;
    }

    /// <summary>
    /// The day's weather on every moon, rolled from the map seed: a moon with an override gets
    /// it, a moon without time gets none, and the others get no weather half the time and one of
    /// the vanilla weathers otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0)
    {
        var rng = new Random(randomMapSeed);
        foreach (SelectableLevel level in levels)
        {
            // One draw per moon whatever it gets, so a moon's weather doesn't hang on the others.
            int roll = rng.Next(12);
            if (level.overrideWeather)
                level.currentWeather = level.overrideWeatherType;
            else if (!level.planetHasTime || roll < 6)
                level.currentWeather = LevelWeatherType.None;
            else
                level.currentWeather = (LevelWeatherType)(roll - 6);
        }
    }

    /// <summary>
    /// The map screen: the moon, and its weather when it has one. The weather is turned into text
    /// by the enum's own ToString on the field.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapScreenInfoToCurrentLevel()
    {
        if (currentLevel == null)
        {
            mapScreenText = "";
            return;
        }
        string text = "Orbiting: " + currentLevel.PlanetName;
        if (currentLevel.currentWeather != LevelWeatherType.None)
            text += "\nWeather: " + currentLevel.currentWeather.ToString();
        mapScreenText = text;
    }

    /// <summary>
    /// Starts the ship's departure; the ship is back in orbit ShipLeaveSeconds later.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (shipIsLeaving || !shipHasLanded)
            return;
        shipIsLeaving = true;
        shipLeaveTimer = ShipLeaveSeconds;
    }

    private void Update()
    {
        if (!shipIsLeaving)
            return;
        shipLeaveTimer -= Time.deltaTime;
        if (shipLeaveTimer > 0f)
            return;
        // Back in orbit: the ship phase.
        shipIsLeaving = false;
        shipHasLanded = false;
        shipDoorsEnabled = false;
        inShipPhase = true;
    }
}

/// <summary>
/// The day's clock and the weather effects. globalTime runs by globalTimeSpeedMultiplier per
/// second while the ship is landed.
/// </summary>
public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    /// <summary>
    /// One effect per vanilla weather, in the enum's order.
    /// </summary>
    public WeatherEffect[] effects = Enum.GetValues(typeof(LevelWeatherType)).Cast<LevelWeatherType>()
        .Where(w => w != LevelWeatherType.None)
        .Select(w => new WeatherEffect { name = w.ToString(), sunAnimatorBool = "" })
        .ToArray();

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.shipHasLanded)
            globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
    }
}

/// <summary>
/// The level's generation on the server: the facility's nodes, lights and scrap.
/// </summary>
public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public bool dungeonCompletedGenerating;

    public float scrapValueMultiplier = 1f;
    public float scrapAmountMultiplier = 1f;

    /// <summary>
    /// The facility's AI nodes, where scrap spawns.
    /// </summary>
    public GameObject[] insideAINodes = new GameObject[0];
    public List<Light> allPoweredLights = new List<Light>();

    /// <summary>
    /// The items the level's scrap is drawn from, each with its spawn prefab and value range.
    /// </summary>
    public List<Item> spawnableScrap = new List<Item>();
    /// <summary>
    /// Pieces spawned at an amount multiplier of 1.
    /// </summary>
    public int scrapCount = 10;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Spawns the level's scrap, seeded from the map seed: scrapCount × scrapAmountMultiplier
    /// pieces at inside nodes, each valued from its item's range × scrapValueMultiplier, then
    /// each piece's first fall, then the values are sent to the clients.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var rng = new Random(StartOfRound.Instance.randomMapSeed);
        var nodes = insideAINodes.Where(n => n != null).ToList();
        int count = spawnableScrap.Count == 0 || nodes.Count == 0 ? 0 : Mathf.RoundToInt(scrapCount * scrapAmountMultiplier);
        var pieces = new List<GrabbableObject>();
        var values = new List<int>();
        for (int i = 0; i < count; i++)
        {
            // Every item once while the count allows, then drawn at random.
            Item item = spawnableScrap[i < spawnableScrap.Count ? i : rng.Next(spawnableScrap.Count)];
            Vector3 node = nodes[rng.Next(nodes.Count)].transform.position;
            // A little off the node and above it, so pieces at one node don't stack, and fall.
            var at = new Vector3(node.x + (float)(rng.NextDouble() * 2 - 1), node.y + 0.5f, node.z + (float)(rng.NextDouble() * 2 - 1));
            GameObject go = Instantiate(item.spawnPrefab, at, Quaternion.Euler(0f, (float)(rng.NextDouble() * 360), 0f));
            go.SetActive(true);
            NetworkObject no = go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>();
            no.Spawn();
            GrabbableObject piece = go.GetComponent<GrabbableObject>();
            piece.itemProperties = item;
            piece.isInFactory = true;
            piece.SetScrapValue(Mathf.RoundToInt(rng.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier));
            pieces.Add(piece);
            values.Add(piece.scrapValue);
        }
        foreach (GrabbableObject piece in pieces)
            piece.FallToGround(true);
        SyncScrapValuesClientRpc(pieces.Select(p => new NetworkObjectReference(p.NetworkObject)).ToArray(), values.ToArray());
    }

    /// <summary>
    /// Every client sets each piece's value as the server picked it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out NetworkObject no))
                continue;
            GrabbableObject piece = no.GetComponent<GrabbableObject>();
            if (piece != null)
                piece.SetScrapValue(allScrapValue[i]);
        }
    }
}
