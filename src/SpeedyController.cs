/*
 * runs a timed weather mode in which the crew must beat a countdown. Each frame, LateUpdate
 * decides whether the weather applies, calls Begin on entry and End on exit, and scatters clock
 * pickups once the dungeon exists. The timer starts when the first player goes inside the
 * facility, and touching a clock adds bonus seconds. When the countdown reaches zero the ship is
 * sent away. The same frame also fades a screen filter and draws a countdown copied from the HUD
 * clock, with running, timeUp, bonus, pulse and lastSecond shared between LateUpdate, CheckClocks
 * and UpdateTimer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class SpeedyController : MonoBehaviour
{
    /// <summary>
    /// set in Awake, so the most recently awoken controller is the one reachable here.
    /// </summary>
    internal static SpeedyController Instance;
    private const float SpinDegreesPerSecond = 240f;
    private const float TouchRadius = 1.1f;
    /// <summary>
    /// second marks at which the timer pulses and the scale-up sound plays, but only when counting
    /// down into them.
    /// </summary>
    private static readonly int[] Signals = { 300, 180, 60, 30, 10 };
    private readonly CosmicMusic music = new CosmicMusic(145602, 3353712);
    /// <summary>
    /// placed limits PlaceClocks to once per activation, and timeUp stays set until Begin clears
    /// it.
    /// </summary>
    private bool wasActive, running, timeUp, placed;
    /// <summary>
    /// startGlobal is tod.globalTime when the timer started, bonus is the seconds earned from
    /// clocks, and pulse and filterLevel both run from 0 to 1.
    /// </summary>
    private float startGlobal, bonus, pulse, filterLevel;
    /// <summary>
    /// int.MaxValue means no second has been recorded yet, so the first frame after starting never
    /// plays a tick.
    /// </summary>
    private int lastSecond = int.MaxValue;

    private readonly List<GameObject> clocks = new List<GameObject>();
    private GameObject clockRoot; // for spawning the clock assets
    private float popupLeft; // for the popup on a taken clock
    private RawImage filter;
    private TextMeshProUGUI timer, popup;

    /// <summary>
    /// taken clocks become null slots rather than being removed, so indexes stay stable; these
    /// views skip the null slots.
    /// </summary>
    internal int ClocksLeft => clocks.Count(c => c != null);
    internal IEnumerable<GameObject> ClockObjects => clocks.Where(c => c != null);

    private void Awake() { Instance = this; }

    private static AudioClip Sound(string n) => CosmicWeather.Assets.transform.Find(n).GetComponent<AudioSource>().clip;
    private static void Play(string n)
    {
        var hud = HUDManager.Instance;
        if (hud != null && hud.UIAudio != null) hud.UIAudio.PlayOneShot(Sound(n), CosmicPlugin.SoundVolume.Value);
    }

    internal float Left { get; private set; }


    private void LateUpdate()
    {
        music.Tick();
        var start = StartOfRound.Instance;
        var tod = TimeOfDay.Instance;
        // the ship leaving only ends the weather if the time did not run out, so the timer and
        // filter stay up through the departure that time-up causes.
        bool active = SpeedyWeather.Ready && start != null && tod != null &&
            tod.currentLevelWeather == SpeedyWeather.Id &&
            (start.shipHasLanded || start.shipDoorsEnabled) && !start.inShipPhase &&
            (!start.shipIsLeaving || timeUp) &&
            start.currentLevel != null && start.currentLevel.planetHasTime;

        // End runs once on the transition, while the filter keeps fading out on every inactive
        // frame.
        if (!active) { if (wasActive) End(); wasActive = false; FadeFilter(false); return; }
        if (!wasActive) Begin();
        wasActive = true;

        // place clocks once the dungeon has generated
        if (!placed && RoundManager.Instance != null && RoundManager.Instance.dungeonCompletedGenerating) PlaceClocks();

        // start the timer the first time someone walks into the facility
        PlayerControllerB enterer = null;
        // running is only cleared by Begin or End, so the timer starts at most once per
        // activation.
        if (!running && start.shipDoorsEnabled)
            enterer = start.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory);
        if (enterer != null)
        {
            running = true;
            startGlobal = tod.globalTime;
            music.Start(Sound("SpeedyMusic"));
            Play("SpeedyScaleUp");
            pulse = 1f;
            CosmicPlugin.Log.LogInfo($"Speedy: {enterer.playerUsername} entered the facility, {SpeedyWeather.StartSeconds.Value:0} s on the clock, {ClocksLeft} clocks inside");
        }

        if (running && !timeUp) CheckClocks();
        SpinClocks();

        // elapsed global time is divided by the speed multiplier to get seconds, with the Max
        // guarding against zero. For example, 120 start seconds plus a 30 bonus, after 90 global
        // units at multiplier 1, leaves 60.
        float left = SpeedyWeather.StartSeconds.Value + bonus - (running ? (tod.globalTime - startGlobal) / Mathf.Max(0.01f, tod.globalTimeSpeedMultiplier) : 0f);
        if (running && !timeUp && left <= 0f)
        {
            timeUp = true;
            Play("SpeedyTimeUp");
            music.Stop();
            CosmicPlugin.Log.LogInfo("Speedy: time up");
            // the weather stays active during this departure because timeUp is now set.
            if (!start.shipIsLeaving) start.ShipLeaveAutomatically(true);
        }
        if (timeUp) left = 0f;
        Left = Mathf.Max(0f, left);

        int sec = Mathf.CeilToInt(Left);
        // if lastSecond is 31 and sec is 30, the 30 mark pulses. The sec < lastSecond test keeps a
        // clock bonus that jumps the time up onto a mark from firing it. Seconds 9 to 6 play
        // Count1, 5 to 2 play Count2, and 1 plays Count4.
        if (running && !timeUp && sec != lastSecond && lastSecond != int.MaxValue)
        {
            if (Signals.Contains(sec) && sec < lastSecond) { pulse = 1f; Play("SpeedyScaleUp"); }
            if (sec > 0 && sec < 10 && sec < lastSecond) Play(sec < 2 ? "SpeedyCount4" : sec < 6 ? "SpeedyCount2" : "SpeedyCount1");
        }
        lastSecond = running ? sec : int.MaxValue;

        // after time-up the filter fades unless the ship is already leaving.
        FadeFilter(!timeUp || start.shipIsLeaving);
        UpdateTimer(Left);
    }

    private void Begin()
    {
        // clears per-round state; the clocks list itself is emptied by End.
        running = timeUp = false;
        placed = false;
        bonus = popupLeft = 0f;
        lastSecond = int.MaxValue;
        pulse = 0f;
        CosmicPlugin.Log.LogInfo("Speedy weather active");
    }

    private void End()
    {
        music.Stop();
        if (timer != null) timer.gameObject.SetActive(false);
        if (popup != null) popup.gameObject.SetActive(false);
        // the clocks are children of clockRoot, so this destroys them all, and the list is cleared
        // to drop the dead references.
        if (clockRoot != null) Destroy(clockRoot);
        clocks.Clear();
        running = false;
    }

    // ---- clocks ----
    // spread them about the level, kept apart from each other and away from the main entrance

    private void PlaceClocks()
    {
        placed = true;
        // a fixed offset on the map seed plus nodes sorted by rounded coordinates makes the same
        // seed and nodes give the same picks, whatever order the array came in.
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 31337);
        var nodes = (RoundManager.Instance.insideAINodes ?? new GameObject[0]).Where(n => n != null)
            .Select(n => n.transform.position).OrderBy(p => Mathf.Round(p.x * 10)).ThenBy(p => Mathf.Round(p.z * 10)).ThenBy(p => Mathf.Round(p.y * 10)).ToList();

        // never right at the main entrance
        var main = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
        // nodes within 8 units of the main entrance's inside side are dropped.
        if (main != null) nodes.RemoveAll(p => Vector3.Distance(p, main.transform.position) < 8f);

        int want = Mathf.Clamp(SpeedyWeather.Clocks.Value, 0, nodes.Count);
        var picked = new List<Vector3>();
        while (picked.Count < want && nodes.Count > 0)
        {
            int at = rng.Next(nodes.Count);
            var pos = nodes[at];
            nodes.RemoveAt(at);
            // a node within 10 units of a pick is skipped, unless too few nodes remain to reach
            // want. With want 5, 2 picked and 2 nodes left, 2 < 3, so spacing is waived. Every
            // drawn node is removed, so the loop always ends.
            if (!picked.Any(q => Vector3.Distance(pos, q) < 10f) || nodes.Count < want - picked.Count) picked.Add(pos);
        }

        clockRoot = new GameObject("SpeedyClocks");
        var model = CosmicWeather.Assets.transform.Find("Clock").gameObject;
        float size = Mathf.Max(0.1f, SpeedyWeather.ClockHeight.Value);
        foreach (var node in picked)
        {
            // casts down from half a unit above the node for up to 3 units to sit the clock on the
            // floor, falling back to the node itself.
            Vector3 spot = Physics.Raycast(node + Vector3.up * 0.5f, Vector3.down, out var hit, 3f,
                StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore) ? hit.point : node;
            var c = UnityEngine.Object.Instantiate(model, clockRoot.transform);
            c.name = "SpeedyClock";
            c.SetActive(true);
            c.transform.position = spot + Vector3.up * 0.35f;
            c.transform.localScale = Vector3.one * size;
            clocks.Add(c);
        }
        CosmicPlugin.Log.LogInfo($"Speedy: {clocks.Count} clocks in the facility");
    }

    private void SpinClocks()
    {
        // the angle comes from Time.time, so all clocks face the same way; 240 degrees per second
        // is one turn every 1.5 s.
        float a = Time.time * SpinDegreesPerSecond % 360f;
        foreach (var c in clocks)
            if (c != null) c.transform.rotation = Quaternion.Euler(0f, a, 0f);
    }

    private void CheckClocks()
    {
        var start = StartOfRound.Instance;
        var mine = GameNetworkManager.Instance.localPlayerController;
        for (int i = 0; i < clocks.Count; i++)
        {
            var clock = clocks[i];
            if (clock == null) continue;
            // the touch range grows with clock height. At height 1, a point one unit above the
            // player must be within 1.5 of a centre 0.5 above the clock's base.
            var centre = clock.transform.position + Vector3.up * SpeedyWeather.ClockHeight.Value * 0.5f;
            PlayerControllerB taker = null;
            foreach (var p in start.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                // the first qualifying player in allPlayerScripts takes the clock.
                if (Vector3.Distance(p.transform.position + Vector3.up * 1f, centre) < TouchRadius + SpeedyWeather.ClockHeight.Value * 0.4f) { taker = p; break; }
            }
            if (taker == null) continue;

            Destroy(clock);
            // nulling the slot instead of removing it keeps i valid for the rest of the loop.
            clocks[i] = null;
            bonus += SpeedyWeather.ClockSeconds.Value;
            pulse = 1f;
            popupLeft = 1.5f;
            // the local player hears the pickup through the UI source, while other players'
            // pickups sound positioned in the world.
            PlayAt("SpeedyClock", centre, taker == mine);
            CosmicPlugin.Log.LogInfo($"Speedy: {taker.playerUsername} took a clock, +{SpeedyWeather.ClockSeconds.Value:0} s, {ClocksLeft} left");
        }
    }

    private static void PlayAt(string clip, Vector3 pos, bool mine)
    {
        if (mine) { Play(clip); return; }
        var go = new GameObject("SpeedyClockSound") { transform = { position = pos } };
        var source = go.AddComponent<AudioSource>();
        source.clip = Sound(clip);
        source.volume = CosmicPlugin.SoundVolume.Value;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 4f;
        source.maxDistance = 30f;
        source.Play();
        // the temporary sound object lives for the clip length plus 0.2 s.
        Destroy(go, source.clip.length + 0.2f);
    }

    // ---- screen filter ----

    private void FadeFilter(bool on)
    {
        // a step of deltaTime per frame moves the level from 0 to 1 in one second.
        filterLevel = Mathf.MoveTowards(filterLevel, on ? 1f : 0f, Time.deltaTime); // fades in or out over a second
        // at zero the filter is disabled but kept for reuse.
        if (filterLevel <= 0f) { if (filter != null) filter.enabled = false; return; }
        // MakeFilter fails until the camera's render texture is on screen, so it is retried every
        // frame.
        if (filter == null && !MakeFilter()) return;
        filter.enabled = true;
        var c = Color.white;
        c.a = filterLevel * Mathf.Clamp01(SpeedyWeather.FilterOpacity.Value);
        filter.color = c;
    }

    // lays the comet screen texture over the image that shows the player's camera, so it lines up
    private bool MakeFilter()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var target = local != null && local.gameplayCamera != null ? local.gameplayCamera.targetTexture : null;
        // inactive images are included, and the match is by the camera's target texture.
        var source = target == null ? null : UnityEngine.Object.FindObjectsOfType<RawImage>(true).FirstOrDefault(r => r.texture == target);
        if (source == null) return false;

        var go = new GameObject("SpeedyCometFilter", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        var from = source.rectTransform;
        rt.SetParent(from, false);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        rt.localRotation = Quaternion.identity; rt.localScale = Vector3.one;

        filter = go.AddComponent<RawImage>();
        var texture = CosmicWeather.Assets.transform.Find("CometScreenFilter").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex");
        texture.wrapMode = TextureWrapMode.Repeat;
        filter.texture = texture;
        // a width and height of 2 with Repeat wrapping tiles the texture twice each way, shifted
        // down by one tile.
        filter.uvRect = new Rect(0f, -1f, 2f, 2f);
        filter.raycastTarget = false;
        CosmicPlugin.Log.LogInfo($"Speedy filter over '{source.name}' ({from.rect.width:0}x{from.rect.height:0})");
        return true;
    }

    // ---- timer, built off the ship clock's own text ----

    private void UpdateTimer(float left)
    {
        // both texts are hidden whenever the timer is switched off or not running.
        if (!SpeedyWeather.ShowTimer.Value || !running) { if (timer != null) timer.gameObject.SetActive(false); if (popup != null) popup.gameObject.SetActive(false); return; }
        if (timer == null && !MakeTimer()) return;
        timer.gameObject.SetActive(true);

        int s = Mathf.CeilToInt(left);
        // 75.2 s left rounds up to 76 and shows 1:16.
        timer.text = $"{s / 60}:{s % 60:00}";

        // pulse falls 3.75 per second, so a full pulse lasts about 0.27 s. bump peaks at 1 when
        // pulse is 0.5, giving a scale of up to 1.5.
        pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 60f / 16f); // sixteen frames
        float bump = pulse > 0.5f ? (1f - pulse) * 2f : pulse * 2f;
        timer.transform.localScale = Vector3.one * (1f + 0.5f * bump);
        // turns red at ten seconds or less.
        timer.color = s <= 10 ? new Color(1f, 0.35f, 0.25f) : new Color(1f, 0.92f, 0.45f);

        popupLeft = Mathf.Max(0f, popupLeft - Time.deltaTime);
        popup.gameObject.SetActive(popupLeft > 0f);
        if (popupLeft > 0f)
        {
            popup.text = $"+{SpeedyWeather.ClockSeconds.Value:0}";
            // the popup is fully opaque until its last 0.5 s, then fades, rising from -205 to -175
            // over 1.5 s.
            popup.color = new Color(0.55f, 1f, 0.45f, Mathf.Clamp01(popupLeft / 0.5f));
            popup.rectTransform.anchoredPosition = new Vector2(0f, -205f + (1.5f - popupLeft) * 20f);
        }
    }

    private bool MakeTimer()
    {
        var hud = HUDManager.Instance;
        if (hud == null || hud.clockNumber == null) return false;
        var canvas = hud.clockNumber.canvas != null ? hud.clockNumber.canvas.rootCanvas : null;
        if (canvas == null) return false;

        // timer and popup are made together, so popup is never null once timer exists, which
        // UpdateTimer relies on.
        timer = MakeText(hud.clockNumber, canvas, "SpeedyCountdown", 1.1f, -150f);
        popup = MakeText(hud.clockNumber, canvas, "SpeedyClockPopup", 0.8f, -205f);
        popup.gameObject.SetActive(false);
        return true;
    }

    // a copy of the ship's clock text, parked below it
    private static TextMeshProUGUI MakeText(TextMeshProUGUI from, Canvas canvas, string name, float size, float y)
    {
        var go = UnityEngine.Object.Instantiate(from.gameObject, canvas.transform, false);
        go.name = name;
        // child objects of the cloned HUD clock are removed so only its text remains.
        foreach (Transform child in go.transform) Destroy(child.gameObject);
        var text = go.GetComponent<TextMeshProUGUI>();
        text.enableWordWrapping = false;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = from.fontSize * size;
        var rect = (RectTransform)go.transform;
        // anchored to the top centre of the root canvas, so y is an offset down from the top edge.
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(300f, 60f);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        return text;
    }
}
