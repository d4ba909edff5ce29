/*
 * Checks what load leaves behind: every bound setting appears in the generated config with its
 * default and key, every listed game method carries a Harmony patch, and one controller of each
 * kind exists.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void AwakeBindsEverySettingPatchesAndStartsTheControllers()
    {
        string config = Plugin.ConfigAtLoad;
        dynamic[] settings = Plugin.Settings;
        Assert.True(settings.Length > 40);
        foreach (dynamic s in settings)
        {
            string section = "[" + s.Section + "]";
            // Searching from the section header onward means the default and key may also be found
            // in a later section.
            string block = config.Substring(config.IndexOf(section));
            // Booleans are written in lower case and other defaults in the invariant culture, as
            // they appear in the config.
            Assert.Contains("# Default value: " + (s.DefaultValue is bool b ? (b ? "true" : "false") : System.Convert.ToString(s.DefaultValue, System.Globalization.CultureInfo.InvariantCulture)), block);
            Assert.Contains(s.Key + " = ", block);
        }
        // Damage default 25 is both read at load and written to the config.
        Assert.Equal(25, Plugin.DamageAtLoad);
        Assert.Contains("Damage = 25", config);

        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (string m in new[] { "StartOfRound.Start", "StartOfRound.SetPlanetsWeather", "StartOfRound.SetMapScreenInfoToCurrentLevel",
            "Terminal.TextPostProcess", "TerminalManager.GetWeatherConditions", "RoundManager.SpawnScrapInLevel",
            "GrabbableObject.SetScrapValue", "RoundManager.SyncScrapValuesClientRpc", "HUDManager.DisplayNewScrapFound",
            "PlayerControllerB.DamagePlayer", "PlayerControllerB.Update", "PlayerControllerB.IsPlayerNearGround",
            "GrabbableObject.FallToGround", "Turret.Start", "Landmine.Start", "Landmine.Detonate", "Turret.AimAt" })
            Assert.Contains(m, patched);

        Assert.Single(Object.FindObjectsOfType<CosmicController>(true));
        Assert.Single(Object.FindObjectsOfType<GravityFlipController>(true));
        Assert.Single(Object.FindObjectsOfType<SpeedyController>(true));
        Assert.Contains("[Info   :Cosmic Weather] Cosmic Weather loaded", Plugin.LoadLines);
    }
}
