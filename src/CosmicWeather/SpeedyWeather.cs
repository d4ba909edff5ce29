/*
 * Registers the Speedy weather with the game. Bind reads its settings, and Install appends a named
 * WeatherEffect to the TimeOfDay's effects and uses the resulting index as the weather's id. Ready
 * and Id are set by Install for other code to read; until Install runs, Id keeps its initial value
 * and Ready stays false.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

    internal static class SpeedyWeather
    {
        /// <summary>
        /// Install finds an existing effect by this name, so the name has to be unique among the
        /// effects.
        /// </summary>
        public const string Name = "Speedy";
        public static bool Ready;

        internal static ConfigEntry<bool> Enabled, ForceAllMoons, ShowTimer;
        internal static ConfigEntry<float> Chance, StartSeconds, ClockSeconds, ClockHeight, FilterOpacity;
        internal static ConfigEntry<int> Clocks;

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Speedy", "Enabled", true, "The Speedy weather can happen.");
            Chance = c.Bind("Speedy", "Chance", 0.12f,
                "Chance per moon per day of Speedy weather (0 to 1). The three weathers share one roll; if their chances add up to more than 1 they are scaled down together.");
            ForceAllMoons = c.Bind("Speedy", "ForceAllMoons", false, "Every moon gets Speedy weather. For testing.");
            StartSeconds = c.Bind("Speedy", "StartSeconds", 150f,
                "The count-down's starting time in seconds. It starts when the first player enters the facility. When it runs out the ship leaves.");
            Clocks = c.Bind("Speedy", "Clocks", 10, "Time clocks placed in the facility.");
            ClockSeconds = c.Bind("Speedy", "ClockSeconds", 10f, "Seconds each clock adds (SMG2: 10).");
            ClockHeight = c.Bind("Speedy", "ClockHeight", 0.9f, "Height of a clock in metres.");
            ShowTimer = c.Bind("Speedy", "ShowTimer", true, "Show the count-down.");
            FilterOpacity = c.Bind("Speedy", "FilterOpacity", 1f,
                "Strength of the comet's dark screen edges (0 to 1). 1 is SMG2's.");
        }

        /// <summary>
        /// Install replaces this with the effect's index.
        /// </summary>
        public static LevelWeatherType Id = (LevelWeatherType)(-4);

        // The effect object, kept across scenes so that a TimeOfDay made by hosting again reuses it.
        static GameObject worldObject;

        // Adds the Speedy weather effect to the day's effects once, with an inactive effect
        // object, and takes its index as the weather id.
        public static void Install(TimeOfDay tod)
        {
            // Looking the effect up first means a second Install on the same TimeOfDay reuses the
            // existing index and appends no duplicate.
            int id = Array.FindIndex(tod.effects, e => e != null && e.name == Name);
            if (id < 0)
            {
                var world = worldObject != null ? worldObject : (worldObject = new GameObject("SpeedyWorld"));
                // The effect object is inactive whenever it is attached to a newly added effect,
                // whether it was just created or reused.
                world.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(world); // the weather outlives the scene
                var w = new WeatherEffect
                {
                    name = Name,
                    effectObject = world,
                    effectPermanentObject = null,
                    lerpPosition = false,
                    sunAnimatorBool = ""
                };
                // The new effect's index is the old array length: with 8 effects it becomes index
                // 8, and that index becomes the id.
                id = tod.effects.Length;
                tod.effects = tod.effects.Append(w).ToArray();
            }
            Id = (LevelWeatherType)id;
            // Ready is set on every Install, including when the effect was already present.
            Ready = true;
            CosmicPlugin.Log.LogInfo("Speedy installed as weather id " + id);
        }
    }
