/*
 * Checks that on Gravity days a seeded share of scrap, turrets and mines is hung under the
 * facility ceiling while the level is set up, and that GhostScrap then shows the pieces on the
 * side away from the local player as ghosts with their colliders off. Each test builds a world,
 * sets GravityFlip settings before Plugin.Land so the choice sees them, advances time with
 * Plugin.Run and reads positions, materials and the plugin's log lines. The helpers look only at
 * the first renderer material and the first prop collider, which is where the ghost swap shows.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class CeilingTests
{
    static Material[] Mats(GrabbableObject g) => g.GetComponent<MeshRenderer>().sharedMaterials;
    /// <summary>
    /// Null means the piece wears its own first material; otherwise the ghost material's name is
    /// returned, so the ceiling ghost and the floor ghost can be told apart.
    /// </summary>
    static string Ghost(GrabbableObject g) => Mats(g)[0].name.StartsWith("Ghost") ? Mats(g)[0].name : null;
    static bool ColliderOn(GrabbableObject g) => g.propColliders[0].enabled;

    /// <summary>
    /// The chance is set before landing because the choice is made while the level is set up; a
    /// piece that has already landed is not chosen later.
    /// </summary>
    static World GravityDay(int seed = 1, float chance = 1f)
    {
        World w = Plugin.NewWorld(seed);
        GravityFlip.CeilingChance.Value = chance;
        Plugin.Land(w, GravityWeather.Id);
        return w;
    }

    [Fact]
    public void GravityDayHangsChosenScrapTurretsAndMinesUnderTheCeiling()
    {
        World w = GravityDay();
        Plugin.Run(w, 1f);
        GrabbableObject cup = Plugin.Pieces().Single(g => g.NetworkObjectId == 2);
        // The trace gives the spawn point and two flags: chosen by the roll and not yet landed, so
        // the cup goes up.
        Assert.True(Plugin.Logged("ceiling Cup #2 at (-0.78, -149.50, -30.07): chosen True, landed False"));
        // Hung pieces sit 0.1 m under the ceiling, as unchosen pieces sit 0.1 m over the floor.
        Assert.Equal(World.FacilityCeiling - 0.1f, cup.transform.position.y, 3);
        // The way that was up as it rests on the floor now points down.
        Vector3 restingUp = Quaternion.Inverse(Quaternion.Euler(cup.itemProperties.restingRotation)) * Vector3.up;
        Assert.True((cup.transform.rotation * restingUp).y < -0.99f);
        Assert.Contains(cup, GhostScrap.OnCeiling);

        Turret turret = w.Turrets[0];
        Landmine mine = w.Mines[0];
        foreach (Component c in new Component[] { turret, mine })
        {
            // Turrets and mines are mounted flush on the ceiling, with no gap, and their up axis
            // turned straight down.
            Assert.Equal(World.FacilityCeiling, c.transform.position.y, 3);
            Assert.True(c.transform.up.y < -0.99f);
        }
        // Bob under the mine sets it off: the blast goes down into the room.
        w.Other.transform.position = mine.transform.position;
        Host.Step(World.Step);
        Assert.True(mine.hasExploded);
        // The blast point is 1 m below the mine, which here is 1 m under the ceiling.
        Assert.Equal(World.FacilityCeiling - 1f, mine.blastPosition.y, 3);
        // Bob on the floor before the turret: it aims with its head down, as mounted.
        w.Other.transform.position = turret.transform.position + new Vector3(0f, -6f, 5f);
        Host.Step(World.Step);
        Assert.Same(w.Other, turret.targetPlayer);
        Assert.True(turret.aimTransform.up.y < 0f);
        Assert.True(turret.aimTransform.forward.y < 0f);
    }

    [Fact]
    public void GhostsFollowTheLocalPlayersSideAndAreUndoneWhenTheWeatherEnds()
    {
        World w = GravityDay();
        GravityFlip.ArrivalGrace.Value = 0f;
        var before = Plugin.Pieces().ToDictionary(g => g, Mats);
        Plugin.Run(w, 1f);
        var roof = Plugin.Pieces().Where(GhostScrap.OnCeiling.Contains).ToList();
        var floor = Plugin.Pieces().Except(roof).ToList();
        // With chance 1 this seed puts three pieces up; while Alice is outside they are the
        // ghosts, and floor pieces keep their materials and colliders.
        Assert.Equal(3, roof.Count);
        Assert.All(roof, g => { Assert.Equal("Ghost (ceiling)", Ghost(g)); Assert.False(ColliderOn(g)); });
        Assert.All(floor, g => { Assert.Null(Ghost(g)); Assert.True(ColliderOn(g)); });
        Assert.True(Plugin.Logged("ghost scrap normal: 3 ceiling ghosts, 0 floor ghosts, 3 scrap on the ceiling"));

        // Alice goes in and gravity reverses: the floor's pieces are the ghosts now.
        Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding).TeleportPlayer(w.Local);
        w.Clock.globalTime = 34f;
        Plugin.Run(w, 1f);
        Assert.True(GravityFlip.LocalActive);
        // Undoing a ghost gives back the exact material array recorded before and turns the
        // collider on again.
        Assert.All(roof, g => { Assert.Equal(before[g], Mats(g)); Assert.True(ColliderOn(g)); });
        Assert.All(floor, g => { Assert.Equal("Ghost (floor)", Ghost(g)); Assert.False(ColliderOn(g)); });

        w.Round.ShipLeaveAutomatically();
        // The ship leaving ends the weather; a tenth of a second is enough for every piece to be
        // restored.
        Plugin.Run(w, 0.1f);
        Assert.All(Plugin.Pieces(), g => { Assert.Equal(before[g], Mats(g)); Assert.True(ColliderOn(g)); });
    }

    [Fact]
    public void TheChoiceHangsOnObjectNumberAndSeedAndIsMadeOnlyOnGravityDaysBeforeLanding()
    {
        string Chosen(int seed)
        {
            // A 0.4 chance leaves some turrets and mines unchosen, so the list of chosen numbers
            // shows the draw: the same seed must repeat it and another seed must change it.
            GravityDay(seed, 0.4f);
            // Turrets and mines, traced when chosen, have the same numbers whatever the seed.
            return string.Join(" ", ManualLogSource.Lines.Select(l => Regex.Match(l, "(Turret|Landmine) #\\d+")).Where(m => m.Success).Select(m => m.Value));
        }
        string first = Chosen(1);
        Assert.NotEmpty(first);
        Assert.Equal(first, Chosen(1));
        Assert.NotEqual(first, Chosen(2));

        World w = Plugin.NewWorld();
        GravityFlip.CeilingChance.Value = 1f;
        Plugin.Land(w, LevelWeatherType.Rainy);
        Plugin.Run(w, 1f);
        // On a Rainy day nothing is traced and nothing moves, even at chance 1.
        Assert.False(Plugin.Logged("ceiling "));
        Assert.All(Plugin.Pieces(), g => Assert.Equal(World.FacilityFloor + 0.1f, g.transform.position.y, 3));
        Assert.All(w.Turrets.Concat<Component>(w.Mines), c => Assert.Equal(World.FacilityFloor, c.transform.position.y, 3));

        // After landing a piece spawned on a Gravity day falls as the game lets it.
        w = GravityDay();
        GrabbableObject cup = Plugin.Pieces().Single(g => g.NetworkObjectId == 2);
        cup.FallToGround(true);
        Plugin.Run(w, 1f);
        // Landed True overrides the roll: the cup is not chosen and falls to the usual 0.1 m above
        // the floor.
        Assert.True(Plugin.Logged("ceiling Cup #2 at (-0.78, -144.10, -30.07): chosen False, landed True"));
        Assert.Equal(World.FacilityFloor + 0.1f, cup.transform.position.y, 3);
    }

    [Fact]
    public void OnlyABuildingCeilingInReachAndHighEnoughTakesAPiece()
    {
        World w = Plugin.NewWorld(7);
        GravityFlip.CeilingChance.Value = 1f;
        // A duct 1.2 m over the floor of the rooms at x < -20.
        var duct = new GameObject("LowDuct") { layer = 8 };
        duct.transform.position = new Vector3(-40f, World.FacilityFloor + 1.3f, 0f);
        // The box is 40 m wide around x = -40, so it covers x from -60 to -20, on the same layer
        // as the ceiling.
        duct.AddComponent<BoxCollider>().size = new Vector3(40f, 0.2f, 120f);
        Plugin.Land(w, GravityWeather.Id);
        Plugin.Run(w, 1f);
        // The hall's ceiling is 14 m up, out of reach; the catwalk near x = 30 is a network prop.
        foreach (GrabbableObject g in Plugin.Pieces())
        {
            // Expected on the roof: every piece but LungProp from x = -20 up to 30; west of that
            // the duct is hit first and is too low, east of it only the out-of-reach hall ceiling
            // or the catwalk lies above.
            bool roof = !(g is LungProp) && g.transform.position.x >= -20f && g.transform.position.x < 30f;
            Assert.Equal(roof ? World.FacilityCeiling - 0.1f : World.FacilityFloor + 0.1f, g.transform.position.y, 3);
            Assert.Equal(roof, GhostScrap.OnCeiling.Contains(g));
        }
        foreach (NetworkBehaviour b in w.Turrets.Concat<NetworkBehaviour>(w.Mines))
            Assert.Equal(b.transform.position.x < 30f ? World.FacilityCeiling : World.FacilityFloor, b.transform.position.y, 3);
        // Each pair is a trace prefix and the reason the line must end with: the cup reached the
        // ceiling past one network prop, the bell found only the catwalk, the axle hit the duct
        // 0.5 m up and the turret hit nothing.
        foreach (var (what, why) in new[] { ("Cup #2 at (27.74,", "hit Ceiling (layer 8) at 5.30 m, skipped 1 network props"),
            ("Brass bell #4 at (33.86,", "only network props (Catwalk)"), ("Large axle #8 at (-30.67,", "hit LowDuct (layer 8) at 0.50 m"),
            ("Turret #14 at (49.00,", "no hit") })
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("ceiling " + what) && l.EndsWith(": " + why));
    }

    [Fact]
    public void HeldScrapAndCollidersAlreadyOffStayAsTheyWere()
    {
        World w = GravityDay();
        GravityFlip.ArrivalGrace.Value = 0f;
        GrabbableObject[] roof = Plugin.Pieces().Where(GhostScrap.OnCeiling.Contains).ToArray();
        GrabbableObject held = roof[0], off = roof[1], later = roof[2], floor = Plugin.Pieces().First(g => !roof.Contains(g));
        // Holding wins on both sides: a held piece is not made a ghost, whether it hangs or lies
        // on the floor.
        held.isHeld = floor.isHeld = true;
        off.propColliders[0].enabled = false;
        Plugin.Run(w, 1f);
        Assert.Null(Ghost(held));
        Assert.True(ColliderOn(held));
        Assert.NotNull(Ghost(off));
        Assert.NotNull(Ghost(later));

        // Picked up while a ghost it is itself again, its colliders left to the game.
        later.isHeld = true;
        Plugin.Run(w, 1f);
        Assert.Null(Ghost(later));
        Assert.False(ColliderOn(later));
        // Once dropped, a piece is a ghost on neither side.
        held.isHeld = later.isHeld = floor.isHeld = false;
        Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding).TeleportPlayer(w.Local);
        w.Clock.globalTime = 34f;
        Plugin.Run(w, 1f);
        Assert.True(GravityFlip.LocalActive);
        Assert.All(new[] { held, later, floor }, g => Assert.Null(Ghost(g)));
        // After the flip the hung pieces are on the local side, so off is no longer a ghost, yet
        // its collider stays off as it was before the swap.
        Assert.Null(Ghost(off));
        Assert.False(ColliderOn(off));
    }
}
