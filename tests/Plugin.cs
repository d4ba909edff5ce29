using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once for every test, as BepInEx does: CosmicPlugin added to a GameObject, in
/// a working folder of its own whose config file has Clones/Damage edited to 25 before the load.
/// </summary>
public static class Plugin
{
    public static readonly string ConfigPath;
    public static readonly string ConfigAtLoad;
    public static readonly int DamageAtLoad;
    public static readonly string[] LoadLines;

    static Plugin()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cosmicweather-tests-" + Guid.NewGuid().ToString("N"));
        ConfigPath = Path.Combine(folder, "BepInEx", "config", CosmicPlugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Clones]\nDamage = 25\n");
        Directory.SetCurrentDirectory(folder);
        new GameObject("BepInEx_Manager").AddComponent<CosmicPlugin>();
        ConfigAtLoad = File.ReadAllText(ConfigPath);
        DamageAtLoad = CosmicPlugin.Damage.Value;
        LoadLines = ManualLogSource.Lines.ToArray();
    }

    /// <summary>
    /// Every setting the plug-in binds, found on its static fields.
    /// </summary>
    public static dynamic[] Settings => typeof(CosmicPlugin).Assembly.GetTypes()
        .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
        .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
        .Select(f => f.GetValue(null)).ToArray();

    /// <summary>
    /// Settings back to their defaults, the last day's scene unloaded and a new world built, whose
    /// first frame runs StartOfRound.Start.
    /// </summary>
    public static World NewWorld(int seed = 1)
    {
        foreach (dynamic s in Settings) s.Value = s.DefaultValue;
        Host.Step(World.Step);
        Host.UnloadScene();
        Host.Step(World.Step);
        ManualLogSource.Lines.Clear();
        World w = World.Build(World.PluginFolder(typeof(CosmicPlugin)), seed);
        Host.Step(World.Step);
        return w;
    }

    /// <summary>
    /// Routes to the first moon with the given weather, generates the level and lands.
    /// </summary>
    public static void Land(World w, LevelWeatherType weather)
    {
        w.Round.ChangeLevel(0);
        w.Round.currentLevel.currentWeather = weather;
        w.Generate();
        w.Land();
    }

    public static void Run(World w, float seconds)
    {
        for (float t = 0f; t < seconds; t += World.Step) w.Tick();
    }

    /// <summary>
    /// Frames with no route driving the players.
    /// </summary>
    public static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += World.Step) Host.Step(World.Step);
    }

    public static GrabbableObject[] Pieces() => UnityEngine.Object.FindObjectsOfType<GrabbableObject>();

    public static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
}
