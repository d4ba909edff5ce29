/*
 * Tests the gravity flip inside the facility: on a timer the local player inside is warned by a
 * screen shake, lifted under the ceiling or to MaxRise, given mirrored turning and no ground
 * below, and put back when the window ends, while lights and two music layers follow the roll. Day
 * sets period, duration, grace and MaxRise before landing, In puts a player on the facility floor
 * marked as inside, and Run or Frames advance time.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static Plugin;

/// <summary>
/// Gravity days of period 10 s and duration 4 s: the warning shake at 4 s, reversed from 6 to 10.
/// </summary>
public class GravityTests
{
    /// <summary>
    /// A reversed player's transform is held 2 m under the ceiling, so that is where he is
    /// expected.
    /// </summary>
    const float Floor = World.FacilityFloor, UnderCeiling = World.FacilityCeiling - 2f;

    static World Day(float duration = 4f, float grace = 0f, float maxRise = 10f)
    {
        World w = NewWorld();
        GravityFlip.Period.Value = 10f;
        GravityFlip.Duration.Value = duration;
        GravityFlip.ArrivalGrace.Value = grace;
        GravityFlip.MaxRise.Value = maxRise;
        Land(w, GravityWeather.Id);
        return w;
    }

    static void In(PlayerControllerB p, float x, float z)
    {
        p.transform.position = new Vector3(x, Floor, z);
        p.isInsideFactory = true;
    }

    /// <summary>
    /// Summing over all sources that play a clip makes a layer count even when it is spread across
    /// sources.
    /// </summary>
    static float Volume(string clip) =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.clip != null && s.clip.name == clip).Sum(s => s.volume);

    [Fact]
    public void OnTheTimerTheLocalPlayerInsideIsReversedAfterTheWarningWalksOnTheCeilingAndIsRestored()
    {
        World w = Day();
        In(w.Local, -50f, 0f);
        In(w.Other, -35f, 0f);
        // At 5.5 s the warning at 4 s has shaken the screen once, but the window from 6 s has not
        // begun.
        Run(w, 5.5f);
        Assert.Equal(new[] { ScreenShakeType.Big }, w.Hud.shakes);
        Assert.False(Logged("gravity reversed"));

        Run(w, 2.5f);
        Assert.True(Logged("gravity reversed") && Logged("gravity sound GravityInto"));
        Assert.Equal(UnderCeiling, w.Local.transform.position.y, 2);
        Assert.True(GravityFlip.Grounded(w.Local.thisController));
        float x = w.Local.transform.position.x;
        Run(w, 1f);
        Assert.True(w.Local.transform.position.x > x + 3f);
        Assert.Equal(UnderCeiling, w.Local.transform.position.y, 2);
        // The other player inside rolls over on this client too.
        Assert.True(w.Other.meshContainer.up.y < -0.99f);

        // At 11 s the window has closed: he is back on the floor and Bob stands upright again.
        Run(w, 3f);
        Assert.True(Logged("gravity restored") && Logged("gravity sound GravityBack"));
        Assert.Equal(Floor, w.Local.transform.position.y, 2);
        Assert.True(w.Other.meshContainer.up.y > 0.99f);
        Assert.Equal(0, Host.Errors);
    }

    [Fact]
    public void WithNoCeilingInReachHeStopsAtMaxRiseAndCannotWalkButUnderOneHeRisesToIt()
    {
        World w = Day(maxRise: 2f);
        In(w.Local, 45f, -30f); // the hall, its ceiling 14 m up
        Frames(6.5f);
        w.Local.moveInput = new Vector2(0f, 1f);
        // At 8 s he has stopped at Floor + 2 m and counts as grounded, yet forward input does not
        // move him.
        Frames(1.5f);
        Vector3 held = w.Local.transform.position;
        Assert.Equal(Floor + 2f, held.y, 2);
        Assert.True(GravityFlip.Grounded(w.Local.thisController));
        Frames(1f);
        Assert.Equal(held, w.Local.transform.position);

        w.Local.moveInput = Vector2.zero;
        Frames(2f);
        In(w.Local, -30f, 0f); // a room, its ceiling 6 m up
        // The next window starts at 16 s; under a room's ceiling he rises to it, even though that
        // is more than the 2 m MaxRise.
        Frames(6f);
        Assert.Equal(UnderCeiling, w.Local.transform.position.y, 2);
    }

    [Fact]
    public void ArrivalGraceSitsOutTheWholeCycleAndDurationZeroNeitherWarnsNorFlips()
    {
        // The grace of 8 s ends inside the first window, which is still sat out.
        World w = Day(grace: 8f);
        In(w.Local, -30f, 0f);
        Frames(9.5f);
        Assert.False(Logged("gravity reversed"));
        Assert.Equal(Floor, w.Local.transform.position.y, 2);
        Frames(8f);
        // At 17.5 s the second window, from 16 s, is the first one not sat out.
        Assert.True(Logged("gravity reversed"));

        w = Day(duration: 0f);
        In(w.Local, -30f, 0f);
        // A zero duration gives no window, so 25 s pass with neither shake nor flip.
        Frames(25f);
        Assert.Empty(w.Hud.shakes);
        Assert.False(Logged("gravity reversed"));
    }

    [Fact]
    public void APlayerOnALadderOrOutsideIsNotFlipped()
    {
        World w = Day();
        In(w.Local, -30f, 0f);
        w.Local.isClimbingLadder = true;
        Frames(7f);
        Assert.False(GravityFlip.LocalActive);
        Assert.Equal(Floor, w.Local.transform.position.y, 2);
        Assert.True(w.Local.meshContainer.up.y > 0.99f);
        Assert.True(w.Other.meshContainer.up.y > 0.99f); // Bob, outside

        w.Local.isClimbingLadder = false;
        // Leaving the ladder while the window is still open is enough for the flip to start in
        // that window.
        Frames(1.5f);
        Assert.True(GravityFlip.LocalActive);
        Assert.Equal(UnderCeiling, w.Local.transform.position.y, 2);
    }

    [Fact]
    public void WhileReversedTheLookInputIsMirroredAndNothingBelowIsNearGround()
    {
        // MaxRise 0 in the hall holds him reversed on the floor, where the game's check finds it.
        World w = Day(maxRise: 0f);
        In(w.Local, 45f, -30f);
        In(w.Other, 46f, -30f);
        MethodInfo near = typeof(PlayerControllerB).GetMethod("IsPlayerNearGround", BindingFlags.NonPublic | BindingFlags.Instance);
        float Turn()
        {
            w.Local.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            w.Local.lookInput = 90f;
            Frames(0.2f);
            w.Local.lookInput = 0f;
            return -w.Local.transform.forward.z; // > 0 turning clockwise seen from above
        }
        Assert.True(Turn() > 0.2f);
        // On the floor the game's private ground check, reached by reflection, finds ground as
        // usual.
        Assert.True((bool)near.Invoke(w.Local, null));

        Frames(6.5f);
        Assert.True(GravityFlip.LocalActive);
        Assert.Equal(Floor, w.Local.transform.position.y, 2);
        Assert.True(Turn() < -0.2f);
        // Reversed, the same input turns him the other way and finds no ground under him, while
        // Bob beside him is still near ground.
        Assert.False((bool)near.Invoke(w.Local, null));
        Assert.True((bool)near.Invoke(w.Other, null));
    }

    [Fact]
    public void TheLightsFollowTheRollAndTheMusicLayersSumToTheMusicVolumeOnlyInside()
    {
        World w = Day();
        In(w.Local, -30f, 0f);
        float music = CosmicPlugin.MusicVolume.Value;
        Color Light() => w.Manager.allPoweredLights[0].color;
        Frames(2f);
        Assert.Equal(2f, Light().b, 3);
        Assert.Equal(music, Volume("GravityMusicNormal"), 3);
        Assert.Equal(0f, Volume("GravityMusicFlipped"), 3);

        Frames(4.1f); // a fifth of the roll, and partway through the crossfade
        Assert.InRange(Light().r, 0.6f, 1.9f);
        Assert.InRange(Volume("GravityMusicFlipped"), 0.05f, music - 0.05f);
        Assert.Equal(music, Volume("GravityMusicNormal") + Volume("GravityMusicFlipped"), 3);

        Frames(1f);
        // Fully rolled, the light has red 2 and blue 0.4, and the flipped layer carries all the
        // music.
        Assert.Equal(2f, Light().r, 3);
        Assert.Equal(0.4f, Light().b, 3);
        Assert.Equal(music, Volume("GravityMusicFlipped"), 3);

        Frames(4f);
        Assert.Equal(2f, Light().b, 3);
        Assert.Equal(music, Volume("GravityMusicNormal"), 3);

        w.Local.isInsideFactory = false;
        w.Local.transform.position = new Vector3(40f, 0f, 0f);
        Frames(2f);
        // Outside the facility both layers are silent.
        Assert.Equal(0f, Volume("GravityMusicNormal") + Volume("GravityMusicFlipped"), 3);
    }
}
