/*
 * Runs the Gravity weather every frame. Update works out from the day's clock whether the current
 * cycle is in its flipped window, then advances a per-player State for every player. It then
 * handles only the local player: the start and end of inversion, the warning shake, the music and
 * the ghost scrap. LateUpdate tints the facility's powered lights by the roll of the followed
 * body. ApplyTo poses one player's mesh from the same State, so it relies on Step having run for
 * that player.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using GameNetcodeStuff;

    internal sealed class GravityFlipController : MonoBehaviour
    {
        /// <summary>
        /// Light colours at roll 0 and roll 1; LateUpdate lerps between them, so a half-rolled body
        /// sees the midpoint colour.
        /// </summary>
        private static readonly Color NormalLight = new Color(0.5f, 0.85f, 2f);
        private static readonly Color FlippedLight = new Color(2f, 0.5f, 0.4f);
        /// <summary>
        /// Step moves Roll by deltaTime / RollSeconds each frame, so a full roll from 0 to 1 or
        /// back takes half a second.
        /// </summary>
        private const float RollSeconds = 0.5f;

        /// <summary>
        /// Set in Awake to the most recently awakened controller.
        /// </summary>
        public static GravityFlipController Instance;
        private AudioSource sfx;

        /// <summary>
        /// Per-player flip state: Roll drives the mesh pose and the light colour, Rolled and
        /// BaseLocal let Apply restore the mesh once the roll is back at 0, and WasInside,
        /// ProtectedUntil and SkipCycle carry the arrival grace.
        /// </summary>
        private sealed class State
        {
            public float Roll;
            public Quaternion BaseLocal;
            public bool Flipped, Rolled, WasInside;
            public float ProtectedUntil;
            /// <summary>
            /// -1 differs from the 0 that Window reports when the weather is off, so a fresh state
            /// skips no cycle.
            /// </summary>
            public int SkipCycle = -1;
        }
        private readonly Dictionary<PlayerControllerB, State> states = new Dictionary<PlayerControllerB, State>();
        private readonly GravityMusic music = new GravityMusic();
        internal readonly GhostScrap Scrap = new GhostScrap();
        private bool reversed, loggedRig, musicOn;
        /// <summary>
        /// Starting at -1 lets the warning in cycle 0 still shake once.
        /// </summary>
        private int warnedCycle = -1;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Clips sit on named child AudioSources of the shared asset object; a name with no child
        /// throws here, because GetComponent is called on a null Transform.
        /// </summary>
        private static AudioClip Sound(string n)
        {
            return CosmicWeather.Assets.transform.Find(n).GetComponent<AudioSource>().clip;
        }

        private void PlaySound(string name)
        {
            // The AudioSource is added on first use and reused for every later sound.
            if (sfx == null)
            {
                sfx = gameObject.AddComponent<AudioSource>();
                sfx.spatialBlend = 0f; // flat: no doppler, no 3d rolloff
                sfx.playOnAwake = false;
                sfx.bypassReverbZones = true;
            }
            sfx.PlayOneShot(Sound(name), CosmicPlugin.SoundVolume.Value);
            CosmicPlugin.Log.LogInfo("gravity sound " + name);
        }

        /// <summary>
        /// True only while the Gravity weather is the weather of a landed level, so flipping, the
        /// light tint, the music and the scrap stop updating once the ship leaves or is back in
        /// orbit.
        /// </summary>
        private bool WeatherOn()
        {
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            return GravityFlip.Enabled.Value && GravityWeather.Ready && round != null && time != null
                && time.currentLevelWeather == GravityWeather.Id
                && round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase;
        }

        /// <summary>
        /// The day is cut into cycles of Period, and the last Duration of each cycle is flipped,
        /// with the 2 seconds before it as the warning. With period 60 and duration 20, into 40 to
        /// 60 is flipped and 38 to 40 warns. Duration 0 never flips (into stays below period) nor
        /// warns, and a duration equal to period flips the whole cycle and never warns.
        /// </summary>
        private bool Window(out bool warning, out int cycle)
        {
            // Both outs are set before the early return, so callers get cycle 0 and no warning
            // when the weather is off.
            warning = false;
            cycle = 0;
            var time = TimeOfDay.Instance;
            if (!WeatherOn())
                return false;
            float period = Mathf.Max(1f, GravityFlip.Period.Value);
            float duration = Mathf.Clamp(GravityFlip.Duration.Value, 0f, period);
            // Game time is divided by its speed multiplier, floored at 0.01 so the division can't
            // be by zero.
            float day = time.globalTime / Mathf.Max(0.01f, time.globalTimeSpeedMultiplier);
            cycle = Mathf.FloorToInt(day / period);
            float into = day - cycle * period;
            warning = duration > 0f && into >= period - duration - GravityFlip.WarningSeconds && into < period - duration;
            return into >= period - duration;
        }

        private void Update()
        {
            bool warning;
            int cycle;
            // Step reads reversed, so it has to be set before the per-player loop.
            reversed = Window(out warning, out cycle);

            var round = StartOfRound.Instance;
            // Every player gets a State, not only the local one, because ApplyTo poses each
            // player's mesh from that player's own State.
            if (round != null)
                foreach (PlayerControllerB p in round.allPlayerScripts)
                    if (p != null)
                        Step(p, cycle);

            // the local player's own body: which way is up, and is it inverted.
            PlayerControllerB body = GravityFlip.Local;
            bool inside = body != null && body.isPlayerControlled && !body.isPlayerDead && body.isInsideFactory;
            // The local inversion follows the same Flipped flag as the mesh, so grace, ladders and
            // skipped cycles apply to it too.
            bool inverted = inside && states.TryGetValue(body, out State mine) && mine.Flipped;
            if (inverted && !GravityFlip.LocalActive)
            {
                // Begin runs only on the frame inversion starts, since LocalActive is set to true
                // below.
                GravityFlip.Begin(body);
                CosmicPlugin.Log.LogInfo("gravity reversed");
                PlaySound("GravityInto");
            }
            else if (!inverted && GravityFlip.LocalActive)
            {
                CosmicPlugin.Log.LogInfo("gravity restored");
                // only the body in the facility plays the end transition
                if (inside)
                    PlaySound("GravityBack");
            }
            GravityFlip.LocalActive = inverted;

            // the warning shake, once per cycle, only for a player inside the facility
            if (warning && inside && warnedCycle != cycle)
            {
                // Recording the cycle limits the shake to one per cycle, even though the warning
                // lasts many frames.
                warnedCycle = cycle;
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            }

            // the weather's music
            bool active = WeatherOn();
            // musicOn holds the previous frame's value, so Start and Stop run only when the
            // weather turns on or off.
            if (active && !musicOn)
                music.Start(Sound("GravityMusicNormal"), Sound("GravityMusicFlipped"));
            else if (!active && musicOn)
                music.Stop();
            musicOn = active;
            music.Tick(active && inside, inverted);

            Scrap.Tick(active);
        }

        private void Step(PlayerControllerB p, int cycle)
        {
            State s;
            if (!states.TryGetValue(p, out s))
                states[p] = s = new State();
            bool inside = p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory;
            // Entering the facility opens an ArrivalGrace window starting now.
            if (inside && !s.WasInside)
                s.ProtectedUntil = Time.time + GravityFlip.ArrivalGrace.Value;
            s.WasInside = inside;
            // A flip that begins during the grace marks the whole cycle as skipped. The player
            // then stays upright even after the grace runs out partway through the window. With a
            // grace of 5, entering 1 second before a window skips all of it, and the next flip
            // waits for the next cycle.
            if (reversed && inside && !s.Flipped && Time.time < s.ProtectedUntil)
                s.SkipCycle = cycle;
            bool skip = s.SkipCycle == cycle;
            // Climbing a ladder keeps a player upright for as long as they climb.
            s.Flipped = reversed && inside && !p.isClimbingLadder && !skip;
            s.Roll = Mathf.MoveTowards(s.Roll, s.Flipped ? 1f : 0f, Time.deltaTime / RollSeconds);
        }

        // The facility's powered lights go from blue to red as the followed body rolls over.
        private void LateUpdate()
        {
            RoundManager round = RoundManager.Instance;
            if (!WeatherOn() || round == null || round.allPoweredLights == null)
                return;
            // A dead player sees the colour of the body they spectate.
            PlayerControllerB cam = GravityFlip.Local;
            PlayerControllerB body = cam != null && cam.isPlayerDead && cam.spectatedPlayerScript != null
                ? cam.spectatedPlayerScript : cam;
            // With no body, or a body that has no State, the lights take the normal colour.
            float roll = body != null && states.TryGetValue(body, out State s) ? s.Roll : 0f;
            Color colour = Color.Lerp(NormalLight, FlippedLight, roll);
            foreach (Light light in round.allPoweredLights)
                if (light != null)
                    light.color = colour;
        }

        /// <summary>
        /// Does nothing for a player that Step has not seen yet.
        /// </summary>
        public void ApplyTo(PlayerControllerB p)
        {
            if (states.TryGetValue(p, out State s))
                Apply(p, s);
        }

        private void Apply(PlayerControllerB p, State s)
        {
            Transform rig = p.meshContainer;
            // At roll 0 the mesh is restored once, to its saved local rotation and the body's
            // position. On later frames it is left alone.
            if (s.Roll <= 0f)
            {
                if (!s.Rolled)
                    return;
                s.Rolled = false;
                rig.localRotation = s.BaseLocal;
                rig.position = p.transform.position;
                return;
            }
            if (!s.Rolled)
            {
                s.Rolled = true;
                // The upright local rotation is saved when each roll starts; the rolled pose is
                // built on it, and the restore returns to it.
                s.BaseLocal = rig.localRotation;
                // The rig layout is logged once for the whole controller, not once per player.
                if (!loggedRig)
                {
                    loggedRig = true;
                    CosmicPlugin.Log.LogInfo(
                        "gravity flip rig: meshContainer " + rig.name + " under " + rig.parent?.name +
                        ", camera is child " + p.gameplayCamera.transform.IsChildOf(rig) +
                        ", capsule height " + p.thisController.height + " center " + p.thisController.center);
                }
            }

            // Roll the mesh around the body's forward axis, about a point partway up the capsule.
            Transform body = p.transform;
            // The pivot sits halfway between the body's origin and the capsule top. A center.y of
            // 0.9 and a height of 2.5 put the top at 2.15 and the pivot at 1.075.
            float pivot = (p.thisController.center.y + p.thisController.height / 2f) / 2f;
            // SmoothStep eases the angle: a Roll of 0.5 still gives 90 degrees, but the turn
            // starts and ends slowly.
            Quaternion inverted = Quaternion.AngleAxis(Mathf.SmoothStep(0f, 180f, s.Roll), body.forward);
            // The mesh origin swings around the pivot. At 180 degrees the downward offset points
            // up, so the origin lands 2 × pivot above the body, which is 2.15 in the example and
            // the capsule top's height.
            rig.position = body.position + Vector3.up * pivot + inverted * (Vector3.down * pivot);
            rig.rotation = inverted * body.rotation * s.BaseLocal;
        }
    }
