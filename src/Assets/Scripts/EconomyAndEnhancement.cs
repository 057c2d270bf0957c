/*
 * Defines forge balance data and its derived numbers, a snapshot of each strike's result, and the
 * scene and screen effect shown while a fever runs. ForgeEnhancementBalance turns an authored
 * grade row into five integer permille weights. It also computes a sword's value by grade, steps
 * grades by outcome, and formats outcome labels and money. ForgeStrikeResult records one strike
 * from the sword's state once that state has been updated. ForgeFeverPresentation subscribes to
 * the room's StrikeResolved event in Initialize, then reads the sword's fever timestamps in every
 * Update and on each strike. It drives particles, coils, a light, audio, camera values and screen
 * overlays from the derived age and envelope.
 */
using System;
using UnityEngine;
using System.Globalization;

/// <summary>
/// Authored balance for grades 0..maxGrade. Enhancement uses integer permille weights so
/// every forge result is reproducible and probability changes are easy to audit.
/// </summary>
[CreateAssetMenu(menuName = "ForgeTax/Enhancement balance")]
public sealed class ForgeEnhancementBalance : ScriptableObject
{
    /// <summary>
    /// Value at grade 0; ValueAt multiplies it by the grade factor once per grade.
    /// </summary>
    [Min(1)]
    public double baseValue = 320;
    /// <summary>
    /// Per-grade growth factor; ValueAt never lets the effective factor drop below 1, so value
    /// never shrinks as grade rises.
    /// </summary>
    [Min(1)]
    public float gradeMultiplier = 1.5f;
    /// <summary>
    /// Highest grade; GetChances, ValueAt and GradeAfter all clamp grades to 0..maxGrade.
    /// </summary>
    [Range(1, 50)]
    public int maxGrade = 50;
    /// <summary>
    /// Probability rows indexed by grade, so GetChances needs at least maxGrade + 1 entries when
    /// the relic deck is off.
    /// </summary>
    public ForgeChanceRow[] rows;
    [Min(1)]
    public double openingQuota = 1800;
    /// <summary>
    /// When true, GetChances ignores rows, grade bounds and modifiers and returns
    /// ForgeEconomy.Chances instead.
    /// </summary>
    public bool useRelicDeck = true;

