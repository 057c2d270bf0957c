/*
 * Animates a ghost merchant and its lantern by writing shader properties through
 * MaterialPropertyBlocks. The merchant's Sample first drives any child GhostLanternFlame with the
 * same clock. It then bobs the object around its captured local position and pushes foot height,
 * fade height, haunt and optional ghost opacity to each child renderer. In play mode both classes
 * sample Time.time every Update; other callers pass their own clock with preview set to true.
 */
using UnityEngine;

namespace ForgeTax.Merchant
{
    public sealed class GhostMerchantAppearance : MonoBehaviour
    {
        [Range(0, 1)] public float ghostStrength = .65f;
        public bool floatInPlay = true;
        public bool spectral;
        [Range(0, 1)] public float haunt;
        Renderer[] surfaces; MaterialPropertyBlock block; Vector3 basePosition;

        /// <summary>
        /// Captures the resting local position so that bobbing offsets from it; the renderer search
        /// includes inactive children.
        /// </summary>
        void OnEnable()
        { basePosition = transform.localPosition; surfaces = GetComponentsInChildren<Renderer>(true); block = new MaterialPropertyBlock(); }
        void Update()
        {
            if (Application.isPlaying) Sample(Time.time, false);
        }

        public void Sample(float clock, bool preview)
        {
            var flame = GetComponentInChildren<GhostLanternFlame>(); if (flame) flame.Sample(clock);
            // Builds the same caches here in case Sample runs before OnEnable has set them.
            if (surfaces == null) { surfaces = GetComponentsInChildren<Renderer>(true); block = new MaterialPropertyBlock(); basePosition = transform.localPosition; }
            // Bobs with an amplitude of 0.018 and a period of about 7.4 s (2π/0.85).
            if (floatInPlay) transform.localPosition = basePosition + Vector3.up * (Mathf.Sin(clock * .85f) * .018f);
            foreach (var surface in surfaces)
            {
                if (surface == null) continue;
                // Reading the existing block first keeps any other properties already set on that
                // renderer.
                surface.GetPropertyBlock(block);
                block.SetFloat("_FootY", transform.position.y);
                block.SetFloat("_FadeHeight", .82f * transform.lossyScale.y);
                block.SetFloat("_PreviewTime", preview ? clock : 0);
                block.SetFloat("_Haunt", haunt);
                // Opacity runs from 0.9 at strength 0 to 0.45 at strength 1; the default 0.65
                // gives about 0.61. When spectral is off, the earlier values remain.
                if (spectral) { block.SetFloat("_GhostAmount", ghostStrength); block.SetFloat("_Opacity", Mathf.Lerp(.9f, .45f, ghostStrength)); }
                surface.SetPropertyBlock(block);
            }
        }
    }

    public sealed class GhostLanternFlame : MonoBehaviour
    {
        Renderer[] surfaces; MaterialPropertyBlock block; Light glow;
        public void Sample(float clock)
        {
            // Unlike the merchant, this search skips inactive renderers.
            if (surfaces == null) { surfaces = GetComponentsInChildren<Renderer>(); block = new MaterialPropertyBlock(); glow = GetComponentInChildren<Light>(); }
            foreach (var surface in surfaces) { surface.GetPropertyBlock(block); block.SetFloat("_Clock", clock); surface.SetPropertyBlock(block); }
            if (glow)
            {
                // The three sines sum to at most ±0.126, so intensity stays between about 2.10 and
                // 2.70.
                float flicker = Mathf.Sin(clock * 6.3f) * .055f + Mathf.Sin(clock * 11.7f) * .026f + Mathf.Sin(clock * 2.1f) * .045f;
                glow.intensity = 2.4f * (1 + flicker);
                // The blend factor swings between 0.35 and 0.65, keeping the color between the two
                // orange tones.
                glow.color = Color.Lerp(new Color(1, .36f, .075f), new Color(1, .47f, .16f), .5f + .15f * Mathf.Sin(clock * 3.1f));
            }
        }
        void Update() { if (Application.isPlaying) Sample(Time.time); }
    }
}
