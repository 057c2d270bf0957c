/*
 * Handles the relic vending machine, the shop pedestals, the desk slots, sword deposits and
 * ghost-merchant purchases. Each action checks Busy and runComplete and asks Campaign for the rule
 * change, which returns an error string or null. It then plays a cue, posts a notice and refreshes
 * slots and displays. swapOffer holds a purchase waiting on a full inventory: the next desk slot
 * used names the relic to replace. X, a reroll, a completed buy or the bell clears it.
 * ShopPresentationReady hides offers while the tribute sequence runs, until the next stock is
 * shown.
 */
using UnityEngine;

/// <summary>유물 자판기·진열대·책상, 그리고 유령 상인과의 거래.</summary>
public sealed partial class GPT6ForgeRoom
{
    /// <summary>
    /// False from the bell until ShowStock, so pedestals stay empty through the dragon's sequence.
    /// </summary>
    public bool ShopPresentationReady { get; private set; } = true;
    /// <summary>
    /// -1 means no swap is pending; otherwise it is an index into Campaign.offers.
    /// </summary>
    int swapOffer = -1;

    // Desk slots mirror Campaign.relics; shop slots show unsold offers once the shop has been revealed.
    void SyncSlots()
    {
        // Update calls this every frame, so slots follow any change to the campaign without being
        // refreshed explicitly.
        foreach (GPT6ItemSlot slot in deskSlots)
            if (slot) { ForgeRelic relic = Campaign.relics[slot.index]; ShowSlot(slot, relic == null ? null : ForgeEconomy.Item(relic.id), ""); }
        for (int i = 0; i < shopSlots.Length; i++)
        {
            // Offers are read by pedestal position, so Campaign.offers is expected to have at
            // least as many entries as shopSlots.
            ForgeOffer offer = ShopPresentationReady && Campaign.shopping ? Campaign.offers[i] : null;
            // A sold offer passes a null item, which also blanks the caption and its price.
            if (shopSlots[i]) ShowSlot(shopSlots[i], offer == null || offer.sold ? null : ForgeEconomy.Item(offer.id), offer == null ? "" : "\n" + offer.price);
        }
    }

    static void ShowSlot(GPT6ItemSlot slot, ForgeItemDefinition item, string price)
    {
        slot.SetRelic(item);
        if (slot.caption) slot.caption.text = item == null ? "" : item.Name + price;
    }

    void DepositHeld()
    {
        if (Busy || runComplete) return;
        // Broken swords cannot be deposited.
        if (!Held || Held.broken) { Deny(ForgeLocalization.T("notice.deposit_sword")); return; }
        GPT6Sword sword = TakeHeld();
        // Credits are computed while the sword still exists; RemoveSword destroys it two lines
        // later.
        int credits = Campaign.DepositCredit(sword);
        sound.PlayCue(GPT6ForgeAudio.Cue.SwordFeed, vending.intake.position);
        RemoveSword(sword);
        Notice(ForgeLocalization.F("notice.deposit", credits));
        RefreshDisplays();
    }

    void PressReroll()
    {
        if (Busy || runComplete) return;
        string error = Campaign.Reroll(() => Random.value);
        if (error != null) { Deny(error); return; }
        // A reroll replaces the offers, so a pending swap index would no longer point at the
        // chosen offer.
        swapOffer = -1;
        vending.PressReroll();
        sound.PlayCue(GPT6ForgeAudio.Cue.ShopReroll, vending.redButton.position);
        SyncSlots();
        // Staggered reveal: slot 2 opens after 0.16 s.
        for (int i = 0; i < shopSlots.Length; i++) if (shopSlots[i]) shopSlots[i].Reveal(.08f * i);
        RefreshDisplays();
    }

