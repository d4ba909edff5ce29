/*
 * Plays a clip once from its beginning, then loops the section between two sample positions
 * without gaps. Two AudioSources take turns, each handover scheduled at an exact DSP time. Start
 * sets up the sources and the first handover, Tick fades the volume and schedules each next
 * handover about a second ahead, and Stop only asks for a fade-out, after which Tick destroys the
 * object.
 */
using UnityEngine;

internal sealed class CosmicMusic
{
    private readonly int LoopStart, LoopEnd;
    private const double Lead = 1.0;
    private GameObject go;
    private AudioSource[] src;
    private AudioClip clip;
    private int cur;
    private double next, loopLength;
    private float volume;
    private bool stopping;

    public CosmicMusic(int loopStart = 299225, int loopEnd = 1446221)
    {
        LoopStart = loopStart;
        LoopEnd = loopEnd;
    }

    public void Start(AudioClip c)
    {
        Destroy();
        if (CosmicPlugin.MusicVolume.Value <= 0) return;
        clip = c;
        stopping = false;
        volume = 0;
        go = new GameObject("CosmicMusic") { hideFlags = HideFlags.DontSave };
        src = new[] { go.AddComponent<AudioSource>(), go.AddComponent<AudioSource>() };
        foreach (AudioSource s in src)
        {
            s.clip = clip;
            s.spatialBlend = 0f;
            s.loop = false;
            s.playOnAwake = false;
            s.bypassReverbZones = true;
            s.volume = 0f;
        }
        double at = AudioSettings.dspTime + 0.2;
        src[0].timeSamples = 0;
        src[0].PlayScheduled(at);
        cur = 0;
        // The first handover comes when playback reaches LoopEnd, converted to seconds by the
        // clip's sample rate. Each later one follows after LoopEnd minus LoopStart samples.
        next = at + LoopEnd / (double)clip.frequency;
        loopLength = (LoopEnd - LoopStart) / (double)clip.frequency;
    }

    public void Stop() => stopping = true;

    public void Tick()
    {
        if (go == null) return;
        float target = stopping ? 0f : CosmicPlugin.MusicVolume.Value;
        // Fades at 0.4 per second of unscaled time, so going from 0 to a volume of 1 takes 2.5 s.
        volume = Mathf.MoveTowards(volume, target, Time.unscaledDeltaTime * 0.4f);
        foreach (AudioSource s in src) s.volume = volume;
        if (stopping && volume <= 0f)
        {
            Destroy();
            return;
        }
        if (AudioSettings.dspTime < next - Lead) return;
        // The idle source starts at LoopStart exactly when the current one is cut off, then the
        // two swap roles.
        int nxt = 1 - cur;
        src[nxt].timeSamples = LoopStart;
        src[nxt].PlayScheduled(next);
        src[cur].SetScheduledEndTime(next);
        cur = nxt;
        next += loopLength;
    }

    private void Destroy()
    {
        if (go != null) UnityEngine.Object.Destroy(go);
        go = null;
    }
}
