/*
 * Tests how the Cosmic, Gravity and Speedy weathers are added after the six existing effects as
 * ids 6, 7 and 8. They check that repeated starts add nothing, and how a missing Cosmic extended
 * effect is handled. They also check the order in which forced weathers win, how chances over 1
 * are scaled, and how the names show on the terminal, the moon list and the map screen. Each test
 * builds its own world with Plugin.NewWorld and reads weather per level through Weathers.
 */
using System.Linq;
using HarmonyLib;
using LethalLevelLoader;
using Xunit;

public class WeatherTests
{
    /// <summary>
    /// Returns each level's current weather, in level order.
    /// </summary>
    static LevelWeatherType[] Weathers(World w) => w.Round.levels.Select(l => l.currentWeather).ToArray();

    [Fact]
    public void StartAppendsTheThreeWeathersOnceAndASecondStartAddsNone()
    {
        World w = Plugin.NewWorld();
        string[] names = w.Clock.effects.Select(e => e.name).ToArray();
        // The first six effects are left as they were; the three new names follow them in this
        // order.
        Assert.Equal(new[] { "Cosmic", "Gravity", "Speedy" }, names.Skip(6));
        Assert.Equal(new[] { 6, 7, 8 }, new[] { (int)CosmicWeather.Id, (int)GravityWeather.Id, (int)SpeedyWeather.Id });
        Assert.True(Plugin.Logged("Cosmic installed as weather id 6") && Plugin.Logged("Gravity installed as weather id 7") && Plugin.Logged("Speedy installed as weather id 8"));

        // Start is invoked by reflection a second time; the effect names must stay the same and
        // Speedy must keep id 8.
        AccessTools.Method(typeof(StartOfRound), "Start").Invoke(w.Round, null);
        Assert.Equal(names, w.Clock.effects.Select(e => e.name));
        Assert.Equal(8, (int)SpeedyWeather.Id);

        // Hosting again on a new scene reuses the effect objects kept from the last.
        Plugin.NewWorld();
        // Passing true includes inactive objects, so a duplicate made by the new world would be
        // counted.
        var kept = UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>(true);
        Assert.Single(kept, t => t.name == "SpeedyWorld");
        Assert.Single(kept, t => t.name == "GravityWorld");
    }

    [Fact]
    public void WithoutTheCosmicEffectAnErrorIsLoggedAndNoWeatherIsRolled()
    {
        // The loaded list is copied so that the finally block can restore it, and Extended is
        // reset there too, leaving later tests unaffected.
        var loaded = PatchedContent.CustomExtendedWeatherEffects.ToList();
        try
        {
            PatchedContent.CustomExtendedWeatherEffects.Clear();
            PatchedContent.CustomExtendedWeatherEffects.Add(new ExtendedWeatherEffect { WeatherDisplayName = "Other" });
            // With Extended cleared and only an "Other" effect listed, the Cosmic lookup finds
            // nothing.
            CosmicWeather.Extended = null;
            World w = Plugin.NewWorld();
            Assert.True(Plugin.Logged("[Error  :Cosmic Weather] the Cosmic ExtendedWeatherEffect was not loaded"));
            // No weather is appended, so the effects array keeps only the original six.
            Assert.Equal(6, w.Clock.effects.Length);
            CosmicPlugin.ForceAllMoons.Value = true;
            w.Round.SetPlanetsWeather();
            // Even with Cosmic forced, no level gets an id of 6 or more, and no extended effect is
            // set.
            Assert.All(Weathers(w), x => Assert.True(x < (LevelWeatherType)6));
            Assert.All(PatchedContent.ExtendedLevels, l => Assert.Null(l.CurrentExtendedWeatherEffect));
        }
        finally
        {
            PatchedContent.CustomExtendedWeatherEffects.Clear();
            PatchedContent.CustomExtendedWeatherEffects.AddRange(loaded);
            CosmicWeather.Extended = null;
        }
    }

