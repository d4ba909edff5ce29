// Stand-in for the game's scene and for the players at its controls, built in code so the start
// and the tests play the same day: the ship on the ground outside, a facility below y = -100 with
// its main entrance, nodes, lights, scrap, turrets and mines, two players with the rig the
// plug-in reads, and a scripted route for each. Nothing here is the game's own content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalLevelLoader;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class World
{
    public const float FacilityFloor = -150f, FacilityCeiling = -144f, HallCeiling = -136f;
    public const float Step = 1f / 60f;
    /// <summary>
    /// The nodes inside, in the order the local player patrols them.
    /// </summary>
    public static readonly Vector3[] Nodes =
    {
        new Vector3(-45f, FacilityFloor, 0f), new Vector3(-30f, FacilityFloor, -30f), new Vector3(0f, FacilityFloor, -30f),
        new Vector3(15f, FacilityFloor, 0f), new Vector3(27f, FacilityFloor, 0f), new Vector3(33f, FacilityFloor, 0f),
        new Vector3(45f, FacilityFloor, -30f), new Vector3(50f, FacilityFloor, 0f), new Vector3(45f, FacilityFloor, 30f),
        new Vector3(0f, FacilityFloor, 30f), new Vector3(-30f, FacilityFloor, 30f), new Vector3(-15f, FacilityFloor, 0f),
    };
    private static readonly Vector3 Door = new Vector3(40f, 0f, 0f), InsideDoor = new Vector3(-50f, FacilityFloor, 0f);

    public StartOfRound Round;
    public TimeOfDay Clock;
    public RoundManager Manager;
    public HUDManager Hud;
    public Terminal Terminal;
    public PlayerControllerB Local, Other;
    public readonly List<Turret> Turrets = new List<Turret>();
    public readonly List<Landmine> Mines = new List<Landmine>();
    /// <summary>
    /// The piece the local player carries, once he has picked one up.
    /// </summary>
    public GrabbableObject Carried;
    public float LandedAt = float.NaN;
    private int patrol;

    private static GameObject Make(string name, Transform parent = null, Vector3 at = default, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    private static BoxCollider Box(string name, Vector3 min, Vector3 max, int layer, Transform parent = null)
    {
        BoxCollider box = Make(name, parent, (min + max) / 2f, layer).AddComponent<BoxCollider>();
        box.size = max - min;
        return box;
    }

    private static Material Lit(string name)
    {
        var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
        m.SetTexture("_BaseColorMap", new Texture2D { name = name });
        m.SetColor("_BaseColor", Color.white);
        m.SetFloat("_MetallicRemapMin", 0f);
        m.SetFloat("_MetallicRemapMax", 1f);
        m.SetColor("_EmissiveColor", Color.black);
        return m;
    }

    /// <summary>
    /// LethalLevelLoader's part (the plug-in's bundles in its folder, a wrapper for each moon) and
    /// the game's: its managers, the moons, the level's colliders and the two players.
    /// </summary>
    public static World Build(string pluginFolder, int seed)
    {
        if (PatchedContent.CustomExtendedWeatherEffects.Count == 0) BundleLoader.LoadBundles(pluginFolder);
        var w = new World();
        GameObject systems = Make("Systems");
        w.Clock = systems.AddComponent<TimeOfDay>();
        w.Manager = systems.AddComponent<RoundManager>();
        w.Terminal = systems.AddComponent<Terminal>();
        systems.AddComponent<GameNetworkManager>();
        systems.AddComponent<IngamePlayerSettings>();
        w.Round = Make("StartOfRound").AddComponent<StartOfRound>();
        w.Round.randomMapSeed = seed;
        w.Round.levels = new[] { "10 Ash", "20 Brine", "30 Cinder", "40 Dune", "50 Ember", "0 Depot" }
            .Select(n => new SelectableLevel { PlanetName = n, planetHasTime = n != "0 Depot" }).ToArray();
        PatchedContent.ExtendedLevels.Clear();
        PatchedContent.ExtendedLevels.AddRange(w.Round.levels.Select(l => new ExtendedLevel { SelectableLevel = l }));

        // The HUD: the ship clock on a canvas, the UI sounds and the image the local camera fills.
        GameObject canvas = Make("Canvas");
        canvas.AddComponent<Canvas>();
        w.Hud = canvas.AddComponent<HUDManager>();
        w.Hud.UIAudio = canvas.AddComponent<AudioSource>();
        w.Hud.displayCollectedScrapSFX = AudioClip.Create("CollectScrap", 44100, 1, 44100, false);
        w.Hud.displayCollectedScrapSFXSmall = AudioClip.Create("CollectScrapSmall", 22050, 1, 44100, false);
        var clock = new GameObject("ClockNumber", typeof(RectTransform));
        clock.transform.SetParent(canvas.transform, false);
        w.Hud.clockNumber = clock.AddComponent<TextMeshProUGUI>();
        var screen = new GameObject("PlayerScreen", typeof(RectTransform));
        screen.transform.SetParent(canvas.transform, false);
        ((RectTransform)screen.transform).sizeDelta = new Vector2(860f, 520f);
        RawImage image = screen.AddComponent<RawImage>();

        // Outside: the ground (Default) and the ship's floor (Room). Inside: the facility's floor
        // and ceilings (Room), 6 m up in the rooms and 14 m up in the hall at x > 30, and a
        // networked catwalk across the hall's mouth.
        Box("Ground", new Vector3(-200f, -1f, -200f), new Vector3(200f, 0f, 200f), 0);
        Box("ShipFloor", new Vector3(-5f, -0.5f, -5f), new Vector3(5f, 0f, 5f), 8);
        Box("FacilityFloor", new Vector3(-60f, FacilityFloor - 1f, -60f), new Vector3(60f, FacilityFloor, 60f), 8);
        Box("Ceiling", new Vector3(-60f, FacilityCeiling, -60f), new Vector3(30f, FacilityCeiling + 1f, 60f), 8);
        Box("HallCeiling", new Vector3(30f, HallCeiling, -60f), new Vector3(60f, HallCeiling + 1f, 60f), 8);
        Box("Catwalk", new Vector3(24f, FacilityFloor + 2.5f, -3f), new Vector3(36f, FacilityFloor + 2.7f, 3f), 8)
            .gameObject.AddComponent<NetworkObject>().Spawn();
        Make("MainEntrance", null, Door).AddComponent<EntranceTeleport>().isEntranceToBuilding = true;
        Make("MainEntranceInside", null, InsideDoor).AddComponent<EntranceTeleport>();
        w.Manager.insideAINodes = Nodes.Select(n => Make("AINode", null, n)).ToArray();
        for (int i = 0; i < Nodes.Length; i += 3)
            w.Manager.allPoweredLights.Add(Make("PoweredLight", null, Nodes[i] + Vector3.up * 5f).AddComponent<Light>());
        w.Manager.spawnableScrap = new List<Item>
        {
            Scrap("Cup", 30, 60, false, Lit("Cup")),
            Scrap("Large axle", 40, 80, true, Lit("Axle"), Lit("AxleRust")),
            Scrap("Brass bell", 50, 90, false, Lit("Bell")),
            Scrap("Toy robot", 60, 110, true, new Material(Shader.Find("Unlit/Texture")) { name = "RobotFace" }),
            Scrap("Apparatus", 80, 80, true, Lit("Apparatus"), lung: true),
        };

        w.Local = Player("Alice", new Vector3(0f, 0f, 0f), image);
        w.Other = Player("Bob", new Vector3(-2f, 0f, 2f), null);
        w.Round.allPlayerScripts = new[] { w.Local, w.Other };
        GameNetworkManager.Instance.localPlayerController = w.Local;
        return w;
    }

    private static Item Scrap(string name, int min, int max, bool twoHanded, Material first, Material second = null, bool lung = false)
    {
        var item = new Item { itemName = name, isScrap = true, twoHanded = twoHanded, minValue = min, maxValue = max, restingRotation = new Vector3(0f, 0f, 90f), verticalOffset = 0.1f };
        GameObject prefab = Make(name, null, default, 6);
        prefab.SetActive(false);
        prefab.AddComponent<NetworkObject>();
        GrabbableObject g = lung ? prefab.AddComponent<LungProp>() : prefab.AddComponent<GrabbableObject>();
        BoxCollider box = prefab.AddComponent<BoxCollider>();
        box.size = new Vector3(0.4f, 0.4f, 0.4f);
        g.propColliders = new Collider[] { box };
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        prefab.AddComponent<MeshRenderer>().sharedMaterials = second == null ? new[] { first } : new[] { first, second };
        Make("ScanNode", prefab.transform, default, 22).AddComponent<ScanNodeProperties>().headerText = name;
        item.spawnPrefab = prefab;
        return item;
    }

    /// <summary>
    /// A player with the rig the plug-in reads: the animator over bones with a "spine", the
    /// ScavengerModelArmsOnly and CameraContainer branches, a skinned mesh over the bones, and a
    /// camera drawing into a texture that a HUD image shows.
    /// </summary>
    private static PlayerControllerB Player(string name, Vector3 at, RawImage screen)
    {
        GameObject root = Make(name, null, at, 3);
        root.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        PlayerControllerB p = root.AddComponent<PlayerControllerB>();
        p.playerUsername = name;
        p.isPlayerControlled = true;
        p.isInHangarShipRoom = true;
        p.thisController = root.AddComponent<CharacterController>();
        GameObject model = Make("ScavengerModel", root.transform);
        p.meshContainer = model.transform;
        p.playerBodyAnimator = model.AddComponent<Animator>();
        Transform rig = Make("metarig", model.transform).transform;
        Transform spine = Make("spine", rig, Vector3.up * 0.9f).transform;
        Transform chest = Make("spine.001", spine, Vector3.up * 0.4f).transform;
        var bones = new List<Transform> { rig, spine, chest, Make("head", chest, Vector3.up * 0.4f).transform };
        bones.AddRange(new[] { "arm.L", "arm.R", "thigh.L", "thigh.R" }.Select(b => Make(b, b.StartsWith("arm") ? chest : spine).transform));
        Make("hand", Make("ScavengerModelArmsOnly", model.transform).transform);
        GameObject cameras = Make("CameraContainer", model.transform, Vector3.up * 1.6f);
        p.gameplayCamera = Make("MainCamera", cameras.transform).AddComponent<Camera>();
        GameObject lod = Make("LOD1", model.transform);
        p.thisPlayerModel = lod.AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModel.sharedMesh = new Mesh { name = "ScavengerMesh" };
        p.thisPlayerModel.bones = bones.ToArray();
        p.thisPlayerModel.rootBone = rig;
        p.thisPlayerModel.sharedMaterials = new[] { Lit("Suit") };
        if (screen != null) screen.texture = p.gameplayCamera.targetTexture = new RenderTexture { name = name + "View" };
        return p;
    }

    /// <summary>
    /// The level's generation: the scrap, then a turret and a mine at some inside nodes (two mines
    /// on the local player's patrol), whose Start runs on the next frame.
    /// </summary>
    public void Generate()
    {
        Manager.dungeonCompletedGenerating = true;
        Manager.SpawnScrapInLevel();
        foreach (int i in new[] { 2, 6, 9 })
        {
            GameObject turret = Make("Turret", null, Nodes[i] + new Vector3(4f, 0f, 0f), 21);
            turret.AddComponent<NetworkObject>().Spawn();
            Turret t = turret.AddComponent<Turret>();
            t.aimTransform = Make("TurretAim", Make("TurretMount", turret.transform, Vector3.up * 0.5f).transform).transform;
            Turrets.Add(t);
            GameObject mine = Make("Landmine", null, Nodes[i] + new Vector3(-4f, 0f, 0f), 21);
            mine.AddComponent<NetworkObject>().Spawn();
            Mines.Add(mine.AddComponent<Landmine>());
        }
        Host.Step(Step);
    }

    /// <summary>
    /// The ship lands and opens its doors, and the day's weather is that of the moon.
    /// </summary>
    public void Land()
    {
        Round.inShipPhase = false;
        Round.shipHasLanded = Round.shipDoorsEnabled = true;
        Clock.currentLevelWeather = Round.currentLevel.currentWeather;
        LandedAt = Time.time;
    }

    /// <summary>
    /// One frame of the day: the players' inputs from their routes, then the engine's frame.
    /// </summary>
    public void Tick()
    {
        float t = Time.time - LandedAt;
        foreach (PlayerControllerB p in Round.allPlayerScripts)
            p.isInHangarShipRoom = Mathf.Abs(p.transform.position.x) < 5f && Mathf.Abs(p.transform.position.z) < 5f && p.transform.position.y > -1f;
        Other.moveInput = Vector2.zero;
        // The other player steps off, then walks a loop of 10 m round (-25, 0, 0).
        if (t > 2f)
        {
            Vector3 d = Other.transform.position - new Vector3(-25f, 0f, 0f);
            float a = (float)Math.Atan2(d.z, d.x) + 0.5f;
            WalkTo(Other, new Vector3(-25f + 10f * (float)Math.Cos(a), 0f, 10f * (float)Math.Sin(a)));
        }
        Route(Local, t);
        Host.Step(Step);
        if (Carried != null && Carried.isHeld) Carried.transform.position = Local.transform.position + Vector3.up;
    }

    private void Route(PlayerControllerB p, float t)
    {
        p.moveInput = Vector2.zero;
        if (p.isPlayerDead) return;
        if (t < 2f) return;
        if (t < 40f)
        {
            WalkTo(p, new Vector3(8f, 0f, 0f));
            return;
        }
        if (!p.isInsideFactory && patrol == 0)
        {
            // Goes in through the main entrance once there and 60 s into the day.
            if (WalkTo(p, Door) && t >= 60f) Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding).TeleportPlayer(p);
            return;
        }
        if (p.isInsideFactory)
        {
            Vector3 target = patrol < Nodes.Length ? Nodes[patrol] : InsideDoor;
            if (WalkTo(p, target))
            {
                if (patrol < Nodes.Length) patrol++;
                else Object.FindObjectsOfType<EntranceTeleport>().First(e => !e.isEntranceToBuilding).TeleportPlayer(p);
            }
            if (Carried == null)
                Carried = Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => !(g is LungProp) && !g.isHeld
                    && Vector3.Distance(g.transform.position, p.transform.position + Vector3.up) < 2f);
            if (Carried != null && !Carried.isHeld) Carried.isHeld = true;
            return;
        }
        // Back outside: to the ship, where the piece carried is shown.
        if (WalkTo(p, Vector3.zero) && Carried != null && Carried.isHeld)
        {
            Carried.isHeld = false;
            Hud.itemsToBeDisplayed.Add(Carried);
            Hud.DisplayNewScrapFound();
        }
    }

    /// <summary>
    /// Faces the target across the ground and walks; true once within half a metre.
    /// </summary>
    private static bool WalkTo(PlayerControllerB p, Vector3 target)
    {
        Vector3 d = target - p.transform.position;
        d.y = 0f;
        if (d.magnitude < 0.5f) return true;
        p.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
        p.moveInput = new Vector2(0f, Mathf.Min(1f, d.magnitude));
        return false;
    }

    /// <summary>
    /// The folder the plug-in's assembly was loaded from, where its bundles are.
    /// </summary>
    public static string PluginFolder(Type plugin) => Path.GetDirectoryName(plugin.Assembly.Location);
}
