/*
 * Works out forge strike odds and applies strike results to a sword, using economy data parsed
 * lazily from a JSON resource. Deck turns campaign ranks into five raw ticket weights, and Chances
 * adjusts them for grade, sword effects and fever, then scales them to exactly 1000 integer
 * tickets. Apply takes a rolled outcome and changes the sword's grade, flat value, multipliers and
 * counters, along with campaign tallies, then ends with RefreshValue. Value derives money from a
 * grade-scaled basis times the stacked multipliers. Each relic effect logs a before/after value
 * pair through Proc into the sword's procs list, which Apply clears at the start of every strike.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class ForgeEconomy
{
    static ForgeEconomyData data;
    /// <summary>
    /// Parsed once and cached; Reload sets the cache to null, so the next access parses the
    /// resource again.
    /// </summary>
    public static ForgeEconomyData Data => data ??= JsonUtility.FromJson<ForgeEconomyData>(Resources.Load<TextAsset>("Forge/Economy").text);
    /// <summary>
    /// Linear search by id; Array.Find returns null when no item matches.
    /// </summary>
    public static ForgeItemDefinition Item(string id) => Array.Find(Data.items, i => i.id == id);
    /// <summary>
    /// Rounds to a whole number with halves going away from zero, so 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    public static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);
    public static void Reload() => data = null;
    /// <summary>
    /// The effective grade ceiling is the smaller of the balance's own maximum and the global
    /// config cap.
    /// </summary>
    public static int GradeCap(ForgeEnhancementBalance b) => Math.Min(b.maxGrade, Data.config.maxForgeGrade);

    /// <summary>
    /// Each call allocates a fresh array, so Chances can change its copy freely.
    /// </summary>
    public static double[] Deck(ForgeCampaign r)
    {
        var tickets = new double[5];
        FillDeck(r, tickets);
        return tickets;
    }

    /// <summary>
    /// Slots follow the ForgeOutcome index order that ForgeChances uses: 0 destruction, 1 damage, 2
    /// hold, 3 success, 4 great success. With no ranks the weights are 9, 2, 5, 12, 2 (total 30).
    /// Holding sicklehammer sets the base of every slot except hold to 5.
    /// </summary>
    public static void FillDeck(ForgeCampaign r, double[] tickets)
    {
        bool penaltyImmune = r.Rank("sicklehammer") > 0;
        // Destruction is floored at 1, so Danger scaling in Chances always has a nonzero weight to
        // work on.
        tickets[0] = Math.Max(1, (penaltyImmune ? 5 : 9) - 2 * r.Rank("rivet") + 3 * r.Rank("butterfingers"));
        tickets[1] = Math.Max(0, (penaltyImmune ? 5 : 2) - r.Rank("mallet") + 2 * r.Rank("thorn") + 3 * r.Rank("deeppearl"));
        tickets[2] = Math.Max(0, 5 - 2 * r.Rank("file") + 2 * r.Rank("hold") + 3 * r.Rank("patience") - 2 * r.Rank("thorn") + 6 * r.Rank("eternalseed"));
        tickets[3] = (penaltyImmune ? 5 : 12) + 4 * r.Rank("nail") + 2 * r.Rank("file") + r.Rank("mallet") + 6 * r.Rank("royalnail");
        // Grudge tickets count only while the grudge rank is held; Apply adds to them on breaks
        // and zeroes them on great success.
        tickets[4] = (penaltyImmune ? 5 : 2) + 5 * r.Rank("butterfingers") + 2 * r.Rank("pin") + r.Rank("spark") + 4 * r.Rank("oracledie") + (r.Rank("grudge") > 0 ? r.grudgeTickets : 0);
    }

    /// <summary>
    /// Turns the break probability p for a grade into a destruction multiplier. Grades past the
    /// curve's end reuse its last entry. With the default weights (destruction 9, others 21), the
    /// factor p/(1-p)*21/9 makes destruction's share come out to exactly p. For example, p = 0.1
    /// gives 9*0.259 = 2.33, and 2.33/(2.33+21) = 0.1.
    /// </summary>
    public static double Danger(int grade)
    {
        double[] curve = Data.config.breakCurve;
        double probability = curve[Math.Clamp(grade, 0, curve.Length - 1)];
        return probability / (1 - probability) * 21.0 / 9.0;
    }

    public static ForgeChances Chances(int grade, ForgeCampaign r, double swordRisk = 1, bool fever = false)
        => Chances(grade, r, swordRisk, fever, null);

    /// <summary>
    /// A null sword counts as grade 0 with risk 1 and no effects. A charge of 10 or more forces
    /// fever odds even when fever is false.
    /// </summary>
    public static ForgeChances Chances(GPT6Sword s, ForgeCampaign r, bool fever = false)
        => Chances(s == null ? 0 : s.grade, r, s == null ? 1 : s.effects.risk, fever || s != null && s.effects.charge >= 10, s?.effects);

    /// <summary>
    /// Order matters: additive shifts come first, chalk then doubles great success (including any
    /// dice bonus), destruction is scaled next, and the fever, candle and powder overrides run
    /// last.
    /// </summary>
    static ForgeChances Chances(int grade, ForgeCampaign r, double risk, bool fever, ForgeSwordEffects e)
    {
        double[] tickets = Deck(r);
        if (fever) tickets[(int)ForgeOutcome.GreatSuccess] += 6 * r.Rank("perfectcore");
        // Obsidian moves up to 2 success tickets into great success at grade 8 and above, never
        // below zero.
        if (grade >= 8 && r.Rank("obsidian") > 0)
        {
            double moved = Math.Min(2, tickets[(int)ForgeOutcome.Success]);
            tickets[(int)ForgeOutcome.Success] -= moved;
            tickets[(int)ForgeOutcome.GreatSuccess] += moved;
        }
        if (e != null)
        {
            if (e.oilHits > 0)
            {
                // Oil moves up to 2 damage tickets into success while the sword has oil hits left.
                double moved = Math.Min(2, tickets[(int)ForgeOutcome.Damage]);
                tickets[(int)ForgeOutcome.Damage] -= moved;
                tickets[(int)ForgeOutcome.Success] += moved;
            }
            if (e.diceReady && r.Rank("dice") > 0) tickets[(int)ForgeOutcome.GreatSuccess] += 3;
            if (e.chalkArmed) tickets[(int)ForgeOutcome.GreatSuccess] *= 2;
            if (e.holdStreak >= 2 && r.Rank("thirdeye") > 0) tickets[(int)ForgeOutcome.Success] += 4;
            // Changes only the local risk copy, so the star's 30% cut affects this calculation
            // alone.
            if (e.starReady && r.Rank("star") > 0) risk *= 0.7;
        }
        // Only destruction is scaled by Danger and risk. Relic factors stack multiplicatively;
        // seal and thread together give 0.85*0.92 = 0.782.
        tickets[0] *= Danger(grade) * risk * (r.Rank("seal") > 0 ? 0.85 : 1) * (r.Rank("thread") > 0 ? 0.92 : 1) * (grade >= 6 && r.Rank("tongs") > 0 ? 0.7 : 1);
        // Fever removes destruction entirely. Candle forces a certain hold. Powder folds
        // destruction, damage and hold into destruction, and success and great success into great
        // success.
        if (fever) tickets[0] = 0;
        else if (e != null && e.candleArmed) tickets = new[] { 0.0, 0.0, 1.0, 0.0, 0.0 };
        else if (e != null && e.powderArmed) tickets = new[] { tickets[0] + tickets[1] + tickets[2], 0.0, 0.0, 0.0, tickets[3] + tickets[4] };
        // Largest-remainder split into exactly 1000: each share is floored, then the leftover
        // tickets go one each to the highest fractional remainders, with ties going to the lower
        // index. Weights 1, 1, 1, 0, 0 give 333 each plus one extra ticket to destruction.
        double total = tickets.Sum();
        var integers = new int[5];
        var remainders = new double[5];
        for (int i = 0; i < 5; i++) { double exact = tickets[i] / total * 1000; integers[i] = (int)Math.Floor(exact); remainders[i] = exact - integers[i]; }
        foreach (int i in Enumerable.Range(0, 5).OrderByDescending(i => remainders[i]).ThenBy(i => i).Take(1000 - integers.Sum())) integers[i]++;
        return new ForgeChances(integers);
    }

    /// <summary>
    /// The base value doubles if any of the three sword flags is set. Bonuses are added, then the
    /// result is multiplied by gradeMultiplier^grade. For example, base 100, multiplier 1.5, grade
    /// 2 gives 225.
    /// </summary>
    static double Basis(GPT6Sword s, ForgeEnhancementBalance b, int grade)
        => (b.baseValue * (s.worldTree || s.seafood || s.funerary ? 2 : 1) + s.effects.baseBonus + s.effects.seedBase) * Math.Pow(b.gradeMultiplier, grade);

    /// <summary>
    /// Money value: (basis + flat) times all three multipliers, clamped to [0, 1e100], then
    /// rounded.
    /// </summary>
    public static double Value(GPT6Sword s, ForgeEnhancementBalance b)
    {
        var e = s.effects;
        return Round(Math.Min(1e100, Math.Max(0, (Basis(s, b, s.grade) + e.flat) * e.multiplier * e.greatMultiplier * e.valueScale)));
    }

    /// <summary>
    /// Recomputes rank-derived fields, clears counters for relics the campaign no longer holds,
    /// then updates value and peak. Null and broken swords are skipped, so a broken sword keeps its
    /// salvage value.
    /// </summary>
    public static void RefreshValue(GPT6Sword s, ForgeCampaign r, ForgeEnhancementBalance b)
    {
        if (s == null || s.broken) return;
        var e = s.effects;
        e.baseBonus = 80 * r.Rank("coal") + 160 * r.Rank("hearth");
        e.valueScale = (r.Rank("thorn") > 0 ? 1.1 : 1) * (r.Rank("token") > 0 ? 1.1 : 1) * (s.grade >= 8 && r.Rank("blackstone") > 0 ? 1.15 : 1) * (s.grade >= 12 && r.Rank("dragonseal") > 0 ? 1.3 : 1);
        if (r.Rank("repair") == 0) e.repairBank = 0;
        if (r.Rank("royalseal") == 0) e.retaliation = 0;
        if (r.Rank("rage") == 0) e.rageHolds = 0;
        if (r.Rank("spine") == 0) { e.spineLosses = 0; e.spineShield = false; }
        if (r.Rank("star") == 0) e.starReady = false;
        if (r.Rank("dice") == 0) e.diceReady = false;
        if (r.Rank("bellows") == 0) e.bellowsHits = 0;
        if (r.Rank("endlessaxle") == 0) e.axleSuccesses = 0;
        if (r.Rank("brace") == 0) { e.risk = 1; e.brace = 0; }
        else e.risk = Math.Pow(.9, Math.Min(3, e.brace));
        s.value = Value(s, b);
        // Peak is the highest value ever reached; the destruction salvage in Apply is computed
        // from it.
        e.peak = Math.Max(e.peak, s.value);
    }

    /// <summary>
    /// One-time setup for an untouched sword. It takes the grade or flat bonus left pending by an
    /// earlier break and zeroes the campaign field, so only one sword receives it.
    /// </summary>
    public static void PrimeSword(GPT6Sword s, ForgeCampaign r, ForgeEnhancementBalance b)
    {
        var e = s.effects;
        if (!e.primed && s.strikes == 0 && s.grade == 0)
        {
            e.primed = true;
            if (r.inheritGrade > 0 && (r.Rank("holy") > 0 || r.Rank("ossuary") > 0 || r.Rank("dawnsheath") > 0)) { s.grade = r.inheritGrade; r.inheritGrade = 0; }
            if (r.inheritFlat > 0 && r.Rank("tooth") > 0) { e.flat += r.inheritFlat; r.inheritFlat = 0; }
        }
        RefreshValue(s, r, b);
    }

    /// <summary>
    /// Requires full charge (10) and no running fever. Duration is 4 s plus relic extras; for
    /// example, everwick 1 gives 6 s.
    /// </summary>
    public static bool StartFever(GPT6Sword s, ForgeCampaign r, float now)
    {
        var e = s.effects;
        if (s.broken || e.charge < 10 || ForgeReworkRules.Fever(e, now)) return false;
        e.charge = 0; e.feverStarted = now; e.feverExtension = 0;
        e.feverDuration = 4 + 2 * r.Rank("everwick") + .4f * r.Rank("glass") + .8f * r.Rank("redglass");
        e.feverUntil = now + e.feverDuration;
        e.feverStartGrade = s.grade; e.feverEndBonus = 0; e.bellowsHits = 0; e.feverActivations++; r.feverEvents++;
        return true;
    }

    /// <summary>
    /// Fires once after feverUntil passes, and zeroing feverUntil blocks repeats. Headless adds one
    /// grade when the fever raised the grade by 4 or more.
    /// </summary>
    public static bool FinishFever(GPT6Sword s, ForgeCampaign r, ForgeEnhancementBalance b, float now)
    {
        var e = s.effects;
        if (e.feverUntil <= 0 || now < e.feverUntil) return false;
        e.feverUntil = 0; e.bellowsHits = 0;
        if (!s.broken && s.grade - e.feverStartGrade >= 4 && r.Rank("headless") > 0)
        {
            AddGrade(s, b, "headless", 1);
            s.value = Value(s, b);
            e.peak = Math.Max(e.peak, s.value);
            e.feverEndBonus = 1;
        }
        return true;
    }

    static void Proc(GPT6Sword s, string id, string text, double before, ForgeEnhancementBalance b) => s.effects.procs.Add(new(id, text, before, Value(s, b)));
    static void AddGrade(GPT6Sword s, ForgeEnhancementBalance b, string id, int count)
    {
        // Capped at GradeCap; when the sword is already at the cap, the grade does not rise and no
        // proc is logged.
        double before = Value(s, b); int old = s.grade; s.grade = Math.Min(GradeCap(b), s.grade + count);
        if (s.grade > old) Proc(s, id, "+" + (s.grade - old), before, b);
    }
    /// <summary>
    /// Divides by the current multiplier product so the shown gain matches the amount. With
    /// multipliers totaling 2, a 100 G gain adds 50 to flat.
    /// </summary>
    static void Flat(GPT6Sword s, ForgeEnhancementBalance b, string id, double amount) { double before = Value(s, b); s.effects.flat += amount / (s.effects.multiplier * s.effects.greatMultiplier * s.effects.valueScale); Proc(s, id, "+" + ForgeEnhancementBalance.Money(amount) + " G", before, b); }
    /// <summary>
    /// The scale is shown with up to three decimals in invariant culture, for example ×1.15.
    /// </summary>
    static void Multiply(GPT6Sword s, ForgeEnhancementBalance b, string id, double scale) { double before = Value(s, b); s.effects.multiplier *= scale; Proc(s, id, "×" + scale.ToString("0.###", CultureInfo.InvariantCulture), before, b); }

    /// <summary>
    /// Counts relic procs (non-empty item) that raised value and are either multiplier or flat-gold
    /// entries. Grade "+n" procs and the unnamed main outcome proc are excluded.
    /// </summary>
    static bool IsValueProc(ForgeProc p) => !string.IsNullOrEmpty(p.item) && p.after > p.before && !p.text.StartsWith("+") || !string.IsNullOrEmpty(p.item) && p.after > p.before && p.text.EndsWith(" G");
    static void RollDuplicate(GPT6Sword s, ForgeCampaign r, ForgeEnhancementBalance b, Func<double> random)
    {
        // 2% chance per call while twinseal is held; it only sets a request flag.
        if (r.Rank("twinseal") > 0 && random() < .02) { s.effects.duplicateRequested = true; Proc(s, "twinseal", ForgeLocalization.T("ui.duplicated", "복제"), s.value, b); }
    }

    /// <summary>
    /// Always returns an empty string. The inFever flag skips charge gain and keeps candle and
    /// powder armed through the strike.
    /// </summary>
    public static string Apply(GPT6Sword s, ForgeOutcome raw, ForgeCampaign r, ForgeEnhancementBalance b, Func<double> random, bool inFever = false)
    {
        if (s.broken) return "";
        // Priming runs first, so an inherited grade is in place before the value and grade
        // snapshots used for proc deltas are taken.
        PrimeSword(s, r, b); var e = s.effects; e.procs.Clear(); e.duplicateRequested = false; e.lastCloneStrike = null; double before = s.value; int oldGrade = s.grade;
        // One-shot flags are consumed on every strike; ward and dust are kept locally for use
        // below.
        bool startedWard = e.wardArmed; bool echoDust = e.dustArmed; e.wardArmed = e.dustArmed = e.starReady = e.diceReady = e.chalkArmed = false;
        // Charge rises by 1 per normal strike, plus the locket bonus on the first strike, capped
        // at 10.
        if (!inFever) { e.candleArmed = e.powderArmed = false; e.normalHits++; e.charge = Math.Min(10, e.charge + 1 + (s.strikes == 0 ? 2 * r.Rank("locket") : 0)); }
        if (e.oilHits > 0) e.oilHits--; s.strikes++;
        // resultStreak counts consecutive identical raw outcomes and restarts at 1 on a change.
        s.resultStreak = s.resultStreak > 0 && s.lastOutcome == raw ? s.resultStreak + 1 : 1; s.lastOutcome = raw;
        ForgeOutcome final = raw;
        bool blocked = false, cancelled = false;
        // Ward voids destruction outright. Otherwise the first available of cornerstone (once per
        // sword), insurance (once per campaign) or a spine shield turns it into Damage. If none
        // applies, phoenix halves the multiplier once, or else the sword breaks.
        if (raw == ForgeOutcome.Destruction)
        {
            e.holdStreak = e.successStreak = e.alternating = e.diversityMask = e.diversityCount = 0;
            // Returns early, so grade, charge and counts stay as they were apart from the streak
            // resets above.
            if (startedWard) { Proc(s, "ward", ForgeLocalization.T("ui.d181d90834"), before, b); RollDuplicate(s, r, b, random); return ""; }
            if (r.Rank("cornerstone") > 0 && e.cornerstoneUses == 0) { e.cornerstoneUses++; final = ForgeOutcome.Damage; cancelled = true; Proc(s, "cornerstone", ForgeLocalization.T("ui.5978e75e06"), before, b); }
            else if (r.Rank("insurance") > 0 && !r.insured) { r.insured = true; final = ForgeOutcome.Damage; cancelled = true; Proc(s, "insurance", ForgeLocalization.T("ui.5978e75e06"), before, b); }
            else if (r.Rank("spine") > 0 && e.spineShield) { e.spineShield = false; final = ForgeOutcome.Damage; blocked = cancelled = true; Proc(s, "spine", ForgeLocalization.T("ui.5978e75e06"), before, b); }
            else
            {
                // The sword survives at the same grade with half its multiplier, and only once per
                // sword.
                if (r.Rank("phoenix") > 0 && e.phoenix == 0) { e.phoenix = 1; Multiply(s, b, "phoenix", .5); s.value = Value(s, b); RollDuplicate(s, r, b, random); return ""; }
                r.brokenSwords++;
                // Funeral ledger claims are limited to two per campaign and need grade 7 or
                // higher.
                if (s.grade >= 7 && r.Rank("funeralledger") > 0 && r.funeralClaims < 2) { r.funeralClaims++; r.funeralPending++; e.procs.Add(new ForgeProc("funeralledger", ForgeLocalization.T("notice.funeral_reserved"), before, before)); }
                if (s.grade > 0)
                {
                    if (r.Rank("grudge") > 0) r.grudgeTickets += s.grade;
                    // With integer division at grade 9: holy with ossuary gives 6, holy alone 4,
                    // ossuary alone 3. Dawnsheath (7/10 of grade, max 10) can raise any of these
                    // to 6.
                    int inherited = r.Rank("holy") > 0 ? r.Rank("ossuary") > 0 ? Math.Min(10, s.grade * 2 / 3) : Math.Min(6, s.grade / 2) : r.Rank("ossuary") > 0 ? Math.Min(3, s.grade / 3) : 0;
                    if (r.Rank("dawnsheath") > 0) inherited = Math.Max(inherited, Math.Min(10, s.grade * 7 / 10));
                    // Keeps the larger pending grade, so a weak break cannot lower an earlier
                    // inheritance.
                    r.inheritGrade = Math.Max(r.inheritGrade, inherited);
                    if (r.Rank("tooth") > 0) r.inheritFlat = 240;
                }
                e.charge = 0; e.feverUntil = 0; e.retaliation = e.rageHolds = 0; s.broken = true;
                // Salvage is peak times the summed relic fractions, where burial adds 1% per grade
                // up to 20%. For example, peak 1000, shard, and burial at grade 5 gives 400.
                s.value = Round(e.peak * (.35 * r.Rank("shard") + .1 * r.Rank("sieve") + .2 * r.Rank("mourning") + Math.Min(.2, s.grade * .01) * r.Rank("burial")));
                if (r.Rank("grudge") > 0 && s.grade > 0) e.procs.Add(new ForgeProc("grudge", "+" + s.grade, before, before));
                // The proc is labeled with the first held relic in the order shard, mourning,
                // sieve, burial.
                if (s.value > 0) e.procs.Add(new ForgeProc(r.Rank("shard") > 0 ? "shard" : r.Rank("mourning") > 0 ? "mourning" : r.Rank("sieve") > 0 ? "sieve" : "burial", "+" + ForgeEnhancementBalance.Money(s.value) + " G", 0, s.value));
                return "";
            }
        }
        // Outcomes that are not destruction, including destructions turned into Damage, continue
        // from here.
        bool success = final == ForgeOutcome.Success || final == ForgeOutcome.GreatSuccess;
        e.successStreak = success ? e.successStreak + 1 : 0; e.holdStreak = final == ForgeOutcome.Hold ? e.holdStreak + 1 : 0;
        if (success) { e.successes++; if (!inFever) e.normalSuccesses++; }
        int delta = final == ForgeOutcome.GreatSuccess ? 2 : final == ForgeOutcome.Success ? 1 : final == ForgeOutcome.Damage ? -1 : 0;
        // Deep pearl absorbs a grade loss from damage up to twice per sword.
        bool pearl = final == ForgeOutcome.Damage && r.Rank("deeppearl") > 0 && e.pearlUses < 2;
        if (pearl) { e.pearlUses++; delta = 0; Proc(s, "deeppearl", ForgeLocalization.T("ui.damage_guarded", "손상 방어"), before, b); }
        // Taken before the grade changes, for the great-success compensation below.
        double oldBasis = Basis(s, b, s.grade) + e.flat;
        s.grade = Math.Clamp(s.grade + delta, 0, GradeCap(b));
        // The ratio oldBasis/newBasis cancels the grade gain, so value becomes the config
        // multiplier times the old basis. For example, old basis 200, new 450, config 3 gives a
        // factor of 1.333 and a value of 600.
        if (final == ForgeOutcome.GreatSuccess) { e.greatMultiplier *= Data.config.greatMultiplier * oldBasis / (Basis(s, b, s.grade) + e.flat); r.greatEvents++; r.grudgeTickets = 0; }
        e.procs.Add(new ForgeProc("", ForgeEnhancementBalance.Label(raw), before, Value(s, b)));
        // Runs only when a grade was actually lost or pearl absorbed the loss; damage at grade 0
        // without pearl skips it.
        if (final == ForgeOutcome.Damage && (s.grade < oldGrade || pearl))
        {
            // An absorbed loss still counts as 1 (0 if the grade was already 0), so relics that
            // scale with loss still trigger.
            int lost = oldGrade - s.grade, counted = pearl ? Math.Min(1, oldGrade) : lost;
            e.lostLevels += lost; e.damageCount++; r.damageEvents++;
            if (r.Rank("repair") > 0) e.repairBank = Math.Min(3, e.repairBank + counted);
            // Crown refunds half of the basis lost between the old grade and the counted drop.
            if (r.Rank("crown") > 0) { var a = Value(s, b); e.flat += (Basis(s, b, oldGrade) - Basis(s, b, oldGrade - counted)) * .5; Proc(s, "crown", ForgeLocalization.T("ui.scar"), a, b); }
            if (r.Rank("ironcomb") > 0) { var a = Value(s, b); e.flat += Basis(s, b, oldGrade) * .05; Proc(s, "ironcomb", ForgeLocalization.T("ui.scar"), a, b); }
            // Every two counted losses grant a spine shield; damage that came from consuming a
            // shield does not add to the count.
            if (r.Rank("spine") > 0 && !blocked) { e.spineLosses += counted; if (e.spineLosses >= 2) { e.spineLosses %= 2; e.spineShield = true; } }
            if (r.Rank("royalseal") > 0 && e.damageCount % 2 == 0) e.retaliation += 2;
            if (r.Rank("apron") > 0) Flat(s, b, "apron", 140);
            if (r.Rank("oath") > 0 && e.damageCount % 2 == 0) Multiply(s, b, "oath", 1.15);
            if (!inFever && r.Rank("watch") > 0 && e.damageCount % 3 == 0) e.charge = Math.Min(10, e.charge + 1);
        }
        if (final == ForgeOutcome.Hold)
        {
            if (r.Rank("eternalseed") > 0) { var a = Value(s, b); e.seedBase += 40; Proc(s, "eternalseed", "+40 G", a, b); }
            e.holdsTotal++; r.holdEvents++;
            if (r.Rank("rage") > 0) e.rageHolds++;
            if (r.Rank("hold") > 0 && e.holdStreak % 2 == 0) AddGrade(s, b, "hold", 1);
            if (r.Rank("still") > 0) AddGrade(s, b, "still", 1);
            if (r.Rank("mold") > 0) Flat(s, b, "mold", 180);
            if (r.Rank("cup") > 0) Multiply(s, b, "cup", 1.06);
            if (r.Rank("kingcup") > 0) Multiply(s, b, "kingcup", 1.12);
            if (r.Rank("chime") > 0 && e.holdsTotal % 3 == 0) Multiply(s, b, "chime", 1.14);
            if (r.Rank("hourglass") > 0 && e.holdsTotal % 2 == 0)
            {
                if (!inFever) e.charge = Math.Min(10, e.charge + 1);
                else { float add = Math.Min(.2f, Math.Max(0, .6f - e.feverExtension)); e.feverUntil += add; e.feverDuration += add; e.feverExtension += add; }
            }
        }
        if (success)
        {
            // Short-circuit evaluation means axleSuccesses only counts plain successes while
            // endless axle is held.
            if (final == ForgeOutcome.Success && r.Rank("endlessaxle") > 0 && ++e.axleSuccesses % 2 == 0) AddGrade(s, b, "endlessaxle", 1);
            if (oldGrade >= 7 && r.Rank("dragonheart") > 0) Multiply(s, b, "dragonheart", 1.15);
            // Each pair of banked holds becomes one grade; 5 holds give 2 grades and leave 1.
            if (r.Rank("rage") > 0 && e.rageHolds >= 2) { AddGrade(s, b, "rage", e.rageHolds / 2); e.rageHolds %= 2; }
            // Restores the banked grades (at most 3) and reduces the lost-level tally to match.
            if (r.Rank("repair") > 0 && e.repairBank > 0) { AddGrade(s, b, "repair", e.repairBank); e.lostLevels = Math.Max(0, e.lostLevels - e.repairBank); e.repairBank = 0; }
            if (r.Rank("royalseal") > 0 && e.retaliation > 0) { AddGrade(s, b, "royalseal", e.retaliation); e.retaliation = 0; }
            if (r.Rank("glove") > 0 && e.successStreak % 3 == 0) AddGrade(s, b, "glove", 1);
            if (r.Rank("echo") > 0 && random() < .25) AddGrade(s, b, "echo", 1);
            if (r.Rank("coin") > 0) Flat(s, b, "coin", 100);
            if (r.Rank("firstseal") > 0 && s.strikes == 1) Flat(s, b, "firstseal", 200);
            if (r.Rank("gear") > 0 && e.successes % 4 == 0) Flat(s, b, "gear", 350);
            if (r.Rank("goldgear") > 0 && e.successes % 3 == 0) Multiply(s, b, "goldgear", 1.15);
            if (r.Rank("knot") > 0 && e.successStreak % 2 == 0) Multiply(s, b, "knot", 1.1);
            if (!inFever && r.Rank("brace") > 0 && e.normalSuccesses % 2 == 0 && e.brace < 3) e.brace++;
        }
        if (final == ForgeOutcome.GreatSuccess)
        {
            if (r.Rank("bell") > 0) Multiply(s, b, "bell", 1.2);
            if (r.Rank("fork") > 0) AddGrade(s, b, "fork", 1);
            // Arms the star risk cut for the next Chances call, outside fever only.
            e.starReady = !inFever && r.Rank("star") > 0;
        }
        e.diceReady = (final == ForgeOutcome.Damage || final == ForgeOutcome.Hold) && r.Rank("dice") > 0;
        if (!cancelled)
        {
            // Tracks distinct final outcomes in a run. Repeating one restarts the set with that
            // outcome alone, and three distinct outcomes trigger incense and then clear the set.
            int bit = 1 << (int)final;
            if ((e.diversityMask & bit) != 0) { e.diversityMask = bit; e.diversityCount = 1; } else { e.diversityMask |= bit; e.diversityCount++; }
            if (e.diversityCount == 3) { if (r.Rank("incense") > 0) Multiply(s, b, "incense", 1.2); e.diversityCount = e.diversityMask = 0; }
            // Counts strikes whose raw outcome differs from the previous one; four in a row
            // trigger scales.
            e.alternating = s.resultStreak == 1 ? e.alternating + 1 : 1; if (e.alternating >= 4) { if (r.Rank("scales") > 0) Multiply(s, b, "scales", 1.15); e.alternating = 0; }
            if (s.resultStreak % 2 == 0 && r.Rank("wax") > 0) Flat(s, b, "wax", 150);
        }
        if (inFever)
        {
            // Logged only, with before and after equal; the bonus grows 10% per hit up to 60%.
            if (r.Rank("bellows") > 0 && e.bellowsHits < 6) Proc(s, "bellows", "+" + (++e.bellowsHits * 10) + "%", Value(s, b), b);
            if (r.Rank("collar") > 0) Multiply(s, b, "collar", 1.025);
        }
        // Bits 0 to 3 mark grades 4, 8, 12 and 16, so idol triggers at most once per milestone per
        // sword.
        for (int i = 0; i < 4; i++) if (s.grade >= 4 * (i + 1) && (e.milestones & (1 << i)) == 0) { e.milestones |= 1 << i; if (r.Rank("idol") > 0) Multiply(s, b, "idol", 1.2); }
        // Taken once, so echo dust copies the first value proc and mirror the last, and neither
        // sees the other's proc.
        var last = e.procs.FindAll(IsValueProc);
        if (echoDust && last.Count > 0) Flat(s, b, "echodust", last[0].after - last[0].before);
        if (!cancelled && s.resultStreak % 2 == 0 && r.Rank("mirror") > 0 && last.Count > 0) { var p = last[^1]; Flat(s, b, "mirror", p.after - p.before); }
        RefreshValue(s, r, b); RollDuplicate(s, r, b, random); return "";
    }

    /// <summary>
    /// A replaceable hook; by default it returns false for every id.
    /// </summary>
    public static Func<string, bool> PermanentUnlock = _ => false;
}
