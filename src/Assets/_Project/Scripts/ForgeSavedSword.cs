/*
 * Snapshot of a sword's whole rule state in JsonUtility-serializable fields, used both for undo
 * memory and for the saved run. Capture reads a live sword and Apply writes the state onto
 * another, leaving its serial alone. Effects are deep-copied through a JSON round trip in both
 * directions, so a snapshot and a sword never share one effects object. ForgeSavedMemory pairs a
 * before-snapshot with the strike memory's two flags.
 */
using System;
using UnityEngine;
/// <summary>A sword's whole rule state, for undo and for the saved run.</summary>
[Serializable] public sealed class ForgeSavedSword {
    public int serial, grade, strikes, highestVisualGrade, visualParent, visualBranch, resultStreak;
    public double value;
    public bool heated, broken, worldTree, seafood, funerary, debugSpawned;
    public ForgeElement element;
    public ForgeOutcome lastOutcome;
    public ForgeSwordEffects effects;
    // Frenzy time left when captured; its timestamps are rebuilt against the clock at Apply.
    public float feverRemaining;
    /// <summary>
    /// Time left is stored instead of the absolute deadline, because Time.time starts over in a new
    /// session. Example: feverUntil 50 at Time.time 47 stores 3. An already-expired frenzy clamps
    /// to 0.
    /// </summary>
    public static ForgeSavedSword Capture(GPT6Sword s) { return new ForgeSavedSword {
        serial = s.serial, grade = s.grade, strikes = s.strikes, highestVisualGrade = s.highestVisualGrade, visualParent = s.visualParent, visualBranch = s.visualBranch,
        resultStreak = s.resultStreak, value = s.value, heated = s.heated, broken = s.broken, worldTree = s.worldTree, seafood = s.seafood, funerary = s.funerary,
        debugSpawned = s.debugSpawned, element = s.element, lastOutcome = s.lastOutcome, effects = Copy(s.effects),
        feverRemaining = s.effects.feverUntil > 0 ? Mathf.Max(0, s.effects.feverUntil - Time.time) : 0 }; }
    /// <summary>Everything but the serial, which stays the room's.</summary>
    public void Apply(GPT6Sword s) {
        s.grade = grade; s.strikes = strikes; s.highestVisualGrade = highestVisualGrade; s.visualParent = visualParent; s.visualBranch = visualBranch;
        s.resultStreak = resultStreak; s.value = value; s.heated = heated; s.broken = broken; s.worldTree = worldTree; s.seafood = seafood; s.funerary = funerary;
        s.debugSpawned = debugSpawned; s.element = element; s.lastOutcome = lastOutcome; s.effects = Copy(effects);
        var e = s.effects;
        // Example: feverRemaining 3 applied at Time.time 200 gives feverUntil 203 and feverStarted
        // 203 minus the duration, so the elapsed share of the frenzy carries over.
        if (e.feverUntil > 0) { e.feverUntil = Time.time + feverRemaining; e.feverStarted = e.feverUntil - e.feverDuration; }
        // Glow is recomputed from the restored heat state rather than copied.
        s.SetGlow(s.ForgeHeat);
    }
    /// <summary>
    /// Null effects come back as a fresh default object.
    /// </summary>
    static ForgeSwordEffects Copy(ForgeSwordEffects e) { return e == null ? new ForgeSwordEffects() : JsonUtility.FromJson<ForgeSwordEffects>(JsonUtility.ToJson(e)); }
}
[Serializable] public sealed class ForgeSavedMemory { public ForgeSavedSword before; public bool insured; public int grudge; }
