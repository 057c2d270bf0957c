/*
 * Flickers each workshop light around its base level with Perlin noise. On every StrikeResolved
 * event from the room, it briefly brightens the lights and wobbles the instrument. The event sets
 * impact, and Update decays it back to zero.
 */
using UnityEngine;

/// <summary>工作光场：火光、轻微晃动和击打反馈只服务于工作视角。</summary>
public sealed class ForgeWorkshopAtmosphere : MonoBehaviour {
    public GPT6ForgeRoom room;
    public Light[] practicals;
    /// <summary>
    /// This array is read by the same index as practicals, so it must be at least as long.
    /// </summary>
    public float[] levels;
    public Transform instrument;
    Quaternion rest;
    float impact;
    public int Reactions { get; private set; }
    void OnEnable() { rest = instrument.localRotation; room.StrikeResolved += OnStrike; }
    /// <summary>
    /// A great success starts at full impact and any other outcome at 0.35. Decaying at 5 per
    /// second, these fade in 0.2 s and 0.07 s.
    /// </summary>
    void OnStrike(ForgeStrikeResult result) { impact = result.outcome == ForgeOutcome.GreatSuccess ? 1f : .35f; Reactions++; }
    void Update() {
        float t = Time.time;
        for (int i = 0; i < practicals.Length; i++) if (practicals[i]) {
            float flame = (Mathf.PerlinNoise(t * .73f, i * 5.3f) - .5f) * .1f;
            practicals[i].intensity = levels[i] * (1 + flame + impact * .045f);
        }
        impact = Mathf.MoveTowards(impact, 0, Time.deltaTime * 5);
        instrument.localRotation = rest * Quaternion.Euler(0, 0, Mathf.Sin(t * 91) * impact * .23f);
    }
    /// <summary>
    /// Unsubscribes, then restores the rest rotation and base intensities so no flicker or wobble
    /// is left behind.
    /// </summary>
    void OnDisable() { if (room) room.StrikeResolved -= OnStrike; if (instrument) instrument.localRotation = rest; for (int i = 0; i < practicals.Length; i++) if (practicals[i]) practicals[i].intensity = levels[i]; }
}
