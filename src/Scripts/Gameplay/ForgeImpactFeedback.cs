/*
 * Builds spark, ember and elemental particle systems, a lightning line, a point light and a text
 * callout as children, and tunes them once in Initialize. Burst and RelicBurst then emit particles
 * at the room's strike contact and set the shared pulse, arcLife and calloutTime values. Update
 * fades the light, runs the callout and hides the arc from those values, and Clear resets them.
 * Initialize must run before either burst method, because both read the room and the created
 * components.
 */
using System;
using UnityEngine;

/// <summary>Bounded pooled sparks, embers, collision light and callout for the forge.</summary>
public sealed class ForgeImpactFeedback : MonoBehaviour
{
    /// <summary>
    /// A fixed seed means every Range draw, and so each burst's shape, repeats in the same order
    /// for each new component.
    /// </summary>
    private readonly System.Random random = new(6148);
    private GPT6ForgeRoom room;
    private ParticleSystem hot;
    private ParticleSystem embers;
    private ParticleSystem elemental;
    private LineRenderer lightning;
    /// <summary>
    /// Seconds the lightning line stays visible. RelicBurst sets it to .12 and Update counts it
    /// down.
    /// </summary>
    private float arcLife;
    private Light contactLight;
    private TextMesh callout;
    private Material sparkMaterial;
    /// <summary>
    /// Light intensity. Burst sets 8 or 2.5, and Update lowers it by 48 per second, so 8 fades out
    /// in about 0.17 s.
    /// </summary>
    private float pulse;
    private bool openingCallout;
    private Vector3 calloutOrigin;
    /// <summary>
    /// Starts past the .85 s callout span, so the callout stays hidden until a great strike resets
    /// it to 0.
    /// </summary>
    private float calloutTime = 10f;

    /// <summary>The live spark and ember particle count.</summary>
    public int LiveParticles => (hot != null ? hot.particleCount : 0) + (embers != null ? embers.particleCount : 0);
    /// <summary>Most recent deterministic strike burst count preview.</summary>
    public int LastBurstCount { get; private set; }

