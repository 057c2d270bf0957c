/*
 * Runs the tribute side of each day: laying swords in the dragon's window, ringing the bell,
 * settling against the quota, punishing a shortfall, paying out, revealing the next stock and
 * delivering new swords. CollectTribute is the central coroutine. It holds busy for its whole
 * length so other interactions are refused. It reads delivered and Quota before Settle runs. After
 * settlement the run either ends, with the result shown, or goes on through the shop, Payout and
 * DeliverNextSwords. ContinueContract and FinishContract are the two ways out of a won contract.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>창구·종·정산: 상납한 검을 용이 걷어 가고, 계약일이 넘어가거나 끝난다.</summary>
public sealed partial class GPT6ForgeRoom
{
    /// <summary>
    /// Called from OnGUI on every GUI event.
    /// </summary>
    void DrawTributeGUI()
    {
        if (dragon) dragon.DrawOverlay();
        if (unlocks) unlocks.DrawEndingOverlay();
    }

    void ResetTributeState()
    {
        // Reopens the shop presentation and drops any pending swap along with the end flags.
        runComplete = won = false; ShopPresentationReady = true; swapOffer = -1;
        if (dragon) dragon.ResetRunPresentation();
        if (merchant) merchant.ResetVisit();
    }

    // 창구에 검을 눕히거나, 빈손이면 마지막에 올린 검을 되가져온다.
    void UseWindow()
    {
        // Once the day is settled the window accepts and returns nothing.
        if (Busy || runComplete || Campaign.settled) return;
        if (Held) { PlaceInWindow(TakeHeld()); sound.PlayCue(GPT6ForgeAudio.Cue.SwordSet, tributeMouth.position); }
        else
        {
            // With an empty hand, the most recently added tribute sword in Swords order is taken
            // back.
            GPT6Sword last = Swords.FindLast(s => s && s.place == GPT6Sword.Place.Tribute);
            if (!last) { Deny(ForgeLocalization.T("notice.window_empty")); return; }
            Hold(last);
        }
        RefreshDisplays();
    }

    void PlaceInWindow(GPT6Sword s)
    {
        // Blade along the sill, flat side up, beside whatever already lies there.
        Transform frame = dragon.transform;
        Quaternion lie = frame.rotation * Quaternion.LookRotation(Vector3.up, Vector3.right);
        // Bounds are measured at the final lying rotation, so the layout works with the sword's
        // real footprint on the sill.
        Bounds size = ForgeTributeGate.BoundsAt(s, frame, lie, true);
        List<Bounds> occupied = new List<Bounds>();
        // The sword itself is skipped, so moving it does not collide with its own old bounds.
        foreach (GPT6Sword o in Swords) if (o && o != s && o.place == GPT6Sword.Place.Tribute) occupied.Add(ForgeTributeGate.InWindow(o, frame, true));
        Vector3 center = ForgeTributeLayout.Place(size.size, occupied);
        s.SetPlace(GPT6Sword.Place.Tribute);
        // Subtracting size.center puts the bounds' center, not the transform origin, at the chosen
        // sill point.
        s.transform.SetPositionAndRotation(frame.TransformPoint(center - size.center), lie);
    }

    void RingBell()
    {
        // Also refused while the day's swords are still being issued or after the contract has
        // finished.
        if (Busy || runComplete || IssuingSwords || Campaign.settled || Campaign.finished) return;
        StartCoroutine(CollectTribute());
    }

    IEnumerator CollectTribute()
    {
        // busy stays raised for the whole sequence; each exit path below lowers it once.
        busy++; swapOffer = -1; ShopPresentationReady = false;
        sound.Bell(bellButton.position);
        if (merchant && merchant.Body) merchant.StartCoroutine(merchant.Depart());
        RefreshDisplays();
        List<GPT6Sword> paid = Swords.FindAll(s => s && s.place == GPT6Sword.Place.Tribute);
        // delivered is the window total from the last RefreshDisplays. Both values are read before
        // Settle can change them.
        double tribute = delivered, required = Campaign.Quota;
        yield return dragon.Collect(paid);
        Campaign.Settle(tribute, () => Random.value, true);
        telemetry.RecordSettlement();
        // Paid swords are destroyed only after settlement has read them.
        foreach (GPT6Sword s in paid) RemoveSword(s);
        ForgeAchievements.ObserveRun(Campaign);
        runComplete = Campaign.finished; won = Campaign.finished && Campaign.won;
        RefreshDisplays();
        if (!Campaign.tributeSucceeded)
        {
            // Example: 800 delivered against a 1000 quota on the second miss shows both amounts
            // and the count 2.
            Notice(ForgeLocalization.F("notice.tribute_short", ForgeEnhancementBalance.Money(tribute), ForgeEnhancementBalance.Money(required), Campaign.missedTributes), 4f);
            yield return dragon.Punish(Campaign.missedTributes);
        }
        if (Campaign.finished)
        {
            // The contract ends here: death on the third miss, or the last day paid.
            Campaign.CreditAllSettlement();
            // Only a lost contract's save is discarded here. A won one waits for FinishContract or
            // ContinueContract.
            if (!won) DiscardSavedRun();
            dragon.ShowResult();
            // This early exit has to lower busy itself.
            busy--; yield break;
        }
        // The dragon's shop sequence receives RevealShop and the Payout coroutine.
        yield return dragon.ShowShop(RevealShop, Payout());
        dragon.ReleaseView(false);
        yield return DeliverNextSwords();
        busy--;
    }

    IEnumerator Payout()
    {
        yield return new WaitForSeconds(.3f);
        // Tribute is credited as gold and interest with the true flag, and each returns the amount
        // it paid.
        double gold = Campaign.CreditSettlement(Campaign.pendingTribute, false);
        double interest = Campaign.CreditSettlement(Campaign.pendingInterest, true);
        // Nothing is announced when neither pays anything.
        if (gold + interest > 0)
        {
            sound.Reward();
            Notice(interest > 0 ? ForgeLocalization.F("notice.payout_interest", ForgeEnhancementBalance.Money(gold), ForgeEnhancementBalance.Money(interest))
                : ForgeLocalization.F("notice.payout", ForgeEnhancementBalance.Money(gold)), 3.5f);
        }
        RefreshDisplays();
    }

    // The next day: new stock on the pedestals (and, every third day, the merchant).
    void RevealShop() { Campaign.NextRound(); ShowStock(); }

    void ShowStock()
    {
        // Also reached from ContinueContract, which starts no new round through NextRound.
        ShopPresentationReady = true; SyncSlots(); anvilDisplay.ResetForRound();
        if (Campaign.shopping)
        {
            for (int i = 0; i < shopSlots.Length; i++) if (shopSlots[i]) shopSlots[i].Reveal(.12f * i);
            sound.ShopOpen(vending.transform.position);
        }
        RefreshDisplays();
    }

    // After a short tribute the dragon flings the next swords in; their first clatter is the angry one.
    IEnumerator DeliverNextSwords()
    {
        // Read after Settle, so it reflects the settlement that just happened.
        bool angry = !Campaign.previousTributeSucceeded;
        // Swords that existed before issuing; only new arrivals get the angry impact.
        HashSet<GPT6Sword> known = new HashSet<GPT6Sword>(Swords);
        if (angry) sound.PlayCue(GPT6ForgeAudio.Cue.AngrySwordThrow, tributeMouth.position);
        IssueRoundSwords();
        while (true)
        {
            // HashSet.Add is true only the first time a sword is seen, so each newly spawned floor
            // sword is armed once.
            if (angry) foreach (GPT6Sword s in Swords) if (s && known.Add(s) && s.place == GPT6Sword.Place.Floor) s.ArmAngryDeliveryImpact();
            // The check comes after arming, so swords spawned in Issue's last step are armed too.
            if (!IssuingSwords) break;
            yield return null;
        }
    }

    /// <summary>Cleared contract, "continue": the same smithy goes on into endless days.</summary>
    public bool ContinueContract()
    {
        // Campaign may still refuse to continue; then nothing changes.
        if (!runComplete || !won || !Campaign.ContinueContract()) return false;
        runComplete = won = false;
        player.enabled = true; player.Capture();
        ShowStock();
        // Delivery runs with busy raised, like the normal day transition.
        StartCoroutine(EndlessSupply());
        return true;
    }

    IEnumerator EndlessSupply() { busy++; yield return DeliverNextSwords(); busy--; }

    public void FinishContract()
    {
        if (!runComplete || !won || Busy) return;
        // The clear is recorded and the save dropped before the scene reloads.
        RecordContractClear(); DiscardSavedRun(); ForgeCodex.Flush();
        // busy is never lowered because the scene reload replaces this object.
        busy++; StartCoroutine(LeaveForTitle());
    }

    IEnumerator LeaveForTitle()
    {
        yield return new WaitForSeconds(.3f);
        // Reloading the active scene brings back the title anvil.
        yield return SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().path);
    }

    public void RecordContractClear()
    {
        // clearRecorded keeps a contract from being counted twice.
        if (Campaign.clearRecorded) return;
        ForgeContractHistory history = ForgeSaveStore.Read<ForgeContractHistory>("contract") ?? new ForgeContractHistory();
        history.clears++;
        history.bestRound = Mathf.Max(history.bestRound, Campaign.round);
        history.bestValue = System.Math.Max(history.bestValue, Campaign.Record.goldEarned);
        // The flag is set only if the history write succeeded, so a failed write is tried again on
        // the next call.
        Campaign.clearRecorded = ForgeSaveStore.Write("contract", history);
    }
}
