using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class GravityWeather
{
    public const string Name = "Gravity";
    public static bool Ready;
    /// <summary>
    /// Placeholder until Install sets the real index. Ready gates its use.
    /// </summary>
    public static LevelWeatherType Id = (LevelWeatherType)(-3);
    // The effect object, kept across scenes so that a TimeOfDay made by hosting again reuses it.
    static GameObject worldObject;

    public static void Install(TimeOfDay tod)
    {
        // Reuses an entry with the same name, so repeated installs never append duplicates.
        int id = Array.FindIndex(tod.effects, e => e != null && e.name == Name);
        if (id < 0)
        {
            // Kept inactive and across scene loads, and made once.
            GameObject go = worldObject != null ? worldObject : (worldObject = new GameObject("GravityWorld"));
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            WeatherEffect effect = new WeatherEffect
            {
                name = Name, effectObject = go, effectPermanentObject = null,
                lerpPosition = false, sunAnimatorBool = "",
            };
            // A weather id is its index in TimeOfDay.effects.
            id = tod.effects.Length;
            tod.effects = tod.effects.Append(effect).ToArray();
        }
        Id = (LevelWeatherType)id;
        Ready = true;
        CosmicPlugin.Log.LogInfo($"Gravity installed as weather id {id}");
    }
}
