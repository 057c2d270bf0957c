/*
 * Drives a citadel-style model from an EvolutionRig's clock and burst age. On each LateUpdate it
 * writes time, a decaying burst power and the rig's effects flag into every surface's property
 * block. It also sways pendants around their cached rest rotations and lifts rocks above their
 * cached rest positions. Execution order 180 puts it after scripts with a lower order in the same
 * phase.
 */
using UnityEngine;

namespace ForgeTax.Standalone
{
        [DefaultExecutionOrder(180)]
    public sealed class CitadelPresentation : MonoBehaviour
{
    public EvolutionRig rig;
    public Renderer[] surfaces;
    public Transform[] pendants, rocks;
    private Quaternion[] rests;
    private Vector3[] positions;
    private MaterialPropertyBlock block;
    private void Awake() => Cache();
    private void Cache()
    {
        // The block also serves as the cached flag, so rest poses are captured once, by whichever
        // of Awake or Sample runs first.
        if (block != null) return; block = new MaterialPropertyBlock();
        rests = new Quaternion[pendants.Length]; positions = new Vector3[rocks.Length];
        for (int i = 0; i < rests.Length; i++) if (pendants[i]) rests[i] = pendants[i].localRotation;
        for (int i = 0; i < positions.Length; i++) if (rocks[i]) positions[i] = rocks[i].localPosition;
    }
    private void LateUpdate() { if (rig) Sample(rig.TimeValue, rig.BurstAge); }
    public void Sample(float time, float age = 99)
    {
        Cache();
        // Power rises on a quarter sine to 1 at age 0.15, then decays as exp(-3(age-0.15)): about
        // 0.05 at age 1.15, and 0 from 1.6 on. The default age of 99 means no burst.
        float power = age < 1.6f ? Mathf.Sin(Mathf.Clamp01(age / .15f) * Mathf.PI * .5f) * Mathf.Exp(-Mathf.Max(0, age - .15f) * 3) : 0;
        foreach (var renderer in surfaces) if (renderer) { renderer.GetPropertyBlock(block); block.SetFloat("_CitadelTime", time); block.SetFloat("_CitadelPower", power); block.SetFloat("_LightEnabled", rig && rig.fxEnabled ? 1 : 0); renderer.SetPropertyBlock(block); }
        for (int i = 0; i < pendants.Length; i++) if (pendants[i]) pendants[i].localRotation = rests[i] * Quaternion.Euler(Mathf.Sin(time * 1.1f + i) * 2, 0, Mathf.Sin(time * 1.45f + i * 2) * (2 + power * 8));
        for (int i = 0; i < rocks.Length; i++) if (rocks[i]) rocks[i].localPosition = positions[i] + Vector3.up * (Mathf.Sin(time * .8f + i) * .018f + power * .045f);
    }
    }
}
