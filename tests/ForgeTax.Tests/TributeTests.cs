// Job 4: the tribute window, the bell, the dragon's collection and settlement, the warnings, death and the contract's end.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using Cue = GPT6ForgeAudio.Cue;
using Place = GPT6Sword.Place;

public sealed class TributeTests
{
    readonly List<string> stages = new List<string>();
    readonly List<Cue> cues = new List<Cue>();

    // Day 1 after the title strike (seed 1 starts on the first strike), the opening skipped as a returning player does.
    GPT6ForgeRoom Day()
    {
        var r = Play.Forge(1);
        ForgeTutorialProgress.Complete();
        Play.Do("click", "wait 1.5", "press P", "wait 3");
        Assert.False(r.StartScreenActive || r.TutorialActive);
        // The handlers are hooked after the title, so stages and cues cover only the day. xUnit
        // makes a new instance per test, so the lists start empty.
        r.dragon.StageChanged += stages.Add; r.sound.CuePlayed += (c, _) => cues.Add(c);
        return r;
    }

    // Turns the view onto a point with the mouse.
    static void Look(GPT6ForgeRoom r, Vector3 at)
    {
        // k is .085 degrees a pixel scaled by the user sensitivity setting.
        var d = at - r.view.transform.position; float k = .085f * ForgeUserSettings.Data.sensitivity;
        float yaw = Mathf.DeltaAngle(r.player.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        // The target pitch minus the current pitch, with the current pitch wrapped to -180..180.
        float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg - Mathf.DeltaAngle(0, r.view.transform.localEulerAngles.x);
        Play.Do($"move {yaw / k:0.###} {-pitch / k:0.###}");
    }

    // Picks a sword up and lays it in the tribute window.
    static void Deliver(GPT6ForgeRoom r, GPT6Sword s)
    {
        Look(r, s.transform.position + Vector3.up * .5f); Play.Do("press E");
        Look(r, r.tributeMouth.position); Play.Do("press E");
    }

    // Rings the bell and waits for the dragon; returns every screen seen meanwhile.
    static string Ring(GPT6ForgeRoom r)
    {
        Look(r, r.bellButton.position); Play.Do("press E");
        Assert.True(r.Busy);
        var seen = new StringBuilder();
        // At most 240 waits of 0.25 s, so the dragon has 60 s to finish.
        for (int i = 0; i < 240 && r.Busy; i++) { Play.Do("wait 0.25"); seen.Append(Play.Screen); }
        Assert.False(r.Busy);
        return seen.ToString();
    }

    [Fact]
    public void PaidTributeSettlesPaysOutAndSuppliesTheNextDay()
    {
        var r = Day();
        r.Campaign.relics[0] = new ForgeRelic { id = "supply", rank = 1 }; // one more sword a day, announced at the supply
        r.DebugSpawnSword(0, 5);
        GPT6Sword issued = r.Swords[0], spawned = r.Swords.Last();
        Deliver(r, issued); Deliver(r, spawned);
        // The delivered amount is the sum of the swords' values.
        Assert.Equal(issued.value + spawned.value, r.delivered);
        Play.Do("press E"); // empty-handed: the last sword laid there comes back
        Assert.Equal((spawned, issued.value), (r.Held, r.delivered));
        Play.Do("press E", "wait 0.5");
        Assert.Equal(Place.Tribute, spawned.place);
        // The two swords total 2,750 against a requirement of 1,800.
        Assert.Contains("Delivered value> 2,750", Play.Screen);
        Assert.Contains("Required value> 1,800", Play.Screen);

        var before = r.Swords.ToList();
        string seen = Ring(r);
        Assert.Contains(Cue.TributeBell, cues);
        Assert.Contains("ShopArrival", stages);
        Assert.False(issued || spawned); // collected
        // The pay equals the value delivered, 2,750.
        Assert.Equal((2, 0, 2750d), (r.Campaign.round, r.Campaign.missedTributes, r.Campaign.wallet));
        Assert.Contains("보수 +2,750 G", seen);
        Assert.Contains("검 1자루 추가 지급", seen);
        // Four new swords arrive, one of them from the supply relic.
        Assert.Equal(4, r.Swords.Except(before).Count());
        Assert.DoesNotContain(Cue.AngrySwordThrow, cues);
        Assert.Contains("Ledger text> 2일차", Play.Screen);
        Assert.Contains("Calendar day> 16", Play.Screen);
        Assert.Equal(2, ForgeSaveStore.Read<ForgeSavedRun>("run").campaign.round);
    }

    [Fact]
    public void MissedTributesWarnWithTheEyeThenTheWallAndFlingFewerSwords()
    {
        var r = Day();
        var before = r.Swords.ToList();
        string seen = Ring(r);
        // Nothing was delivered, so this ring is the first warning.
        Assert.Contains("상납 부족: 0 G / 1,800 G   경고 1/3", seen);
        Assert.Contains("EyeStare", stages); Assert.DoesNotContain("WallImpact", stages);
        // After a miss, two swords are flung in.
        Assert.Equal(2, r.Swords.Except(before).Count());
        Assert.Contains(Cue.AngrySwordThrow, cues);

        stages.Clear();
        seen = Ring(r);
        Assert.Contains("경고 2/3", seen);
        Assert.Contains("WallImpact", stages); Assert.DoesNotContain("EyeStare", stages);
        // Two misses leave the run going on day 3.
        Assert.Equal((3, 2, false), (r.Campaign.round, r.Campaign.missedTributes, r.runComplete));
    }

    [Fact]
    public void ThirdMissEndsInTheDeathRecordAndAClickReturnsToTheTitle()
    {
        var r = Day();
        // With two misses already counted, this ring is the third.
        r.Campaign.missedTributes = 2;
        Ring(r);
        Assert.Contains("FinalJudgement", stages);
        Assert.Equal(("Dead", true, false), (r.dragon.Stage, r.runComplete, r.won));
        Play.Do("wait 2.5");
        string screen = Play.Screen;
        Assert.Contains("죽었다", screen); Assert.Contains("도달한 날", screen); Assert.Contains("클릭해서 계속", screen);
        Play.Do("click", "wait 1");
        var title = Object.FindFirstObjectByType<GPT6ForgeRoom>();
        Assert.NotSame(r, title); Assert.True(title.StartScreenActive);
        NoRunToResume(title);
    }

    // The next start strike begins a new contract with the opening instead of resuming the ended one.
    static void NoRunToResume(GPT6ForgeRoom title)
    {
        // At most twelve start strikes.
        for (int i = 0; i < 12 && title.StartScreenActive; i++) Play.Do("click", "wait 1.5");
        Assert.True(title.TutorialActive);
    }

    [Fact]
    public void OversizeSwordSnagsTheGateWhichStaysBent()
    {
        var r = Day();
        r.DebugSpawnSword(4, 20); // a +20 runeblade: its stones orbit wider than the opening
        Deliver(r, r.Swords.Last());
        Ring(r);
        Assert.Contains("GateContact", stages); Assert.Contains("GateYield", stages);
        // The snag still lets the day settle into round 2.
        Assert.Equal((true, 1, 2), (r.dragon.Gate.Broken, r.dragon.Gate.SnagCount, r.Campaign.round));
        Assert.True(ForgeSaveStore.Read<ForgeSavedRun>("run").gateBroken);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClearedContractShowsTheEndingThenGoesOnOrFinishes(bool endless)
    {
        var r = Day();
        foreach (var s in r.Swords) ForgeCodex.Discover(s); // in the codex, as struck swords are
        // Setting the round to the deadline makes this tribute the one that clears the contract.
        r.Campaign.round = r.Campaign.ContractDeadline;
        r.DebugSpawnSword(0, 12);
        Deliver(r, r.Swords.Last());
        Ring(r);
        Assert.Equal(("Victory", true, true), (r.dragon.Stage, r.runComplete, r.won));
        Assert.Equal(1, ForgeSaveStore.Read<ForgeContractHistory>("contract").clears);
        Play.Do("wait 1.5", "tap 720 960", "wait 0.5"); // no way on before a sword is chosen
        Assert.Equal("Victory", r.dragon.Stage);
        Play.Do("tap 1123 733", "wait 0.5"); // the codex sword that seals the contract
        string screen = Play.Screen;
        Assert.Contains("계약 완수", screen); Assert.Contains("[1080,614 560x56] 무쇠 검", screen);
        Assert.Contains("[440,564 420x52] 21", screen);
        if (endless)
        {
            Play.Do("tap 720 960", "wait 3");
            Assert.Equal((22, true, false, true), (r.Campaign.round, r.Campaign.endless, r.runComplete, r.player.enabled));
            Assert.Contains("계약 이후 22일차", Play.Screen);
            Assert.Equal(22, ForgeSaveStore.Read<ForgeSavedRun>("run").campaign.round);
        }
        else
        {
            Play.Do("tap 1200 960", "wait 1");
            var title = Object.FindFirstObjectByType<GPT6ForgeRoom>();
            Assert.True(title.StartScreenActive);
            NoRunToResume(title);
        }
    }
}
