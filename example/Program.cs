// The start: a plug-in has no start of its own, so this does the host's part for one day of the
// game on the stand-ins in stubs/: BepInEx loads the plug-in, LethalLevelLoader its bundle, and the
// game plays a day on one moon. It prints what a player would see and hear.
//   dotnet run --project example -- [--seed N] [--moon N] [--seconds N]
// Settings: BepInEx/config/local.cosmicweather.cfg under the folder it is run from.
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using LethalLevelLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    static int Main(string[] args)
    {
        float Arg(string name, float fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? float.Parse(args[i + 1], CultureInfo.InvariantCulture) : fallback;
        }
        int seed = (int)Arg("--seed", 1), moon = (int)Arg("--moon", 0);
        float seconds = Arg("--seconds", 240f);
        AudioSource.Played += (s, clip) => Console.WriteLine($"sound {clip?.name}" + (s.spatialBlend > 0f ? $" at {s.transform.position}" : "")
            + (s.ScheduledStart > AudioSettings.dspTime ? $" scheduled at {s.ScheduledStart:F2} from sample {s.timeSamples}" : ""));

        // BepInEx's part, then LethalLevelLoader's and the game's.
        new GameObject("BepInEx_Manager").AddComponent<CosmicPlugin>();
        World world = World.Build(World.PluginFolder(typeof(CosmicPlugin)), seed);
        Host.Step(World.Step);
        world.Round.SetPlanetsWeather();
        Console.WriteLine("terminal moons:\n" + world.Terminal.TextPostProcess("[moonList]"));
        foreach (ExtendedLevel l in PatchedContent.ExtendedLevels)
            Console.WriteLine($"moon list: {l.SelectableLevel.PlanetName} {TerminalManager.GetWeatherConditions(l)}"
                + (l.CurrentExtendedWeatherEffect != null ? $" [effect {l.CurrentExtendedWeatherEffect.WeatherDisplayName}]" : ""));

        world.Round.ChangeLevel(moon);
        world.Round.SetMapScreenInfoToCurrentLevel();
        Console.WriteLine("map screen: " + world.Round.mapScreenText.Replace("\n", " / "));
        world.Generate();
        Console.WriteLine($"scrap multipliers after the spawn: value {world.Manager.scrapValueMultiplier}, amount {world.Manager.scrapAmountMultiplier}");
        for (int i = 0; i < 60; i++) Host.Step(World.Step);
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
            Console.WriteLine($"scrap {g.itemProperties.itemName} #{g.NetworkObjectId} at {g.transform.position} value {g.scrapValue} header {g.GetComponentInChildren<ScanNodeProperties>().headerText}"
                + $" materials {string.Join(",", g.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name))}");
        foreach (Turret t in world.Turrets)
            Console.WriteLine($"turret #{t.NetworkObjectId} at {t.transform.position} up {t.transform.up}");
        foreach (Landmine m in world.Mines)
            Console.WriteLine($"mine #{m.NetworkObjectId} at {m.transform.position} up {m.transform.up}");

        world.Land();
        int shown = -1;
        while (!world.Round.inShipPhase)
        {
            float t = Time.time - world.LandedAt;
            if (t >= seconds) world.Round.ShipLeaveAutomatically();
            world.Tick();
            if ((int)t != shown)
            {
                shown = (int)t;
                Status(world, shown);
            }
        }
        for (int i = 0; i < 60; i++)
        {
            Host.Step(World.Step);
            if (i % 20 == 0) Status(world, (int)(Time.time - world.LandedAt));
        }
        Ghosts();
        Console.WriteLine($"ship phase; clones left {Object.FindObjectsOfType<Transform>().Count(x => x.name.StartsWith("CosmicClone "))}; errors {Host.Errors}");
        return Host.Errors > 0 ? 1 : 0;
    }

    /// <summary>
    /// One line a second: the time, the players, the HUD's count-down and popup, the lights, the
    /// music playing, and what the plug-in put in the scene.
    /// </summary>
    static void Status(World w, int t)
    {
        string line = $"[{t,3}s] day {w.Clock.globalTime:F1}";
        foreach (PlayerControllerB p in w.Round.allPlayerScripts)
            line += $" | {p.playerUsername} {p.transform.position} hp {p.health} "
                + (p.isInHangarShipRoom ? "ship" : p.isInsideFactory ? "inside" : "outside") + (p.isPlayerDead ? " dead" : "")
                + (p.meshContainer.up.y < 0f ? " rolled" : "");
        foreach (TextMeshProUGUI text in Object.FindObjectsOfType<TextMeshProUGUI>().Where(x => x.name.StartsWith("Speedy")))
            line += $" | {text.name} {text.text}";
        RawImage filter = Object.FindObjectsOfType<RawImage>().FirstOrDefault(r => r.name == "SpeedyCometFilter" && r.enabled);
        if (filter != null) line += $" | filter {filter.color.a:F2}";
        line += $" | lights {w.Manager.allPoweredLights[0].color}";
        foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && s.clip.length > 5f))
            line += $" | music {s.clip.name} {s.volume:F2}";
        foreach (Transform x in Object.FindObjectsOfType<Transform>().Where(x => x.name.StartsWith("CosmicClone ") || x.name == "SpeedyClock"))
            line += $" | {x.name} {x.position}";
        Console.WriteLine(line);
        Ghosts();
    }

    static string ghosts;

    /// <summary>
    /// The pieces drawn with a ghost material, with their colliders, each time that changes.
    /// </summary>
    static void Ghosts()
    {
        string now = string.Join(", ", Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.GetComponent<MeshRenderer>().sharedMaterials[0].name.StartsWith("Ghost"))
            .Select(g => $"#{g.NetworkObjectId} {g.GetComponent<MeshRenderer>().sharedMaterials[0].name} collider {(g.propColliders[0].enabled ? "on" : "off")}"));
        if (now != ghosts) Console.WriteLine("ghosts: " + (now == "" ? "none" : now));
        ghosts = now;
    }
}
