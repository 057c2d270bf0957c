/*
 * Builds electrical sound effects sample by sample into mono 44.1 kHz AudioClips. Fixed seeds make
 * each variant sound the same on every call. Arc mixes gated crackle with a 60/180 Hz hum,
 * PowerCut mixes a noise click, a falling chirp and a short tone, and both soft-clip with tanh.
 */
using UnityEngine;
using System;

public static class ForgeElectricalFailureAudio
{
    public static AudioClip Arc(int variant)
    {
        // Each variant adds 65 ms; variant 0 lasts 0.16 s, which is 7056 samples.
        float duration = .16f + variant * .065f;
        var data = new float[Mathf.CeilToInt(44100 * duration)];
        var random = new System.Random(971 + variant * 133);
        float noise = 0, noiseEnvelope = 0; int nextNoise = 0;
        for (int i = 0; i < data.Length; i++)
        {
            float time = (float)i / 44100, progress = time / duration;
            float source = (float)random.NextDouble() * 2f - 1f;
            // One-pole lowpass of white noise; source minus noise below gives the high-frequency
            // crackle.
            noise = Mathf.Lerp(noise, source, .12f);
            // Random bursts 1.5 to 14.5 ms apart reset the crackle level, which then decays per
            // sample.
            if (i >= nextNoise)
            {
                noiseEnvelope = .3f + (float)random.NextDouble() * .7f;
                nextNoise = i + (int)(44100 * (.0015f + random.NextDouble() * .013f));
            }
            noiseEnvelope *= .9965f;
            // Chops the crackle at 120 Hz, dropping it to 18% in the low part of each cycle.
            float gate = Mathf.Sin(time * 2 * Mathf.PI * 120) > .1f ? 1 : .18f;
            // 2 ms fade-in, then a curved fade to silence at the clip's end.
            float envelope = Mathf.Min(1, time / .002f) * Mathf.Pow(1 - progress, .65f);
            float body = Mathf.Sin(time * 2 * Mathf.PI * 60) + .35f * Mathf.Sin(time * 2 * Mathf.PI * 180);
            data[i] = (float)Math.Tanh((((source - noise) * noiseEnvelope * .82f + noise * .25f) * gate + body * .065f)) * envelope * .68f;
        }
        return Clip("Electrical arc / " + variant, data, 44100);
    }

    public static AudioClip PowerCut()
    {
        // 12789 samples is about 0.29 s at 44.1 kHz.
        const int rate = 44100; var data = new float[12789];
        var random = new System.Random(1935); float noise = 0;
        for (int i = 0; i < data.Length; i++)
        {
            float time = (float)i / rate;
            float source = (float)random.NextDouble() * 2f - 1f; noise = Mathf.Lerp(noise, source, .16f);
            float transient = (source - noise) * Mathf.Exp(-time * 160) * .7f;
            // The phase derivative gives a frequency of 74 - 90t Hz, a falling tone that decays
            // with the noise.
            float pitchDrop = (Mathf.Sin(2 * Mathf.PI * (74 * time - 45 * time * time)) * .6f + noise * .8f) * Mathf.Exp(-time * 24);
            float ground = Mathf.Sin(time * 2 * Mathf.PI * 820) * Mathf.Exp(-time * 65) * .12f;
            data[i] = (float)Math.Tanh(transient + pitchDrop + ground) * Mathf.Min(1, time / .0008f) * .8f;
        }
        return Clip("Electrical breaker / final cut", data, rate);
    }

    /// <summary>
    /// Non-streaming mono clip filled in a single SetData call.
    /// </summary>
    static AudioClip Clip(string name, float[] data, int rate)
    {
        var clip = AudioClip.Create(name, data.Length, 1, rate, false);
        clip.SetData(data, 0); return clip;
    }
}
