/*
 * Gives the dragon a voice by synthesizing a mono clip from the spoken sentence and playing it
 * through a low-passed cave reverb. Initialize places the object above the origin and builds the
 * voice source, plus a child source with its own filters for a roar clip. Speak seeds randomness
 * from the text, so the same sentence always sounds the same, and shapes word-length bursts with
 * random formants, a pitch contour chosen by mood, and dips where the matching text character is a
 * space or punctuation. Stop halts both sources and frees the generated clip, and a hard stop,
 * also run on destroy, disables the voice reverb.
 */
using UnityEngine;

/// <summary>
/// Dry-mouth dragon speech. It reads the sentence itself, not generic glyph-count babble:
/// the mouth pulses at its actual words, the instrument rises for questions and breath tightens for threats.
/// </summary>
public sealed class ForgeDragonMurmur : MonoBehaviour
{
    public enum Mood { Low, Question, Dry, Threat, Roar }
    AudioSource speech, roar; AudioClip phrase;
    AudioReverbFilter cavern; AudioLowPassFilter throat;

    public void Initialize(Transform origin)
    {
        transform.position = origin.position + Vector3.up * 1.8f;
        gameObject.AddComponent<ForgeAudioGain>();
        // One cavernous medium for voice and opening roar.
        speech = gameObject.AddComponent<AudioSource>(); speech.playOnAwake = false; speech.spatialBlend = .28f;
        speech.minDistance = 5; speech.maxDistance = 18; speech.dopplerLevel = 0;
        throat = gameObject.AddComponent<AudioLowPassFilter>(); throat.cutoffFrequency = 1900; throat.lowpassResonanceQ = 1.35f;
        cavern = gameObject.AddComponent<AudioReverbFilter>(); cavern.reverbPreset = AudioReverbPreset.Cave;
        cavern.dryLevel = -100; cavern.room = -750; cavern.roomHF = -1700; cavern.roomLF = 150;
        cavern.decayTime = 2.25f; cavern.decayHFRatio = .48f;
        cavern.reflectionsLevel = -1150; cavern.reflectionsDelay = .055f; cavern.reverbLevel = -550;
        cavern.reverbDelay = .085f; cavern.diffusion = 91; cavern.density = 100;

        var roarObject = new GameObject("Opening / dragon roar"); roarObject.transform.SetParent(transform, false);
        roar = roarObject.AddComponent<AudioSource>();
        var roarLow = roarObject.AddComponent<AudioLowPassFilter>(); roarLow.cutoffFrequency = 3100; roarLow.lowpassResonanceQ = 1.35f;
        var roarCavern = roarObject.AddComponent<AudioReverbFilter>(); roarCavern.reverbPreset = AudioReverbPreset.Cave;
        roarCavern.dryLevel = -100; roarCavern.room = -750; roarCavern.roomHF = -1700; roarCavern.roomLF = 150;
        roarCavern.decayTime = 2.8f; roarCavern.decayHFRatio = .48f;
        roarCavern.reflectionsLevel = -1150; roarCavern.reflectionsDelay = .055f; roarCavern.reverbLevel = -250;
        roarCavern.reverbDelay = .085f; roarCavern.diffusion = 91; roarCavern.density = 100;
        roarObject.AddComponent<ForgeAudioGain>();
        roar.playOnAwake = false; roar.spatialBlend = .2f; roar.minDistance = 5; roar.maxDistance = 18; roar.dopplerLevel = 0;
    }

