/*
 * Builds and plays the forge's sound. Awake creates the AudioSources on the anvil, furnace, player
 * and child objects, loads clips from Resources and synthesizes fallbacks. Public calls then send
 * hits, strike outcomes, interaction cues, relic procs and drop clatter to dedicated or pooled
 * voices. Update eases the furnace ambience toward the duck gain set by DuckAmbience and plays
 * footsteps from the player's walked distance. PlayOutcome cancels any pending relic tally, and
 * ResetFeedback stops the feedback voices and clears ducking. OnDestroy frees the clips this
 * component synthesized and leaves loaded ones alone.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class GPT6ForgeAudio : MonoBehaviour
{
    /// <summary>
    /// Each value's integer is its index into interactionClips and cueGains, and its name is the
    /// clip path under Forge/Audio, so reordering or inserting values shifts both tables.
    /// </summary>
    public enum Cue
    {
        RelicAcquire, ShopReroll, WardArm, ElementSelect, SwordLift, SwordSet,
        SwordDamage, TributeBell, SwordFeed, RelicDiscard, ChalkUse,
        PowderUse, StarCharge, RewindUse, MenuClick, MenuOpen, MenuClose,
        ActionDenied, IncenseFade, ContractStamp, AngrySwordThrow, AngrySwordImpact
    }

    /// <summary>
    /// Raised after PlayCue starts a clip, passing the voice it chose.
    /// </summary>
    public event System.Action<Cue, AudioSource> CuePlayed;
    public Transform anvil;
    public Transform furnace;
    public GPT6FirstPerson player;
    public AudioClip heatingClip;
    /// <summary>
    /// When unassigned, Awake synthesizes a quiet noise loop into draft and plays that instead.
    /// </summary>
    public AudioClip fireplaceLoop;
    AudioSource heating;
    AudioSource impact;
    AudioSource reward;
    AudioSource ambience;
    AudioSource steps;
    /// <summary>
    /// Six synthesized strike variants, cycled by the sequence counter shared by Hit and
    /// PlayOutcome.
    /// </summary>
    AudioClip[] hits;
    AudioClip chime;
    AudioClip footstep;
    AudioClip draft;
    AudioClip shopChime;
    AudioClip greatChime;
    AudioSource shopSource;
    AudioSource resultSource;
    AudioSource tallySource;
    AudioClip[] dropClips;
    AudioClip breakClip;
    AudioClip protectionClip;
    AudioClip relicTick;
    AudioClip[] procStamps;
    public event System.Action<string> RelicSoundPlayed;
    /// <summary>
    /// Two non-spatial voices that PlayRelicProc alternates between, so a new stamp need not cut
    /// off the previous one.
    /// </summary>
    AudioSource[] procVoices = new AudioSource[2];
    int procSequence;
    /// <summary>
    /// Unscaled time before which PlayRelicProc ignores calls; each accepted call pushes it 0.14 s
    /// ahead.
    /// </summary>
    float procNextTime;
    /// <summary>
    /// True only when Resources had no clip and the phrase was synthesized, so OnDestroy frees only
    /// clips it created.
    /// </summary>
    bool ownsGreatChime;
    bool ownsShopChime;
    Coroutine tally;
    int dropSequence;
    /// <summary>
    /// At least 0.4 s, raised in Awake to the longest loaded drop clip divided by 0.97, the lowest
    /// pitch Clatter uses; a 0.97 s clip gives 1.0 s.
    /// </summary>
    public float DropCooldown => dropCooldown;
    public int DropVariantCount => dropClips.Length;
    public int DropPlayCount { get; private set; }
    public int BreakPlayCount { get; private set; }
    public int GreatPlayCount { get; private set; }
    public int ProtectionPlayCount { get; private set; }
    /// <summary>
    /// PlayOutcome zeroes it; each relic proc and each tally tick adds one.
    /// </summary>
    public int LastTallyCount { get; private set; }
    [Range(0, 1)] public float fireplaceVolume = 0.55f;
    /// <summary>
    /// Fixed pool for Clatter; when all six are busy the new drop is silent rather than stealing a
    /// voice.
    /// </summary>
    AudioSource[] dropSources = new AudioSource[6];
    readonly AudioSource[] interactionVoices = new AudioSource[4];
    readonly float[] cueGains = { 0.68f, 0.64f, 0.64f, 0.38f, 0.46f, 0.46f, 0.48f, 0.64f, 0.72f, 0.58f, 0.52f, 0.5f, 0.44f, 0.48f, 0.35f, 0.32f, 0.32f, 0.4f, 0.5f, 0.48f, 0.72f, 0.78f };
    AudioClip[] interactionClips;
    AudioSource menuVoice;
    readonly System.Random dropRandom = new System.Random();
    /// <summary>
    /// Scratch buffer for Clatter's eligible variant indices, sized to the five drop slots.
    /// </summary>
    readonly int[] dropCandidates = new int[5];
    /// <summary>
    /// The last two drop variants played, -1 meaning none yet.
    /// </summary>
    int previousDrop = -1, olderDrop = -1;
    float nextDenied;
    AudioSource feedVoice, bellVoice, rerollVoice, damageVoice, contactVoice;
    AudioClip secondLift;
    int liftSequence;
    /// <summary>
    /// Falls back to 0.95 s when the feed clip failed to load.
    /// </summary>
    public float SwordFeedDuration => interactionClips != null && interactionClips[(int)Cue.SwordFeed] != null ? interactionClips[(int)Cue.SwordFeed].length : 0.95f;
    /// <summary>
    /// duckAmount is the target ambience gain and ambienceGain the value Update eases toward it
    /// each frame.
    /// </summary>
    float dropCooldown = 0.4f, duckAmount = 1, ambienceGain = 1;
     public float StartScreenAmbienceGain { get; set; } = 1;
    /// <summary>
    /// interactionSequence picks the stolen voice when the pool is full; sequence rotates hit
    /// variants and also sets footstep pitch.
    /// </summary>
    int interactionSequence, sequence;
    /// <summary>
    /// Walked distance the player must pass before the next footstep.
    /// </summary>
    float duckUntil, nextStep;

    void Awake()
    {
        // Partly spatial with linear rolloff, so anvil strikes fade to silence at 8 m.
        impact = anvil.gameObject.AddComponent<AudioSource>();
        impact.spatialBlend = 0.4f;
        impact.minDistance = 1.3f;
        impact.maxDistance = 8f;
        impact.rolloffMode = AudioRolloffMode.Linear;
        impact.volume = 1;
        reward = gameObject.AddComponent<AudioSource>();
        reward.volume = 0.32f;
        steps = player.gameObject.AddComponent<AudioSource>();
        steps.volume = 0.14f;
        hits = new AudioClip[6];
        // Each variant gets its own fixed seed, so the strike set is identical on every run.
        for (int i = 0; i < hits.Length; i++) hits[i] = MakeImpact(i);
        chime = Tone();
        footstep = Noise("Leather on stone", 0.12f, 32, 0.3f);
        shopChime = Resources.Load<AudioClip>("Forge/Audio/ShopArrival");
        // Ownership records whether the clip was synthesized and must be destroyed later.
        ownsShopChime = shopChime == null;
        if (ownsShopChime) shopChime = ShopArrival();
        greatChime = Resources.Load<AudioClip>("Forge/Audio/GreatStrike");
        ownsGreatChime = greatChime == null;
        if (ownsGreatChime) greatChime = GreatSuccessPhrase();
        dropClips = new AudioClip[5];
        for (int i = 0; i < dropClips.Length; i++)
        {
            // Index 0 loads SwordDrop and indices 1 to 4 load SwordDrop2 to SwordDrop5.
            dropClips[i] = Resources.Load<AudioClip>("Forge/Audio/SwordDrop" + (i == 0 ? "" : (i + 1).ToString()));
            if (dropClips[i] != null)
                dropCooldown = Mathf.Max(dropCooldown, dropClips[i].length / 0.97f);
        }
        breakClip = Resources.Load<AudioClip>("Forge/Audio/SwordBreak");
        // Requests the break clip's sample data now rather than at its first play.
        if (breakClip) breakClip.LoadAudioData();
        protectionClip = Resources.Load<AudioClip>("Forge/Audio/ProtectionCatch");
        relicTick = Resources.Load<AudioClip>("Forge/Audio/RelicTick");
        resultSource = CreateSource("Forge result audio", 0.65f, 0.25f);
        tallySource = CreateSource("Relic tally audio", 0.5f, 0);
        procStamps = new AudioClip[3];
        for (int i = 0; i < 3; i++)
            procStamps[i] = Resources.Load<AudioClip>("Forge/Audio/RelicProc/RelicStamp" + (i + 1));
        // Panned slightly right and fully 2D at volume 0.34.
        for (int i = 0; i < procVoices.Length; i++) { procVoices[i] = CreateSource("Relic receipt contact " + i, 0.34f, 0); procVoices[i].panStereo = 0.24f; }
        for (int i = 0; i < dropSources.Length; i++) dropSources[i] = CreateSource("Sword drop voice " + i, 0.72f, 0.75f);
        // One slot per Cue; a slot left null logs an error here and PlayCue then stays silent for
        // that cue.
        interactionClips = new AudioClip[Enum.GetValues(typeof(Cue)).Length];
        for (int i = 0; i < interactionClips.Length; i++)
        {
            interactionClips[i] = Resources.Load<AudioClip>("Forge/Audio/" + (Cue)i);
            if (interactionClips[i] == null) Debug.LogError("Missing interaction sound: " + (Cue)i, this);
        }
        // Shared pool for cues without a dedicated voice.
        for (int i = 0; i < interactionVoices.Length; i++) interactionVoices[i] = CreateSource("Interaction voice " + i, 1, 0.25f);
        feedVoice = CreateSource("Vending intake motor", 1, 0.25f);
        // Priority 80 sits above Unity's default 128, so this voice is less likely to be culled
        // when voices run short.
        feedVoice.priority = 80;
        bellVoice = CreateSource("Tribute bell voice", 1, 0.55f);
        rerollVoice = CreateSource("Vending selector button", 1, 0.25f);
        damageVoice = CreateSource("Blade strain voice", 1, 0.25f);
        contactVoice = CreateSource("Sword placement contact", 1, 0.25f);
        menuVoice = CreateSource("Muted menu contact", 1, 0);
        // Menu sounds keep playing while AudioListener.pause is set.
        menuVoice.ignoreListenerPause = true;
        secondLift = Resources.Load<AudioClip>("Forge/Audio/SwordLift2");
        GameObject shop = new GameObject("Shop arrival audio");
        shop.transform.SetParent(transform, false);
        shopSource = shop.AddComponent<AudioSource>();
        shopSource.spatialBlend = 0.45f;
        shopSource.minDistance = 1.5f;
        shopSource.maxDistance = 9;
        shopSource.volume = 0.6f;
        shopSource.dopplerLevel = 0;
        shopSource.playOnAwake = false;
        if (fireplaceLoop == null)
            draft = Noise("Quiet furnace draft", 4, 0.28f, 0.06f);
        GameObject ambientObject = new GameObject("Furnace ambience volume");
        ambientObject.transform.SetParent(furnace, false);
        ambientObject.AddComponent<ForgeAudioGain>().furnace = true;
        ambience = ambientObject.AddComponent<AudioSource>();
        ambience.clip = fireplaceLoop != null ? fireplaceLoop : draft;
        ambience.loop = true;
        ambience.spatialBlend = 0.65f;
        ambience.minDistance = 1.8f;
        ambience.maxDistance = 10;
        // Only the starting level; Update overwrites the volume every frame.
        ambience.volume = fireplaceVolume;
        ambience.rolloffMode = AudioRolloffMode.Custom;
        // The curve's x axis is distance as a fraction of maxDistance: full level up close, 0.55
        // at 3 m, 0.18 at 6.5 m, silent at 10 m.
        ambience.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(new Keyframe(0, 1), new Keyframe(0.3f, 0.55f), new Keyframe(0.65f, 0.18f), new Keyframe(1, 0)));
        ambience.dopplerLevel = 0;
        ambience.Play();
        heating = furnace.gameObject.AddComponent<AudioSource>();
        heating.spatialBlend = 0.85f;
        heating.minDistance = 1.3f;
        heating.maxDistance = 7;
        heating.volume = 0.82f;
    }

    /// <summary>
    /// Makes a child GameObject with a fixed 1.5 to 9 m range, no doppler and no autoplay; callers
    /// adjust spatial blend, volume and priority afterward.
    /// </summary>
    AudioSource CreateSource(string label, float volume, float spatial)
    {
        GameObject go = new GameObject(label);
        go.transform.SetParent(transform, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.volume = volume;
        source.spatialBlend = spatial;
        source.minDistance = 1.5f;
        source.maxDistance = 9;
        source.dopplerLevel = 0;
        source.playOnAwake = false;
        return source;
    }

    /// <summary>
    /// Overlapping requests merge: the latest end time and the deepest gain win. DuckAmbience(0.4,
    /// 0.35) at t=10 then DuckAmbience(0.45, 0.5) keeps gain 0.35 until 10.45.
    /// </summary>
    public void DuckAmbience(float seconds, float gain)
    {
        duckUntil = Mathf.Max(duckUntil, Time.time + seconds);
        duckAmount = Mathf.Min(duckAmount, gain);
    }

    void Update()
    {
        // Releasing the duck happens only here, once time passes duckUntil.
        if (Time.time >= duckUntil) duckAmount = 1;
        // Drops fast at 18 per second and recovers at 2.5, so falling from 1 to 0.35 takes about
        // 0.036 s and returning takes 0.26 s.
        ambienceGain = Mathf.MoveTowards(ambienceGain, duckAmount, Time.deltaTime * (duckAmount < ambienceGain ? 18 : 2.5f));
        ambience.volume = Mathf.Clamp01(fireplaceVolume * ambienceGain * StartScreenAmbienceGain);
        // No steps while the player is working. nextStep is set from the current distance, so a
        // large jump in one frame yields one step rather than many.
        if (player.DistanceWalked <= nextStep || player.working) return;
        nextStep = player.DistanceWalked + .58f;
        // Pitch is 0.94, 0.98 or 1.02 according to sequence mod 3.
        steps.pitch = .94f + (sequence % 3) * .04f;
        steps.PlayOneShot(footstep);
    }

    public void Hit(int streak, bool shattered)
    {
        // A shatter drops pitch to 0.76; otherwise pitch rises 0.008 per streak, capped at streak
        // 7 (1.056).
        impact.pitch = shattered ? 0.76f : 1 + Mathf.Min(streak, 7) * 0.008f;
        impact.PlayOneShot(hits[sequence++ % hits.Length], shattered ? 0.83f : 0.92f);
        // From streak 3 the chime rises in two-semitone steps that wrap every four: streak 3 gives
        // 2^(6/12) ≈ 1.41, streak 4 gives 1, streak 5 about 1.12.
        if (!shattered && streak >= 3) { reward.pitch = Mathf.Pow(2, (streak % 4) * 2 / 12f); reward.PlayOneShot(chime, 0.55f); }
    }

    public void Reward() { reward.pitch = 1.25f; reward.PlayOneShot(chime); }

    public void PlayStrike(ForgeStrikeResult result)
    {
        // The outcome must play first, because PlayOutcome stops damageVoice and would cut off a
        // damage cue started before it.
        PlayOutcome(result.outcome, result.streak, result.destroyed);
        if (result.outcome == ForgeOutcome.Damage && result.gradeAfter < result.gradeBefore) PlayCue(Cue.SwordDamage, anvil.position);
    }

    public void PlayCue(Cue cue, Vector3 position)
    {
        if (cue == Cue.ActionDenied)
        {
            // Unscaled time keeps the 0.3 s throttle running while the game is paused; denied cues
            // inside the window are dropped.
            if (Time.unscaledTime < nextDenied) return;
            nextDenied = Time.unscaledTime + 0.3f;
        }
        bool menuCue = cue == Cue.MenuClick || cue == Cue.MenuOpen || cue == Cue.MenuClose;
        AudioClip clip = interactionClips[(int)cue];
        // Missing clips return before any voice is touched or CuePlayed fires.
        if (clip == null) return;
        // Odd-numbered lifts use the second clip. Because of short-circuiting, liftSequence only
        // advances when that clip exists.
        if (cue == Cue.SwordLift && secondLift != null && liftSequence++ % 2 == 1) clip = secondLift;
        AudioSource source = menuCue ? menuVoice : cue == Cue.SwordFeed ? feedVoice : cue == Cue.TributeBell ? bellVoice : cue == Cue.SwordDamage ? damageVoice : cue == Cue.ShopReroll ? rerollVoice : cue == Cue.SwordSet ? contactVoice : null;
        // Without a dedicated voice, the first idle pooled voice is used; if all four are busy,
        // one is stolen round-robin.
        if (source == null) { foreach (AudioSource candidate in interactionVoices) if (!candidate.isPlaying) { source = candidate; break; } }
        if (source == null) source = interactionVoices[interactionSequence % interactionVoices.Length];
        // Stopping first makes a dedicated voice restart its cue instead of overlapping it.
        source.Stop();
        source.transform.position = position;
        source.clip = clip;
        source.volume = cueGains[(int)cue];
        // Menu, ward and element cues play fully 2D, the bell at 0.55 and every other cue at 0.25.
        source.spatialBlend = menuCue || cue == Cue.WardArm || cue == Cue.ElementSelect ? 0 : cue == Cue.TributeBell ? 0.55f : 0.25f;
        source.pitch = 1;
        // The feed motor ducks the furnace to 0.72 for the clip's full length.
        if (cue == Cue.SwordFeed) DuckAmbience(clip.length, 0.72f);
        interactionSequence++;
        source.Play();
        CuePlayed?.Invoke(cue, source);
    }

    public void PlayRelicProc(string name, int index)
    {
        // Calls inside the 0.14 s window are dropped, not queued.
        if (Time.unscaledTime < procNextTime || procStamps == null) return;
        // Stamps rotate through three clips while voices alternate between two, so the pairing
        // repeats every six calls.
        AudioClip clip = procStamps[procSequence % procStamps.Length];
        if (!clip) return;
        AudioSource source = procVoices[procSequence % procVoices.Length];
        procSequence++;
        source.Stop();
        source.clip = clip;
        source.pitch = 1;
        source.volume = 0.34f;
        source.Play();
        procNextTime = Time.unscaledTime + 0.14f;
        LastTallyCount++;
        RelicSoundPlayed?.Invoke(name);
    }

    /// <summary>
    /// Treats only a Destruction outcome as destroyed, while PlayStrike passes the result's own
    /// flag.
    /// </summary>
    public void HitOutcome(ForgeOutcome outcome, int streak) => PlayOutcome(outcome, streak, outcome == ForgeOutcome.Destruction);

    void PlayOutcome(ForgeOutcome outcome, int streak, bool destroyed)
    {
        // Stops the tally, result and damage voices, so only the newest outcome is heard.
        CancelTally();
        LastTallyCount = 0;
        resultSource.Stop();
        damageVoice.Stop();
        resultSource.transform.position = anvil.position;
        bool ordinarySting = outcome == ForgeOutcome.None || outcome == ForgeOutcome.Damage;
        // Anvil pitch by outcome: None 0.68, Damage 0.98, GreatSuccess 1.1, Hold 0.96, any other
        // 1.02.
        impact.pitch = outcome == ForgeOutcome.None ? 0.68f : ordinarySting ? 0.98f : outcome == ForgeOutcome.GreatSuccess ? 1.1f : outcome == ForgeOutcome.Hold ? 0.96f : 1.02f;
        // A destroyed sword uses 0.3 whatever its outcome.
        impact.PlayOneShot(hits[sequence++ % hits.Length],
            destroyed ? 0.3f : outcome == ForgeOutcome.GreatSuccess ? 0.68f :
            outcome == ForgeOutcome.Damage ? 0.68f : outcome == ForgeOutcome.Destruction ? 0.48f : outcome == ForgeOutcome.Hold ? 0.7f : 0.9f);
        // The destroyed check comes first, so the break sound wins over any other branch; Damage,
        // Hold and an unflagged Destruction get only the anvil hit.
        if (destroyed)
        {
            BreakPlayCount++;
            resultSource.pitch = 1;
            resultSource.PlayOneShot(breakClip);
            DuckAmbience(0.4f, 0.35f);
        }
        else if (outcome == ForgeOutcome.None)
        {
            // A None outcome plays the protection catch.
            ProtectionPlayCount++;
            resultSource.pitch = 1;
            resultSource.PlayOneShot(protectionClip, 0.8f);
        }
        else if (outcome == ForgeOutcome.GreatSuccess)
        {
            GreatPlayCount++;
            // Streak 1 gives pitch 1 and streak 5 or more gives 1.1; streak 0 gives 0.975.
            resultSource.pitch = 1 + Mathf.Min(streak - 1, 4) * 0.025f;
            resultSource.PlayOneShot(greatChime);
            DuckAmbience(0.45f, 0.5f);
        }
        else if (outcome == ForgeOutcome.Success)
        {
            // Streak 3 gives 1.12, capped at 1.3 from streak 6.
            reward.pitch = 1 + Mathf.Min(streak - 1, 5) * 0.06f;
            reward.PlayOneShot(chime, 0.35f);
        }
    }

    /// <summary>
    /// Waits 0.18 s after a great result and 0.1 s otherwise, then ticks at most eight effects.
    /// Pitch climbs 0.055 per tick up to tick 6, and the gap shrinks from 0.105 s to 0.06 s by the
    /// eighth tick.
    /// </summary>
    IEnumerator Tally(string[] effects, bool great)
    {
        yield return new WaitForSeconds(great ? 0.18f : 0.1f);
        int count = Mathf.Min(effects.Length, 8);
        for (int i = 0; i < count; i++)
        {
            tallySource.pitch = 1 + Mathf.Min(i, 6) * 0.055f;
            tallySource.PlayOneShot(relicTick, 0.8f + i * 0.025f);
            LastTallyCount++;
            RelicSoundPlayed?.Invoke(effects[i]);
            yield return new WaitForSeconds(Mathf.Lerp(0.105f, 0.06f, i / 7f));
        }
        // Clearing the handle keeps CancelTally from stopping a coroutine that has already
        // finished.
        tally = null;
    }

    void CancelTally()
    {
        // The tally voice is stopped as well, so ticks already ringing end with the queued ones.
        if (tally != null) StopCoroutine(tally);
        tally = null;
        if (tallySource != null) tallySource.Stop();
    }

    /// <summary>
    /// Null checks let it run even when some voices were never created. Impact, reward, footstep,
    /// ambience, heating, menu and drop voices keep playing. Clearing the duck lets Update ramp the
    /// ambience back up at 2.5 per second.
    /// </summary>
    public void ResetFeedback()
    {
        CancelTally();
        if (resultSource != null) resultSource.Stop();
        foreach (AudioSource voice in procVoices) if (voice) voice.Stop();
        procNextTime = 0;
        foreach (AudioSource voice in interactionVoices) if (voice != null) voice.Stop();
        if (feedVoice != null) feedVoice.Stop();
        if (bellVoice != null) bellVoice.Stop();
        if (rerollVoice != null) rerollVoice.Stop();
        if (damageVoice != null) damageVoice.Stop();
        if (contactVoice != null) contactVoice.Stop();
        if (shopSource != null) shopSource.Stop();
        // The next lift uses the primary clip again.
        liftSequence = 0;
        duckUntil = 0;
        duckAmount = 1;
    }

    public void Clatter(Vector3 position, float force)
    {
        if (dropClips == null) return;
        AudioSource source = null;
        foreach (AudioSource candidate in dropSources) { if (candidate && !candidate.isPlaying) { source = candidate; break; } }
        if (source == null) return;
        int availableCount = 0;
        // Avoids the last two variants: with all five loaded and the last two being 1 and 3, the
        // pick is among 0, 2 and 4.
        for (int i = 0; i < dropClips.Length; i++)
            if (dropClips[i] != null && i != previousDrop && i != olderDrop)
                dropCandidates[availableCount++] = i;
        // When only recent variants are loaded, for example two clips, any loaded clip is allowed.
        if (availableCount == 0) for (int i = 0; i < dropClips.Length; i++) if (dropClips[i] != null) dropCandidates[availableCount++] = i;
        if (availableCount == 0) return;
        int variant = dropCandidates[dropRandom.Next(availableCount)];
        olderDrop = previousDrop;
        previousDrop = variant;
        source.transform.position = position;
        // Pitch cycles 0.97, 0.995, 1.02.
        source.pitch = 0.97f + (dropSequence++ % 3) * 0.025f;
        source.clip = dropClips[variant];
        // Force is clamped to 0–1, giving volumes from 0.324 to 0.684.
        source.volume = 0.72f * (0.45f + Mathf.Clamp01(force) * 0.5f);
        source.Play();
        DropPlayCount++;
    }

    public void Bell(Vector3 position) => PlayCue(Cue.TributeBell, position);

    public void Heat(float durationScale = 1)
    {
        if (heatingClip != null)
        {
            heating.Stop();
            // Playback length scales with durationScale: 2 gives pitch 0.5 and twice the length.
            // The 0.1 floor caps pitch at 10.
            heating.pitch = 1 / Mathf.Max(0.1f, durationScale);
            heating.PlayOneShot(heatingClip);
        }
    }

    public void ShopOpen(Vector3 position)
    {
        shopSource.Stop();
        shopSource.transform.position = position;
        shopSource.clip = shopChime;
        shopSource.Play();
    }

    /// <summary>
    /// Synthesizes a mono ding: a short rising sweep, a decaying strike from 0.085 s with a second,
    /// quieter partial 45 ms later, and a fade over the last 0.08 s. The result is normalized to a
    /// 0.72 peak.
    /// </summary>
    public static AudioClip ShopArrival()
    {
        const int sampleRate = 44100;
        float duration = 0.78f;
        float[] samples = new float[34398];
        float peak = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)sampleRate;
            float value = 0f;
            if (t < 0.105f)
            {
                // This value is phase in cycles, so the sweep's instantaneous frequency is 740 +
                // 8400t, rising to about 1622 Hz at 0.105 s.
                float frequency = 740f * t + 4200f * t * t;
                float shape = Mathf.Sin(Mathf.PI * t / 0.105f);
                value = 0.28f * shape * (Mathf.Sin(2f * Mathf.PI * frequency) + 0.22f * Mathf.Sin(2f * Mathf.PI * frequency * 3f));
            }
            float strike = t - 0.085f;
            if (strike >= 0f)
            {
                // A 2 ms linear attack, then exponential decay.
                float envelope = Mathf.Min(1f, strike / 0.002f) * Mathf.Exp(-strike * 7f);
                float partial = 12412.622f * strike;
                value += 0.48f * envelope * (Mathf.Sin(partial) + 0.18f * Mathf.Sin(partial * 2f) * Mathf.Exp(-strike * 8f));
                float lowerPartial = strike - 0.045f;
                if (lowerPartial >= 0f)
                    value += 0.075f * Mathf.Sin(24825.244f * lowerPartial) * Mathf.Min(1f, lowerPartial / 0.008f) *
                             Mathf.Exp(-lowerPartial * 10f);
            }
            samples[i] = value * Mathf.Clamp01((duration - t) / 0.08f);
            peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
        }
        for (int i = 0; i < samples.Length; i++)
            samples[i] *= 0.72f / Mathf.Max(0.001f, peak);
        AudioClip clip = AudioClip.Create("Relic delivery - dedicated pickup ding", samples.Length, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Three notes start 65 ms apart, each with a 3 ms attack and a faster-decaying partial at 2.71
    /// times its pitch. The output is summed at 0.19 per note without normalization and faded over
    /// the last 0.06 s.
    /// </summary>
    static AudioClip GreatSuccessPhrase()
    {
        const int sampleRate = 22050;
        float duration = 1.15f;
        float[] samples = new float[(int)(sampleRate * duration)];
        float[] notes = { 783.99f, 1174.66f, 1567.98f };
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)sampleRate;
            float value = 0f;
            for (int n = 0; n < notes.Length; n++)
            {
                float noteTime = t - n * 0.065f;
                if (noteTime < 0f) continue;
                float envelope = Mathf.Min(1f, noteTime / 0.003f) * Mathf.Exp(-noteTime * 5.5f);
                value += (Mathf.Sin(2f * Mathf.PI * notes[n] * noteTime) + 0.24f * Mathf.Sin(2f * Mathf.PI * notes[n] * 2.71f * noteTime) * Mathf.Exp(-noteTime * 11f)) * envelope * 0.19f;
            }
            samples[i] = value * Mathf.Clamp01((duration - t) / 0.06f);
        }
        AudioClip clip = AudioClip.Create("Great forge resonance", samples.Length, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Builds a 1.2 s interleaved stereo strike from six decaying modes scaled off a 520 +
    /// 9·variant Hz base, a low thump, a seeded noise click and a falling chirp. The same variant
    /// always yields the same samples.
    /// </summary>
    public static AudioClip MakeImpact(int variant)
    {
        int rate = 44100;
        int length = (int)(rate * 1.2f);
        float[] samples = new float[length * 2];
        System.Random random = new System.Random(2801 + variant);
        float[] modes = { 1, 2.13f, 2.91f, 4.39f, 5.81f, 8.21f };
        float[] gains = { .23f, .19f, .12f, .085f, .045f, .026f };
        float drive = 520 + variant * 9;
        float peak = 0;
        for (int sample = 0; sample < length; sample++)
        {
            float t = sample / (float)rate;
            float core = 0;
            for (int m = 0; m < modes.Length; m++)
                core += gains[m] * Mathf.Sin(2f * Mathf.PI * drive * modes[m] * t + m * .2f) * Mathf.Exp(-t * (4.3f + m * 2.5f));
            core += .29f * Mathf.Sin(2f * Mathf.PI * 165 * t) * Mathf.Exp(-t * 38);
            core += ((float)random.NextDouble() * 2 - 1) * .49f * Mathf.Exp(-t * 320);
            // Phase 3500t − 4000t² gives an instantaneous frequency of 3500 − 8000t, a downward
            // sweep.
            core += .12f * Mathf.Sin(2f * Mathf.PI * (3500 * t - 4000 * t * t)) * Mathf.Exp(-t * 100);
            // 0.35 ms attack and a 60 ms fade before the 1.2 s end.
            core *= Mathf.Min(1, t / .00035f) * Mathf.Min(1, (1.2f - t) / .06f);
            float left = core, right = core;
            // Each channel adds its own earlier output, already echoed, as feedback: left about 28
            // ms back at 0.105, right about 46 ms back at 0.075, widening the stereo image.
            if (sample > 1234) left += samples[(sample - 1234) * 2] * .105f;
            if (sample > 2029) right += samples[(sample - 2029) * 2 + 1] * .075f;
            samples[sample * 2] = left;
            samples[sample * 2 + 1] = right;
            peak = Mathf.Max(peak, Mathf.Abs(left), Mathf.Abs(right));
        }
        // Normalizes both channels together to a 0.86 peak.
        for (int i = 0; i < samples.Length; i++) samples[i] *= .86f / Mathf.Max(peak, .001f);
        AudioClip clip = AudioClip.Create("Forged steel — strike " + variant, length, 2, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// A one-second mono chime of three sine partials with a 6 ms attack; decay at 7 per second
    /// leaves about 0.0009 of full level by the end.
    /// </summary>
    static AudioClip Tone()
    {
        int rate = 22050, length = 22050;
        float[] samples = new float[length];
        for (int sample = 0; sample < length; sample++)
        {
            float t = sample / (float)rate;
            samples[sample] = (Mathf.Sin(t * 2f * Mathf.PI * 1046.5f) * .32f + Mathf.Sin(t * 2f * Mathf.PI * 1568) * .17f + Mathf.Sin(t * 2f * Mathf.PI * 2093) * .12f) * Mathf.Exp(-t * 7) * Mathf.Min(1, t / .006f);
        }
        AudioClip clip = AudioClip.Create("Coin and harmonic reward", length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Low-passes seeded random noise with a one-pole smoother (coefficient 0.11), then applies
    /// decay, a 6 ms attack and a 50 ms end fade. The fixed seed makes footstep and draft
    /// reproducible.
    /// </summary>
    static AudioClip Noise(string name, float seconds, float decay, float amplitude)
    {
        int rate = 22050, length = (int)(rate * seconds);
        float[] samples = new float[length];
        System.Random random = new System.Random(852);
        float smooth = 0;
        for (int sample = 0; sample < length; sample++)
        {
            float t = sample / (float)rate;
            smooth = Mathf.Lerp(smooth, (float)random.NextDouble() * 2 - 1, .11f);
            samples[sample] = smooth * amplitude * Mathf.Exp(-t * decay) * Mathf.Min(1, t / .006f) * Mathf.Min(1, (seconds - t) / .05f);
        }
        AudioClip clip = AudioClip.Create(name, length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Clips made with AudioClip.Create are not freed with the component, so they are destroyed
    /// here; loaded shop and great clips are skipped through the ownership flags.
    /// </summary>
    void OnDestroy()
    {
        if (hits != null) foreach (AudioClip clip in hits) if (clip != null) Destroy(clip);
        if (chime != null) Destroy(chime);
        if (footstep != null) Destroy(footstep);
        if (draft != null) Destroy(draft);
        if (ownsShopChime && shopChime != null) Destroy(shopChime);
        if (ownsGreatChime && greatChime != null) Destroy(greatChime);
    }
}
