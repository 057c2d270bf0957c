/*
 * Holds the whole saved state of one forge run: the round number, gold wallet, sword credits,
 * eight relic slots, consumable stacks, tribute and miss counters, and the relic shop and merchant
 * stock. A round starts in BeginRound, which rebuilds per-round bonuses, interest and both shops.
 * Settle then judges the tribute against Quota and queues the payout, and NextRound refuses to
 * advance until CreditSettlement has paid that queue out. Three missed tributes end the run, and
 * so does reaching the contract deadline outside endless mode. Every wallet or relic change calls
 * RefreshInterest so the forecast interest stays current. Older saves are upgraded by
 * MigrateConsumables and MigrateContract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public sealed class ForgeCampaign
{
    /// <summary>
    /// One-based round counter; quota, shop rarity odds, merchant schedule and merchant grades are
    /// all keyed on it.
    /// </summary>
    public int round = 1;
    public ForgeRunRecord Record = new ForgeRunRecord();
    /// <summary>
    /// balanceRevision 0 marks a save that MigrateContract has not yet upgraded; a
    /// contractDeadlineRound of 0 falls back to the configured contract round.
    /// </summary>
    public int balanceRevision, contractDeadlineRound;
    public string anonymousRunId;
    /// <summary>
    /// When positive, it replaces the configured quota for the current round only, because
    /// BeginRound resets it to 0.
    /// </summary>
    public double resumedBaseQuota;
    public int firstInteractionMask, missedTributes, totalMissedTributes, inheritGrade, deliveryBonus, supplyBonus, supplyGrade, nextSupplyGrade, successfulTributes, supplyAllGrade, funeralClaims, funeralPending, funeralSupplied, endlessPaidTributes;
    public double tributeCredit, nextTributeCredit;
    public bool overpaidTriple, lastRagePaid, merchantSoldOut, pardonTriggered;
    public int taxSuccesses, oblivionBought, oblivionUsed, brokenSwords, damageEvents, holdEvents, greatEvents, feverEvents;
    public double inheritFlat;
    public bool hookUsed;
    public bool contractInk, contractCleared, endless, clearRecorded;
    public List<string> unlockedRelics = new List<string>();
    public List<ForgeUseStack> consumables = new List<ForgeUseStack>();
    public int rerolls, wardCharges, wardsBought, swordCredits, rewindCharges, grudgeTickets;
    public ForgeElement selectedElement;
    public int highestOfferedGrade, roundOfferedGrade;
    public double wallet, startWallet, forecastInterest, paidInterest, pendingTribute, pendingInterest, interestRate, interestCap;
    public bool previousTributeSucceeded = true, settled, shopping, finished, won, insured, tributeSucceeded;
    /// <summary>
    /// Eight relic slots, with null meaning empty; Purchase fills the slot already holding the id,
    /// otherwise the first empty one.
    /// </summary>
    public ForgeRelic[] relics = new ForgeRelic[8];
    public ForgeOffer[] offers = new ForgeOffer[3];
    public int merchantRound;
    public ForgeMerchantOffer[] merchantOffers = Array.Empty<ForgeMerchantOffer>();
    /// <summary>
    /// Items armed on the current sword through UseConsumable.
    /// </summary>
    public static bool IsForgeUse(string id) => id == "ward" || id == "rewind" || id == "chalk" || id == "powder" || id == "starshard";
    /// <summary>
    /// These take effect at purchase time and are never stored as stacks: delivery adds to
    /// deliveryBonus and oblivion removes a miss.
    /// </summary>
    public static bool IsInstantPurchase(string id) => id == "delivery" || id == "oblivion";
    /// <summary>
    /// Retired ids are turned into gold by MigrateConsumables and refused by the merchant.
    /// </summary>
    public static bool IsRetiredUse(string id) => id == "oil" || id == "candle" || id == "steelcore" || id == "contractink" || id == "echodust";
    // 迁移旧档：退役消耗品返还硬币，配送=下轮+2供应，啄食=一次加宽限+金
    public void MigrateConsumables()
    {
        consumables = consumables ?? new List<ForgeUseStack>();
        foreach (var s in consumables)
        {
            if (s == null || s.count <= 0) continue;
            if (IsRetiredUse(s.id))
            {
                // Refund per unit is 840 for oil, 700 for candle or steelcore, 1680 for
                // contractink and 1260 for the remaining retired id; three oil, for example, add
                // 2520 gold.
                double refund = s.id == "oil" ? 120 * 7 : (s.id == "candle" || s.id == "steelcore") ? 100 * 7 : s.id == "contractink" ? 120 * 14 : 180 * 7;
                wallet += refund * s.count;
                s.count = 0;
            }
            else if (s.id == "delivery") { deliveryBonus += 2 * s.count; s.count = 0; }
            else if (s.id == "oblivion")
            {
                // At most one stored oblivion is spent, and only with one or two misses and none
                // used before; any rest is refunded at 6300 each. With 1 miss and count 2, misses
                // drop to 0 and 6300 is paid.
                if (missedTributes > 0 && missedTributes < 3 && oblivionUsed == 0) { missedTributes--; oblivionUsed++; s.count--; }
                wallet += 900 * 7 * s.count; s.count = 0;
            }
        }
        // Stacks zeroed above are removed so Uses and the saved list see no empty entries.
        consumables.RemoveAll(x => x == null || x.count <= 0);
        // Retired items are dropped from the saved merchant stock so they cannot be bought after
        // loading.
        merchantOffers = Array.FindAll(merchantOffers ?? Array.Empty<ForgeMerchantOffer>(), x => x != null && !IsRetiredUse(x.id));
        RefreshInterest();
    }
    /// <summary>
    /// Ward and rewind are counted in dedicated fields rather than in the stack list.
    /// </summary>
    public int Uses(string id) => id == "ward" ? wardCharges : id == "rewind" ? rewindCharges : consumables.Find(x => x.id == id)?.count ?? 0;
    public void AddUses(string id, int count)
    {
        if (id == "ward") { wardCharges += count; return; }
        if (id == "rewind") { rewindCharges += count; return; }
        var s = consumables.Find(x => x.id == id);
        if (s == null) { s = new ForgeUseStack { id = id }; consumables.Add(s); }
        // Clamped at zero, so spending more than held leaves an empty stack in the list rather
        // than a negative one.
        s.count = Math.Max(0, s.count + count);
    }
    /// <summary>
    /// Returns null on success or a localized reason otherwise; a use is spent only after the
    /// sword's effect flag has been armed.
    /// </summary>
    public string UseConsumable(string id, GPT6Sword s, ForgeEnhancementBalance b, bool fever)
    {
        if (!IsForgeUse(id) || finished || settled || Uses(id) <= 0) return ForgeLocalization.T("use.unavailable");
        if (s == null || s.broken) return ForgeLocalization.T("use.need_sword");
        var e = s.effects;
        // Rewind only returns a message here and spends no use.
        if (id == "rewind") return ForgeLocalization.T("use.rewind_control");
        if (id == "ward")
        {
            // A charge of 10 counts as full; ward is refused during fever, at full charge or while
            // already armed.
            if (fever || e.charge >= 10 || e.wardArmed) return ForgeLocalization.T("use.unavailable");
            e.wardArmed = true;
        }
        else if (id == "chalk")
        {
            if (e.chalkArmed) return ForgeLocalization.T("use.already");
            e.chalkArmed = true;
        }
        else
        {
            // Powder and starshard work only outside fever and below full charge.
            if (fever || e.charge >= 10) return ForgeLocalization.T("use.normal_only");
            if (id == "powder") { if (e.powderArmed || e.candleArmed) return ForgeLocalization.T("use.already"); e.powderArmed = true; }
            // Starshard adds 3 charge capped at 10, so 8 becomes 10.
            if (id == "starshard") e.charge = Math.Min(10, e.charge + 3);
        }
        AddUses(id, -1);
        return null;
    }
    // 通关后本轮结算已发放，才继续无限轮
    public bool ContinueContract()
    {
        // Endless play is allowed only after the contract itself ended in a win.
        if (!finished || !won || !contractCleared) return false;
        // The payout is credited and finished is cleared first, because NextRound refuses to run
        // while either is set.
        CreditAllSettlement();
        endless = true; missedTributes = 0; finished = false;
        return NextRound();
    }
    public int DepositCredit(GPT6Sword sword)
    {
        int c = 1;
        // Hook doubles the credit once per round, for an untouched grade-0 sword, and only after
        // at least one reroll; BeginRound clears hookUsed.
        if (Rank("hook") > 0 && rerolls > 0 && !hookUsed && sword.grade == 0 && sword.strikes == 0) { c = 2; hookUsed = true; }
        swordCredits += c;
        Record.swordCreditsEarned += c;
        return c;
    }
    // 旧纪录没有截点，按当前配置结算；新纪录保存当时配置值。
    public int ContractDeadline => contractDeadlineRound > 0 ? contractDeadlineRound : ForgeEconomy.Data.config.contractRound;
    // 旧纪录升级为显式基础定额，同时冻结当时的合同截点。
    public void MigrateContract()
    {
        if (balanceRevision >= 1) return;
        // Quota table of the old balance, indexed by round; past round 30 it grows 18% per round,
        // so round 32 gives 155000 × 1.18² ≈ 215822 before ForgeEconomy.Round.
        var oldQuota = new[] { 1800d, 1950d, 2100d, 2350d, 2550d, 2850d, 3100d, 3550d, 4150d, 4850d, 5650d, 6550d, 7500d, 8800d, 10400d, 12250d, 14350d, 16650d, 19500d, 22850d, 27300d, 32100d, 38400d, 46150d, 56350d, 68750d, 83250d, 102250d, 125450d, 155000d };
        resumedBaseQuota = round <= oldQuota.Length ? oldQuota[Math.Max(0, round - 1)] : ForgeEconomy.Round(oldQuota[oldQuota.Length - 1] * Math.Pow(1.18, round - oldQuota.Length));
        // The frozen deadline is never earlier than the current round.
        contractDeadlineRound = Math.Max(round, ForgeEconomy.Data.config.contractRound);
        balanceRevision = 1;
    }
    public bool NoHeatingRequired => Rank("lifecontract") > 0;
    /// <summary>
    /// Base supply is 3 after a paid tribute and 2 after a miss, and patchbag counts only after a
    /// miss. A miss with supply and patchbag gives 2+1+1 = 4, plus supplyBonus.
    /// </summary>
    public int SwordSupply => (previousTributeSucceeded ? 3 : 2) + Rank("supply") + Rank("silverpermit") + (!previousTributeSucceeded ? Rank("patchbag") : 0) + supplyBonus;
    /// <summary>
    /// The price is max(150, 15% of base quota) × 2.5^rerolls, 20% off with voucher, rounded up; a
    /// base of 2000 gives 300, then 750, or 240 and 600 with voucher.
    /// </summary>
    public double RerollPrice => Math.Ceiling(Math.Max(150, BaseQuota * .15) * Math.Pow(2.5, rerolls) * (Rank("voucher") > 0 ? .8 : 1));
    /// <summary>
    /// Relic prices are charged in sword credits, not gold (see Purchase).
    /// </summary>
    public double OfferPrice(ForgeItemDefinition i) => i.price;
    public bool PayoutPending => pendingTribute > 0 || pendingInterest > 0;
    /// <summary>
    /// Gives only 0 or 1, and element relics always give 0.
    /// </summary>
    public int Rank(string id)
    {
        if (ForgeReworkRules.Element(id) != ForgeElement.None) return 0;
        var relic = Array.Find(relics, x => x != null && x.id == id);
        return relic != null && relic.rank > 0 ? 1 : 0;
    }
    // 元素遗物不进牌组（Rank 恒为 0），是否持有直接看遗物栏
    private bool Owns(ForgeElement e) => relics.Any(r => r != null && ForgeReworkRules.Element(r.id) == e);
    public double BaseQuota => resumedBaseQuota > 0 ? resumedBaseQuota : ForgeEconomy.Data.config.Quota(round);
    /// <summary>
    /// A base of 2000 with contract ink and letter gives 2000 × .8 × .95 = 1520; a tribute credit
    /// of 200 leaves 1320, never below zero.
    /// </summary>
    public double Quota => Math.Max(0, ForgeEconomy.Round((BaseQuota * (contractInk ? .8 : 1)) * (Rank("letter") > 0 ? .95 : 1) - tributeCredit));
    public void BeginRound()
    {
        // Clearing the resume override makes every later round use the configured quota.
        balanceRevision = 1; resumedBaseQuota = 0;
        if (contractDeadlineRound <= 0) contractDeadlineRound = ForgeEconomy.Data.config.contractRound;
        // Leftover payout is banked before startWallet is taken, so it counts toward interest.
        CreditAllSettlement();
        startWallet = wallet;
        rerolls = wardsBought = 0;
        hookUsed = contractInk = false;
        // Delivery bought during the previous round becomes this round's extra supply.
        supplyBonus = deliveryBonus; deliveryBonus = 0;
        funeralSupplied = funeralPending; supplyBonus += funeralSupplied; funeralPending = funeralClaims = 0;
        tributeCredit = nextTributeCredit; nextTributeCredit = 0;
        pardonTriggered = false;
        // Badge gives grade 2 supply after a paid tribute from round 2 on; lifecontract raises the
        // floor to 7.
        supplyAllGrade = round > 1 && previousTributeSucceeded && Rank("badge") > 0 ? 2 : 0;
        if (NoHeatingRequired) supplyAllGrade = Math.Max(supplyAllGrade, 7);
        supplyGrade = Math.Max(supplyAllGrade, Math.Max(2 * Rank("silverpermit"), nextSupplyGrade));
        nextSupplyGrade = 0;
        // If the chosen element's relic is no longer held, the choice falls back to Iron.
        if (!Owns(selectedElement)) selectedElement = ForgeElement.Iron;
        // Relics whose definition no longer exists are dropped, and all others are reset to rank
        // 1.
        for (int i = 0; i < relics.Length; i++) if (relics[i] != null) { if (ForgeEconomy.Item(relics[i].id) == null) relics[i] = null; else relics[i].rank = 1; }
        roundOfferedGrade = 0;
        // Computed after the tribute credit is set and contract ink is cleared; a quota of 2000
        // with one safe caps interest at 6000, at 5% or 7% with ledger.
        interestRate = .05 + .02 * Rank("ledger"); interestCap = Quota * (2 + Rank("safe"));
        RefreshInterest();
        settled = shopping = finished = won = insured = false;
        paidInterest = 0;
        offers = new ForgeOffer[3];
        // The relic shop opens from round 2.
        shopping = round >= 2;
        if (shopping) GenerateOffers(() => UnityEngine.Random.value);
        PrepareMerchantStock();
    }
    public bool Settle(double tribute, Func<double> random, bool deferPayout = false)
    {
        if (settled || finished) return false;
        // The quota is captured before any counter changes so later steps judge against the same
        // value.
        double q = Quota;
        int missedBefore = missedTributes;
        settled = true; tributeSucceeded = won = tribute >= q;
        if (q > 0 && tribute >= q * 3) overpaidTriple = true;
        if (won && missedBefore == 2) lastRagePaid = true;
        if (won && endless) endlessPaidTributes++;
        // Royalchange credits 30% of any overpayment against the next quota: paying 3000 against
        // 2000 gives 300.
        if (Rank("royalchange") > 0) nextTributeCredit = ForgeEconomy.Round(Math.Max(0, tribute - q) * .3);
        if (!won) { missedTributes++; totalMissedTributes++; }
        else
        {
            successfulTributes++;
            // Collector grants one sword credit on every third paid tribute.
            if (Rank("collector") > 0 && ++taxSuccesses % 3 == 0) { swordCredits++; Record.swordCreditsEarned++; }
            // Testament sets next round's supply grade to half the highest offered grade, capped
            // at 8; grade 13 gives 6.
            if (roundOfferedGrade >= 10 && Rank("testament") > 0) nextSupplyGrade = Math.Min(8, roundOfferedGrade / 2);
        }
        // Interest is paid only on success, at the forecast value at settle time.
        paidInterest = won ? forecastInterest : 0;
        pendingTribute = Math.Max(0, tribute);
        pendingInterest = paidInterest;
        // With deferPayout the amounts stay pending so the caller can credit them piecewise
        // through CreditSettlement.
        if (!deferPayout) CreditAllSettlement();
        bool contractEnd = round >= ContractDeadline && !endless, lost = missedTributes >= 3;
        // Dragon pardon is consumed to turn a third miss back into two, and the run continues.
        if (lost && Rank("dragonpardon") > 0) { int idx = Array.FindIndex(relics, r => r != null && r.id == "dragonpardon"); relics[idx] = null; missedTributes = 2; lost = false; pardonTriggered = true; }
        if (contractEnd) contractCleared = !lost;
        finished = lost || contractEnd;
        // When the run ends, won reflects the whole contract rather than this tribute.
        if (finished) won = !lost;
        shopping = false;
        return true;
    }
    public bool NextRound()
    {
        if (!settled || finished || PayoutPending) return false;
        // Supply rules of the next BeginRound depend on whether this tribute was paid.
        previousTributeSucceeded = tributeSucceeded;
        round++;
        BeginRound();
        return true;
    }
    public double CreditSettlement(double amount, bool interest)
    {
        // The amount is clamped to what is pending: asking 500 of 300 credits 300, and a negative
        // request credits 0.
        double available = interest ? pendingInterest : pendingTribute;
        double credited = Math.Max(0, Math.Min(available, amount));
        if (interest) pendingInterest -= credited; else pendingTribute -= credited;
        wallet += credited; Record.goldEarned += credited;
        return credited;
    }
    // 兼容旧档/旧测试：立即入账，不提前打乱当前小票顺序。
    public void CreditAllSettlement()
    {
        CreditSettlement(pendingTribute, false);
        CreditSettlement(pendingInterest, true);
    }
    public void GenerateOffers(Func<double> random)
    {
        int shopRound = round;
        // Candidates are non-consumables whose minimum round has been reached, that are unlocked
        // or need no unlock, and that sit below their cap.
        var pool = ForgeEconomy.Data.items.Where(i => !i.consumable && i.min <= shopRound && (string.IsNullOrEmpty(i.unlock) || unlockedRelics.Contains(i.id) || ForgeEconomy.PermanentUnlock(i.unlock)) && Rank(i.id) < i.Cap(shopRound)).ToList();
        offers = new ForgeOffer[3];
        for (int k = 0; k < 3 && pool.Count > 0; k++)
        {
            double r = random();
            // At round 10 the legendary chance is .12 and the rare chance .35, so r < .12 is
            // legendary, r < .47 rare, and anything else common.
            double rareChance = shopRound < 4 ? .15 : shopRound < 7 ? .25 : shopRound < 13 ? .35 : .42;
            double legendaryChance = shopRound < 6 ? 0 : shopRound < 9 ? .05 : shopRound < 13 ? .12 : shopRound < 17 ? .22 : .30;
            int rarity = r < legendaryChance ? 2 : r < legendaryChance + rareChance ? 1 : 0;
            var candidates = pool.Where(i => i.rarity == rarity).ToList();
            // If the rolled rarity is absent, the lowest rarity left in the pool is used.
            if (candidates.Count == 0) candidates = pool.Where(i => i.rarity == pool.Min(p => p.rarity)).ToList();
            // Math.Min keeps the index in range if random returns 1.
            var item = candidates[Math.Min(candidates.Count - 1, (int)(random() * candidates.Count))];
            offers[k] = new ForgeOffer { id = item.id, cap = item.Cap(shopRound), price = OfferPrice(item) };
            // Removing the pick keeps the three offers distinct.
            pool.Remove(item);
        }
    }
    public string Reroll(Func<double> random)
    {
        // Rerolls cost gold from the wallet, while relics cost sword credits.
        if (!shopping || settled || finished) return ForgeLocalization.T("ui.cae42cc515");
        double price = RerollPrice;
        if (wallet < price) return ForgeLocalization.T("ui.7eb18d1c94");
        wallet -= price;
        rerolls++;
        GenerateOffers(random);
        RefreshInterest();
        return null;
    }
    public string Purchase(int offerIndex, int replaceIndex = -1)
    {
        if (!shopping || settled || finished || offerIndex < 0 || offerIndex >= 3) return ForgeLocalization.T("ui.144f266455");
        var offer = offers[offerIndex];
        if (offer == null || offer.sold) return ForgeLocalization.T("ui.8a75608b01");
        var item = ForgeEconomy.Item(offer.id);
        if (item == null) return ForgeLocalization.T("ui.8a75608b01");
        // The price is recomputed at purchase in case it changed since the offer was made.
        offer.price = OfferPrice(item);
        if (item.consumable) return ForgeLocalization.T("ui.consumables_merchant");
        if (!item.consumable && Rank(offer.id) > 0) return ForgeLocalization.T("ui.45d3f7fb8f");
        if (swordCredits < offer.price) return ForgeLocalization.T("ui.54cab2f433");
        int slot = Array.FindIndex(relics, r => r != null && r.id == offer.id);
        // An entry with an empty id counts as a free slot.
        if (slot < 0) slot = Array.FindIndex(relics, r => r == null || string.IsNullOrEmpty(r.id));
        if (slot < 0) return ForgeLocalization.T("template.inventory_full");
        if (relics[slot] == null || relics[slot].id != offer.id) relics[slot] = new ForgeRelic { id = offer.id };
        relics[slot].rank = 1;
        ClearUnownedRelicProgress();
        swordCredits -= (int)offer.price;
        offer.sold = true;
        // Other offers of the same id are marked sold too.
        foreach (var o in offers) if (o != null && o.id == offer.id) o.sold = true;
        if (selectedElement == ForgeElement.None) selectedElement = ForgeReworkRules.Element(offer.id);
        // If the selected element is no longer owned, the first owned element relic is selected,
        // or None if there is none.
        if (selectedElement != ForgeElement.None && !Owns(selectedElement)) selectedElement = relics.Where(r => r != null).Select(r => ForgeReworkRules.Element(r.id)).FirstOrDefault(e => e != ForgeElement.None);
        RefreshStockPrices();
        RefreshInterest();
        return null;
    }
    private void RefreshStockPrices()
    {
        foreach (var offer in offers)
        {
            if (offer == null || offer.sold) continue;
            var item = ForgeEconomy.Item(offer.id); if (item != null) offer.price = OfferPrice(item);
        }
    }
    public bool RemoveRelic(int index)
    {
        if (finished || index < 0 || index >= relics.Length || relics[index] == null || string.IsNullOrEmpty(relics[index].id)) return false;
        relics[index] = null; ClearUnownedRelicProgress(); RefreshStockPrices(); RefreshInterest(); return true;
    }
    private void ClearUnownedRelicProgress()
    {
        // Progress counters tied to a relic are dropped once no relic that feeds them is held.
        if (Rank("grudge") == 0) grudgeTickets = 0;
        if (Rank("holy") == 0 && Rank("ossuary") == 0 && Rank("dawnsheath") == 0) inheritGrade = 0;
        if (Rank("tooth") == 0) inheritFlat = 0;
        if (Rank("collector") == 0) taxSuccesses = 0;
    }
    /// <summary>
    /// Interest uses the lower of startWallet and wallet, capped: start 5000, wallet 3000, cap 6000
    /// at 5% gives 150, so spending lowers it and gains do not raise it.
    /// </summary>
    private void RefreshInterest() => forecastInterest = Math.Floor(Math.Max(0, Math.Min(Math.Min(startWallet, wallet), interestCap)) * interestRate);
    // 每 3 轮开一次行商
    public static bool IsMerchantRound(int value) => value >= 3 && value % 3 == 0;
    /// <summary>
    /// Open only when the stock was prepared for this exact round and it has not yet settled.
    /// </summary>
    public bool MerchantOpen => IsMerchantRound(round) && merchantRound == round && !settled && !finished;
    /// <summary>
    /// Visit 1 gives 2, visits 2–3 give 3, visits 4–7 give 4, and later visits give 5.
    /// </summary>
    public static int BasicSwordStock(int visit) => visit <= 1 ? 2 : visit <= 3 ? 3 : visit <= 7 ? 4 : 5;
    public static bool StrongConsumable(string id) => id == "rewind" || id == "powder" || id == "oblivion";
    public void RefreshMerchantPrices()
    {
        foreach (var offer in merchantOffers)
        {
            if (offer == null || offer.sold) continue;
            if (offer.id == "ward" && offer.quantity > 1)
            {
                // Converts an older multi-ward bundle to single-unit pricing by dividing its first
                // price by the quantity.
                double bundlePrice = offer.firstPrice > 0 ? offer.firstPrice : offer.price / offer.PriceMultiplier;
                offer.firstPrice = bundlePrice / offer.quantity; offer.quantity = 1;
            }
            // The price is the first price times PriceMultiplier, rounded up to tens.
            if (offer.firstPrice > 0) offer.price = Math.Ceiling(offer.firstPrice * offer.PriceMultiplier / 10) * 10;
        }
    }
    public void PrepareMerchantStock(Func<double> random = null)
    {
        if (!IsMerchantRound(round)) { merchantRound = 0; merchantOffers = Array.Empty<ForgeMerchantOffer>(); return; }
        // Stock already rolled this round is kept, which prevents rerolling by reloading; only its
        // prices are refreshed.
        if (merchantRound == round && merchantOffers.Length > 0) { RefreshMerchantPrices(); return; }
        random = random ?? (() => UnityEngine.Random.value);
        merchantRound = round;
        int size = (round < 6 ? 4 : round < 15 ? 5 : 6) + 2 * Rank("ghostledger");
        merchantOffers = new ForgeMerchantOffer[size];
        // Visit is round/3, so round 3 is visit 1; the special sword grade is 0 before round 9, 2
        // before round 15, and 4 afterward.
        int visit = round / 3, grade = round < 9 ? 0 : round < 15 ? 2 : 4;
        merchantOffers[0] = Offer("sword", .40, 700, 1);
        merchantOffers[0].grade = 0; merchantOffers[0].stock = BasicSwordStock(visit);
        double roll = random();
        // The multiplier is 1.75 scaled by 1, 1.6 or 2.4 by grade, so grade 2 uses 2.8.
        merchantOffers[1] = Offer(roll < 1d / 3d ? "seafood" : roll < 2d / 3d ? "worldtree" : "funerary", .65, 1100, 1.75 * (grade == 0 ? 1 : grade == 2 ? 1.6 : 2.4));
        merchantOffers[1].grade = grade;
        // Oblivion enters the pool only if none was bought or used and at least one tribute is
        // missed.
        var pool = ForgeEconomy.Data.items.Where(x => x.consumable && x.min <= round && (x.id != "oblivion" || (oblivionBought == 0 && oblivionUsed == 0 && missedTributes > 0))).ToList();
        for (int i = 2; i < size; i++)
        {
            ForgeItemDefinition item;
            // Round 3 always stocks ward then rewind in slots 2 and 3.
            if (round == 3 && i < 4) item = ForgeEconomy.Item(i == 2 ? "ward" : "rewind");
            else
            {
                // When the pool runs out, the slot becomes another plain sword.
                if (pool.Count == 0) { merchantOffers[i] = Offer("sword", .40, 700, 1); merchantOffers[i].grade = 0; continue; }
                // Legendary consumables pass with 22% odds, each rolled separately.
                var candidates = pool.Where(x => x.rarity < 2 || random() < .22).ToList();
                if (candidates.Count == 0) candidates = pool;
                // Slot 2 prefers ward or rewind when either is available.
                if (i == 2) { var wards = candidates.Where(x => x.id == "ward" || x.id == "rewind").ToList(); if (wards.Count > 0) candidates = wards; }
                item = candidates[Math.Min(candidates.Count - 1, (int)(random() * candidates.Count))];
            }
            bool strong = StrongConsumable(item.id);
            merchantOffers[i] = Offer(item.id, item.goldFraction, item.goldMinimum, strong ? 1.8 : 1.4);
            // Strong items stock 1 and others 3; removing the pick keeps consumables distinct.
            merchantOffers[i].stock = strong ? 1 : 3; merchantOffers[i].quantity = item.quantity; pool.Remove(item);
        }
    }
    private ForgeMerchantOffer Offer(string id, double fraction, double minimum, double multiplier = 1)
    {
        // A base of 2000 at fraction .40 with minimum 700 gives 800; with multiplier 1.75 it gives
        // 1400, always rounded up to tens.
        double p = Math.Ceiling(Math.Max(minimum, BaseQuota * fraction) * multiplier / 10) * 10;
        return new ForgeMerchantOffer { id = id, price = p, firstPrice = p, stock = 1 };
    }
    public string MerchantPurchaseError(int index, bool canReceiveSword)
    {
        if (!MerchantOpen) return ForgeLocalization.T("ui.fbd996041d");
        if (index < 0 || index >= merchantOffers.Length || merchantOffers[index] == null || merchantOffers[index].Remaining <= 0) return ForgeLocalization.T("ui.e686ee9e12");
        var offer = merchantOffers[index];
        if (offer.IsSword && !canReceiveSword) return ForgeLocalization.T("ui.bbcd22dbca");
        if (IsRetiredUse(offer.id)) return ForgeLocalization.T("use.unavailable");
        // Oblivion is blocked once bought or used, and with no misses or with the run already at
        // three.
        if (offer.id == "oblivion" && (oblivionBought > 0 || oblivionUsed > 0 || missedTributes <= 0 || missedTributes >= 3)) return ForgeLocalization.T("use.unavailable");
        if (wallet < offer.price) return ForgeLocalization.T("ui.f3aeeb0c04");
        return null;
    }
    public string PurchaseMerchant(int index, bool canReceiveSword)
    {
        string error = MerchantPurchaseError(index, canReceiveSword);
        if (error != null) return error;
        var offer = merchantOffers[index];
        if (offer.firstPrice <= 0) offer.firstPrice = offer.price;
        wallet -= offer.price;
        offer.purchases++;
        offer.sold = offer.purchases >= offer.Capacity;
        // The price for the next unit is recomputed from the first price while stock remains.
        if (!offer.sold) offer.price = Math.Ceiling(offer.firstPrice * offer.PriceMultiplier / 10) * 10;
        if (offer.id == "delivery") deliveryBonus += 2 * offer.quantity;
        else if (offer.id == "oblivion") { missedTributes--; oblivionBought++; oblivionUsed++; }
        else if (!offer.IsSword) AddUses(offer.id, offer.quantity);
        // Once set, the sold-out flag is never cleared here.
        if (merchantOffers.Length > 0 && merchantOffers.All(o => o == null || o.sold)) merchantSoldOut = true;
        RefreshInterest();
        return null;
    }
}
