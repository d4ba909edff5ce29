// Stand-in for LethalLevelLoader (namespace LethalLevelLoader), written from the plug-in's calls:
// the content it has registered (weather effects loaded from bundles, and a wrapper for each
// moon), the loading of a plug-in's bundle (here the blank placeholder text file that stands for
// it), and the terminal moon list's weather text, which the plug-in patches by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalLevelLoader
{
    /// <summary>
    /// What the loader has registered. A host adds to these lists as the loader would.
    /// </summary>
    public static class PatchedContent
    {
        public static List<ExtendedWeatherEffect> CustomExtendedWeatherEffects { get; } = new List<ExtendedWeatherEffect>();
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }

    /// <summary>
    /// Loads the bundles in a plug-in's folder as the loader does at start. A bundle is stood in
    /// for by a "*.bundle.txt" file: "#" comments, a "weather NAME" line, then one line a child of
    /// the effect's GlobalObject: its name, its component (AudioSource with a blank clip of the
    /// given samples at 44100 Hz, MeshRenderer with a blank material holding the named
    /// properties, ParticleSystem, or Model), and the details.
    /// </summary>
    public static class BundleLoader
    {
        public static void LoadBundles(string folder)
        {
            foreach (string path in Directory.GetFiles(folder, "*.bundle.txt").OrderBy(p => p, StringComparer.Ordinal))
                PatchedContent.CustomExtendedWeatherEffects.Add(Load(path));
        }

        public static ExtendedWeatherEffect Load(string path)
        {
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToList();
            string weather = lines.First(l => l[0] == "weather")[1];
            // Assets are out of the scene until copied, so both objects stay inactive and outlive
            // scene changes.
            var global = new GameObject(weather + "Global");
            global.SetActive(false);
            Object.DontDestroyOnLoad(global);
            foreach (string[] l in lines.Where(l => l[0] != "weather"))
            {
                var child = new GameObject(l[0]);
                child.transform.SetParent(global.transform, false);
                switch (l[1])
                {
                    case "AudioSource":
                        child.AddComponent<AudioSource>().clip = AudioClip.Create(l[0], int.Parse(l[2]), 1, 44100, false);
                        break;
                    case "MeshRenderer":
                        var material = new Material(Shader.Find("HDRP/Lit")) { name = l[0] };
                        foreach (string property in l.Skip(2))
                        {
                            if (property.EndsWith("Tex"))
                                material.SetTexture(property, new Texture2D { name = l[0] + property });
                            else
                                material.SetFloat(property, 1f);
                        }
                        child.AddComponent<MeshRenderer>().sharedMaterial = material;
                        break;
                    case "ParticleSystem":
                        child.AddComponent<ParticleSystem>();
                        break;
                    case "Model":
                        child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = l[0] };
                        child.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = l[0] };
                        break;
                }
            }
            var world = new GameObject(weather + "World");
            world.SetActive(false);
            Object.DontDestroyOnLoad(world);
            return new ExtendedWeatherEffect { WeatherDisplayName = weather, GlobalObject = global, WorldObject = world };
        }
    }

    /// <summary>
    /// A weather loaded from a bundle: its name, an object of assets kept for the whole game,
    /// and the object placed in the world while the weather is on.
    /// </summary>
    public class ExtendedWeatherEffect
    {
        public string WeatherDisplayName;
        public GameObject GlobalObject;
        public GameObject WorldObject;
    }

    /// <summary>
    /// The loader's wrapper of one moon, with the weather effect it gives that moon.
    /// </summary>
    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel;
        public ExtendedWeatherEffect CurrentExtendedWeatherEffect;
    }

    public static class TerminalManager
    {
        /// <summary>
        /// The weather shown after a moon's name in the loader's moon list: "(Rainy)", or
        /// nothing for no weather. Patched by name, so it must not be inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetWeatherConditions(ExtendedLevel extendedLevel)
        {
            SelectableLevel level = extendedLevel.SelectableLevel;
            if (level.currentWeather == LevelWeatherType.None)
                return "";
            return "(" + level.currentWeather.ToString() + ")";
        }
    }
}