    public void Speak(string text, float duration, Mood mood, AudioClip growl)
    {
        // A soft stop frees the previous clip even when the new text turns out blank; text made
        // only of ellipses, dots, spaces or newlines plays nothing.
        Stop(false);
        if (string.IsNullOrWhiteSpace(text) || text.Trim(new[] { '…', '.', ' ', '\n' }).Length == 0) return;

        // At 22050 Hz, a 2-second line needs 44100 samples.
        int sampleRate = 22050; float[] samples = new float[Mathf.CeilToInt(duration * sampleRate)];
        // The hash wraps on overflow under C#'s default unchecked arithmetic, which is harmless
        // here.
        int seed = 17; foreach (char c in text) seed = seed * 31 + c;
        var random = new System.Random(seed);
        bool roarMood = mood == Mood.Roar;
        cavern.enabled = true;
        // Roar opens the filter to 3100 Hz and lengthens and raises the reverb to match the roar
        // source, while Threat darkens the filter to 1650 Hz.
        throat.cutoffFrequency = roarMood ? 3100 : mood == Mood.Threat ? 1650 : 1900;
        cavern.decayTime = roarMood ? 2.8f : 2.25f;
        cavern.reverbLevel = roarMood ? -250 : -550;
        double phase = 0; float air = 0, wordAt = 0, nextWordAt = 0;
        float voiceHz = 57, nextVoiceHz = 57;
        // Roar .87, Threat .47, Dry .35, and .40 for Low and Question.
        float strength = roarMood ? .87f : mood == Mood.Threat ? .47f : mood == Mood.Dry ? .35f : .40f;

        // Formants move from word to word; pauses/punctuation close them. It feels spoken, not like a UI beep.
        var formants = new double[25];
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)sampleRate, p = t / duration;
            if (t >= nextWordAt)
            {
                // A word lasts .15–.27 seconds, or .22–.34 when roaring.
                wordAt = t; nextWordAt = t + (roarMood ? .22f : .15f) + (float)random.NextDouble() * .12f;
                nextVoiceHz = (roarMood ? 78 : 52) + (float)random.NextDouble() * (mood == Mood.Threat ? 11 : 18);
                float f1 = 240 + (float)random.NextDouble() * 230, f2 = 570 + (float)random.NextDouble() * 650;
                for (int h = 1; h < formants.Length; h++)
                {
                    float f = h * nextVoiceHz;
                    // Each harmonic's weight is a 1/h rolloff plus Gaussian bumps around two
                    // random formants, f1 at 240–470 Hz and f2 at 570–1220 Hz; at 57 Hz, harmonic
                    // 6 is 342 Hz, near f1.
                    formants[h] = .22 / h + System.Math.Exp(-System.Math.Pow((f - f1) / 140, 2)) * .38 + System.Math.Exp(-System.Math.Pow((f - f2) / 220, 2)) * .14;
                }
            }
            // Pitch glides toward each new word's target instead of jumping.
            voiceHz = Mathf.Lerp(voiceHz, nextVoiceHz, .0018f);
            // Over the phrase, a roar falls from 1.22 to .76, a question rises from .97 to 1.12,
            // and other moods fall from 1.035 to .82.
            float gesture = roarMood ? Mathf.Lerp(1.22f, .76f, p)
                          : mood == Mood.Question ? Mathf.Lerp(.97f, 1.12f, p)
                          : Mathf.Lerp(1.035f, .82f, p);
            // Accumulating phase avoids clicks when pitch changes, and the 43 and 71 rad/s sines
            // add a slight wobble.
            phase += 2 * System.Math.PI * voiceHz * gesture * (1 + .016 * System.Math.Sin(t * 43) + .009 * System.Math.Sin(t * 71)) / sampleRate;
            double harmonics = 0;
            // Low sub-harmonic weight under the voiced harmonics.
            double body = .25 * System.Math.Sin(phase * .501) + .11 * System.Math.Sin(phase * .249);
            for (int h = 1; h < formants.Length; h++) harmonics += System.Math.Sin(phase * h + .28 * System.Math.Sin(phase * .499)) * formants[h];
            // One-pole smoothing turns white noise into a soft breath.
            air = Mathf.Lerp(air, (float)(random.NextDouble() * 2 - 1), .17f);
            float wordPhase = Mathf.Clamp01((t - wordAt) / (nextWordAt - wordAt));
            // A sine bump over each word, floored at .2, with a fade-in at the clip start (.045 s,
            // or .012 s roaring) and a fade-out at its end (.1 s, or .18 s).
            float word = (.2f + .8f * Mathf.Pow(Mathf.Sin(wordPhase * Mathf.PI), .65f)) * Mathf.Min(1, t / (roarMood ? .012f : .045f))
                                  * Mathf.Min(1, (duration - t) / (roarMood ? .18f : .1f));
            // Reads the character at the same fraction of the text as this sample is of the
            // duration; with 20 characters, p = .5 reads index 10.
            char heard = text[Mathf.Min(text.Length - 1, (int)(p * text.Length))];
            if (char.IsWhiteSpace(heard) || heard == '…' || heard == '.' || heard == ',') word *= .15f;
            if (roarMood) word *= 1 - .25f * p;
            // Tanh soft-clips the mix into ±1 before the envelope and strength are applied.
            samples[i] = (float)System.Math.Tanh(harmonics * (roarMood ? 1.35 : .78) + body * .95 + air * (roarMood ? .52 : .28)) * word * strength;
        }

        phrase = AudioClip.Create("Dragon murmur / " + mood, samples.Length, 1, sampleRate, false);
        phrase.SetData(samples, 0);
        speech.clip = phrase; speech.volume = .88f; speech.Play();
        // The growl plays only for Roar with a clip supplied, pitched down to .68.
        if (roarMood && growl) { roar.pitch = .68f; roar.PlayOneShot(growl, .85f); }
    }

    public void Stop(bool hard = true)
    {
        if (speech) speech.Stop(); if (roar) roar.Stop();
        // Destroying the generated clip keeps repeated Speak calls from piling up clips.
        if (phrase) { Destroy(phrase); phrase = null; }
        if (hard && cavern) cavern.enabled = false;
    }
    void OnDestroy() => Stop();
}