    /// <summary>
    /// Converts the row for the clamped grade into five permille weights that total exactly 1000,
    /// or throws. Destruction at index 0 is fixed from its percent. The other four split the rest
    /// in proportion to their bonus-scaled percents, and largest-remainder rounding settles the
    /// leftover units.
    /// </summary>
    public ForgeChances GetChances(int grade, ForgeProbabilityModifiers modifiers = default)
    {
        if (useRelicDeck) return ForgeEconomy.Chances(grade, new ForgeCampaign(), 1, false);
        if (rows == null || rows.Length < maxGrade + 1) throw new InvalidOperationException("Missing grade probability table.");
        float[] percent = rows[Mathf.Clamp(grade, 0, maxGrade)].Values();
        // Only the first five entries are checked and used; any NaN, infinite or negative percent
        // fails the whole lookup rather than being clamped.
        for (int i = 0; i < 5; i++)
            if (float.IsNaN(percent[i]) || float.IsInfinity(percent[i]) || percent[i] < 0) throw new InvalidOperationException("Invalid forge probability.");
        // Destruction is clamped to 0..100 percent, so a row above 100 leaves nothing for the
        // other outcomes.
        double destroy = Math.Clamp(percent[0], 0f, 100f);
        // Modifiers deliberately do not become undocumented automatic Destruction relief: no nonzero destruction is scaled and no below-0.1 % remainder is moved.
        float successBonus = SafeBonus(modifiers.successWeightBonusPercent), greatBonus = SafeBonus(modifiers.greatSuccessWeightBonusPercent);
        // A bonus scales its weight proportionally, e.g. a weight of 40 with a +25 bonus becomes
        // 50. Because the shares are renormalised below, the gain comes out of the other
        // non-destruction outcomes, not out of destruction.
        percent[3] *= 1f + successBonus / 100f;
        percent[4] *= 1f + greatBonus / 100f;
        double remaining = (double)percent[1] + percent[2] + percent[3] + percent[4];
        // Percent to permille, with halves rounded away from zero: 1.25 % becomes 12.5 and then
        // 13.
        int destroyPermille = (int)Math.Round(destroy * 10.0, MidpointRounding.AwayFromZero);
        double[] permille = new double[5];
        permille[0] = destroyPermille;
        // If every non-destruction weight is zero, the whole remainder goes to index 2 so the
        // table still totals 1000.
        if (remaining <= 0) permille[2] = 1000 - destroyPermille;
        else for (int i = 1; i < permille.Length; i++) permille[i] = (1000 - destroyPermille) * percent[i] / remaining;
        int[] rounded = new int[permille.Length];
        double[] fraction = new double[permille.Length];
        int total = 0;
        // Floors each share; the 1e-8 nudge keeps a value that should be whole but sits just under
        // it, such as 249.99999999, from losing a unit.
        for (int i = 0; i < permille.Length; i++) { rounded[i] = (int)Math.Floor(permille[i] + 1e-8); fraction[i] = permille[i] - rounded[i]; total += rounded[i]; }
        // Hands out missing units one at a time to the largest fractional parts. Index 0 is never
        // picked, so destruction stays exactly as converted. A picked entry's fraction becomes -1,
        // so it gets at most one extra, and ties go to the lower index. Example: weights 1, 1, 1,
        // 0 at indices 1..4 with no destruction give 333.33 three times; the floors sum to 999 and
        // index 1 takes the last unit, giving 334, 333, 333, 0.
        while (total < 1000)
        {
            int best = 1;
            for (int i = 2; i < fraction.Length; i++) if (fraction[i] > fraction[best]) best = i;
            rounded[best]++; fraction[best] = -1; total++;
        }
        // The loop only exits at 1000 or above, so reaching this means the floored shares already
        // exceeded 1000.
        if (total != 1000) throw new InvalidOperationException("Forge probability rounding overflow.");
        return new ForgeChances(rounded);
    }
    /// <summary>
    /// Non-finite bonuses count as zero and the rest are clamped to 0..100000, so a negative bonus
    /// cannot lower a weight.
    /// </summary>
    private static float SafeBonus(float bonus) { return float.IsNaN(bonus) || float.IsInfinity(bonus) ? 0 : Mathf.Clamp(bonus, 0f, 100000f); }
    /// <summary>
    /// Value is baseValue × factor^grade, rounded to a whole number with halves away from zero and
    /// capped at 1e100. Example: baseValue 320, multiplier 1.5 and grade 2 give 320 × 2.25 = 720.
    /// </summary>
    public double ValueAt(int grade, float multiplierBonus = 0)
    {
        // A non-finite multiplierBonus is ignored, and the combined factor is held at 1 or more.
        double factor = Math.Max(1f, gradeMultiplier + (float.IsNaN(multiplierBonus) || float.IsInfinity(multiplierBonus) ? 0f : multiplierBonus));
        double raw = baseValue * Math.Pow(factor, Mathf.Clamp(grade, 0, maxGrade));
        // NaN yields 0 instead of spreading into money math.
        return double.IsNaN(raw) ? 0 : Math.Round(Math.Min(raw, 1e100), 0, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// GreatSuccess climbs two grades, Success one and Damage drops one; every other outcome keeps
    /// the grade. The result is clamped, so grade 49 with GreatSuccess and maxGrade 50 ends at 50,
    /// and Damage at grade 0 stays at 0.
    /// </summary>
    public int GradeAfter(int grade, ForgeOutcome outcome)
    {
        int value = grade;
        switch (outcome)
        {
            case ForgeOutcome.GreatSuccess: value += 2; break;
            case ForgeOutcome.Success: value += 1; break;
            case ForgeOutcome.Damage: value -= 1; break;
            default: value += 0; break;
        }
        return Mathf.Clamp(value, 0, maxGrade);
    }
    /// <summary>
    /// Returns a localized label per outcome; GreatSuccess and any unlisted value share the default
    /// key.
    /// </summary>
    public static string Label(ForgeOutcome outcome)
    { switch (outcome) { case ForgeOutcome.Success: return ForgeLocalization.T("ui.23b6441130"); case ForgeOutcome.Hold: return ForgeLocalization.T("ui.bb3ad48c0b"); case ForgeOutcome.Damage: return ForgeLocalization.T("ui.ea06c739f7"); case ForgeOutcome.Destruction: return ForgeLocalization.T("ui.3956478e26"); default: return ForgeLocalization.T("ui.4f1a07cbb0"); } }
    /// <summary>
    /// Formats money with invariant digits; negative amounts show as 0.
    /// </summary>
    public static string Money(double value)
    {
        value = Math.Max(0d, value);
        // English abbreviates only from a billion upward: 2.5e9 prints as 2.5B and 3e12 as 3T,
        // while 1e15 or more switches to scientific notation.
        if (ForgeLocalization.IsEnglish && value >= 1e9)
        {
            if (value < 1e12) return (value / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "B";
            if (value < 1e15) return (value / 1e12).ToString("0.##", CultureInfo.InvariantCulture) + "T";
            return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
        }
        // Below 1e9 every language prints grouped digits, e.g. 1234567 as 1,234,567.
        if (value < 1e9) return value.ToString("N0", CultureInfo.InvariantCulture);
        // Other languages count in 억 (1e8) and 조 (1e12) units, so 2.5e9 prints as 25억; scientific
        // notation starts at 1e16.
        if (value < 1e12) return (value / 1e8).ToString("0.##", CultureInfo.InvariantCulture) + "억";
        if (value < 1e16) return (value / 1e12).ToString("0.##", CultureInfo.InvariantCulture) + "조";
        return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Immutable record of one strike. Grade, value, streaks, the destroyed flag and procs are read
/// from the sword at construction, so it must be built after the strike has been applied. Only the
/// before values, chances and effects text are passed in.
/// </summary>
public readonly struct ForgeStrikeResult
{
    public readonly ForgeOutcome outcome;
    public readonly int swordSerial;
    public readonly int gradeBefore, gradeAfter, streak;
    public readonly double valueBefore, valueAfter;
    public readonly ForgeChances chances;
    public readonly bool destroyed;
    public readonly ForgeProc[] procs;
    public readonly string effects;
    public readonly int successStreak;
    public ForgeStrikeResult(GPT6Sword sword, ForgeOutcome outcome, int before, double valueBefore, ForgeChances chances, string effects = "")
    {
        // The sword's procs are taken as an array at construction, so the result keeps the procs
        // present at that moment.
        procs = sword.effects.procs.ToArray();
        this.outcome = outcome; swordSerial = sword.serial; gradeBefore = before; gradeAfter = sword.grade; streak = sword.resultStreak;
        this.valueBefore = valueBefore; valueAfter = sword.value; this.chances = chances; destroyed = sword.broken; this.effects = effects; successStreak = sword.effects.successStreak;
    }
}

/// <summary>Final fever skin. The authored gameplay layer owns the state machine;
/// this overlay merely interprets that timestamped state for every clock.</summary>
[DefaultExecutionOrder(-40)]
public sealed class ForgeFeverPresentation : MonoBehaviour
{
    /// <summary>
    /// Set by Initialize; Update and OnGUI do nothing until it is assigned.
    /// </summary>
    private GPT6ForgeRoom room;
    /// <summary>
    /// Sword and fever start time currently shown; a change in either one restarts the opening in
    /// RefreshClock.
    /// </summary>
    private GPT6Sword tracked;
    private float trackedStart;
    /// <summary>
    /// Seconds into the current fever as given by ForgeReworkRules. Every animation here is driven
    /// by it, so the visuals follow the shared timestamp rather than summed frame time.
    /// </summary>
    private float age;
    /// <summary>
    /// Fever envelope for the current age; at zero the effect stays active but its visuals are
    /// hidden or cleared.
    /// </summary>
    private float amount;
    /// <summary>
    /// Kick set to 1 on start and on each fever hit, decaying to 0 within 0.2 s.
    /// </summary>
    private float impact;
    /// <summary>
    /// Fractional particles carried between frames, so emission keeps pace with time rather than
    /// frame count.
    /// </summary>
    private float emissionDebt;
    /// <summary>
    /// Alpha of the full-screen tint, raised by starts, hits and beats.
    /// </summary>
    private float screenFlash;
    private bool active;
    private ParticleSystem sparks;
    private ParticleSystem motes;
    /// <summary>
    /// Copy of the strike spark material, shared by both particle systems and the coils; destroyed
    /// in OnDestroy.
    /// </summary>
    private Material particles;
    private GUIStyle announcement;
    /// <summary>
    /// Font whose announcement glyphs were last prerendered in Update.
    /// </summary>
    private Font warmedFont;
    private string warmedAnnouncement;
    private Light radiance;
    private AudioSource voice;
    private Texture2D ray;
    /// <summary>
    /// Last beat index seen; -1 forces the next Update to register a new beat.
    /// </summary>
    private int beat = -1;
    private readonly LineRenderer[] coils = new LineRenderer[3];
    /// <summary>
    /// Holds 49 points per coil, matching positionCount and the j / 48 spacing in Update.
    /// </summary>
    private readonly Vector3[] coilPoints = new Vector3[49];
    /// <summary>
    /// Fixed seed, so the particle scatter follows the same sequence each time this component is
    /// created.
    /// </summary>
    private readonly System.Random random = new System.Random(91538);

    public bool Visible { get { return active; } }
    public float VisualAge { get { return age; } }
    public float Envelope { get { return amount; } }
    public AudioSource FeverVoice { get { return voice; } }
    public int LiveParticles { get { return (sparks ? sparks.particleCount : 0) + (motes ? motes.particleCount : 0); } }
    /// <summary>
    /// Counts fever starts detected by RefreshClock; FeverHitCount counts strikes that landed while
    /// the envelope was above zero.
    /// </summary>
    public int StartCount { get; private set; }
    public int FeverHitCount { get; private set; }

    /// <summary>
    /// Must be called before the effect can run: it subscribes to strikes and builds every owned
    /// object under this transform. The material is cloned first because CreateParticles and the
    /// coils assign it.
    /// </summary>
    public void Initialize(GPT6ForgeRoom source)
    {
        room = source;
        room.StrikeResolved += Hit;
        particles = new Material(room.strikeSparks.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        // Forces a white base colour where the shader has one, so per-particle and per-line
        // colours show as given.
        if (particles.HasProperty("_BaseColor")) particles.SetColor("_BaseColor", Color.white);
        sparks = CreateParticles("Fever / prismatic shrapnel", 384, ParticleSystemRenderMode.Stretch);
        motes = CreateParticles("Fever / rising embers", 192, ParticleSystemRenderMode.Billboard);
        for (int i = 0; i < coils.Length; i++)
        {
            var orbit = new GameObject("Fever / orbit " + i);
            orbit.transform.SetParent(transform, false);
            LineRenderer line = orbit.AddComponent<LineRenderer>();
            line.sharedMaterial = particles;
            line.positionCount = 49;
            line.useWorldSpace = true;
            line.loop = false;
            line.widthMultiplier = 0.008f;
            // Coils start hidden; Update enables them only while the envelope is above zero.
            line.enabled = false;
            coils[i] = line;
        }
        var flash = new GameObject("Fever / rainbow room flash");
        flash.transform.SetParent(transform, false);
        radiance = flash.AddComponent<Light>();
        radiance.type = LightType.Point;
        radiance.shadows = LightShadows.None;
        radiance.range = 1.65f;
        // Stays dark until Update drives its intensity from the envelope.
        radiance.intensity = 0f;
        var audioObject = new GameObject("Fever / overdrive audio");
        audioObject.transform.SetParent(transform, false);
        voice = audioObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.loop = false;
        // Fully 2D, so the fever sound plays at the same level wherever the camera is.
        voice.spatialBlend = 0f;
        voice.volume = 0.72f;
        voice.priority = 32;
        // The clip may be absent; RefreshClock skips playback when it is null.
        voice.clip = Resources.Load<AudioClip>("Forge/Audio/FeverOverdrive");
        ray = new Texture2D(64, 8, TextureFormat.RGBA32, false);
        ray.wrapMode = TextureWrapMode.Clamp;
        // Builds a soft streak for the OnGUI rays. Alpha follows a sine along x, zero at both ends
        // and 1 in the middle. It is multiplied by a squared falloff from the centre row 3.5 that
        // reaches zero at rows 0 and 7.
        for (int x = 0; x < 64; x++)
            for (int y = 0; y < 8; y++)
            {
                float alpha = Mathf.Sin(x / 63f * Mathf.PI) * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(y - 3.5f) / 3.5f), 2f);
                ray.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        ray.Apply();
    }
    /// <summary>
    /// Creates a world-space particle system with emission and shape turned off, so particles exist
    /// only through Emit. Each particle shrinks to nothing over its life and stays opaque until
    /// halfway before fading out.
    /// </summary>
    private ParticleSystem CreateParticles(string label, int cap, ParticleSystemRenderMode mode)
    {
        var go = new GameObject(label);
        go.transform.SetParent(transform, false);
        ParticleSystem system = go.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.playOnAwake = false;
        main.loop = true;
        main.maxParticles = cap;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0.15f;
        var emission = system.emission;
        emission.enabled = false;
        var shape = system.shape;
        shape.enabled = false;
        var size = system.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
        var colors = system.colorOverLifetime;
        colors.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
        colors.color = gradient;
        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = particles;
        renderer.renderMode = mode;
        renderer.lengthScale = 1.6f;
        renderer.velocityScale = 0.018f;
        renderer.maxParticleSize = 0.12f;
        // Left playing, with loop on, so particles passed to Emit keep simulating.
        system.Play();
        return system;
    }
    /// <summary>
    /// Uniform float between min and max from the seeded generator.
    /// </summary>
    private float Random(float min, float max) { return Mathf.Lerp(min, max, (float)random.NextDouble()); }
    /// <summary>
    /// Lets a caller sync the effect at once instead of waiting for the next Update.
    /// </summary>
    public void Begin() { RefreshClock(); }
    /// <summary>
    /// Reads the fever state of the sword on the anvil and decides whether to show, start or stop
    /// the effect. Update, Hit and Begin all call it, so a start is detected by whichever runs
    /// first.
    /// </summary>
    private void RefreshClock()
    {
        GPT6Sword sword = room.OnAnvil;
        bool visible = sword && !sword.broken && !room.runComplete && room.player.working && ForgeReworkRules.FeverVisible(sword.effects, Time.time);
        // Hiding clears everything once; later calls while hidden return at once.
        if (!visible) { if (active) Clear(); return; }
        age = ForgeReworkRules.FeverAge(sword.effects, Time.time);
        // A new fever is detected by a different sword or a different start timestamp, so a fever
        // that restarts on the same sword replays the opening.
        if (!active || tracked != sword || trackedStart != sword.effects.feverStarted)
        {
            // Tutorial runs and debug-spawned swords do not earn the achievement.
            if (!room.TutorialActive && !sword.debugSpawned) ForgeAchievements.Earn("FORGE_FIRSTFRENZY", false);
            tracked = sword;
            trackedStart = sword.effects.feverStarted;
            active = true;
            StartCount++;
            beat = -1;
            impact = 1f;
            screenFlash = 0.38f;
            emissionDebt = 0f;
            if (voice.clip != null)
            {
                voice.Stop();
                // Seeks to the fever's current age, so audio stays aligned if the effect is picked
                // up late; the clamp keeps the seek just inside the clip.
                voice.time = Mathf.Clamp(age, 0f, voice.clip.length - 0.001f);
                voice.Play();
            }
            // Ducks ambience for the fever's remaining time minus 0.2 s, never less than zero.
            room.sound.DuckAmbience(Mathf.Max(0f, sword.effects.feverUntil - Time.time - 0.2f), 0.3f);
            Emit(90, true);
        }
        amount = ForgeReworkRules.FeverEnvelope(age);
    }
    /// <summary>
    /// Strike handler that refreshes first, so a strike that starts a fever is judged against the
    /// new state. It then counts and bursts only while the envelope is above zero: GreatSuccess
    /// throws 110 particles and other outcomes 72.
    /// </summary>
    private void Hit(ForgeStrikeResult result)
    {
        RefreshClock();
        if (!active || amount <= 0f) return;
        FeverHitCount++;
        impact = 1f;
        screenFlash = Mathf.Max(screenFlash, 0.32f);
        Emit(result.outcome == ForgeOutcome.GreatSuccess ? 110 : 72, true);
    }
    /// <summary>
    /// Scatters count particles along the blade's right axis around the contact point. Every third
    /// one (i % 3 == 0) goes to the mote system, so a burst of 90 gives 30 motes and 60 sparks.
    /// Bursts widen the speed, lift and size ranges.
    /// </summary>
    private void Emit(int count, bool burst)
    {
        // A tracked sword is needed for the blade orientation.
        if (!tracked) return;
        Vector3 origin = room.strikeContact.position + Vector3.up * 0.025f;
        for (int i = 0; i < count; i++)
        {
            float angle = Random(0f, Mathf.PI * 2f);
            float speed = Random(0.4f, burst ? 3.6f : 1.2f);
            // Each index shifts the colour phase by 0.073, spreading a burst across the fever
            // palette; the 1.55 gain brightens it.
            Color color = ForgeReworkRules.FeverColor(age, i * 0.073f) * 1.55f;
            var emit = new ParticleSystem.EmitParams
            {
                position = origin + tracked.steel.transform.right * Random(-0.32f, 0.32f),
                velocity = new Vector3(Mathf.Cos(angle) * speed, Random(0.35f, burst ? 2.8f : 1.4f), Mathf.Sin(angle) * speed),
                startLifetime = Random(0.15f, 0.48f),
                startSize = Random(0.009f, burst ? 0.026f : 0.017f),
                startColor = color
            };
            if (i % 3 == 0) motes.Emit(emit, 1); else sparks.Emit(emit, 1);
        }
    }
    private void Update()
    {
        if (!room) return;
        // Whenever the interface font changes, prerenders the announcement glyphs at the size and
        // style OnGUI draws them (64, bold). This way the first announcement frame need not
        // rasterize them.
        if (warmedFont != room.interfaceFont)
        {
            warmedFont = room.interfaceFont;
            warmedAnnouncement = ForgeLocalization.T("ui.frenzy");
            if (warmedFont) warmedFont.RequestCharactersInTexture(warmedAnnouncement, 64, FontStyle.Bold);
        }
        RefreshClock();
        if (!active) return;
        float dt = Time.deltaTime;
        // Impact fades at 5 per second, from 1 to 0 in 0.2 s. The flash fades at 3.5 per second,
        // so the 0.38 start flash lasts about 0.11 s.
        impact = Mathf.MoveTowards(impact, 0f, dt * 5f);
        screenFlash = Mathf.MoveTowards(screenFlash, 0f, dt * 3.5f);
        // 5.6 beats per second of fever age; each new beat raises the flash to at least 0.16 while
        // the envelope is up.
        int currentBeat = Mathf.FloorToInt(age * 5.6f);
        if (currentBeat != beat)
        {
            beat = currentBeat;
            if (amount > 0f) screenFlash = Mathf.Max(screenFlash, 0.16f);
        }
        if (amount > 0f)
        {
            // Continuous emission runs at 150 particles per second scaled by the envelope, with
            // the fraction carried over. At dt 0.016 and full envelope, 2.4 accrue, 2 are emitted
            // and 0.4 kept. At most 35 go out per frame, and the rest of a larger due is dropped.
            emissionDebt += dt * 150f * amount;
            int due = Mathf.FloorToInt(emissionDebt);
            emissionDebt -= due;
            if (due > 0) Emit(Mathf.Min(due, 35), false);
        }
        else { sparks.Clear(); motes.Clear(); screenFlash = 0f; }
        Color tint = ForgeReworkRules.FeverColor(age, 0f);
        radiance.transform.position = room.strikeContact.position + Vector3.up * 0.06f;
        radiance.color = tint;
        // Base glow plus the impact kick, with a sine flicker of ±1 at 35 radians per second of
        // age.
        radiance.intensity = amount * (2.2f + impact * 3.5f + Mathf.Sin(age * 35f));
        room.player.FeverCameraAge = age;
        // Camera power rises from 0.7 to 1.3 times the envelope as impact goes from 0 to 1.
        room.player.FeverCameraPower = amount * (0.7f + impact * 0.6f);
        Bounds bounds = tracked.steel.localBounds;
        ForgeSwordEvolution evolution = tracked.Evolution;
        bool evolved = evolution && evolution.Active;
        // With an active evolution, coils follow its current model and blade shape; otherwise they
        // wrap the steel mesh's local bounds.
        Matrix4x4 toWorld = evolved ? evolution.Current.transform.localToWorldMatrix : tracked.steel.transform.localToWorldMatrix;
        for (int i = 0; i < coils.Length; i++)
        {
            LineRenderer line = coils[i];
            line.enabled = amount > 0f;
            line.widthMultiplier = (0.007f + impact * 0.01f) * amount;
            line.startColor = ForgeReworkRules.FeverColor(age, i * 0.25f) * 1.6f;
            line.endColor = ForgeReworkRules.FeverColor(age, i * 0.25f + 0.35f) * 1.6f;
            for (int j = 0; j < 49; j++)
            {
                float along = j / 48f;
                // Each coil makes two full turns along the blade. Even coils spin at 12 and odd
                // coils at -15 radians per second, offset 2.1 radians apart.
                float turn = along * Mathf.PI * 4f + age * (i % 2 == 0 ? 12 : -15) + i * 2.1f;
                // Radius swells from 0.06 at the ends to 0.095 mid-blade and grows up to 40 % with
                // impact.
                float radius = (0.06f + 0.035f * Mathf.Sin(along * Mathf.PI)) * (1f + impact * 0.4f);
                // The fallback spans local x from 0.08 inside the min bound to 0.04 inside the max
                // bound, circling the bounds' centre in y and z.
                coilPoints[j] = evolved
                    ? toWorld.MultiplyPoint3x4(evolution.BladeLocalPoint(along, turn, radius))
                    : toWorld.MultiplyPoint3x4(new Vector3(Mathf.Lerp(bounds.min.x + 0.08f, bounds.max.x - 0.04f, along), bounds.center.y + Mathf.Sin(turn) * radius, bounds.center.z + Mathf.Cos(turn) * radius));
            }
            line.SetPositions(coilPoints);
        }
    }
    private void OnGUI()
    {
        // Draws only on Repaint events and only while the envelope is up. GUI depth, colour and
        // matrix are restored at the end so other OnGUI code is unaffected.
        if (Event.current.type != EventType.Repaint || !active || amount <= 0f || !room || room.runComplete) return;
        int previousDepth = GUI.depth;
        Color previousColor = GUI.color;
        Matrix4x4 previousMatrix = GUI.matrix;
        GUI.depth = 90;
        Color tint = ForgeReworkRules.FeverColor(age, 0f);
        // A faint 0.025 wash stays under the flash, and both are scaled by the envelope.
        GUI.color = new Color(tint.r, tint.g, tint.b, (screenFlash + 0.025f) * amount);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        Vector2 pivot = new Vector2(Screen.width * 0.5f, Screen.height * 0.57f);
        float extent = Mathf.Min(Screen.width, Screen.height);
        // 26 rays sit about 13.8 degrees apart with a ±3 degree wobble. Each ray's phase saws from
        // 0 to 1, pushing it out from 19 % to 48 % of the short screen side. It grows longer and
        // brighter as it goes, then snaps back.
        for (int i = 0; i < 26; i++)
        {
            float rotation = i * 360f / 26f + Mathf.Sin(age * 8f + i) * 3f;
            float phase = Mathf.Repeat(age * (1.7f + i % 3 * 0.23f) + i * 0.147f, 1f);
            // Reset before each rotation because RotateAroundPivot composes onto the current
            // matrix.
            GUI.matrix = previousMatrix;
            GUIUtility.RotateAroundPivot(rotation, pivot);
            Color rayColor = ForgeReworkRules.FeverColor(age, i * 0.041f);
            GUI.color = new Color(rayColor.r, rayColor.g, rayColor.b, (0.35f + 0.4f * impact) * amount * phase);
            GUI.DrawTexture(new Rect(pivot.x + extent * (0.19f + phase * 0.29f), pivot.y, extent * (0.18f + phase * 0.24f), (5 + i % 3 * 3) * amount), ray);
        }
        GUI.matrix = previousMatrix;
        if (age < 0.75f)
        {
            // The announcement holds full alpha until age 0.55 s and fades to zero at 0.75 s.
            float alpha = Mathf.Clamp01((0.75f - age) * 5f);
            // Created lazily because GUI.skin is only usable inside OnGUI.
            if (announcement == null) announcement = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            GUIStyle style = announcement;
            style.font = room.interfaceFont;
            style.fontSize = 64;
            // The effective pixel size starts at 61 and settles toward 49; it is rounded to whole
            // pixels, then expressed as a scale of the 64-size style.
            float scale = Mathf.RoundToInt(49f + 12f * Mathf.Exp(-age * 9f)) / 64f;
            // Scaling pivots on the label's centre: 47.5 is half the 95-pixel rect height.
            Vector3 center = new Vector3(Screen.width * 0.5f, Screen.height * 0.34f + 47.5f, 0f);
            GUI.matrix = previousMatrix * Matrix4x4.TRS(center, Quaternion.identity, Vector3.one * scale) * Matrix4x4.Translate(-center);
            style.normal.textColor = new Color(tint.r, tint.g, tint.b, alpha);
            // White GUI colour, so the style's text colour alone sets tint and alpha.
            GUI.color = Color.white;
            GUI.Label(new Rect(0f, Screen.height * 0.34f, Screen.width, 95f), ForgeLocalization.T("ui.frenzy"), style);
        }
        GUI.color = previousColor;
        GUI.matrix = previousMatrix;
        GUI.depth = previousDepth;
    }
    /// <summary>
    /// Resets all state and hides every visual. Each object is checked first, so it also works from
    /// OnDisable before Initialize and during teardown.
    /// </summary>
    public void Clear()
    {
        active = false;
        tracked = null;
        amount = impact = screenFlash = emissionDebt = 0f;
        beat = -1;
        if (voice) voice.Stop();
        if (sparks) sparks.Clear();
        if (motes) motes.Clear();
        foreach (LineRenderer line in coils) if (line) line.enabled = false;
        if (radiance) radiance.intensity = 0f;
        if (room && room.player) room.player.FeverCameraPower = 0f;
    }
    private void OnDisable() { Clear(); }
    private void OnDestroy()
    {
        // Unsubscribes before cleanup, then destroys the material and texture that Initialize
        // created.
        if (room) room.StrikeResolved -= Hit;
        Clear();
        if (particles) Destroy(particles);
        if (ray) Destroy(ray);
    }
}
