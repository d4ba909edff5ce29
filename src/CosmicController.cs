/*
 * Runs the cosmic weather. While the current level weather is this type and the ship is down, it
 * records each living player's body pose at a fixed 60 steps per second. One interval at a time,
 * it spawns a copy of that player that replays the recorded motion from a growing number of steps
 * behind. LateUpdate starts or ends the session on weather transitions, adds newly seen players,
 * runs the fixed steps (recording, spawning, clone movement, contact damage) and then poses every
 * clone for the rendered frame. Per-player state lives in Tracked and per-clone state in Clone,
 * and all clones sit under one parent that Cleanup destroys.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

internal sealed class CosmicController : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by every instance: the Time.time before which the local player takes
    /// no more clone damage, plus counters for damaging hits and for contacts with other players'
    /// clones.
    /// </summary>
    internal static float InvulnerableUntil;
    internal static int OwnHits, GhostContacts;

    private const float StepRate = 60f;
    private const int WarpFrames = 60;
    private const float RotateLerp = 0.2f;
    /// <summary>
    /// The two numbers are the loop start and loop end sample positions handed to CosmicMusic.
    /// </summary>
    private readonly CosmicMusic music = new CosmicMusic(299225, 1446221);
    /// <summary>
    /// Holds the fractional part of a fixed step, carried over between frames.
    /// </summary>
    private float accumulator;
    /// <summary>
    /// Set in Begin: the steps between clones, the steps a clone spends growing in, and the steps a
    /// generator waits before its clone appears.
    /// </summary>
    private int intervalFrames;
    private int pendingFrames;
    private int warpFrames;
    /// <summary>
    /// Last frame's active state, so that Begin and Cleanup run only on transitions.
    /// </summary>
    private bool wasActive;
    /// <summary>
    /// Never reset, so the probe log is written for at most one player per controller.
    /// </summary>
    private bool probed;
    private Transform cloneParent;
    private readonly List<Tracked> tracked = new List<Tracked>();

    private static GameObject Asset(string n) => CosmicWeather.Assets.transform.Find(n).gameObject;

    private static AudioClip Sound(string n) => Asset(n).GetComponent<AudioSource>().clip;

    /// <summary>
    /// Spawns a one-shot 3D sound heard at full volume within 4 units, fading out linearly to 45,
    /// and destroys it 0.2 s after the clip ends.
    /// </summary>
    private static void PlayAt(string clip, Vector3 pos)
    {
        AudioClip c = Sound(clip);
        GameObject g = new GameObject("CosmicSound") { transform = { position = pos } };
        AudioSource s = g.AddComponent<AudioSource>();
        s.clip = c;
        s.volume = CosmicPlugin.SoundVolume.Value;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 4f;
        s.maxDistance = 45f;
        s.dopplerLevel = 0f;
        s.Play();
        Destroy(g, c.length + 0.2f);
    }

    private void LateUpdate()
    {
        music.Tick();
        StartOfRound round = StartOfRound.Instance;
        TimeOfDay tod = TimeOfDay.Instance;
        // Active only while this weather is set and the ship has landed or its doors are usable,
        // and not while the ship is leaving or in orbit.
        bool active = CosmicWeather.Ready && round != null && tod != null
            && tod.currentLevelWeather == CosmicWeather.Id
            && (round.shipHasLanded || round.shipDoorsEnabled) && !round.shipIsLeaving && !round.inShipPhase;

        if (!active)
        {
            if (wasActive) Cleanup();
            wasActive = false;
            return;
        }
        if (!wasActive) Begin();
        wasActive = true;

        // Starts tracking any controlled, living player not tracked yet, so players who join
        // mid-session are also picked up.
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead
                && tracked.All(t => t.Player != p))
                tracked.Add(Track(p));
        }

        // Fixed 60 Hz steps. With deltaTime 0.025 the accumulator gets 1.5, so 1 step runs and 0.5
        // carries over. After a 0.5 s hitch (30 steps) only 8 run and the rest are dropped.
        accumulator += Time.deltaTime * StepRate;
        int steps = Mathf.Min((int)accumulator, 8);
        accumulator -= (int)accumulator;
        for (int i = 0; i < steps; i++) Step();

        // Runs every rendered frame, after the steps, so clone poses are applied even on frames
        // that ran no step.
        foreach (Tracked t in tracked) foreach (Clone c in t.Clones) ApplyPose(t, c);
    }

    private void Begin()
    {
        // With IntervalSeconds 10: 600 interval steps, 60 warp steps and 540 pending steps. With 1
        // s: 60 steps, split into 30 and 30.
        intervalFrames = Mathf.Max(1, Mathf.RoundToInt(CosmicPlugin.IntervalSeconds.Value * StepRate));
        warpFrames = Mathf.Min(WarpFrames, intervalFrames / 2);
        pendingFrames = intervalFrames - warpFrames;
        accumulator = 0f;
        cloneParent = new GameObject("CosmicClones").transform;
        music.Start(Sound("Music"));
        CosmicPlugin.Log.LogInfo("Cosmic weather active");
    }

    private Tracked Track(PlayerControllerB p)
    {
        Animator anim = p.playerBodyAnimator;
        Transform root = anim.transform;
        // Every descendant of the animator transform except the root itself and anything inside
        // ScavengerModelArmsOnly or CameraContainer (GetComponentsInParent includes the transform
        // itself). Each kept bone's parent is therefore the root or another kept bone.
        Transform[] bones = root.GetComponentsInChildren<Transform>(true)
            .Where(b => b != root && !b.GetComponentsInParent<Transform>(true).Any(x =>
                x != null && (x.name == "ScavengerModelArmsOnly" || x.name == "CameraContainer"))).ToArray();

        if (CosmicPlugin.Probe.Value && !probed)
        {
            probed = true;
            ProbeLog(p, root, bones);
        }

        // The ring must reach back to the oldest clone's delay plus warp and margin. With 3 clones
        // and 600-step intervals it holds 4*600+60+120 = 2580 poses, and it is capped at 3601.
        int ring = Mathf.Min((CosmicPlugin.ClonesPerPlayer.Value + 1) * intervalFrames + WarpFrames + 120, 3601);
        Tracked result = new Tracked
        {
            Player = p, Animator = anim, SavedCulling = anim.cullingMode,
            Root = root, Bones = bones, Recorder = new PoseRecorder(ring, bones.Length),
            RingFrames = ring, Countdown = Mathf.RoundToInt(CosmicPlugin.GraceSeconds.Value * StepRate),
        };
        // Forces animation while the player is off-screen, so recorded poses keep changing.
        // Cleanup restores the saved mode.
        anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        return result;
    }

    private void Step()
    {
        foreach (Tracked t in tracked)
        {
            PlayerControllerB p = t.Player;
            // A dead or departed player loses all clones with a death effect. The Tracked entry
            // stays in the list.
            if (p == null || !p.isPlayerControlled || p.isPlayerDead)
            {
                foreach (Clone c in t.Clones) Kill(c, "Death");
                t.Clones.Clear();
                continue;
            }

            if (!t.SteppedOff)
            {
                // The grace countdown runs while the player is still aboard but stops at 1. If
                // grace has already passed, the generator fires on the first recorded step.
                if (t.Countdown > 1) t.Countdown--;
                if (!OnGroundOutsideShip(p)) continue;
                t.SteppedOff = true;
                CosmicPlugin.Log.LogInfo(p.playerUsername + " touched the ground outside the ship");
            }

            // Recording starts only after the first ground contact outside the ship, and every
            // later step records one pose.
            t.Recorder.Record(t.Root, t.Bones);
            t.Recorded++;
            RunGenerator(t);
            foreach (Clone c in t.Clones) StepClone(t, c);
        }
    }

    private static bool OnGroundOutsideShip(PlayerControllerB p)
    {
        // Ground counts only if a hit lies within 0.3 units below the feet: the ray starts 0.2
        // above and reaches 0.5 down.
        if (p.isInElevator || p.isInHangarShipRoom || p.isClimbingLadder) return false;
        return Physics.Raycast(p.transform.position + Vector3.up * .2f, Vector3.down, .5f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    private void RunGenerator(Tracked t)
    {
        // PendingFrames at -1 means no generator is open. A value of 0 or more counts down to the
        // clone's arrival.
        if (t.PendingFrames >= 0)
        {
            if (--t.PendingFrames < 0)
            {
                int n = t.Clones.Count + 1;
                // Clone n trails by n intervals. Its start frame is the steps elapsed since the
                // spot was taken, so it first shows the pose from that moment.
                Clone c = MakeClone(t, n * intervalFrames, t.Recorded - t.SpotFrame);
                t.Clones.Add(c);
                PlayAt("CloneAppear", c.Pos);
                if (!t.Laughed) { t.Laughed = true; PlayAt("CloneAppearVoice", c.Pos); }
                // The next generator opens after the warp steps. The pending steps plus the warp
                // steps make one clone per interval.
                t.Countdown = warpFrames;
            }
            return;
        }
        if (t.Clones.Count >= CosmicPlugin.ClonesPerPlayer.Value) return;

        if (--t.Countdown > 0) return;
        // The spot is reused while its recording plus one interval and 10 steps still fits in the
        // ring. With a 2580-step ring and 600-step intervals, that holds up to 1969 steps after it
        // was taken.
        if (t.SpotFrame < 0 || t.Recorded - t.SpotFrame + intervalFrames + 10 >= t.RingFrames)
        {
            t.Spot = t.Player.transform.position;
            t.SpotFrame = t.Recorded;
        }
        Emit("Appear", t.Spot, Quaternion.identity, 5f);
        PlayAt("GeneratorAppear", t.Spot);
        // Set to one less than the pending steps, because arrival happens when the count drops
        // below zero. That takes exactly pendingFrames steps.
        t.PendingFrames = Mathf.Max(0, pendingFrames - 1);
    }

    private void StepClone(Tracked t, Clone c)
    {
        c.Step++;
        if (!c.Chasing)
        {
            // During the warp, Frame grows by one per step along with the recording, so the clone
            // stays on the same recorded moment while it scales up from 0.05 to full size.
            c.Frame++;
            float k = Mathf.Clamp01(c.Step / (float)warpFrames);
            c.Go.transform.localScale = t.Root.lossyScale * Mathf.SmoothStep(0.05f, 1f, k);
            if (c.Step > warpFrames)
            {
                c.Chasing = true;
                c.Step = 0;
                c.Go.transform.localScale = t.Root.lossyScale;
            }
            return;
        }
        if (c.Step % 4 == 0)
        {
            // Every 4th step Frame moves one step toward Delay. A clone behind its delay plays at
            // about 1.25x speed and one ahead at about 0.75x, until it settles.
            if (c.Delay < c.Frame) c.Frame--;
            else if (c.Frame < c.Delay) c.Frame++;
        }
        if (t.Recorder.ReadRoot(c.Frame, out Vector3 pos, out Quaternion rot))
        {
            c.Pos = pos;
            // Smooths turning by moving 20 % toward the recorded rotation each step. The first
            // read snaps to it.
            c.Rot = c.HasPose ? Quaternion.Slerp(c.Rot, rot, RotateLerp) : rot;
            c.HasPose = true;
        }

        if (CosmicPlugin.HitRadius.Value <= 0) return;
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (local == null || !local.isPlayerControlled || local.isPlayerDead) return;
        // Compares squared distances against the squared HitRadius.
        bool near = ((local.transform.position + Vector3.up) - (c.Pos + Vector3.up)).sqrMagnitude
            <= CosmicPlugin.HitRadius.Value * CosmicPlugin.HitRadius.Value;
        // Only the local player's own clones deal damage on this machine. Contacts with other
        // players' clones are counted.
        if (t.Player != local)
        {
            if (near) GhostContacts++;
            return;
        }
        if (!near || Time.time < InvulnerableUntil) return;
        if (CosmicPlugin.SafeInShip.Value && local.isInHangarShipRoom) return;

        OwnHits++;
        local.DamagePlayer(CosmicPlugin.Damage.Value, true, true, CauseOfDeath.Blast, 0, false, Vector3.up * 8);
        // Starts an invulnerability window, so staying in contact does not deal damage every step.
        InvulnerableUntil = Time.time + CosmicPlugin.InvulnerableSeconds.Value;
    }

    private void ApplyPose(Tracked t, Clone c)
    {
        if (c.Go == null) return;
        if (c.HasPose) c.Go.transform.SetPositionAndRotation(c.Pos, c.Rot);
        // Bones are set from the recorder every frame, even before a root pose exists.
        t.Recorder.ApplyBones(c.Frame, c.Bones);
    }

    private Clone MakeClone(Tracked t, int delay, int startFrame)
    {
        bool self = t.Player == GameNetworkManager.Instance.localPlayerController;
        // Local-player clones use the Body material. Other players' clones use BodyGhost with the
        // configured opacity set on that shared material.
        Material mat = Asset(self ? "Body" : "BodyGhost").GetComponent<MeshRenderer>().sharedMaterial;
        if (!self) mat.SetFloat("_Opacity", CosmicPlugin.OtherClonesOpacity.Value);

        GameObject root = new GameObject("CosmicClone " + t.Player.playerUsername);
        root.transform.SetParent(cloneParent, false);
        Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>(t.Bones.Length + 1) { [t.Root] = root.transform };
        Transform[] mirror = new Transform[t.Bones.Length];
        for (int i = 0; i < t.Bones.Length; i++)
        {
            Transform s = t.Bones[i];
            Transform d = new GameObject(s.name).transform;
            // GetComponentsInChildren lists parents before children, so map[s.parent] is already
            // filled for each bone.
            d.SetParent(map[s.parent], false);
            d.localPosition = s.localPosition;
            d.localRotation = s.localRotation;
            d.localScale = s.localScale;
            map[s] = d;
            mirror[i] = d;
        }

        SkinnedMeshRenderer live = t.Player.thisPlayerModel;
        GameObject bodyGo = new GameObject("Body");
        bodyGo.transform.SetParent(root.transform, false);
        SkinnedMeshRenderer smr = bodyGo.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = live.sharedMesh;
        // Points the copied skinned mesh at the mirrored bones. Bones outside the mirrored set
        // become null.
        smr.bones = live.bones.Select(b => b != null && map.TryGetValue(b, out Transform m) ? m : null).ToArray();
        smr.rootBone = live.rootBone != null && map.TryGetValue(live.rootBone, out Transform mr) ? mr : null;
        smr.localBounds = live.localBounds;
        smr.updateWhenOffscreen = true;
        // One copy of the clone material per live material slot, and at least one.
        smr.sharedMaterials = Enumerable.Repeat(mat, Mathf.Max(1, live.sharedMaterials.Length)).ToArray();
        smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        smr.receiveShadows = false;

        // Copies each enabled mesh attached to a mirrored bone onto its mirror, so attached props
        // appear too.
        foreach (MeshRenderer mrn in t.Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter mf = mrn.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || !mrn.enabled) continue;
            if (!map.TryGetValue(mrn.transform, out Transform parent)) continue;
            GameObject go = parent.gameObject;
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            MeshRenderer outMr = go.AddComponent<MeshRenderer>();
            outMr.sharedMaterials = Enumerable.Repeat(mat, Mathf.Max(1, mrn.sharedMaterials.Length)).ToArray();
            outMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            outMr.receiveShadows = false;
        }

        // The aura follows the mirrored spine bone, or the clone root if there is no bone named
        // spine.
        Transform aura = mirror.FirstOrDefault(b => b.name == "spine") ?? root.transform;
        GameObject fx = Instantiate(Asset("Aura"), aura);
        fx.name = "Aura";
        fx.transform.localPosition = Vector3.zero;
        fx.transform.localRotation = Quaternion.identity;
        fx.SetActive(true);
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);

        Clone c = new Clone { Go = root, Bones = mirror, Frame = startFrame, Delay = delay };
        // Starts at 0.05 scale, where the warp's SmoothStep begins.
        root.transform.localScale = t.Root.lossyScale * 0.05f;
        // Falls back to frame 0 when startFrame cannot be read. Without either, the clone keeps
        // its unset position until the chase reads a pose.
        if (t.Recorder.ReadRoot(startFrame, out Vector3 pos, out Quaternion rot)
            || t.Recorder.ReadRoot(0, out pos, out rot))
        {
            c.Pos = pos;
            c.Rot = rot;
            c.HasPose = true;
            root.transform.SetPositionAndRotation(pos, rot);
        }
        return c;
    }

    private void Kill(Clone c, string effect)
    {
        if (c.Go == null) return;
        // Plays the named effect where the clone stands, then removes the clone.
        Emit(effect, c.Go.transform.position, c.Go.transform.rotation, 6f);
        Destroy(c.Go);
    }

    private void Emit(string name, Vector3 pos, Quaternion rot, float lifetime)
    {
        GameObject fx = Instantiate(Asset(name), pos, rot);
        fx.SetActive(true);
        // Activates the effect and starts every particle system in it, then destroys it after
        // lifetime seconds.
        foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        Destroy(fx, lifetime);
    }

    private void Cleanup()
    {
        // Restores each animator's culling mode. Destroying the shared parent removes every clone
        // without death effects.
        foreach (Tracked t in tracked)
            if (t.Animator != null) t.Animator.cullingMode = t.SavedCulling;
        tracked.Clear();
        // Stop only starts the music fade-out. Tick, still called from LateUpdate, finishes it.
        music.Stop();
        if (cloneParent != null) Destroy(cloneParent.gameObject);
        cloneParent = null;
        CosmicPlugin.Log.LogInfo("Cosmic weather ended");
    }

    /// <summary>
    /// Diagnostic output: one line about the animator root, then one per renderer under the root's
    /// parent.
    /// </summary>
    private static void ProbeLog(PlayerControllerB p, Transform root, Transform[] bones)
    {
        ManualLogSource log = CosmicPlugin.Log;
        log.LogInfo($"[probe] animator root {root.name} under {root.parent?.name}, lossyScale {root.lossyScale}, culling {p.playerBodyAnimator.cullingMode}, {bones.Length} transforms");
        foreach (Renderer r in root.parent.GetComponentsInChildren<Renderer>(true))
        {
            string mats = string.Join(",", r.sharedMaterials.Select(m => m ? m.name : "null"));
            log.LogInfo($"[probe] renderer {r.GetType().Name} {r.name} enabled {r.enabled} active {r.gameObject.activeSelf} mats [{mats}] shadow {r.shadowCastingMode} layer {r.gameObject.layer}");
        }
    }

    private static string Path(Transform t, Transform root)
    {
        string s = t.name;
        while (t != root && t.parent != null) { t = t.parent; s = t.name + "/" + s; }
        return s;
    }

    private sealed class Clone
    {
        public GameObject Go;
        public Transform[] Bones;
        public int Frame, Delay, Step;
        public bool Chasing, HasPose;
        public Vector3 Pos;
        public Quaternion Rot;
    }

    private sealed class Tracked
    {
        public PlayerControllerB Player;
        public Animator Animator;
        public AnimatorCullingMode SavedCulling;
        public Transform Root;
        public Transform[] Bones;
        public PoseRecorder Recorder;
        public readonly List<Clone> Clones = new List<Clone>();
        /// <summary>
        /// Starts at -1, with no generator open.
        /// </summary>
        public int PendingFrames = -1;
        public int Countdown;
        public bool SteppedOff, Laughed;
        public int RingFrames, Recorded;
        /// <summary>
        /// Starts at -1, with no spot taken yet, which forces a fresh spot at the first generator.
        /// </summary>
        public int SpotFrame = -1;
        public Vector3 Spot;
    }
}
