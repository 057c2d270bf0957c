/*
 * Runs its own clock to animate a tree-themed model. Update advances the clock while
 * animationEnabled and ages the burst on every frame. Sample then poses crowns, petals and orbits
 * around rest poses that Ensure captures once, feeds shader properties and rebuilds the 40-point
 * life-stream lines. Awaken restarts the burst and the leaf particles and counts awakenings;
 * ResetPresentation, run on each enable, returns to clock 0 with no burst. workbenchMode scales
 * most sway down to a quarter, and grade picks stream shape and width.
 */
using UnityEngine;

namespace ForgeTax.WorldTree
{
    public sealed class WorldTreeRig : MonoBehaviour
{
    public int grade; public string displayName;
    public Transform[] crowns = System.Array.Empty<Transform>();
    public Transform[] petals = System.Array.Empty<Transform>();
    public Transform[] orbits = System.Array.Empty<Transform>();
    public Renderer[] surfaces = System.Array.Empty<Renderer>();
    public LineRenderer[] lifeStreams = System.Array.Empty<LineRenderer>();
    public Transform grip, contact; public float height;
    public ParticleSystem pollen, leafBurst;
    public bool animationEnabled = true, fxEnabled = true, workbenchMode;
    /// <summary>
    /// An age of 99 means long past any burst; power is 0 once age reaches 1.7.
    /// </summary>
    public float BurstAge { get; private set; } = 99;
    private float clock;
    private Quaternion[] crownRest, petalRest, orbitRest;
    private Vector3[] crownPosition, petalPosition;
    /// <summary>
    /// One buffer shared by all streams and reused every frame; Sample always fills all 40 points.
    /// </summary>
    private readonly Vector3[] streamPoints = new Vector3[40];
    private MaterialPropertyBlock block;
    private bool ready;
    private static readonly int LifeTime = Shader.PropertyToID("_LifeTime");
    private static readonly int Pulse = Shader.PropertyToID("_Pulse");
    public int AwakeningCount { get; private set; }
    private void Awake() => Ensure();
    /// <summary>
    /// Every enable restarts from a clean pose and clears leaf particles.
    /// </summary>
    private void OnEnable() { Ensure(); ResetPresentation(); }
    private void Ensure()
    {
        if (ready) return; block = new MaterialPropertyBlock();
        crownRest = new Quaternion[crowns.Length]; crownPosition = new Vector3[crowns.Length];
        petalRest = new Quaternion[petals.Length]; petalPosition = new Vector3[petals.Length];
        orbitRest = new Quaternion[orbits.Length];
        for (int i = 0; i < crowns.Length; i++) if (crowns[i]) { crownRest[i] = crowns[i].localRotation; crownPosition[i] = crowns[i].localPosition; }
        for (int i = 0; i < petals.Length; i++) if (petals[i]) { petalRest[i] = petals[i].localRotation; petalPosition[i] = petals[i].localPosition; }
        for (int i = 0; i < orbits.Length; i++) if (orbits[i]) orbitRest[i] = orbits[i].localRotation;
        ready = true;
    }
    /// <summary>
    /// BurstAge keeps growing while animation is paused, so a burst still decays with the clock
    /// frozen.
    /// </summary>
    private void Update() { if (animationEnabled) clock += Time.deltaTime; BurstAge += Time.deltaTime; Sample(clock, BurstAge); }
    /// <summary>
    /// Burst age and the count always reset and increase; only the particle replay depends on
    /// fxEnabled. Stopping and clearing before Play restarts a burst that is already running.
    /// </summary>
    public void Awaken() { Ensure(); BurstAge = 0; AwakeningCount++; if (fxEnabled && leafBurst) { leafBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); leafBurst.Play(); } }
    public void ResetPresentation() { Ensure(); clock = 0; BurstAge = 99; if (leafBurst) leafBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); Sample(0, 99); }
    /// <summary>
    /// Sampling right away makes the shader pulse and line visibility match the new flag without
    /// waiting for Update.
    /// </summary>
    public void SetEffects(bool value) { fxEnabled = value; if (pollen) { if (value) pollen.Play(); else pollen.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); } if (!value && leafBurst) leafBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); Sample(clock, BurstAge); }
    public void Sample(float time, float age = 99)
    {
        Ensure();
        // Power peaks at 1 at age 0.16, then decays as exp(-3(age-0.16)).
        float power = age < 1.7f ? Mathf.Sin(Mathf.Clamp01(age / .16f) * Mathf.PI * .5f) * Mathf.Exp(-Mathf.Max(0, age - .16f) * 3) : 0;
        // Workbench mode scales most sway terms to a quarter; crown yaw is left unscaled.
        float scale = workbenchMode ? .25f : 1;
        for (int i = 0; i < crowns.Length; i++) if (crowns[i])
        {
            crowns[i].localRotation = crownRest[i] * Quaternion.Euler(Mathf.Sin(time * .8f + i) * 1.6f * scale, Mathf.Sin(time * .57f + i) * 1.2f, Mathf.Sin(time * .9f + i * 1.7f) * (1.1f + power * 4) * scale);
            crowns[i].localPosition = crownPosition[i] + Vector3.up * (Mathf.Sin(time + i) * .008f + power * .025f) * scale;
        }
        for (int i = 0; i < petals.Length; i++) if (petals[i])
        {
            petals[i].localRotation = petalRest[i] * Quaternion.Euler((Mathf.Sin(time * 1.3f + i) * .8f + power * 8) * scale, 0, 0);
            // Petal positions go back to rest on every sample.
            petals[i].localPosition = petalPosition[i];
        }
        // Orbits spin continuously, even indices at 9°/s and odd ones at -7°/s, plus up to 12°
        // extra at full burst.
        for (int i = 0; i < orbits.Length; i++) if (orbits[i]) orbits[i].localRotation = orbitRest[i] * Quaternion.AngleAxis(time * (i % 2 == 0 ? 9 : -7) + power * 12, Vector3.up);
        foreach (var renderer in surfaces) if (renderer)
        {
            renderer.GetPropertyBlock(block); block.SetFloat(LifeTime, time);
            // The pulse breathes by ±9 percent. A full burst multiplies it by 4 for grade 18 and
            // up, or by 2.5 below that; it is 0 when effects are off.
            block.SetFloat(Pulse, fxEnabled ? (1 + Mathf.Sin(time * 1.8f) * .09f) * (1 + power * (grade >= 18 ? 3 : 1.5f)) : 0); renderer.SetPropertyBlock(block);
        }
        for (int stream = 0; stream < lifeStreams.Length; stream++)
        {
            var line = lifeStreams[stream]; if (!line) continue; line.enabled = fxEnabled;
            // Each stream gets its own speed and a 2.1 rad phase offset, so the streams never line
            // up.
            float phase = time * (.22f + stream * .08f) + stream * 2.1f;
            for (int i = 0; i < 40; i++)
            {
                float t = i / 39f, angle = phase + t * 6.3f;
                // Grades 14 and 16 draw a widening cone. The radius grows with t² from 0.045 to
                // 0.365 (grade 14) or 0.565 (grade 16), starting at height - 0.49.
                if (grade == 14 || grade == 16)
                {
                    float coneReach = grade == 16 ? .52f : .32f;
                    float radius = .045f + t * t * coneReach;
                    streamPoints[i] = new Vector3(Mathf.Cos(angle) * radius, height - .49f + t * (grade == 16 ? .85f : .56f) + Mathf.Sin(t * Mathf.PI) * .1f, Mathf.Sin(angle) * radius);
                }
                else
                {
                    // Other grades bulge in the middle. At grade 10 the radius is 0.1 at the ends
                    // and 0.68 midway before burst scaling, and the stream rises from 0.4 to
                    // height - 0.2.
                    float radius = (.1f + Mathf.Sin(t * Mathf.PI) * (.19f + grade * .039f)) * (1 + power * .18f);
                    streamPoints[i] = new Vector3(Mathf.Cos(angle) * radius, .4f + t * (height - .6f), Mathf.Sin(angle) * radius);
                }
            }
            line.SetPositions(streamPoints); line.widthMultiplier = (.002f + grade * .0002f) * (1 + power * 2);
            // Cone grades replace the grade-based width with 0.01 or 0.014, multiplied by up to
            // 2.5 at full burst.
            if (grade == 14 || grade == 16) line.widthMultiplier = (grade == 14 ? .01f : .014f) * (1 + power * 1.5f);
        }
    }
    /// <summary>
    /// Disabling stops and clears both particle systems, so nothing lingers while the model is
    /// hidden.
    /// </summary>
    private void OnDisable() { if (pollen) pollen.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (leafBurst) leafBurst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
    }
}
