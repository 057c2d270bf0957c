// Part of the headless stand-in for Unity's engine (not Unity): audio objects keep their settings and a playback clock, no sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioReverbPreset { Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar, CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe, Underwater, Drugged, Dizzy, Psychotic, User }

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        int sampleCount, channelCount, rate;
        public int samples => sampleCount;
        public int channels => channelCount;
        public int frequency => rate;
        public float length => rate > 0 ? sampleCount / (float)rate : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, sampleCount = lengthSamples, channelCount = channels, rate = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] source, int offsetSamples)
        {
            int at = offsetSamples * channelCount, n = Math.Min(source.Length, data.Length - at);
            if (n > 0) Array.Copy(source, 0, data, at, n);
            return true;
        }
        public bool GetData(float[] target, int offsetSamples)
        {
            int at = offsetSamples * channelCount, n = Math.Min(target.Length, data.Length - at);
            if (n > 0) Array.Copy(data, at, target, 0, n);
            return true;
        }
        public bool LoadAudioData() => true;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1, panStereo, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1;
        public bool loop, playOnAwake = true, mute, ignoreListenerPause;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        AnimationCurve customRolloff;
        // playback clock on UnityEngine.Time.time: position = from + (now - started) * |pitch|
        bool playing, paused;
        float from, started, shotsEnd;

        float Rate => Math.Abs(pitch);
        float Length => clip ? clip.length : 0;
        float Raw => from + (Time.time - started) * Rate;
        bool MainPlaying => playing && clip && (loop || Raw < Length);

        public bool isPlaying => MainPlaying || Time.time < shotsEnd;
        public float time
        {
            get => MainPlaying ? (loop && Length > 0 ? Raw % Length : Raw) : playing ? 0 : from;
            set { from = Math.Max(0, value); started = Time.time; }
        }
        public void Play()
        {
            if (!clip) return;
            if (playing) from = 0;
            playing = true; paused = false; started = Time.time;
        }
        public void Stop() { playing = paused = false; from = 0; shotsEnd = 0; }
        public void Pause() { if (!MainPlaying) return; from = time; playing = false; paused = true; }
        public void UnPause() { if (paused) Play(); }
        public void PlayOneShot(AudioClip shot) => PlayOneShot(shot, 1);
        /// <summary>
        /// volumeScale is ignored and only the time at which the last shot ends is kept, whereas
        /// Unity plays the shot with its volume scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            if (!shot || Rate <= 0) return;
            shotsEnd = Math.Max(shotsEnd, Time.time + shot.length / Rate);
        }
        /// <summary>
        /// Only the CustomRolloff curve is kept and the other curve types are dropped, unlike
        /// Unity, which also applies curves for spatial blend, spread and reverb zone mix.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) customRolloff = curve; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1;
        public static bool pause;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000, lowpassResonanceQ = 1;
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset = AudioReverbPreset.User;
        public float dryLevel, room, roomHF, roomLF, decayTime = 1, decayHFRatio = .5f, reflectionsLevel = -10000, reflectionsDelay,
            reverbLevel, reverbDelay = .04f, diffusion = 100, density = 100;
    }
}

namespace UnityEngine.Audio
{
    // Only the namespace is imported by the game; the mixer is not used.
    public class AudioMixer : Object { }
}