    // Shop slot: buy. Desk slot: the replacement while swapping, else discard.
    void UseRelicSlot(GPT6ForgeInteractable station)
    {
        GPT6ItemSlot slot = station.GetComponentInParent<GPT6ItemSlot>();
        if (!slot || Busy || runComplete) return;
        // IndexOf gives -1 for a slot that is not in shopSlots.
        if (slot.shop) Buy(System.Array.IndexOf(shopSlots, slot), -1);
        else if (swapOffer >= 0) Buy(swapOffer, slot.index);
        else Discard(slot);
    }

    void Buy(int offer, int replace)
    {
        if (replace >= 0)
        {
            swapOffer = -1;
            // The desk relic is removed before Purchase, so the purchase finds the space free.
            if (!Campaign.RemoveRelic(replace)) { Deny(ForgeLocalization.T("use.unavailable")); return; }
        }
        string error = Campaign.Purchase(offer, replace);
        // A full inventory is recognized by matching the error against the localized template
        // text. The two must therefore resolve from the same language at call time.
        if (error == ForgeLocalization.T("template.inventory_full"))
        {
            // The next desk slot used will call Buy(swapOffer, slot.index).
            swapOffer = offer;
            Notice(ForgeLocalization.T("notice.swap"), 6f);
            return;
        }
        if (error != null) { Deny(error); return; }
        swapOffer = -1;
        telemetry.Purchase(false);
        SyncSlots();
        string id = Campaign.offers[offer].id;
        Notice(ForgeLocalization.F("notice.bought", ForgeEconomy.Item(id).Name));
        // Every desk slot now holding the bought id gets a reveal and a cue.
        foreach (GPT6ItemSlot slot in deskSlots)
            if (slot && Campaign.relics[slot.index]?.id == id)
            { slot.Reveal(0); sound.PlayCue(GPT6ForgeAudio.Cue.RelicAcquire, slot.transform.position); }
        RefreshDisplays();
    }

    void Discard(GPT6ItemSlot slot)
    {
        ForgeRelic relic = Campaign.relics[slot.index];
        // An empty slot or a refused removal does nothing, with no denial.
        if (relic == null || !Campaign.RemoveRelic(slot.index)) return;
        sound.PlayCue(GPT6ForgeAudio.Cue.RelicDiscard, slot.transform.position);
        ForgeItemDefinition item = ForgeEconomy.Item(relic.id);
        // Falls back to the raw id when no item definition is found.
        Notice(ForgeLocalization.F("notice.relic_discarded", item == null ? relic.id : item.Name));
        SyncSlots(); RefreshDisplays();
    }

    void CancelSwap()
    {
        if (swapOffer < 0) return;
        swapOffer = -1;
        Notice(ForgeLocalization.T("notice.swap_cancelled"));
    }

    void BuyMerchant(ForgeMerchantItem item)
    {
        if (!item || Busy || runComplete) return;
        int index = item.index;
        ForgeMerchantOffer offer = item.Offer;
        // SupplyRoom lets Campaign refuse when 12 or more unbroken swords are already outside the
        // window.
        string error = Campaign.PurchaseMerchant(index, SupplyRoom);
        if (error != null) { Deny(error); return; }
        telemetry.Purchase(true);
        if (offer.IsSword)
        {
            // Sword offers spawn at the next supply spot after the existing swords, with their
            // special flags taken from the offer id.
            GPT6Sword sword = SpawnSword(offer.grade, SupplySpot(Swords.Count), 0, 0, offer.id == "worldtree", offer.id == "seafood", offer.id == "funerary");
            // The new sword goes to the hand only if the hand is empty; otherwise it stays on the
            // floor.
            if (!Held) Hold(sword);
            sound.PlayCue(GPT6ForgeAudio.Cue.SwordLift, item.transform.position);
        }
        else
        {
            if (ForgeCampaign.IsInstantPurchase(offer.id)) merchant.InstantPurchaseFX(index);
            sound.PlayCue(GPT6ForgeAudio.Cue.RelicAcquire, item.transform.position);
        }
        Notice(ForgeLocalization.F("notice.bought", offer.Name));
        merchant.Sold(index);
        RefreshDisplays();
    }
}
