/*
 * Tests for the Speedy weather on a simulated world, stepped with Host.Step and World.Tick. They
 * cover when the count-down starts, how taken clocks add time, where clocks are placed, which cue
 * sounds play, how the timer text looks, and the cleanup at the day's end. All tests share one
 * static Sounds list of played clip names. Day clears that list after landing, so each test sees
 * only the sounds played after its own setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SpeedyTests
{
    static readonly List<string> Sounds = new List<string>();
    /// <summary>
    /// The static constructor subscribes once for the whole class, so every played clip from every
    /// test lands in the same list.
    /// </summary>
    static SpeedyTests() => AudioSource.Played += (s, c) => Sounds.Add(c.name);
    static SpeedyController Speedy => SpeedyController.Instance;

    /// <summary>
    /// The config values are set before Plugin.Land so that landing reads the requested start
    /// seconds and clock count. The one step after landing lets the day settle before Sounds is
    /// cleared.
    /// </summary>
    static World Day(float start, int clocks = 10, int seed = 1)
    {
        World w = Plugin.NewWorld(seed);
        SpeedyWeather.StartSeconds.Value = start;
        SpeedyWeather.Clocks.Value = clocks;
        Plugin.Land(w, SpeedyWeather.Id);
        Host.Step(World.Step);
        Sounds.Clear();
        return w;
    }

    // Alice stands inside, still; no route moves her.
    static void GoIn(World w)
    {
        // Only the entrance flagged isEntranceToBuilding takes the player inside; the other side
        // is used as the door in the placement test.
        Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding).TeleportPlayer(w.Local);
        Host.Step(World.Step);
    }

    static void StepUntil(Func<bool> done)
    {
        // The loop stops after 60 * 300 = 18000 steps; the assert after it turns a condition never
        // reached into a test failure rather than a silent pass.
        for (int i = 0; i < 60 * 300 && !done(); i++) Host.Step(World.Step);
        Assert.True(done());
    }

    static void Take(World w)
    {
        // The first clock is put 0.55 units above the player, and one step then gives the game the
        // chance to register it as taken.
        Speedy.ClockObjects.First().transform.position = w.Local.transform.position + Vector3.up * 0.55f;
        Host.Step(World.Step);
    }

    /// <summary>
    /// Passing true includes inactive objects, so hidden texts are found too; Single throws if the
    /// name matches none or several.
    /// </summary>
    static TextMeshProUGUI Text(string name) => Object.FindObjectsOfType<TextMeshProUGUI>(true).Single(t => t.name == name);

    [Fact]
    public void CountDownStartsInsideClocksAddTimeAndTheShipLeavesOnce()
    {
        World w = Day(40f, 4);
        int errors = Host.Errors;
        // After 59 s no entry has been logged and Left is still exactly 40, so the clock has not
        // run; the next 2 s cover the entry.
        Plugin.Run(w, 59f);
        Assert.False(Plugin.Logged("entered the facility"));
        Assert.Equal(40f, Speedy.Left);
        Plugin.Run(w, 2f);
        Assert.True(Plugin.Logged("Speedy: Alice entered the facility, 40 s on the clock, 4 clocks inside"));
        Assert.Contains("SpeedyScaleUp", Sounds);

        float before = Speedy.Left;
        // Before is refreshed before every tick, so it holds Left from the tick in which the clock
        // is taken. That tick adds 10 and also counts down one World.Step, hence before + 10 -
        // World.Step, checked to 2 decimals.
        while (Speedy.ClocksLeft == 4) { before = Speedy.Left; w.Tick(); }
        Assert.Equal(before + 10f - World.Step, Speedy.Left, 2);
        Assert.True(Plugin.Logged("Speedy: Alice took a clock, +10 s, 3 left"));

        while (!w.Round.inShipPhase) w.Tick();
        Assert.Single(ManualLogSource.Lines, l => l.Contains("Speedy: time up"));
        Assert.Single(Sounds, s => s == "SpeedyTimeUp");
        // The full sequence of count cues is checked in order, along with exactly one time-up cue
        // and one time-up log line.
        Assert.Equal(new[] { "SpeedyCount1", "SpeedyCount1", "SpeedyCount1", "SpeedyCount1", "SpeedyCount2",
            "SpeedyCount2", "SpeedyCount2", "SpeedyCount2", "SpeedyCount4" }, Sounds.Where(s => s.StartsWith("SpeedyCount")));
        Assert.Equal(errors, Host.Errors);
    }

    [Fact]
    public void ClocksKeepFromTheEntranceAndEachOtherAndNeverOutnumberTheNodes()
    {
        // 11 of the world's 12 nodes are 8 m or more from the way in; two of those are 6 m apart.
        for (int seed = 1; seed <= 4; seed++)
        {
            Day(40f, 10, seed);
            // Clocks must be at least 8 m from the door and at least 10 m from each other, for
            // seeds 1 to 4.
            Vector3 door = Object.FindObjectsOfType<EntranceTeleport>().First(e => !e.isEntranceToBuilding).transform.position;
            var at = Speedy.ClockObjects.Select(c => c.transform.position).ToList();
            Assert.Equal(10, at.Count);
            Assert.All(at, p => Assert.True(Vector3.Distance(p, door) >= 8f));
            Assert.All(at, p => Assert.True(at.All(q => q == p || Vector3.Distance(p, q) >= 10f), "clock " + p));
        }
        // Asking for 20 clocks yields 11, one per eligible node.
        Day(40f, 20);
        Assert.Equal(11, Speedy.ClocksLeft);
    }

    [Fact]
    public void ABonusThatRaisesTheSecondsReplaysNoCue()
    {
        World w = Day(25f);
        GoIn(w);
        // Sounds is cleared once the display reaches 20, so only sounds caused by the take remain.
        StepUntil(() => Mathf.CeilToInt(Speedy.Left) == 20);
        Sounds.Clear();
        // 20 s plus 10 comes to 30 s, a second that has a cue of its own.
        Take(w);
        Assert.Equal(30, Mathf.CeilToInt(Speedy.Left));
        Assert.Equal(new[] { "SpeedyClock" }, Sounds);
    }

    [Fact]
    public void TheTimerShowsMinutesAndSecondsAndTurnsRedFromTen()
    {
        World w = Day(75f);
        GoIn(w);
        TextMeshProUGUI timer = Text("SpeedyCountdown");
        Assert.Equal("1:15", timer.text);
        StepUntil(() => timer.text == "0:11");
        // At 0:11 the colour is still mostly green; from 0:10 on it is this exact red.
        Assert.True(timer.color.g > 0.9f);
        StepUntil(() => timer.text == "0:10");
        Assert.Equal(new Color(1f, 0.35f, 0.25f), timer.color);
    }

    [Fact]
    public void TheDaysEndRemovesClocksTimerAndPopup()
    {
        World w = Day(40f);
        GoIn(w);
        Take(w);
        Assert.True(Text("SpeedyClockPopup").gameObject.activeSelf);
        // Forcing the ship to leave, plus one step, must remove every clock and hide both texts.
        w.Round.ShipLeaveAutomatically();
        Host.Step(World.Step);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "SpeedyClock");
        Assert.False(Text("SpeedyCountdown").gameObject.activeSelf);
        Assert.False(Text("SpeedyClockPopup").gameObject.activeSelf);

        // The next day's count-down shows no popup until a clock is taken then.
        StepUntil(() => w.Round.inShipPhase);
        // Landing again rebuilds all 10 clocks, while the popup stays hidden both before and after
        // entering.
        w.Land();
        Host.Step(World.Step);
        Assert.Equal(10, Speedy.ClocksLeft);
        Assert.False(Text("SpeedyClockPopup").gameObject.activeSelf);
        GoIn(w);
        Assert.True(Text("SpeedyCountdown").gameObject.activeSelf);
        Assert.False(Text("SpeedyClockPopup").gameObject.activeSelf);
    }
}
