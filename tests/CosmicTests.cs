/*
 * Tests Cosmic weather, in which each player who steps onto the ground outside the ship is later
 * met by clones named after him that hurt only him. It also covers the two parts the weather is
 * built on: PoseRecorder, a fixed-size history of root and bone poses read by age, and
 * CosmicMusic, which hands a looping track between two scheduled AudioSources. Day sets the grace
 * before landing and moves the chosen players off the ship; Plugin.Frames then advances time.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class CosmicTests
{
    /// <summary>
    /// An empty name matches every clone, since each clone is named CosmicClone followed by its
    /// player's name.
    /// </summary>
    static Transform[] Clones(string who = "") => Object.FindObjectsOfType<Transform>().Where(x => x.name.StartsWith("CosmicClone " + who)).ToArray();

    // A Cosmic day with a 2 s grace and each given player stepped off onto the ground at x = 8.
    static World Day(params string[] off)
    {
        World w = Plugin.NewWorld();
        CosmicPlugin.GraceSeconds.Value = 2f;
        Plugin.Land(w, CosmicWeather.Id);
        foreach (PlayerControllerB p in w.Round.allPlayerScripts.Where(p => off.Contains(p.playerUsername)))
        {
            // The local player stands at z = 0 and any other at z = 3, so their clones start 3 m
            // apart.
            p.transform.position = new Vector3(8f, 0f, p == w.Local ? 0f : 3f);
            p.isInHangarShipRoom = false;
        }
        return w;
    }

    [Fact]
    public void AStillPlayerIsHitByHisOwnCloneOncePerWindow()
    {
        World w = Day("Alice");
        Plugin.Frames(0.5f);
        Assert.True(Plugin.Logged("Cosmic weather active"));
        Assert.True(Plugin.Logged("Alice touched the ground outside the ship"));
        Assert.False(Plugin.Logged("Bob touched"));
        // Grace 2 s, then the generator; the clone comes half an interval later and grows for
        // the other half.
        Plugin.Frames(1.8f);
        Assert.Empty(Clones());
        Plugin.Frames(0.4f);
        Transform clone = Assert.Single(Clones());
        Assert.Equal("CosmicClone Alice", clone.name);
        Assert.True(Vector3.Distance(clone.position, w.Local.transform.position) < 0.01f);
        Assert.Equal(100, w.Local.health);
        Plugin.Frames(0.5f);
        // One hit costs 40 health; the next 1.5 s bring no second hit, and the following window
        // brings another 40.
        Assert.Equal(60, w.Local.health);
        Plugin.Frames(1.5f);
        Assert.Equal(60, w.Local.health);
        Plugin.Frames(0.5f);
        Assert.Equal(20, w.Local.health);
        Assert.All(Clones(), c => Assert.Equal("CosmicClone Alice", c.name));
    }

    [Fact]
    public void OnlyHisOwnClonesHurtHimAndNotInTheShipWithSafeInShip()
    {
        foreach ((bool safe, string who) in new[] { (true, "Alice"), (false, "Alice"), (false, "Bob") })
        {
            World w = Day(who);
            CosmicPlugin.SafeInShip.Value = safe;
            Plugin.Frames(0.5f);
            // Back on the ship's floor by Alice, who stays in the ship, and the clones follow.
            PlayerControllerB p = w.Round.allPlayerScripts.First(x => x.playerUsername == who);
            p.transform.position = new Vector3(0.3f, 0f, 0f);
            p.isInHangarShipRoom = true;
            Plugin.Frames(4f);
            Assert.NotEmpty(Clones(who));
            // Only Alice's health is read: Bob's clones never touch it, and her own clones reach
            // her in the ship only when SafeInShip is off.
            Assert.Equal(safe || who == "Bob" ? 100 : 60, w.Local.health);
        }
    }

    [Fact]
    public void ClonesGoWithTheirDeadPlayerAndAllAtTheEndOfTheDay()
    {
        World w = Day("Alice", "Bob");
        // With a zero radius no one is hurt, so 6 s just stack up three clones for each player.
        CosmicPlugin.HitRadius.Value = 0f;
        Plugin.Frames(6f);
        Assert.Equal(3, Clones("Alice").Length);
        Assert.Equal(3, Clones("Bob").Length);
        // While the weather runs every body animator is set to AlwaysAnimate, and its end puts
        // CullUpdateTransforms back.
        Assert.All(w.Round.allPlayerScripts, p => Assert.Equal(AnimatorCullingMode.AlwaysAnimate, p.playerBodyAnimator.cullingMode));

        w.Other.DamagePlayer(100);
        Plugin.Frames(0.1f);
        Assert.Empty(Clones("Bob"));
        Assert.Equal(3, Clones("Alice").Length);

        w.Round.ShipLeaveAutomatically();
        Plugin.Frames(0.1f);
        Assert.True(Plugin.Logged("Cosmic weather ended"));
        Assert.Empty(Clones());
        Assert.All(w.Round.allPlayerScripts, p => Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, p.playerBodyAnimator.cullingMode));
    }

    [Fact]
    public void PoseRecorderReadsByAgeAndRefusesFramesItNoLongerHolds()
    {
        var root = new GameObject("Root").transform;
        var bone = new GameObject("Bone").transform;
        var copy = new GameObject("Copy").transform;
        // Four frames are held; after six records, ages 0 to 3 give x = 5 down to 2, while age 4,
        // a negative age, or age 2 after only two records is refused.
        var rec = new PoseRecorder(4, 1);
        for (int i = 0; i < 6; i++)
        {
            if (i == 2) Assert.False(rec.ReadRoot(2, out _, out _));
            root.position = new Vector3(i, 0f, 0f);
            bone.localPosition = new Vector3(0f, i, 0f);
            rec.Record(root, new[] { bone });
        }
        Assert.True(rec.ReadRoot(0, out Vector3 p, out _));
        Assert.Equal(5f, p.x);
        Assert.True(rec.ReadRoot(3, out p, out _));
        Assert.Equal(2f, p.x);
        Assert.False(rec.ReadRoot(4, out _, out _));
        Assert.False(rec.ReadRoot(-1, out _, out _));
        // Age 1 is the fifth record, with the bone at y = 4; age 4 is out of range, so the copy
        // keeps y = 4.
        rec.ApplyBones(1, new[] { copy });
        Assert.Equal(4f, copy.localPosition.y);
        rec.ApplyBones(4, new[] { copy });
        Assert.Equal(4f, copy.localPosition.y);
    }

    [Fact]
    public void MusicHandsOverAtTheLoopEndToASourceStartedAtLoopStart()
    {
        Plugin.NewWorld();
        // A 4 s clip: the intro plays to 3 s, then 1 s to 3 s loops.
        var music = new CosmicMusic(44100, 132300);
        music.Start(AudioClip.Create("Music", 176400, 1, 44100, false));
        AudioSource[] src = Object.FindObjectsOfType<AudioSource>().Where(s => s.name == "CosmicMusic").ToArray();
        double at = src[0].ScheduledStart;
        Assert.Equal(0, src[0].timeSamples);
        for (int i = 0; i < 660; i++)
        {
            Host.Step(World.Step);
            music.Tick();
            // Once the first start time has passed, exactly one source plays at each step, so
            // handovers neither overlap nor leave a gap.
            if (AudioSettings.dspTime > at) Assert.Single(src, s => s.isPlaying);
        }
        // Boundaries at 3, 5, 7, 9 s from the start; the one after 10 s is scheduled too.
        Assert.Equal(at + 9, src[0].ScheduledStart, 6);
        Assert.Equal(at + 11, src[1].ScheduledStart, 6);
        Assert.Equal(at + 11, src[0].ScheduledEnd, 6);
        Assert.All(src, s => Assert.Equal(44100, s.timeSamples));
        Assert.All(src, s => Assert.Equal(0.45f, s.volume));

        music.Stop();
        for (int i = 0; i < 120; i++) { Host.Step(World.Step); music.Tick(); }
        Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), s => s.name == "CosmicMusic");
    }
}