    [Fact]
    public void TheRollGivesTheForcedOrChancedWeatherAndLeavesMoonsWithoutTimeOrWithAnOverride()
    {
        World w = Plugin.NewWorld();
        SelectableLevel ash = w.Round.levels[0];
        // The first level is overridden to Stormy, so every roll leaves it Stormy; the sixth level
        // stays None in every roll.
        ash.overrideWeather = true;
        ash.overrideWeatherType = LevelWeatherType.Stormy;
        LevelWeatherType none = LevelWeatherType.None, stormy = LevelWeatherType.Stormy;
        LevelWeatherType[] Roll()
        {
            w.Round.SetPlanetsWeather();
            return Weathers(w);
        }

        // Gravity is forced before Speedy, Speedy before Cosmic.
        GravityFlip.ForceAllMoons.Value = SpeedyWeather.ForceAllMoons.Value = CosmicPlugin.ForceAllMoons.Value = true;
        var g = GravityWeather.Id;
        // With all three forced, Gravity takes every rollable moon and sets no extended effect.
        Assert.Equal(new[] { stormy, g, g, g, g, none }, Roll());
        Assert.All(PatchedContent.ExtendedLevels, l => Assert.Null(l.CurrentExtendedWeatherEffect));
        GravityFlip.ForceAllMoons.Value = false;
        var s = SpeedyWeather.Id;
        Assert.Equal(new[] { stormy, s, s, s, s, none }, Roll());
        SpeedyWeather.ForceAllMoons.Value = false;
        var c = CosmicWeather.Id;
        Assert.Equal(new[] { stormy, c, c, c, c, none }, Roll());
        // Only Cosmic sets CurrentExtendedWeatherEffect, and only on the moons that rolled it.
        Assert.Equal(new[] { null, "Cosmic", "Cosmic", "Cosmic", "Cosmic", null },
            PatchedContent.ExtendedLevels.Select(l => l.CurrentExtendedWeatherEffect?.WeatherDisplayName));

        // Chances summing past 1 are scaled so one of the three always wins; a chance over 1
        // counts as 1, so Gravity and Speedy keep their share.
        CosmicPlugin.ForceAllMoons.Value = false;
        CosmicPlugin.Chance.Value = 1f;
        LevelWeatherType[] one = Roll();
        CosmicPlugin.Chance.Value = 5f;
        // Equal results for a chance of 1 and 5 show that a chance above 1 is treated as 1.
        Assert.Equal(one, Roll());
        // Since c is 6 and the other two are 7 and 8, x >= c means all four rollable moons got one
        // of the three weathers; Speedy still wins at least one.
        Assert.All(one.Skip(1).Take(4), x => Assert.True(x >= c));
        Assert.Contains(s, one);
    }

    [Fact]
    public void MapScreenTerminalAndMoonListNameTheAddedWeathersAndKeepVanillaNames()
    {
        World w = Plugin.NewWorld();
        LevelWeatherType[] set = { CosmicWeather.Id, GravityWeather.Id, SpeedyWeather.Id, LevelWeatherType.Rainy, LevelWeatherType.None };
        // Only the first five levels are set; the sixth keeps its weather.
        for (int i = 0; i < set.Length; i++) w.Round.levels[i].currentWeather = set[i];

        // A weather shows in parentheses after the moon, and None adds nothing.
        Assert.Equal("* 10 Ash (Cosmic)\n* 20 Brine (Gravity)\n* 30 Cinder (Speedy)\n* 40 Dune (Rainy)\n* 50 Ember\n* 0 Depot",
            w.Terminal.TextPostProcess("[moonList]"));
        Assert.Equal(new[] { "(Cosmic)", "(Gravity)", "(Speedy)", "(Rainy)", "", "" },
            PatchedContent.ExtendedLevels.Select(TerminalManager.GetWeatherConditions));
        string Screen(int moon)
        {
            // The level must be changed before the map text is rebuilt, and None leaves out the
            // Weather line entirely.
            w.Round.ChangeLevel(moon);
            w.Round.SetMapScreenInfoToCurrentLevel();
            return w.Round.mapScreenText;
        }
        Assert.Equal("Orbiting: 20 Brine\nWeather: Gravity", Screen(1));
        Assert.Equal("Orbiting: 40 Dune\nWeather: Rainy", Screen(3));
        Assert.Equal("Orbiting: 50 Ember", Screen(4));
    }
}
