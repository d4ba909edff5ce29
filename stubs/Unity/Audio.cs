// Stand-in for the Unity engine's audio (UnityEngine.AudioSource, AudioClip): keeps what is set
// and when a sound is to start and stop on the DSP clock, so that what plays can be shown; no
// sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Raised as a sound is started or scheduled, so a host can show what plays.
        /// </summary>
        public static event Action<AudioSource, AudioClip> Played;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public int timeSamples { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// DSP times given to PlayScheduled and SetScheduledEndTime; the end is infinite until set.
        /// </summary>
        public double ScheduledStart { get; private set; } = double.NaN;
        public double ScheduledEnd { get; private set; } = double.PositiveInfinity;
        private int startSample;

        /// <summary>
        /// Playing from the scheduled start until the scheduled end, or the clip's end unless it
        /// loops.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                double now = AudioSettings.dspTime;
                if (clip == null || double.IsNaN(ScheduledStart) || now < ScheduledStart || now >= ScheduledEnd) return false;
                return loop || now < ScheduledStart + (clip.samples - startSample) / (double)Math.Max(1, clip.frequency);
            }
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            ScheduledStart = time;
            ScheduledEnd = double.PositiveInfinity;
            startSample = timeSamples;
            Played?.Invoke(this, clip);
        }

        public void SetScheduledEndTime(double time) => ScheduledEnd = time;
        public void Stop() => ScheduledEnd = AudioSettings.dspTime;
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) => Played?.Invoke(this, c);
    }
}
