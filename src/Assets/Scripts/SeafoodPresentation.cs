/*
 * Animates a sea-themed model from an EvolutionRig's clock and burst age. Each LateUpdate feeds
 * shader values to surfaces and sways tassels and fragments around cached rest poses. It also
 * rebuilds line-renderer currents as rising spirals with pulsing alpha and width, and flickers a
 * light. The shader pulse, currents and light depend on the rig's fxEnabled flag. When Sample is
 * called directly with no rig assigned, effects count as off.
 */
using UnityEngine;

namespace ForgeTax.Seafood
{
        [DefaultExecutionOrder(180)]
    public sealed class SeafoodPresentation : MonoBehaviour
{
    /// <summary>
    /// Static display-name tables with 11 entries each.
    /// </summary>
    public static readonly string[] Names = new[] { "미역 묶은 칼조각", "오징어뼈 칼", "게딱지 톱검", "냉동 참치", "생선꼬치", "구운 생선꼬치", "복어 철퇴", "산호 제단 검", "고래의 턱날", "크라켄 촉수 다리", "레비아탄의 송곳니" };
    public static readonly string[] EnglishNames = new[] { "Kelp-Wrapped Blade Shard", "Cuttlebone Knife", "Crab-Shell Sawblade", "Frozen Tuna", "Fish Skewer", "Grilled Fish Skewer", "Pufferfish Mace", "Coral Altar Blade", "Whale Jawblade", "Kraken Tentacle", "Leviathan's Fang" };
    public ForgeTax.Standalone.EvolutionRig rig;
    public Renderer[] surfaces;
    public Transform[] tassels;
    public Transform[] fragments = System.Array.Empty<Transform>();
    public LineRenderer[] currents = System.Array.Empty<LineRenderer>();
    public Light abyssLight;
    private Quaternion[] rest;
    private Vector3[] fragmentPositions;
    private Quaternion[] fragmentRotations;
    private Gradient[] currentGradients;
    private GradientAlphaKey[][] currentAlpha;
    private Vector3[][] currentPoints;
    private MaterialPropertyBlock block;
    private void Cache()
    {
        // A non-null block means rest poses, gradients and point buffers have already been built.
        if (block != null) return;
        block = new MaterialPropertyBlock();
        rest = new Quaternion[tassels.Length];
        for (int i = 0; i < rest.Length; i++) if (tassels[i]) rest[i] = tassels[i].localRotation;
        fragmentPositions = new Vector3[fragments.Length]; fragmentRotations = new Quaternion[fragments.Length];
        for (int i = 0; i < fragments.Length; i++) if (fragments[i]) { fragmentPositions[i] = fragments[i].localPosition; fragmentRotations[i] = fragments[i].localRotation; }
        currentGradients = new Gradient[currents.Length]; currentAlpha = new GradientAlphaKey[currents.Length][]; currentPoints = new Vector3[currents.Length][];
        // Empty current slots get a zero-length point buffer; Sample skips those slots.
        for (int i = 0; i < currents.Length; i++) currentPoints[i] = new Vector3[currents[i] ? currents[i].positionCount : 0];
        for (int i = 0; i < currents.Length; i++)
        {
            // Each current gets its own gradient and alpha-key array, so editing one current's
            // alpha each frame leaves the others alone.
            currentGradients[i] = new Gradient { colorKeys = new[] { new GradientColorKey(new Color(.015f, .42f, .8f), 0), new GradientColorKey(new Color(.17f, .9f, 1f), .5f), new GradientColorKey(new Color(.02f, .5f, .8f), 1) } };
            // Sample overwrites keys 1 and 2 (at 0.28 and 0.72); both end keys stay at alpha 0, so
            // each current fades out at its tips.
            currentAlpha[i] = new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.3f, .28f), new GradientAlphaKey(.2f, .72f), new GradientAlphaKey(0, 1) };
        }
    }
    private void LateUpdate() { if (rig) Sample(rig.TimeValue, rig.BurstAge); }
    public void Sample(float time, float age = 99)
    {
        Cache();
        // Same burst shape as the citadel, but it peaks at 0.16 s, decays at 2.7 per second and is
        // 0 from 1.8 s on.
        float pulse = age < 1.8f ? Mathf.Sin(Mathf.Clamp01(age / .16f) * Mathf.PI * .5f) * Mathf.Exp(-Mathf.Max(0, age - .16f) * 2.7f) : 0;
        foreach (var renderer in surfaces) if (renderer)
        {
            renderer.GetPropertyBlock(block);
            // _SwayFactor is 0 in workbench mode and 1 otherwise.
            block.SetFloat("_SeaTime", time); block.SetFloat("_SeaPulse", rig && rig.fxEnabled ? pulse : 0); block.SetFloat("_SeaFX", rig && rig.fxEnabled ? 1 : 0); block.SetFloat("_SwayFactor", rig && rig.workbenchMode ? 0 : 1);
            renderer.SetPropertyBlock(block);
        }
        for (int i = 0; i < tassels.Length; i++) if (tassels[i]) tassels[i].localRotation = rest[i] * Quaternion.Euler(Mathf.Sin(time * 1.3f + i) * 4, Mathf.Sin(time * .8f + i) * 3, Mathf.Sin(time * 1.8f + i) * 3 * (1 + pulse));
        bool effects = rig && rig.fxEnabled;
        for (int i = 0; i < fragments.Length; i++) if (fragments[i])
        {
            fragments[i].localPosition = fragmentPositions[i] + new Vector3(Mathf.Sin(time * .7f + i) * .023f, Mathf.Sin(time * 1.2f + i * 2) * .055f + pulse * .075f, Mathf.Cos(time * .6f + i) * .018f);
            fragments[i].localRotation = fragmentRotations[i] * Quaternion.Euler(Mathf.Sin(time * .5f + i) * 9, time * (i % 2 == 0 ? 13 : -10), Mathf.Sin(time * .8f + i) * 7);
        }
        for (int currentIndex = 0; currentIndex < currents.Length; currentIndex++)
        {
            // Lines switch on and off with effects, but their geometry is refreshed only while
            // effects are on.
            var current = currents[currentIndex]; if (!current) continue; current.enabled = effects;
            if (!effects) continue;
            // Base alpha swings between 0.07 and 0.33, and a full pulse adds 0.55; key 2 gets 65
            // percent of that value. Assigning alphaKeys and colorGradient again is what applies
            // the edit.
            float alpha = .2f + .13f * Mathf.Sin(time * 1.3f + currentIndex) + pulse * .55f;
            currentAlpha[currentIndex][1].alpha = alpha; currentAlpha[currentIndex][2].alpha = alpha * .65f;
            currentGradients[currentIndex].alphaKeys = currentAlpha[currentIndex]; current.colorGradient = currentGradients[currentIndex];
            current.widthMultiplier = (.005f + currentIndex * .0015f) * (1 + pulse * 4);
            var points = currentPoints[currentIndex];
            // The buffer is rebuilt if the line's positionCount changed since caching, so
            // SetPositions gets exactly that many points.
            if (points.Length != current.positionCount) currentPoints[currentIndex] = points = new Vector3[current.positionCount];
            for (int pointIndex = 0; pointIndex < points.Length; pointIndex++)
            {
                // t runs from 0 to 1 along the line. An offset of 2.094 rad (a third of a turn)
                // spreads three currents evenly. The radius bulges from 0.3 at the ends to 0.6
                // midway, and a pulse widens it further.
                float t = (float)pointIndex / (points.Length - 1), angle = time * .27f + currentIndex * 2.094f + t * 2.6f; float width = (.3f + .3f * Mathf.Sin(t * Mathf.PI)) * (1 + pulse * .65f);
                // Points climb from y 0.4 to 3.15, and the z extent is squashed to 55 percent.
                points[pointIndex] = new Vector3(-.12f + Mathf.Cos(angle) * width, .4f + t * 2.75f, Mathf.Sin(angle) * width * .55f);
            }
            current.SetPositions(points);
        }
        // Intensity sits between 0.35 and 0.55 at rest and gains up to 2 more at full pulse.
        if (abyssLight) { abyssLight.enabled = effects; abyssLight.intensity = .45f + Mathf.Sin(time * 1.6f) * .1f + pulse * 2; }
    }
    }
}
