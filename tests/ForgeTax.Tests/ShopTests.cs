// Relic vending, desk, ghost merchant, weapon rack, consumables and rewind, played through the host's forge scene.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class ShopTests
{
    /// <summary>
    /// Refusals on screen are compared in the active language.
    /// </summary>
    static string T(string key) => ForgeLocalization.T(key);

    /// <summary>The forge from the title strike to day 1 (tutorial skipped), on <paramref name="day"/> when later.</summary>
    static GPT6ForgeRoom Day(int day = 1)
    {
        // Seed 1 makes the scene's random rolls repeat from run to run.
        var room = Play.Forge(1);
        // Marking the tutorial complete before the title lets it be skipped once the day starts.
        ForgeTutorialProgress.Complete();
        // Clicks continue until the start screen closes, at most ten times.
        for (int i = 0; i < 10 && room.StartScreenActive; i++) Play.Do("click", "wait 1.5");
        Play.Do("press P", "wait 2.5");
        // The day is playable only once neither the tutorial nor the sword issuing is still
        // running.
        Assert.False(room.TutorialActive || room.IssuingSwords);
        // Later days are reached by setting the round and beginning it again, not by playing
        // through.
        if (day > 1) { room.Campaign.round = day; room.Campaign.BeginRound(); }
        return room;
    }

    /// <summary>Turns the view onto a point with the mouse, as the player aims.</summary>
    static void Look(GPT6ForgeRoom r, Vector3 target)
    {
        var d = target - r.view.transform.position;
        // Yaw is measured from the z axis. Pitch is negated because a positive x rotation in Unity
        // looks down.
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        // Each turn is the shortest signed angle from the current view. The inner DeltaAngle maps
        // localEulerAngles.x from 0..360 into −180..180.
        float dx = Mathf.DeltaAngle(r.player.transform.eulerAngles.y, yaw), dy = Mathf.DeltaAngle(Mathf.DeltaAngle(0, r.view.transform.localEulerAngles.x), pitch);
        // Degrees become mouse units at .085 degrees per unit, and the vertical axis is inverted.
        // The invariant culture keeps a decimal point in the command.
        Play.Do(string.Format(CultureInfo.InvariantCulture, "move {0} {1}", dx / .085f, -dy / .085f), "frames 1");
    }

    /// <summary>Aims just under the top of the target's collider (a back-row desk slot shows over the front row) and presses E.</summary>
    static void Use(GPT6ForgeRoom r, Component target)
    {
        var b = target.GetComponentInChildren<Collider>().bounds;
        Look(r, b.center + Vector3.up * b.extents.y * .8f); Play.Do("press E");
    }

    static GPT6Sword Take(GPT6ForgeRoom r, GPT6Sword s = null)
    {
        s ??= r.Swords.First(x => x.place == GPT6Sword.Place.Floor);
        // The bounds of every child collider are merged, so the aim lands on the middle of the
        // whole sword.
        Look(r, s.GetComponentsInChildren<Collider>().Select(c => c.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; }).center);
        Play.Do("press E");
        Assert.Same(s, r.Held);
        return s;
    }

    /// <summary>Picks up a sword, heats it in the furnace and sets it on the anvil.</summary>
    static GPT6Sword ToAnvil(GPT6ForgeRoom r, GPT6Sword s = null)
    {
        s = Take(r, s);
        // The waits give the furnace time to heat the blade and the anvil time to seat it.
        Look(r, r.furnaceMouth.position); Play.Do("press E", "wait 1.2");
        Look(r, r.anvilSocket.position); Play.Do("press E", "wait .5");
        Assert.Same(s, r.OnAnvil);
        return s;
    }

    static void Shows(string text) => Assert.Contains(text, Play.Screen);

    [Fact]
    public void DepositedSwordBuysARelicAndGoldRerollsTheShelf()
    {
        var room = Day(2); var c = room.Campaign; c.wallet = 1000;
        var elemental = room.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == "Relic elemental burst");
        // The click is the strike.
        var s = ToAnvil(room); Play.Do("click");
        Assert.Equal((ForgeElement.Iron, 0), (s.element, elemental.particleCount)); // no element relic: plain iron, no burst
        // After the strike, the sword goes into the vending intake for a credit.
        Play.Do("click right"); Use(room, room.vending.intake);
        Assert.Equal(1, c.swordCredits);
        Shows("Credit counter> 01");
        // The offer is forced to the growth relic so the test knows which element will appear.
        c.offers[1].id = "growth"; string id = c.offers[1].id;
        Use(room, room.shopSlots[1]);
        Assert.Equal((id, 0), (c.relics[0]?.id, c.swordCredits));
        Assert.Equal(ForgeLocalization.T("item." + id + ".name"), room.deskSlots[0].caption.text);
        s = ToAnvil(room); // heated after the purchase: the element tints its glow and bursts at the strike
        Assert.Equal((ForgeElement.Growth, ForgeReworkRules.Tint(ForgeElement.Growth) * s.ForgeHeat * 1.3f), (s.element, s.steel.material.GetColor("_EmissionColor")));
        Play.Do("click");
        Assert.Equal(20, elemental.particleCount);
        Play.Do("click right");
        // Ids and sold flags are captured together, so any change to the shelf shows up.
        double price = c.RerollPrice; var before = c.offers.Select(o => o.id + o.sold).ToArray();
        Use(room, room.vending.redButton);
        Assert.Equal((1, 1000 - price), (c.rerolls, c.wallet));
        Assert.NotEqual(before, c.offers.Select(o => o.id + o.sold).ToArray());
        Shows("Reroll price> " + ForgeEnhancementBalance.Money(c.RerollPrice) + " G");
    }

    [Fact]
    public void RelicWithoutCreditsIsRefused()
    {
        var room = Day(2);
        Use(room, room.shopSlots[0]);
        Assert.All(room.Campaign.relics, r => Assert.Null(r));
        Shows(T("ui.54cab2f433"));
    }

    [Fact]
    public void FullDeskSwapsIntoThePickedSlotXCancelsAndADeskRelicIsDiscarded()
    {
        var room = Day(2); var c = room.Campaign;
        // Eight relics not on the shelf fill the desk, leaving no free slot for the purchase.
        var owned = ForgeEconomy.Data.items.Where(i => !i.consumable && c.offers.All(o => o.id != i.id)).Take(8).Select(i => i.id).ToArray();
        for (int i = 0; i < 8; i++) c.relics[i] = new ForgeRelic { id = owned[i], rank = 1 };
        c.swordCredits = 1; string id = c.offers[0].id;
        Use(room, room.shopSlots[0]);
        Shows(T("notice.swap"));
        Play.Do("press X");
        Shows(T("notice.swap_cancelled"));
        // With the desk full, picking a desk slot after a shelf slot swaps the new relic into that
        // slot.
        Use(room, room.shopSlots[0]); Use(room, room.deskSlots[5]);
        Assert.Equal((id, 0), (c.relics[5]?.id, c.swordCredits));
        Assert.Equal(ForgeLocalization.T("item." + id + ".name"), room.deskSlots[5].caption.text);
        Shows(string.Format(T("notice.bought"), room.deskSlots[5].caption.text)); // in place of the swap prompt
        // With no purchase pending, using a desk slot discards its relic.
        Use(room, room.deskSlots[2]); // nothing pending: the desk relic is thrown away
        Assert.Null(c.relics[2]);
        Shows(string.Format(T("notice.relic_discarded"), ForgeLocalization.T("item." + owned[2] + ".name")));
    }

    /// <summary>Day 3 with the merchant trading these offers (as a restored run brings him back).</summary>
    static GPT6ForgeRoom MerchantDay(params ForgeMerchantOffer[] offers)
    {
        var room = Day(3); var c = room.Campaign;
        c.wallet = 20000;
        // With no offers given, the day's own stock stays in place.
        if (offers.Length > 0) c.merchantOffers = offers;
        // Two frames let the merchant reach the Trading stage.
        room.merchant.RestoreTrading(); Play.Do("frames 2");
        Assert.Equal("Trading", room.merchant.Stage);
        return room;
    }

    [Fact]
    public void MerchantSellsASwordAndAnInstantDeliveryThenLeaves()
    {
        // The leading null leaves no card, so Items[0] is the world tree sword.
        var room = MerchantDay(null, new ForgeMerchantOffer { id = "worldtree", grade = 2, price = 1100, firstPrice = 1100 },
            new ForgeMerchantOffer { id = "delivery", price = 600, firstPrice = 600 }); // an empty slot gets no card
        var c = room.Campaign; int swords = room.Swords.Count;
        Use(room, room.merchant.Items[0]);
        // 20000 − 1100 = 18900, and the bought sword goes into the hand.
        Assert.Equal((swords + 1, 18900d), (room.Swords.Count, c.wallet));
        Assert.True(room.Held && room.Held.worldTree && room.Held.grade == 2);
        Assert.Equal((false, true), (room.merchant.Items[0].gameObject.activeSelf, room.merchant.Items[1].gameObject.activeSelf));
        Shows(string.Format(T("notice.bought"), c.merchantOffers[1].Name));
        // The sword is put down first, freeing the hand to use the next card.
        Play.Do("click right");
        Use(room, room.merchant.Items[1]);
        // 18900 − 600 = 18300. Delivery raises the next day's bonus and adds no use.
        Assert.Equal((2, 0, 18300d), (c.deliveryBonus, c.Uses("delivery"), c.wallet));
        Assert.True(c.merchantSoldOut);
        Play.Do("wait 1.5");
        // Once sold out, the merchant leaves within 1.5 s and his cards are cleared.
        Assert.Equal(("Absent", 0), (room.merchant.Stage, room.merchant.Items.Count));
    }

    [Fact]
    public void MerchantRefusesOnceTheDayIsSettled()
    {
        var room = MerchantDay(); var c = room.Campaign;
        c.settled = true;
        // The settled day refuses before any money or stock moves.
        Use(room, room.merchant.Items[2]);
        Assert.Equal((20000d, 0), (c.wallet, c.merchantOffers[2].purchases));
        Shows(T("ui.fbd996041d"));
    }

    [Fact]
    public void RackHoldsASwordAndGivesItBack()
    {
        var room = Day(); var rack = room.rackSlots[3];
        var s = Take(room);
        Use(room, rack);
        Assert.Equal((s, GPT6Sword.Place.Rack, (GPT6Sword)null), (rack.sword, s.place, room.Held));
        // The caption shows the grade and value. An empty rack shows an empty caption.
        Assert.Equal("+0 · " + ForgeEnhancementBalance.Money(s.value) + " G", rack.caption.text);
        Use(room, rack);
        Assert.Equal((s, (GPT6Sword)null, ""), (room.Held, rack.sword, rack.caption.text));
    }

    [Fact]
    public void WardArmedWithItsNumberSavesABreakingStrike()
    {
        var room = Day(); var c = room.Campaign;
        // Forty ward charges let every strike in the loop be armed.
        room.DebugSpawnSword(0, 20); c.wardCharges = 40;
        var s = ToAnvil(room, room.Swords.Last());
        var outcome = ForgeOutcome.None; room.StrikeResolved += r => outcome = r.outcome;
        for (int i = 0; i < 40 && outcome != ForgeOutcome.Destruction; i++)
        {
            // Each strike is armed first, and the test checks that the ward is set before the
            // click.
            Play.Do("press 1", "press Q");
            Assert.True(s.effects.wardArmed);
            Play.Do("click");
        }
        Assert.Equal(ForgeOutcome.Destruction, outcome);
        Assert.False(s.broken);
        Assert.Contains(s.effects.procs, p => p.item == "ward");
    }

    [Fact]
    public void RewindRestoresABrokenSword()
    {
        var room = Day(); var c = room.Campaign;
        room.DebugSpawnSword(0, 15); c.rewindCharges = 1;
        var s = ToAnvil(room, room.Swords.Last());
        int grade = 0;
        // The grade is recorded before each strike, so it holds the grade from just before the
        // break.
        for (int i = 0; i < 40 && !s.broken; i++) { grade = s.grade; Play.Do("click"); }
        Assert.True(s.broken);
        Play.Do("press R");
        // The rewind puts back that grade and uses the only charge.
        Assert.Equal((false, grade, 0), (s.broken, s.grade, c.rewindCharges));
        Assert.False(s.transform.Find("Broken steel receipt").gameObject.activeSelf); // the scrap is gone, the blade is back
        Assert.True(s.Evolution.enabled && s.Evolution.Current.GetComponentInChildren<Renderer>().enabled);
        Shows(T("notice.rewound"));
        // A second rewind has no charge left and is refused.
        Play.Do("press R");
        Shows(T("use.unavailable"));
    }

    [Fact]
    public void StarshardIsRefusedInFrenzy()
    {
        var room = Day(); var c = room.Campaign;
        c.wardCharges = 1; c.AddUses("chalk", 1); c.AddUses("starshard", 1);
        var s = ToAnvil(room);
        // A full charge makes the next strike start frenzy.
        s.effects.charge = 10;
        Play.Do("click");
        Assert.True(room.InFever);
        Play.Do("press 3", "press Q");
        // The starshard use is kept, because the item is refused during frenzy.
        Assert.Equal(1, c.Uses("starshard"));
        Shows(T("use.normal_only"));
    }
}