    /// <summary>
    /// Maps NextDouble's [0,1) onto [min,max). For example, Range(.9f,3.3f) with a draw of 0.5
    /// gives 2.1.
    /// </summary>
    private float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }

    public void Initialize(GPT6ForgeRoom source)
    {
        room = source;
        // Working on a copy keeps the shared asset unchanged. OnDestroy destroys this copy.
        var original = room.strikeSparks.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        sparkMaterial = new Material(original);
        sparkMaterial.name = "Forge spark glow (runtime)";
        // A colour value above 1 makes the sparks read as glowing where the shader exposes that
        // property.
        if (sparkMaterial.HasProperty("_BaseColor")) sparkMaterial.SetColor("_BaseColor", Color.white * 2f);
        // Caps of 256, 128 and 96 bound the pool sizes. Gravity differs so the streaks fall faster
        // than the embers.
        hot = Create("Hot steel streaks", 256, 0.7f, ParticleSystemRenderMode.Stretch);
        embers = Create("Cooling ember grains", 128, 0.5f, ParticleSystemRenderMode.Billboard);
        elemental = Create("Relic elemental burst", 96, 0.12f, ParticleSystemRenderMode.Billboard);
        // With the fire gradient off, the elemental particles keep the element tint set by
        // RelicBurst.
        var noEmbers = elemental.colorOverLifetime; noEmbers.enabled = false;
        var arcObject = new GameObject("Lightning afterstrike");
        arcObject.transform.SetParent(transform, false);
        lightning = arcObject.AddComponent<LineRenderer>();
        lightning.sharedMaterial = sparkMaterial;
        lightning.useWorldSpace = true;
        lightning.startWidth = 0.014f; lightning.endWidth = 0.003f; lightning.enabled = false;
        var flashObject = new GameObject("Forge contact flash");
        flashObject.transform.SetParent(transform, false);
        contactLight = flashObject.AddComponent<Light>();
        contactLight.type = LightType.Point; contactLight.color = new Color(1f, .47f, .1f);
        // The light stays dark until a burst raises pulse.
        contactLight.range = 1.7f; contactLight.shadows = LightShadows.None; contactLight.intensity = 0f;
        var calloutObject = new GameObject("Great success impact callout");
        calloutObject.transform.SetParent(transform, false);
        callout = calloutObject.AddComponent<TextMesh>();
        callout.font = room.anvilDisplay.worldFont; callout.fontSize = 96; callout.characterSize = .0025f;
        callout.anchor = TextAnchor.MiddleCenter; callout.alignment = TextAlignment.Center;
        calloutObject.GetComponent<MeshRenderer>().sharedMaterial = room.anvilDisplay.worldTextMaterial;
        // The callout stays hidden until a great success shows it.
        calloutObject.SetActive(false);
    }

    private ParticleSystem Create(string name, int cap, float gravity, ParticleSystemRenderMode mode)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(transform, false);
        var particle = gameObject.AddComponent<ParticleSystem>();
        // The system stops and clears before setup. Because emission is disabled below, particles
        // only appear through Emit calls.
        particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particle.main;
        main.loop = true; main.playOnAwake = false; main.duration = 2f; main.maxParticles = cap;
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.gravityModifier = gravity;
        // Always simulating lets particles finish even when off screen.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emission = particle.emission; emission.enabled = false;
        var shape = particle.shape; shape.enabled = false;
        var color = particle.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // Colour runs pale yellow, to orange at 27% of life, to dark red. Alpha fades to 0 at the
        // end.
        gradient.SetKeys(new[] { new GradientColorKey(new Color(1f,.96f,.63f),0f), new GradientColorKey(new Color(1f,.42f,.06f),.27f), new GradientColorKey(new Color(.6f,.08f,.005f),1f) },
                         new[] { new GradientAlphaKey(1f,0f), new GradientAlphaKey(.9f,.45f), new GradientAlphaKey(0f,1f) });
        color.color = gradient;
        var size = particle.sizeOverLifetime; size.enabled = true;
        // The size multiplier goes from 1 to .65 at 60% of life, then to 0.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0,1), new Keyframe(.6f,.65f), new Keyframe(1,0)));
        var collision = particle.collision; collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World; collision.mode = ParticleSystemCollisionMode.Collision3D;
        // Particles bounce only off static world colliders, at low quality with a 32-shape cache.
        collision.quality = ParticleSystemCollisionQuality.Low; collision.enableDynamicColliders = false; collision.maxCollisionShapes = 32;
        collision.bounce = .25f; collision.dampen = .45f; collision.lifetimeLoss = .25f;
        var renderer = gameObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = sparkMaterial; renderer.renderMode = mode;
        renderer.lengthScale = 1.3f; renderer.velocityScale = .018f; renderer.minParticleSize = .001f; renderer.maxParticleSize = .09f;
        // Only the stretched streak system gets short trails, on 30% of its particles.
        if (mode == ParticleSystemRenderMode.Stretch)
        {
            var trails = particle.trails; trails.enabled = true; trails.ratio = 0.3f;
            trails.lifetime = new ParticleSystem.MinMaxCurve(.09f); trails.minVertexDistance = .025f;
            trails.dieWithParticles = true; trails.widthOverTrail = new ParticleSystem.MinMaxCurve(.32f);
            renderer.trailMaterial = sparkMaterial;
        }
        particle.Play();
        return particle;
    }

    /// <summary>Emits exact branch-specific particles from the contact point every call.</summary>
    public void Burst(ForgeStrikeResult result)
    {
        bool great = result.outcome == ForgeOutcome.GreatSuccess;
        // Destroyed is checked before Success. Totals: great gives 76+24=100, destroyed 36+10=46,
        // success 38+10=48, otherwise 24+10=34.
        int hotCount = great ? 76 : result.destroyed ? 36 : result.outcome == ForgeOutcome.Success ? 38 : 24;
        int emberCount = great ? 24 : 10;
        LastBurstCount = hotCount + emberCount;
        Vector3 at = room.strikeContact.position + Vector3.up * .018f;
        for (int i = 0; i < hotCount; i++)
        {
            // The angle covers a full circle. Scaling z by .75 flattens the ring into an ellipse,
            // and great strikes widen the speed range.
            float angle = Range(0f, Mathf.PI * 2f), speed = Range(.9f, great ? 4.8f : 3.3f);
            var parameters = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(Mathf.Cos(angle) * speed, Range(.7f, great ? 3.8f : 2.5f), Mathf.Sin(angle) * speed * .75f),
                startLifetime = Range(.24f,.7f), startSize = Range(.008f,.021f), startColor = Color.white
            };
            hot.Emit(parameters, 1);
        }
        for (int i = 0; i < emberCount; i++)
        {
            var parameters = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(Range(-.9f,.9f), Range(.8f,2.2f), Range(-.7f,.7f)),
                startLifetime = Range(.55f,1.2f), startSize = Range(.009f,.022f), startColor = new Color(1f,.7f,.22f)
            };
            embers.Emit(parameters, 1);
        }
        // This resets the orange colour that RelicBurst may have replaced with an element tint.
        contactLight.transform.position = at + Vector3.up * .08f; contactLight.color = new Color(1f, .47f, .1f);
        pulse = great ? 8f : 2.5f;
        if (great)
        {
            calloutTime = 0f;
            calloutOrigin = at + Vector3.up * .27f;
            // Whether the start screen is active picks both the text here and the colour index in
            // UpdateCallout.
            openingCallout = room.StartScreenActive;
            callout.text = openingCallout ? GPT6ForgeRoom.StartLabel : ForgeLocalization.T("ui.c74ae8c3fa");
            callout.gameObject.SetActive(true);
            // Running it at once places the callout before its first visible frame.
            UpdateCallout();
        }
    }

    private void Update()
    {
        // This skips work until Initialize has created the components.
        if (contactLight == null) return;
        pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 48f);
        contactLight.intensity = pulse;
        calloutTime += Time.deltaTime; UpdateCallout();
        arcLife = Mathf.Max(0f, arcLife - Time.deltaTime);
        lightning.enabled = arcLife > 0f;
    }

    /// <summary>Emits exact loadout-provided elemental particles and a short tinted lightning path.</summary>
    public void RelicBurst(string id)
    {
        var element = ForgeReworkRules.Element(id);
        // An id with no element emits nothing and leaves the light unchanged.
        if (element == ForgeElement.None) return;
        var at = room.strikeContact.position + Vector3.up * .025f;
        var color = ForgeReworkRules.Tint(element) * 1.6f;
        for (int i = 0; i < 20; i++)
        {
            // Twenty particles sit 18 degrees apart in an even ring.
            float angle = i * Mathf.PI * 2f / 20f;
            // Water spreads out faster (1.3) with almost no lift. Other elements spread at .45 and
            // rise randomly. Earth uses larger particles.
            bool falling = element == ForgeElement.Water;
            var parameters = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(Mathf.Cos(angle) * (falling ? 1.3f : .45f), falling ? .05f : Range(.25f,1.1f), Mathf.Sin(angle) * .65f),
                startLifetime = Range(.25f,.6f), startSize = element == ForgeElement.Earth ? .045f : .016f, startColor = color
            };
            elemental.Emit(parameters, 1);
        }
        if (element == ForgeElement.Lightning)
        {
            lightning.positionCount = 7;
            // This draws a zigzag: x steps from -.21 to .21, y alternates .03 and .13, and z
            // cycles -.04, 0, .04.
            for (int i = 0; i < 7; i++) lightning.SetPosition(i, at + new Vector3((i - 3) * .07f, i % 2 == 0 ? .03f : .13f, ((i % 3) - 1) * .04f));
            lightning.startColor = Color.white; lightning.endColor = color; arcLife = .12f; lightning.enabled = true;
        }
        // Max keeps a stronger strike flash. The light takes the element tint until the next
        // Burst.
        pulse = Mathf.Max(pulse, 3.5f); contactLight.color = color;
    }

    private void UpdateCallout()
    {
        if (calloutTime >= .85f) { callout.gameObject.SetActive(false); return; }
        // t goes from 0 to 1 over the .85 s display.
        float t = calloutTime / .85f;
        // The callout is held at a fixed viewport spot .45 in front of the camera, drifting up by
        // .025, and faces the camera by copying its rotation.
        callout.transform.position = room.view.ViewportToWorldPoint(new Vector3(.49f,.445f + t * .025f,.45f));
        callout.transform.rotation = room.view.transform.rotation;
        // Pop: Clamp01(t*5) reaches 1 at t=.2. The sine peaks at t=.1 with scale 1.28, then
        // returns to 1.
        callout.transform.localScale = Vector3.one * (1f + .28f * Mathf.Sin(Mathf.Clamp01(t*5)*Mathf.PI));
        // Alpha (1-t)*3 stays at 1 until t=2/3, about .57 s, then fades to 0 by t=1.
        var color = ForgeAnvilDisplay.OutcomeColor(openingCallout ? 3 : 4); color.a = Mathf.Clamp01((1-t)*3); callout.color = color;
    }

    /// <summary>Clears every active spark, ember, arc and flash.</summary>
    public void Clear()
    {
        // Null checks let Clear run safely before Initialize.
        if (hot != null) hot.Clear(); if (embers != null) embers.Clear(); if (elemental != null) elemental.Clear();
        // A calloutTime of 10 makes the next UpdateCallout keep the text hidden.
        arcLife = 0f; pulse = 0f; calloutTime = 10f;
        if (contactLight != null) contactLight.intensity = 0f;
        if (callout != null) callout.gameObject.SetActive(false);
    }
    private void OnDestroy() { if (sparkMaterial != null) Destroy(sparkMaterial); }
}
