/*
 * Keeps the forge achievement list. Definitions load lazily from a JSON resource. Earned ids are
 * read from the save store and re-read whenever the store's root changes. Each new earn is written
 * back at once. Swords, codex discoveries and campaign runs reach Earn through Observe,
 * ObserveFamily and ObserveRun. Initialize replays saved discoveries and hands Has to the economy
 * as its permanent-unlock check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A grade of 20 is the default minimum for an entry, and Observe already skips family checks for
/// swords below grade 20.
/// </summary>
[Serializable] public sealed class ForgeAchievementDefinition { public string id, relic, ko, en, descriptionKo, descriptionEn; public int family, grade = 20; }
[Serializable] public sealed class ForgeAchievementCatalogue { public ForgeAchievementDefinition[] entries; }
[Serializable] public sealed class ForgeAchievementProgress { public List<string> earned = new(); }

public static class ForgeAchievements
{
    static ForgeAchievementCatalogue catalogue; static ForgeAchievementProgress progress; static string root; static bool dirty;
    public static ForgeAchievementDefinition[] Definitions => (catalogue ??= JsonUtility.FromJson<ForgeAchievementCatalogue>(Resources.Load<TextAsset>("Forge/Achievements").text)).entries;
    /// <summary>
    /// A missing save gives empty progress, and a root change drops any unflushed earn.
    /// </summary>
    public static ForgeAchievementProgress Progress { get { if (progress == null || root != ForgeSaveStore.Root) { root = ForgeSaveStore.Root; progress = ForgeSaveStore.Read<ForgeAchievementProgress>("achievements") ?? new(); dirty = false; } return progress; } }
    public static bool Has(string id) => Progress.earned.Contains(id);
    public static event Action<ForgeAchievementDefinition> Unlocked;
    public static void Initialize() { ForgeEconomy.PermanentUnlock = Has; foreach (var discovery in ForgeCodex.Discoveries.entries) { if (discovery.best >= 10) { Earn("FORGE_FIRST10"); var entry = Array.Find(ForgeCodex.Entries, e => e.id == discovery.id); if (entry != null) ObserveFamily(entry.family, discovery.best, false); } } Flush(); }
    /// <summary>
    /// Special flags take family 9, 8 or 7 in that order; otherwise visualParent 1 and visualBranch
    /// 0 give family 1*2+0+1 = 3.
    /// </summary>
    public static void Observe(GPT6Sword sword, bool notify = true) { if (!sword || sword.broken || sword.debugSpawned || sword.grade < 10) return; Earn("FORGE_FIRST10", notify); if (sword.grade < 20) return; ObserveFamily(sword.funerary ? 9 : sword.seafood ? 8 : sword.worldTree ? 7 : sword.visualParent * 2 + sword.visualBranch + 1, sword.grade, notify); }
    public static void ObserveFamily(int family, int grade, bool notify) { foreach (var entry in Definitions) if (entry.family == family && grade >= entry.grade) Earn(entry.id, notify); }
    public static void ObserveRun(ForgeCampaign r) { if (r == null) return; if (r.brokenSwords >= 10) Earn("FORGE_BROKEN10", true); if (r.feverEvents >= 5) Earn("FORGE_FRENZY5", true); if (r.overpaidTriple) Earn("FORGE_TRIPLETRIBUTE", true); if (r.lastRagePaid) Earn("FORGE_LASTCHANCE", true); if (r.merchantSoldOut) Earn("FORGE_SOLDOUT", true); if (r.endlessPaidTributes >= 3) Earn("FORGE_OVERTIME3", true); }
    /// <summary>
    /// Unknown or already-earned ids return false, so repeated observations never notify twice; the
    /// event fires even if the write failed.
    /// </summary>
    public static bool Earn(string id, bool notify = false) { var definition = Array.Find(Definitions, e => e.id == id); if (definition == null || Has(id)) return false; Progress.earned.Add(id); dirty = true; Flush(); if (notify) Unlocked?.Invoke(definition); return true; }
    /// <summary>
    /// A failed write leaves dirty set, so a later Flush retries.
    /// </summary>
    public static bool Flush() { if (!dirty) return true; bool ok = ForgeSaveStore.Write("achievements", Progress); if (ok) dirty = false; return ok; }
    /// <summary>
    /// Runs at subsystem registration, clearing cached state and event subscribers so nothing
    /// carries into the next play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset() { catalogue = null; progress = null; root = null; dirty = false; Unlocked = null; ForgeEconomy.PermanentUnlock = _ => false; }
}

/// <summary>
/// restScale is runtime-only and is not serialized.
/// </summary>
[Serializable] public sealed class ForgeProbabilityTile { public Transform root; public TextMesh label, percent; public Renderer accent; [NonSerialized] public Vector3 restScale; public Color color = Color.white; }
