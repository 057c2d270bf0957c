/*
 * Snapshots a sword and the shared campaign counters before an action so they can be rolled back.
 * The public constructor captures the sword through ForgeSavedSword, stores the campaign counters
 * as JSON inside that snapshot's sharedUndo field, and records insurance and grudge tickets.
 * Import rebuilds a memory from saved data. Restore applies the snapshot to the sword, expires
 * effects at the given time, and puts the campaign state back.
 */
using System;
using UnityEngine;
/// <summary>Whole run-owned mutable state observed around one person-level action.</summary>
public sealed class ForgeStrikeMemory {
    public readonly GPT6Sword sword;
    readonly ForgeSavedSword before;
    readonly float capturedAt;
    public bool Insured { get; private set; }
    public int Grudge { get; private set; }
    public ForgeStrikeMemory(GPT6Sword s, ForgeCampaign run) {
        // The counters ride inside the sword snapshot's effects, so they travel with it through
        // export and import.
        sword = s; before = ForgeSavedSword.Capture(s); before.effects.sharedUndo = JsonUtility.ToJson(ForgeStrikeSharedState.Capture(run));
        capturedAt = Time.time;
        Insured = run.insured; Grudge = run.grudgeTickets;
    }
    ForgeStrikeMemory(GPT6Sword s, ForgeSavedMemory memory) {
        sword = s; before = memory.before; capturedAt = Time.time; Insured = memory.insured; Grudge = memory.grudge;
    }
    public ForgeSavedSword ExportBefore() {
        // The JSON round trip returns a separate copy, so the stored snapshot is not altered.
        // Example: 5 s of fever captured 2 s ago exports as 3 s, clamped at 0.
        ForgeSavedSword state = JsonUtility.FromJson<ForgeSavedSword>(JsonUtility.ToJson(before));
        // Restart assigns fresh strike timestamps. Save only stable remaining edge time.
        state.feverRemaining = Mathf.Max(0, state.feverRemaining - (Time.time - capturedAt));
        return state;
    }
    public static ForgeStrikeMemory Import(GPT6Sword s, ForgeSavedMemory memory) { return new ForgeStrikeMemory(s, memory); }
    public void Restore(ForgeCampaign run, float now) {
        // The campaign counters are read back below from sword.effects.sharedUndo after the
        // snapshot has been applied to the sword.
        ExportBefore().Apply(sword); ForgeReworkRules.Expire(sword.effects, now);
        run.insured = Insured; run.grudgeTickets = Grudge;
        if (!string.IsNullOrEmpty(sword.effects.sharedUndo))
            (JsonUtility.FromJson<ForgeStrikeSharedState>(sword.effects.sharedUndo))?.Restore(run);
        // Cleared so the undo payload does not stay on the live sword.
        sword.effects.sharedUndo = null;
    }
}
[Serializable] public sealed class ForgeStrikeSharedState {
    public int inheritGrade, brokenSwords, damageEvents, holdEvents, greatEvents, feverEvents, funeralClaims, funeralPending;
    public double inheritFlat;
    /// <summary>
    /// Copies nine campaign fields; Restore writes the same nine back.
    /// </summary>
    public static ForgeStrikeSharedState Capture(ForgeCampaign r) { return new ForgeStrikeSharedState { inheritGrade = r.inheritGrade, inheritFlat = r.inheritFlat, brokenSwords = r.brokenSwords, damageEvents = r.damageEvents, holdEvents = r.holdEvents, greatEvents = r.greatEvents, feverEvents = r.feverEvents, funeralClaims = r.funeralClaims, funeralPending = r.funeralPending }; }
    public void Restore(ForgeCampaign r) { r.inheritGrade = inheritGrade; r.inheritFlat = inheritFlat; r.brokenSwords = brokenSwords; r.damageEvents = damageEvents; r.holdEvents = holdEvents; r.greatEvents = greatEvents; r.feverEvents = feverEvents; r.funeralClaims = funeralClaims; r.funeralPending = funeralPending; }
}
