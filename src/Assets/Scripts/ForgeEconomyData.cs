/*
 * Holds the serializable data for the forge economy: the per-round quota configuration, item
 * lists, relics, shop offers and per-sword effect state. ForgeSwordEffects gathers the counters,
 * flags and multipliers that other code reads and updates. Fields marked NonSerialized are left
 * out of serialization and keep their initializer values on a new instance.
 */
using System; using System.Collections.Generic;

/// <summary>
/// Quota reads the table for rounds up to its length, and round 0 or below reads the first entry.
/// Later rounds grow 18% per round from the last entry: with 3 quotas, round 5 is last × 1.18² ≈
/// 1.39 × last, passed through ForgeEconomy.Round.
/// </summary>
[Serializable] public sealed class ForgeEconomyConfig { public double[] quotas; public double[] breakCurve; public double Quota(int round) => round <= quotas.Length ? quotas[Math.Max(0,round-1)] : ForgeEconomy.Round(quotas[quotas.Length-1]*Math.Pow(1.18,round-quotas.Length)); public int endingGrade = 20;  public int contractRound = 21; public int maxForgeGrade = 30; public double greatMultiplier = 3.0;}
[Serializable] public sealed class ForgeEconomyData { public ForgeEconomyConfig config; public ForgeItemDefinition[] items; }
[Serializable] public sealed class ForgeRelic { public string id; public int rank; }
[Serializable] public sealed class ForgeOffer { public string id; public double price; public int cap; public bool sold; }

[Serializable] public sealed class ForgeSwordEffects
{
    public int successStreak;
    public int holdStreak;
    public int successes;
    public int glove; public int knot; public int brace; public int star; public int hold; public int goldReceipt;
    public int temper; public int phoenix;
    public int coins; public int molds; public int elementUses; public int growthHolds;
    public int feverActivations; public int rageHolds; public int bellowsHits; public int cornerstoneUses;
    public int pearlUses; public int axleSuccesses; public double seedBase;
    public string cloneParentStrike;
    public string lastCloneStrike;
    /// <summary>
    /// Left out of serialization, so this request is not stored with the rest of the sword's state.
    /// </summary>
    [NonSerialized] public bool duplicateRequested;
    public float feverDuration = 4f;
    public int feverStartGrade, feverEndBonus; public float feverStarted, feverExtension, feverUntil;
    public bool starReady, diceReady, spineShield, candleArmed, chalkArmed, powderArmed, dustArmed, primed, wardArmed, repairReady;
    public int charge;
    public int normalHits, normalSuccesses, repairBank;
    public int lostLevels, damageCount, spineLosses, retaliation;
    public int holdsTotal, diversityMask, diversityCount, alternating, milestones;
    public int oilHits;
    public string sharedUndo;
    public double baseBonus, flat;
    public double valueScale = 1;
    public double multiplier = 1, greatMultiplier = 1, risk = 1, peak = 320;
    [NonSerialized] public List<ForgeProc> procs = new List<ForgeProc>();
}
