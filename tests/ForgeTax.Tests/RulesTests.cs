// The game's rules (campaign, economy, codex, achievements, settings, tutorial, localization) as the jobs use them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class RulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a freshly reset save
    /// folder.
    /// </summary>
    public RulesTests() => TestSetup.FreshSave();

    /// <summary>
    /// Stands in for the random source the campaign takes. Every roll it supplies lands at 0, so
    /// offers and rolls come out the same on every run.
    /// </summary>
    static readonly Func<double> Zero = () => 0;
    /// <summary>
    /// Refusals come back as localized text, so the tests compare them against the same lookup in
    /// the active language.
    /// </summary>
    static string T(string key) => ForgeLocalization.T(key);
    static ForgeEnhancementBalance Balance() => ScriptableObject.CreateInstance<ForgeEnhancementBalance>();
    /// <summary>
    /// Reads the five outcome weights in index order. Index 0 is the break weight and the last is
    /// great success. Each row sums to 1000.
    /// </summary>
    static int[] Permille(ForgeChances c) => Enumerable.Range(0, 5).Select(i => c[i]).ToArray();
    static GPT6Sword Sword(int grade = 0, int strikes = 0)
    {
        var go = new GameObject("test sword");
        // Staying inactive keeps Awake from running, so only the grade and strikes set below shape
        // the sword.
        go.SetActive(false); // no Awake: the sword has no art here
        var s = go.AddComponent<GPT6Sword>();
        s.grade = grade; s.strikes = strikes;
        return s;
    }

    [Fact]
    public void RoundSettlesTributeAndInterestThenAdvances()
    {
        var c = new ForgeCampaign { wallet = 1000 };
        c.BeginRound();
        // Day 1 has no shop. The quota starts at 1800 and the contract runs to day 21.
        Assert.Equal((1800d, 21, false), (c.Quota, c.ContractDeadline, c.shopping));
        Assert.Equal(50, c.forecastInterest); // 5 % of the gold held since the day began
        // A deferred settle reports the tribute as paid but leaves the wallet untouched. Settling
        // the same day a second time returns false.
        Assert.True(c.Settle(2000, Zero, deferPayout: true));
        Assert.False(c.Settle(2000, Zero));
        Assert.Equal(1000, c.wallet);
        Assert.False(c.NextRound()); // the payout is still on the counter
        // The first credit pays out the 2000 settled. The interest credit then adds the forecast
        // 50, so the wallet is 1000 + 2000 + 50 = 3050.
        Assert.Equal(2000, c.CreditSettlement(5000, false));
        Assert.Equal(50, c.CreditSettlement(5000, true));
        Assert.Equal((3050d, 2050d), (c.wallet, c.Record.goldEarned));
        Assert.True(c.NextRound());
        Assert.Equal((2, 2000d, true), (c.round, c.Quota, c.shopping));
        Assert.Empty(c.merchantOffers); // the merchant comes every third day
        // Interest is 5 % of 3050 = 152.5, cut down to 152.
        Assert.Equal(152, c.forecastInterest);
        c.Settle(100000, Zero);
        Assert.True(c.overpaidTriple);
        c.NextRound();
        Assert.Equal(225, c.forecastInterest); // capped at twice the quota: 4500 × 5 %
    }

    [Fact]
    public void ThreeMissedTributesLoseUnlessDragonPardonSparesOne()
    {
        var c = new ForgeCampaign { wallet = 1000 };
        c.BeginRound();
        c.Settle(1799, Zero);
        // 1799 is one short of the 1800 quota, so it counts as a miss even though the gold still
        // reaches the wallet.
        Assert.Equal((1, 2799d), (c.missedTributes, c.wallet)); // the tribute is paid out, the interest is not
        c.NextRound();
        Assert.Equal(2, c.SwordSupply); // one sword fewer after a miss
        c.Settle(0, Zero); c.NextRound();
        // Paying exactly the quota while two misses stand sets lastRagePaid.
        c.Settle(c.Quota, Zero);
        Assert.True(c.lastRagePaid);
        c.NextRound();
        // A paid day brings the supply back to three swords.
        Assert.Equal(3, c.SwordSupply);
        c.relics[0] = new ForgeRelic { id = "dragonpardon", rank = 1 };
        c.Settle(0, Zero);
        Assert.Equal((false, true, 2), (c.finished, c.pardonTriggered, c.missedTributes));
        Assert.Null(c.relics[0]); // spent
        Assert.True(c.NextRound());
        // With the pardon spent, a third miss ends the run as a loss. After that, neither the next
        // round nor continuing is allowed.
        c.Settle(0, Zero);
        Assert.Equal((true, false), (c.finished, c.won));
        Assert.False(c.NextRound());
        Assert.False(c.ContinueContract());
    }

    [Fact]
    public void ContractEndsOnDay21AndContinuesIntoEndless()
    {
        // A third miss on the last contract day ends the run without clearing the contract.
        // Continuing is then refused.
        var lost = new ForgeCampaign { round = 21, missedTributes = 2 };
        lost.BeginRound();
        lost.Settle(0, Zero);
        Assert.Equal((true, false, false), (lost.finished, lost.won, lost.contractCleared));
        Assert.False(lost.ContinueContract());

        var c = new ForgeCampaign { round = 21 };
        c.BeginRound();
        // Paying on day 21 wins the contract. The payout stays deferred until ContinueContract
        // moves the run into endless mode on day 22.
        c.Settle(37000, Zero, deferPayout: true);
        Assert.Equal((true, true, true), (c.finished, c.won, c.contractCleared));
        Assert.False(c.NextRound());
        Assert.True(c.ContinueContract());
        Assert.Equal((37000d, true, 22, false), (c.wallet, c.endless, c.round, c.finished)); // the last payout first
        Assert.Equal(43660, c.Quota); // 37000 × 1.18 past the table
        c.Settle(43660, Zero);
        // In endless mode a paid tribute is counted instead of moving toward a deadline.
        Assert.Equal((false, 1), (c.finished, c.endlessPaidTributes)); // no deadline any more
    }

    [Fact]
    public void RelicsAreBoughtWithCreditsIntoFreeSlotsAndRemoved()
    {
        var c = new ForgeCampaign { round = 2 };
        c.BeginRound();
        c.GenerateOffers(Zero); // a rare roll, but day 2 has only common relics
        Assert.Equal(new[] { "rivet", "seal", "thread" }, c.offers.Select(o => o.id));
        // With no credits the purchase is refused and a message comes back. A successful purchase
        // returns null and costs one credit.
        Assert.Equal(T("ui.54cab2f433"), c.Purchase(0));
        c.swordCredits = 2;
        Assert.Null(c.Purchase(0));
        Assert.Equal(("rivet", 1), (c.relics[0].id, c.swordCredits));
        Assert.Equal(7, ForgeEconomy.Deck(c)[0]); // rivet: two break tickets fewer
        // Offer 0 is already sold, so buying it again is refused. Index 3 lies past the three
        // offers and is refused too.
        Assert.Equal(T("ui.8a75608b01"), c.Purchase(0));
        Assert.Equal(T("ui.144f266455"), c.Purchase(3));
        string[] shelf = { "grudge", "coal", "token", "mallet", "file", "nail", "pin" };
        // Slots 1 to 7 are filled here. With rivet in slot 0, all eight desk slots are now taken.
        for (int i = 0; i < shelf.Length; i++) c.relics[i + 1] = new ForgeRelic { id = shelf[i], rank = 1 };
        c.grudgeTickets = 5;
        // A full desk refuses the relic and keeps the credit.
        Assert.Equal(T("template.inventory_full"), c.Purchase(1));
        Assert.Equal(1, c.swordCredits);
        Assert.True(c.RemoveRelic(1));
        Assert.Equal(0, c.grudgeTickets); // its progress goes with it
        // The slot is now empty, so a second removal fails. Index 8 lies past the eight slots.
        Assert.False(c.RemoveRelic(1));
        Assert.False(c.RemoveRelic(8));
        // The freed slot 1 takes the next purchase.
        Assert.Null(c.Purchase(1));
        Assert.Equal(("seal", 0), (c.relics[1].id, c.swordCredits));
        (c.relics[2], c.relics[3], c.relics[4]) = (new ForgeRelic { id = "fire", rank = 1 }, new ForgeRelic { id = "water", rank = 1 }, null);
        c.selectedElement = ForgeElement.Water; c.swordCredits = 1;
        Assert.Null(c.Purchase(2));
        Assert.Equal(ForgeElement.Water, c.selectedElement); // an owned element stays chosen
        // Once the day is settled, the shop refuses any purchase.
        c.Settle(c.Quota, Zero);
        Assert.Equal(T("ui.144f266455"), c.Purchase(2));
        Assert.True(c.NextRound());
        Assert.Equal(ForgeElement.Water, c.selectedElement); // and into the next day
    }

    [Fact]
    public void RerollPriceRisesPerRerollAndHookPaysADoubleCreditOnce()
    {
        var idle = new ForgeCampaign();
        idle.BeginRound();
        // Day 1 has no shop, so a reroll is refused.
        Assert.Equal(T("ui.cae42cc515"), idle.Reroll(Zero)); // no shop on day 1
        var c = new ForgeCampaign { round = 2, wallet = 1000 };
        // The relic is placed before BeginRound so the day starts with it on the desk.
        c.relics[0] = new ForgeRelic { id = "hook" };
        c.BeginRound();
        Assert.Equal(300, c.RerollPrice); // 15 % of the 2000 quota
        Assert.Equal(1, c.DepositCredit(Sword())); // the hook pays only after a reroll
        Assert.Null(c.Reroll(Zero));
        // 1000 − 300 = 700 left. With the zero roll the new shelf opens with rivet.
        Assert.Equal((700d, "rivet"), (c.wallet, c.offers[0].id));
        Assert.Equal(35, c.forecastInterest); // interest on the lower of the two wallets
        Assert.Equal(750, c.RerollPrice); // × 2.5 per reroll
        // 700 is short of the 750 price, so the reroll is refused and nothing is charged.
        Assert.Equal(T("ui.7eb18d1c94"), c.Reroll(Zero));
        Assert.Equal(700, c.wallet);
        // After a reroll the hook makes the next deposit pay 2, and only that one. The following
        // deposit is back to 1.
        Assert.Equal(2, c.DepositCredit(Sword()));
        Assert.Equal(1, c.DepositCredit(Sword()));
        // 1 + 2 + 1 = 4 credits, all counted in the record.
        Assert.Equal((4, 4), (c.swordCredits, c.Record.swordCreditsEarned));
        c.Settle(c.Quota, Zero); c.NextRound();
        // The reroll multiplier starts over each day.
        Assert.Equal(338, c.RerollPrice); // a new day: 2250 × 15 %, rounded up
    }

    [Theory]
    [InlineData(3, 4, 0, 900, 2, 2560)]
    [InlineData(9, 5, 2, 2040, 3, 9290)]
    [InlineData(15, 6, 4, 5280, 4, 36040)]
    public void MerchantStockGrowsWithTheDay(int round, int size, int grade, double swordPrice, int swordStock, double specialPrice)
    {
        var c = new ForgeCampaign { round = round };
        // Rounds 3, 9 and 15 all fall on the merchant's every-third-day schedule. Slot 0 is the
        // plain sword stack and slot 1 is the special sword.
        c.BeginRound();
        var o = c.merchantOffers;
        Assert.True(c.MerchantOpen);
        Assert.Equal(size, o.Length);
        Assert.Equal(("sword", swordPrice, swordStock), (o[0].id, o[0].price, o[0].stock));
        Assert.Equal((true, grade, specialPrice), (o[1].IsSword, o[1].grade, o[1].price));
        Assert.All(o.Skip(2), x => Assert.True(ForgeEconomy.Item(x.id).consumable && x.id != "oblivion")); // oblivion needs a miss
        // The consumable offers after the two sword slots never repeat an id.
        Assert.Equal(size - 2, o.Skip(2).Select(x => x.id).Distinct().Count());
    }

    [Fact]
    public void MerchantPricesRisePerPurchaseUntilSoldOut()
    {
        // 10049 pays for two swords at 900 and 1130, the 2560 special sword, and wards at 950,
        // 1190 and 1490. That leaves 1829, one short of the 1830 rewind. The 1130 follows the same
        // +25 % rise, rounded to tens as 1190 and 1490 are.
        var c = new ForgeCampaign { round = 3, wallet = 10049 };
        c.BeginRound(); // sword 900 ×2, special 2560, ward 950 ×3, rewind 1830
        // A sword offer is refused when the caller says no sword can be received.
        Assert.Equal(T("ui.bbcd22dbca"), c.PurchaseMerchant(0, canReceiveSword: false));
        foreach (double price in new[] { 950d, 1190, 1490 }) // +25 % per purchase
        {
            Assert.Equal(price, c.merchantOffers[2].price);
            Assert.Null(c.PurchaseMerchant(2, true));
        }
        Assert.Equal(3, c.wardCharges);
        // After three ward purchases the stock of three is gone and the next purchase is refused.
        Assert.Equal(T("ui.e686ee9e12"), c.PurchaseMerchant(2, true));
        Assert.Null(c.PurchaseMerchant(0, true));
        Assert.Null(c.PurchaseMerchant(0, true));
        Assert.Null(c.PurchaseMerchant(1, true));
        Assert.Equal(T("ui.f3aeeb0c04"), c.PurchaseMerchant(3, true)); // 1829 left
        c.wallet += 1;
        Assert.Null(c.PurchaseMerchant(3, true));
        // Buying the last stock marks the merchant sold out.
        Assert.Equal((0d, 1, true), (c.wallet, c.rewindCharges, c.merchantSoldOut));
        c.Settle(c.Quota, Zero);
        Assert.Equal(T("ui.fbd996041d"), c.PurchaseMerchant(0, true));
    }

    [Fact]
    public void OblivionAndDeliveryTakeEffectAtOnce()
    {
        var c = new ForgeCampaign { round = 6, wallet = 10000 };
        c.BeginRound();
        // The offers are replaced so these two items are on sale regardless of the day's roll.
        c.merchantOffers = new[] { new ForgeMerchantOffer { id = "oblivion", price = 100 }, new ForgeMerchantOffer { id = "delivery", price = 100 } };
        Assert.Equal(T("use.unavailable"), c.PurchaseMerchant(0, true)); // nothing to forget yet
        c.missedTributes = 1;
        Assert.Null(c.PurchaseMerchant(0, true));
        Assert.Equal((0, 1), (c.missedTributes, c.oblivionBought));
        Assert.Null(c.PurchaseMerchant(1, true));
        // Delivery takes effect when bought rather than adding a use.
        Assert.Equal(0, c.Uses("delivery"));
        c.Settle(c.Quota, Zero); c.NextRound();
        // Three swords plus the two from delivery.
        Assert.Equal(5, c.SwordSupply); // two more swords the next day
    }

    [Theory]
    [InlineData("delivery", "", "use.unavailable")] // not used at the anvil
    [InlineData("chalk", "none", "use.unavailable")]
    [InlineData("chalk", "settled", "use.unavailable")]
    [InlineData("chalk", "broken", "use.need_sword")]
    [InlineData("rewind", "", "use.rewind_control")]
    [InlineData("ward", "charged", "use.unavailable")]
    [InlineData("chalk", "armed", "use.already")]
    [InlineData("powder", "fever", "use.normal_only")]
    [InlineData("powder", "armed", "use.already")]
    public void UseConsumableRefusesAndKeepsTheUse(string id, string state, string key)
    {
        var c = new ForgeCampaign { round = 6 };
        c.BeginRound();
        var s = Sword();
        // "none" leaves the item with no uses. Every other state gives two, so a refusal can be
        // told from running out.
        c.AddUses(id, state == "none" ? 0 : 2);
        // Arming once first makes the second use meet the already-armed state.
        if (state == "armed") Assert.Null(c.UseConsumable(id, s, null, false));
        if (state == "settled") c.Settle(0, Zero);
        if (state == "broken") s.broken = true;
        // 10 is a full charge, the level at which frenzy can start.
        if (state == "charged") s.effects.charge = 10;
        int uses = c.Uses(id);
        // The last argument says whether the sword is in frenzy. Only the "fever" row sets it.
        Assert.Equal(T(key), c.UseConsumable(id, s, null, state == "fever"));
        Assert.Equal(uses, c.Uses(id));
    }

    [Fact]
    public void ChancesTotal1000WithFeverAndArmedConsumables()
    {
        var r = new ForgeCampaign();
        r.BeginRound();
        var plain = ForgeEconomy.Chances(0, r);
        // At +0 the break tickets drop out, leaving 2/5/12/2 of 21. That gives 2/21≈95, 5/21≈238,
        // 12/21≈572 and 2/21≈95.
        Assert.Equal(new[] { 0, 95, 238, 572, 95 }, Permille(plain)); // deck 9/2/5/12/2, nothing breaks at +0
        // Roll walks the cumulative bands. 0 falls in damage [0,95), 95 in hold [95,333), and 999
        // in great success [905,1000).
        Assert.Equal((ForgeOutcome.Damage, ForgeOutcome.Hold, ForgeOutcome.GreatSuccess), (plain.Roll(0), plain.Roll(95), plain.Roll(999)));
        var s = Sword(10);
        // Four break tickets join the other 21, making 25. That gives 4/25 = 160, 2/25 = 80, 5/25
        // = 200, 12/25 = 480 and 2/25 = 80.
        Assert.Equal(new[] { 160, 80, 200, 480, 80 }, Permille(ForgeEconomy.Chances(s, r))); // +10: 9 break tickets × 4/9
        // In frenzy the +10 sword drops its break weight and gets the +0 row.
        Assert.Equal(new[] { 0, 95, 238, 572, 95 }, Permille(ForgeEconomy.Chances(s, r, fever: true)));
        r.relics[0] = new ForgeRelic { id = "perfectcore", rank = 1 };
        // The row matches 27 tickets with great success at 8: 2/27≈74, 5/27≈185, 12/27≈445 and
        // 8/27≈296.
        Assert.Equal(new[] { 0, 74, 185, 445, 296 }, Permille(ForgeEconomy.Chances(s, r, fever: true)));
        r.relics[0] = null;
        r.AddUses("chalk", 1); r.AddUses("powder", 1);
        Assert.Null(r.UseConsumable("chalk", s, null, false));
        // Four break, 2, 5, 12 and four great make 27. That gives 148, 74, 185, 445 and 148.
        Assert.Equal(new[] { 148, 74, 185, 445, 148 }, Permille(ForgeEconomy.Chances(s, r))); // great doubled
        var p = Sword(10);
        Assert.Null(r.UseConsumable("powder", p, null, false));
        Assert.Equal(new[] { 440, 0, 0, 0, 560 }, Permille(ForgeEconomy.Chances(p, r))); // all or nothing
        p.effects.charge = 10; // a full charge counts as frenzy
        // Even with powder armed, a full charge removes the break weight.
        Assert.Equal(0, ForgeEconomy.Chances(p, r).destruction);
    }

    [Theory]
    [InlineData(ForgeOutcome.Success, 3, 1080, false)]
    [InlineData(ForgeOutcome.Hold, 2, 720, false)]
    [InlineData(ForgeOutcome.Damage, 1, 480, false)]
    [InlineData(ForgeOutcome.GreatSuccess, 4, 2160, false)] // two grades, three times the value
    [InlineData(ForgeOutcome.Destruction, 2, 0, true)]
    public void ApplyMovesGradeAndValue(ForgeOutcome outcome, int grade, double value, bool broken)
    {
        var r = new ForgeCampaign();
        // Each grade multiplies the value by 1.5, so the results are 1080 for success, 480 for
        // damage and 720 × 3 = 2160 for great success. Every strike raises strikes from 1 to 2.
        var s = Sword(2, 1); // 320 × 1.5² = 720
        ForgeEconomy.Apply(s, outcome, r, Balance(), Zero);
        Assert.Equal((grade, value, broken, 2), (s.grade, s.value, s.broken, s.strikes));
        // A strike adds one charge unless it breaks the sword.
        Assert.Equal(broken ? 0 : 1, s.effects.charge);
        // Each outcome other than success adds exactly one to the campaign's event counters.
        Assert.Equal(outcome == ForgeOutcome.Success ? 0 : 1, r.holdEvents + r.damageEvents + r.greatEvents + r.brokenSwords);
    }

    [Theory]
    [InlineData("ward", 2, 720)]
    [InlineData("insurance", 1, 480)] // the break becomes damage
    [InlineData("phoenix", 2, 360)] // survives at half value
    public void ProtectionsSpareOneBreak(string protection, int grade, double value)
    {
        var r = new ForgeCampaign();
        var s = Sword(2, 1);
        var b = Balance();
        if (protection == "ward") { r.AddUses("ward", 1); Assert.Null(r.UseConsumable("ward", s, b, false)); }
        else r.relics[0] = new ForgeRelic { id = protection, rank = 1 };
        ForgeEconomy.Apply(s, ForgeOutcome.Destruction, r, b, Zero);
        // The protection is used up on the first break, and the sword keeps a proc naming it. The
        // second break then goes through.
        Assert.Equal((grade, value, false), (s.grade, s.value, s.broken));
        Assert.Contains(s.effects.procs, x => x.item == protection);
        ForgeEconomy.Apply(s, ForgeOutcome.Destruction, r, b, Zero);
        Assert.True(s.broken);
    }

    [Fact]
    public void BrokenSwordLeavesScrapAndHolyRelicPassesGradesOn()
    {
        var r = new ForgeCampaign();
        var b = Balance();
        r.relics[0] = new ForgeRelic { id = "shard", rank = 1 };
        r.relics[1] = new ForgeRelic { id = "holy", rank = 1 };
        var s = Sword(6, 1);
        ForgeEconomy.Apply(s, ForgeOutcome.Destruction, r, b, Zero);
        // 320 × 1.5⁶ = 3645, and 35 % of that is 1275.75, rounded to 1276. Half of the six grades
        // leaves 3 to inherit.
        Assert.Equal((true, 1276d, 3), (s.broken, s.value, r.inheritGrade)); // 35 % of its best, 3645; half its grades
        var next = Sword();
        ForgeEconomy.Apply(next, ForgeOutcome.Hold, r, b, Zero);
        // The next sword struck receives the inherited grades, and the count clears to 0.
        Assert.Equal((3, 0), (next.grade, r.inheritGrade));
    }

    [Fact]
    public void FrenzyRunsOnItsClockFromAFullCharge()
    {
        var r = new ForgeCampaign();
        var b = Balance();
        var s = Sword();
        var e = s.effects;
        r.AddUses("starshard", 1);
        e.charge = 7;
        // A charge of 7 is short of the full 10, so frenzy does not start.
        Assert.False(ForgeEconomy.StartFever(s, r, 5f));
        Assert.Null(r.UseConsumable("starshard", s, b, false)); // +3
        Assert.True(ForgeEconomy.StartFever(s, r, 5f));
        // Starting at t = 5 empties the charge and sets the end to 9.
        Assert.Equal((0, 9f, 1), (e.charge, e.feverUntil, r.feverEvents)); // four seconds
        e.charge = 10;
        Assert.False(ForgeEconomy.StartFever(s, r, 6f)); // not while one runs
        Assert.True(ForgeReworkRules.Fever(e, 8.9f));
        // The visible frenzy ends a little before the real end. At 8.85 the frenzy still runs but
        // is no longer shown.
        Assert.True(ForgeReworkRules.FeverVisible(e, 8.7f));
        Assert.False(ForgeReworkRules.FeverVisible(e, 8.85f)); // the grace is not shown
        ForgeEconomy.Apply(s, ForgeOutcome.Success, r, b, Zero, inFever: true);
        Assert.Equal(10, e.charge); // frenzy strikes charge nothing
        // FinishFever only finishes once the clock reaches feverUntil.
        Assert.False(ForgeEconomy.FinishFever(s, r, b, 8.9f));
        Assert.False(ForgeReworkRules.Fever(e, 9f)); // over when the clock runs out, as FinishFever sees it
        Assert.True(ForgeEconomy.FinishFever(s, r, b, 9f));
    }

    [Fact]
    public void RewindRestoresTheSwordItsFrenzyClockAndTheRun()
    {
        var r = new ForgeCampaign();
        var b = Balance();
        var s = Sword(3, 2);
        // Priming gives the +3 sword its value of 320 × 1.5³ = 1080, which the restore checks.
        ForgeEconomy.PrimeSword(s, r, b);
        var e = s.effects;
        e.feverDuration = 4; e.feverStarted = Time.time - 1; e.feverUntil = Time.time + 3;
        // The snapshot is taken before the breaking strike, with three seconds of frenzy left.
        var memory = new ForgeStrikeMemory(s, r);
        ForgeEconomy.Apply(s, ForgeOutcome.Destruction, r, b, Zero);
        Assert.Equal((true, 1), (s.broken, r.brokenSwords));
        PlayerLoop.Step(1f); // the frenzy keeps running meanwhile: 2 s left
        memory.Restore(r, Time.time);
        Assert.Equal((3, 1080d, false, 2, 0), (s.grade, s.value, s.broken, s.strikes, r.brokenSwords));
        // The restore keeps the time the frenzy already spent. One second passed, so two remain
        // from the restore.
        Assert.Equal(Time.time + 2, s.effects.feverUntil, 3);
        Assert.True(ForgeReworkRules.Fever(s.effects, Time.time));
        Assert.Null(s.effects.sharedUndo);
    }

    [Fact]
    public void DiscoveriesAndAchievementsPersistAndUnlockRelics()
    {
        var c = new ForgeCampaign { round = 3 };
        // BeginRound is not called here. The shelf is built straight from day 3 with the zero
        // roll.
        c.GenerateOffers(Zero); // a rare roll; royal nail is locked
        Assert.Equal("thirdeye", c.offers[0].id);
        var earned = new List<string>();
        // The event records each achievement as it unlocks, in order.
        ForgeAchievements.Unlocked += a => earned.Add(a.id);
        var tree = Sword(20);
        tree.worldTree = true;
        ForgeCodex.Discover(tree);
        var spawned = Sword(4);
        spawned.worldTree = spawned.debugSpawned = true;
        // A debug-spawned sword goes through the same Discover call, but the test expects no codex
        // entry for it.
        ForgeCodex.Discover(spawned);
        Assert.Null(ForgeCodex.Find(102)); // debug swords are not discoveries
        Assert.Equal(new[] { "FORGE_FIRST10", "FORGE_TREE20" }, earned);
        // Restart reloads from the save, so the codex entry and both achievements must have been
        // written to disk.
        TestSetup.Restart();
        Assert.Equal(20, ForgeCodex.Find(110).best);
        Assert.True(ForgeAchievements.Has("FORGE_FIRST10") && ForgeAchievements.Has("FORGE_TREE20"));
        // Re-initializing achievements after the reload lets the relic they unlock reach the
        // zero-roll shelf.
        ForgeAchievements.Initialize();
        c.GenerateOffers(Zero);
        Assert.Equal("royalnail", c.offers[0].id);
    }

    [Fact]
    public void SettingsAreClampedWhenSavedAndApplied()
    {
        var d = ForgeUserSettings.Data;
        d.master = 2; d.effects = -1; d.sensitivity = 0; d.mode = 3; d.width = 100; d.height = 10000; d.frameRate = 75;
        Assert.True(ForgeUserSettings.Save());
        TestSetup.Restart();
        d = ForgeUserSettings.Data;
        // Each value is clamped into range on load: 2 becomes 1, −1 becomes 0, 0 becomes .15 and
        // mode 3 becomes 1.
        Assert.Equal((1f, 0f, .15f, 1), (d.master, d.effects, d.sensitivity, d.mode));
        // Width is raised to 640 and height lowered to 4320. The unlisted 75 falls back to 60.
        Assert.Equal((640, 4320, 60), (d.width, d.height, d.frameRate));
        d.frameRate = 144; d.furnace = .5f;
        ForgeUserSettings.Apply();
        // 144 is kept as a frame rate. The effects gain follows the clamped effects volume of 0.
        Assert.Equal((144, 0f, .5f), (d.frameRate, ForgeUserSettings.EffectsGain, ForgeUserSettings.FurnaceGain));
    }

    [Fact]
    public void TutorialProfileSurvivesBadFilesAndFailedWrites()
    {
        string file = ForgeSaveStore.PathOf("tutorial");
        Assert.False(ForgeTutorialProgress.CanSkip);
        File.WriteAllText(file, "{ not json");
        Assert.False(ForgeTutorialProgress.CanSkip); // unreadable: as if never played
        ForgeTutorialProgress.Restart();
        Assert.True(ForgeTutorialProgress.CanSkip);
        File.Delete(file);
        // A directory at the file's path makes the write fail.
        Directory.CreateDirectory(file); // the write cannot land
        ForgeTutorialProgress.Complete();
        Assert.NotNull(ForgeSaveStore.LastError);
        // After the failed write, LastError is set and skipping stays off.
        Assert.False(ForgeTutorialProgress.CanSkip);
        Directory.Delete(file);
        ForgeTutorialProgress.Complete();
        Assert.Null(ForgeSaveStore.LastError);
        Assert.True(ForgeTutorialProgress.CanSkip);
    }

    [Fact]
    public void LocalizationFallsBackFormatsAndRemembersTheChoice()
    {
        Assert.Equal("ko", ForgeLocalization.LanguageCode);
        // A missing key returns the given fallback, or the key itself when there is none.
        Assert.Equal("fb", ForgeLocalization.T("no.such.key", "fb"));
        Assert.Equal("no.such.key", T("no.such.key"));
        string korean = ForgeLocalization.T("use.already", "fb");
        Assert.NotEqual("fb", korean);
        // Korean text maps back to its key. Text that matches no key gives null.
        Assert.Equal("use.already", ForgeLocalization.KeyForKorean(korean));
        Assert.Null(ForgeLocalization.KeyForKorean("no such label"));
        Assert.Equal("15억", ForgeEnhancementBalance.Money(1.5e9));
        int changes = 0;
        ForgeLocalization.Changed += () => changes++;
        ForgeLocalization.SetLanguage("xx");
        ForgeLocalization.ApplySteamLanguage("german"); // no German pack: English
        // Across the unknown code and the Steam language, Changed fires only once.
        Assert.Equal(("en", 1), (ForgeLocalization.LanguageCode, changes));
        Assert.NotEqual(korean, T("use.already"));
        Assert.Equal("1.5B", ForgeEnhancementBalance.Money(1.5e9));
        Assert.Equal("Contract day 3 of 21", ForgeLocalization.F("contract.remaining", 3, 21));
        var culture = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        // Formatting uses a decimal point even when the current culture's separator is a comma.
        try { CultureInfo.CurrentCulture = comma; Assert.Contains("1234.5", ForgeLocalization.F("contract.next", 1234.5)); }
        finally { CultureInfo.CurrentCulture = culture; }
        ForgeLocalization.SetLanguage("en", remember: true);
        TestSetup.Restart();
        // A remembered choice survives the restart and overrides the Steam language.
        ForgeLocalization.ApplySteamLanguage("koreana"); // the player's choice wins
        Assert.Equal("en", ForgeLocalization.LanguageCode);
    }
}
