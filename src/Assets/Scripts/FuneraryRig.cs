/*
 * Loops a clip on a visual and flashes emissive effect renderers when awakened. Awake caches each
 * effect's emission colour. For 1.5 s after Awaken, Update scales those colours by a decaying gain
 * through a property block, then removes the blocks.
 */
using UnityEngine;

namespace ForgeTax.Funerary
{
        public sealed class FuneraryRig : MonoBehaviour
{
    public int grade;
    public string displayName;
    public GameObject visual;
    public AnimationClip clip;
    public bool animationEnabled = true;
    public Renderer[] effects;
    public Light[] lights;
    private Animation playback;
    private float burst = -100;
    private MaterialPropertyBlock block;
    private Color[] baseLight;
    private bool effectsEnabled = true;
    private void Awake()
    {
        playback = visual ? visual.GetComponent<Animation>() : null; block = new MaterialPropertyBlock();
        baseLight = new Color[effects.Length];
        // Effects with no material or no emission property keep black, so scaling leaves them
        // black.
        for (int i = 0; i < effects.Length; i++) { var material = effects[i] ? effects[i].sharedMaterial : null; baseLight[i] = material && material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor") : Color.black; }
        if (playback && clip) { playback.clip = clip; playback.wrapMode = WrapMode.Loop; playback.Play(); }
    }
    private void Update()
    {
        if (playback) playback.enabled = animationEnabled;
        if (Time.time - burst > 1.5f) return;
        float age = Time.time - burst;
        // Gain starts at 1, peaks near 1 + 2.5·e^-0.4 ≈ 2.68 at 0.1 s, then falls back toward 1.
        float gain = 1 + 2.5f * Mathf.Exp(-age * 4) * Mathf.Sin(Mathf.Clamp01(age / .1f) * Mathf.PI * .5f);
        for (int i = 0; i < effects.Length; i++) if (effects[i])
            { block.Clear(); block.SetColor("_EmissionColor", baseLight[i] * gain); effects[i].SetPropertyBlock(block); }
        // After 1.4 s the blocks are removed, so renderers go back to their material's own
        // emission.
        if (age > 1.4f) foreach (var effect in effects) if (effect) effect.SetPropertyBlock(null);
    }
    public void SetEffects(bool enabled)
    {
        effectsEnabled = enabled;
        foreach (var effect in effects) if (effect) effect.enabled = enabled;
        foreach (var light in lights) if (light) light.enabled = enabled;
    }
    /// <summary>
    /// With effects off, Awaken leaves burst unchanged, so no flash starts.
    /// </summary>
    public void Awaken() { if (effectsEnabled) burst = Time.time; }
    public void Sample(float time) { if (clip && visual) clip.SampleAnimation(visual, Mathf.Repeat(time, clip.length)); }
}
}
