/*
 * Crossfades two looping clips started at the same DSP time, so the normal and flipped versions
 * stay in step and only their volumes change. Tick moves the flip mix toward the requested side
 * and the overall level toward audible or silent. After Stop, the level fades to zero and the
 * object is destroyed.
 */
using UnityEngine;

internal sealed class GravityMusic
{
    private GameObject go;
    private AudioSource[] layers;
    private float flip, level;
    private bool stopping;

    public void Start(AudioClip normal, AudioClip flipped)
    {
        Destroy();
        if (CosmicPlugin.MusicVolume.Value <= 0) return;
        stopping = false;
        flip = 0f;
        level = 0f;
        go = new GameObject("GravityMusic") { hideFlags = HideFlags.DontSave };
        layers = new[] { go.AddComponent<AudioSource>(), go.AddComponent<AudioSource>() };
        layers[0].clip = normal;
        layers[1].clip = flipped;
        double at = AudioSettings.dspTime + 0.2;
        foreach (AudioSource s in layers)
        {
            s.loop = true;
            s.spatialBlend = 0f;
            s.playOnAwake = false;
            s.bypassReverbZones = true;
            s.volume = 0f;
            s.PlayScheduled(at);
        }
    }

    public void Stop() => stopping = true;

    public void Tick(bool audible, bool flipped)
    {
        if (go == null) return;
        // A full flip takes 0.25 s of scaled time. A full fade of the level takes 1.25 s at 0.8
        // per second.
        flip = Mathf.MoveTowards(flip, flipped ? 1f : 0f, Time.deltaTime / 0.25f);
        level = Mathf.MoveTowards(level, audible && !stopping ? 1f : 0f, Time.deltaTime * 0.8f);
        if (stopping && level <= 0f)
        {
            Destroy();
            return;
        }
        float v = CosmicPlugin.MusicVolume.Value * level;
        layers[0].volume = v * (1f - flip);
        layers[1].volume = v * flip;
    }

    private void Destroy()
    {
        if (go != null) UnityEngine.Object.Destroy(go);
        go = null;
    }
}
