// Jobs 1, 2, 3 and 11 through the host's forge scene: the title strike, the opening tutorial, heat and strike on the
// anvil, frenzy, a break into scrap and the debug console, played with host commands as a player does.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using Place = GPT6Sword.Place;

/// <summary>
/// Each fact builds its own forge through Title or Play.Forge and plays it only with Play.Do input.
/// The room it builds is kept in the room field, which every helper below reads, so a helper can
/// run only after room is set.
/// </summary>
public sealed class StartAndStrikeTests
{
    GPT6ForgeRoom room;

    static string Money(double v) => ForgeEnhancementBalance.Money(v);
    /// <summary>
    /// A hidden text mesh reads as "", so an assertion on Shown fails if the panel is hidden
    /// instead of passing on text left over from an earlier strike.
    /// </summary>
    static string Shown(TextMesh t) => t.gameObject.activeInHierarchy ? t.text : "";

    /// <summary>Turns the view onto a point as the mouse does (GPT6FirstPerson: sensitivity × setting degrees a pixel).</summary>
    void LookAt(Vector3 p)
    {
        // The angles are worked out from where the view sits now, so each call turns only the
        // difference that is still needed.
        var v = room.view.transform; var d = p - v.position; var e = v.eulerAngles;
        float k = room.player.sensitivity * ForgeUserSettings.Data.sensitivity;
        // Atan2(x, z) is the compass heading of the target. DeltaAngle gives the shortest signed
        // turn, so a heading of 350° reached from 10° is a turn of −20°, not 340°.
        float yaw = Mathf.DeltaAngle(e.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        // Pitch is the negated elevation because a positive x rotation in Unity tips the view
        // down.
        float pitch = Mathf.DeltaAngle(e.x, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
        // Degrees are divided by k to get mouse pixels, so with k = 0.1 a 30° turn becomes "move
        // 300". Invariant formatting keeps a decimal point in the command under any culture. The
        // vertical move is negated, and one frame lets the turn apply before the next press.
        Play.Do(FormattableString.Invariant($"move {yaw / k} {-pitch / k}"), "frames 1");
    }

    /// <summary>The title, on a save where the opening tutorial was completed once.</summary>
    void Title(int seed = 1) { TestSetup.FreshSave(); ForgeTutorialProgress.Complete(); room = Play.Forge(seed, fresh: false); }

    /// <summary>The title's start sword struck until it starts; the tutorial skipped with P; the round's swords issued.</summary>
    void StartRun()
    {
        // The loop checks for quitting on each click because the title's exit draw quits the game
        // instead of starting a run.
        while (room.StartScreenActive) { Assert.False(Application.isQuitting); Play.Do("click", "wait 0.4"); }
        // P skips the tutorial here only because Title marked it completed.
        Play.Do("press P", "wait 2.5");
        Assert.False(room.TutorialActive || room.IssuingSwords);
    }

    GPT6Sword PickUp(GPT6Sword s = null)
    {
        s ??= room.Swords.First(x => x.place == Place.Floor);
        // The aim point is 0.3 above the sword's origin, so the ray meets the blade and not the
        // floor.
        LookAt(s.transform.position + Vector3.up * .3f); Play.Do("press E");
        Assert.Same(s, room.Held);
        return s;
    }

    void Heat() { LookAt(room.furnaceMouth.position); Play.Do("press E", "wait 1.2"); Assert.True(room.Held.heated); }
    /// <summary>
    /// The focus is checked before E is pressed, so a missed aim fails here instead of later, in an
    /// assertion about the anvil.
    /// </summary>
    void UseAnvil() { LookAt(room.strikeContact.position); Assert.Equal(GPT6ForgeInteractable.Kind.Anvil, room.FocusedStation.kind); Play.Do("press E", "wait 0.5"); }

    [Fact]
    public void TitleStrikeStartsTheRunAndEachStrikeShowsOnTheAnvil()
    {
        Title(2); // seed 2: the first title strike holds
        // Only active tiles are read, so the title's three tiles are compared without the hidden
        // ones.
        var title = room.anvilDisplay.tiles.Where(t => t.root.gameObject.activeSelf).Select(t => t.label.text + " " + t.percent.text);
        Assert.True(room.StartScreenActive && room.OnAnvil && room.player.working);
        Assert.Equal(new[] { "나가기 1%", "유지 49%", "시작 50%" }, title);
        ForgeStrikeResult last = default; int raised = 0;
        // The handler keeps the last result and counts every resolved strike, the title strike
        // included.
        room.StrikeResolved += r => { last = r; raised++; };
        Play.Do("click", "wait 0.4");
        // Chances are in tenths of a percent, so 10, 490 and 500 match the 1%, 49% and 50% tiles.
        // Indexes 0, 2 and 3 are the exit, hold and start chances.
        Assert.Equal((ForgeOutcome.Hold, 10, 490, 500), (last.outcome, last.chances[0], last.chances[2], last.chances[3])); // the odds the tiles show
        Assert.True(room.StartScreenActive && !room.OnAnvil.broken);
        Assert.Equal("유지", Shown(room.anvilDisplay.resultText));
        StartRun();
        Assert.Equal((1, 1800d), (room.Campaign.round, room.quota));
        Assert.Equal(room.Campaign.SwordSupply, room.Swords.Count(s => s.place == Place.Floor));

        // The count is reset because the title strike already raised the event once.
        raised = 0;
        var sword = PickUp(); Heat(); UseAnvil();
        Assert.Same(sword, room.OnAnvil);
        var a = room.anvilDisplay;
        for (int i = 1; i <= 3; i++)
        {
            // The odds are worked out again on each pass because every strike can change the
            // sword's grade.
            var odds = ForgeEconomy.Chances(sword, room.Campaign);
            Assert.Equal(Enumerable.Range(0, 5).Select(k => odds.Percent(k).ToString("0.0", CultureInfo.InvariantCulture) + "%"), a.tiles.Select(t => t.percent.text));
            Play.Do("click", "wait 0.6");
            // After strike i the event count, the sword's strike count and the reported serial
            // must all be consistent with one strike per click on this sword.
            Assert.Equal((i, i, sword.serial), (raised, sword.strikes, last.swordSerial));
            Assert.Equal((sword.grade, sword.value), (last.gradeAfter, last.valueAfter));
            // The grade after a strike must follow the balance rule for the grade before it and
            // the outcome.
            Assert.Equal(room.balance.GradeAfter(last.gradeBefore, last.outcome), last.gradeAfter);
            Assert.StartsWith(ForgeEnhancementBalance.Label(last.outcome), Shown(a.resultText));
            Assert.Equal(("+" + sword.grade, Money(sword.value) + " G"), (Shown(a.gradeText), Shown(a.valueText)));
            Assert.Contains("Grade> +" + sword.grade, Play.Screen);
        }
        // A right click takes the sword off the anvil into the hand and ends work at the anvil.
        Play.Do("click right");
        Assert.Same(sword, room.Held);
        Assert.False(room.player.working || room.OnAnvil);
    }

    [Fact]
    public void TitleExitDrawQuitsTheGame()
    {
        Title(48); // seed 48: the first title strike draws the 1 % exit
        Play.Do("click", "wait 0.4");
        // The break shows first, and the quit comes only after a delay.
        Assert.True(room.OnAnvil.broken && !Application.isQuitting);
        Play.Do("wait 1");
        Assert.True(Application.isQuitting);
    }

    [Fact]
    public void OpeningTutorialAdvancesAsksAndIsSkippableOnceCompleted()
    {
        room = Play.Forge(1);
        Play.Do("click", "wait 1.5");
        var tutorial = room.OpeningTutorial;
        // On a save where the tutorial was never completed, it cannot be skipped.
        Assert.True(tutorial.Active && !tutorial.CanSkip);
        // The 12-second wait lets the lines that play on their own run up to the opening pause.
        Play.Do("press P", "wait 12");
        Assert.True(tutorial.Active); // not completed yet: P does nothing
        Assert.Equal("Line/opening_pause", tutorial.Stage);
        Assert.Contains("...", Play.Screen);
        Play.Do("press Space", "wait 3");
        Assert.Equal("Line/ugly_dwarves", tutorial.Stage);
        Play.Do("click", "wait 4");
        Assert.True(tutorial.Choosing);
        Assert.Contains("] 아니요", Play.Screen);
        // The tap picks the answer whose branch leads to the no_sigh line.
        Play.Do("tap 1150 978", "wait 3");
        Assert.Equal("Line/no_sigh", tutorial.Stage);
        // At most 80 presses are made, and the loop stops as soon as the tutorial ends.
        for (int i = 0; i < 80 && tutorial.Active; i++) Play.Do("press Space", "wait 1.5");
        Play.Do("wait 2");
        Assert.False(tutorial.Active);
        Assert.True(ForgeTutorialProgress.CanSkip);
        Assert.Equal((1, room.Campaign.SwordSupply), (room.Campaign.round, room.Swords.Count));

        // Discarding the saved run makes the next session start a new contract, so the tutorial
        // plays instead of the old run resuming.
        room.DiscardSavedRun(); // a new contract next session, so the tutorial plays again
        // Restart resets the statics but keeps the save folder, so CanSkip can only come from
        // saved progress.
        TestSetup.Restart();
        room = Play.Forge(1, fresh: false);
        Play.Do("click", "wait 1.5");
        Assert.True(room.OpeningTutorial.Active && room.OpeningTutorial.CanSkip);
        Assert.Contains("] Skip", Play.Screen);
        Play.Do("press P", "wait 2.5");
        Assert.False(room.OpeningTutorial.Active);
        Assert.Equal((1, room.Campaign.SwordSupply), (room.Campaign.round, room.Swords.Count));
    }

    [Fact]
    public void WalkingMovesOnTheFloorAndStopsAtTheWalls()
    {
        Title(); StartRun();
        var body = room.player.transform; var start = body.position;
        Play.Do("hold S", "wait 1", "release S", "frames 2");
        Assert.True(Vector3.Distance(start, body.position) > .5f);
        // Six seconds of strafing reaches the side wall. Height must stay the same to two places
        // and x must stay within ±2.9.
        Play.Do("hold A", "wait 6", "release A", "frames 2");
        Assert.Equal(start.y, body.position.y, 2);
        Assert.InRange(body.position.x, -2.9f, 2.9f);
    }

    [Fact]
    public void AnUnheatedSwordStaysOffTheAnvil()
    {
        Title(); StartRun();
        // Without heat the anvil refuses the sword: it stays in hand and a notice is shown.
        var sword = PickUp(); UseAnvil();
        Assert.Null(room.OnAnvil);
        Assert.Same(sword, room.Held);
        Assert.Contains(ForgeLocalization.T("notice.heat_first"), Play.Screen);
        Heat(); UseAnvil();
        Assert.Same(sword, room.OnAnvil);
    }

    [Fact]
    public void TenStrikesChargeAFrenzyThatEndsOnItsOwn()
    {
        Title(); StartRun();
        var sword = PickUp(); Heat(); UseAnvil();
        for (int i = 0; i < 10; i++) Play.Do("click", "wait 0.4");
        Assert.False(sword.broken);
        Assert.Equal(10, sword.effects.charge);
        Assert.Equal(ForgeLocalization.T("fever.ready"), Shown(room.anvilDisplay.streakText));
        // The break tile reads 0.0% once ten strikes are charged.
        Assert.Equal("0.0%", room.anvilDisplay.tiles[0].percent.text); // no break on the frenzy's strikes
        // The eleventh click starts the frenzy, and the streak text then counts in seconds.
        Play.Do("click", "frames 2");
        Assert.True(room.InFever);
        Assert.EndsWith("s", Shown(room.anvilDisplay.streakText));
        for (int i = 0; i < 6; i++) Play.Do("click", "wait 0.3");
        Assert.False(sword.broken);
        // The frenzy runs out on its own. Its end time goes back to 0 and the counter starts again
        // at 0 / 10.
        Play.Do("wait 3");
        Assert.False(room.InFever);
        Assert.Equal(0, sword.effects.feverUntil);
        Assert.Equal("0 / 10", Shown(room.anvilDisplay.streakText));
    }

    [Fact]
    public void ABrokenSwordBecomesScrap()
    {
        Title(); StartRun();
        room.DebugSpawnSword(3, 20); // a high grade breaks soon
        var sword = room.Swords.Last();
        PickUp(sword); Heat(); UseAnvil();
        // Up to 40 strikes are made, stopping at the first break.
        for (int i = 0; i < 40 && !sword.broken; i++) Play.Do("click", "wait 0.4");
        Assert.True(sword.broken);
        Assert.Same(sword, room.OnAnvil);
        // A broken sword shows its scrap child in place of the steel mesh.
        var scrap = sword.transform.Find("Broken steel receipt");
        Assert.True(scrap.gameObject.activeSelf && scrap.GetComponent<Renderer>().enabled);
        Assert.False(sword.steel.enabled);
        Assert.Equal(ForgeLocalization.T("ui.3956478e26"), Shown(room.anvilDisplay.gradeText));
        Assert.Contains(ForgeLocalization.T("ui.506cbcc2b8").Trim(), Shown(room.anvilDisplay.resultText));
        int strikes = sword.strikes;
        // A click after the break adds no strike, and a right click still lifts the scrap like any
        // sword.
        Play.Do("click", "click right");
        Assert.Equal(strikes, sword.strikes); // scrap takes no strike
        Assert.Same(sword, room.Held); // but is carried off like any sword
    }

    [Fact]
    public void ConsoleSpawnsOnlyForWellFormedCommandsDuringPlay()
    {
        Title();
        // Run types a command, sends it, and returns the first screen line with the console's
        // reply prefix.
        string Run(string command) { Play.Do("type " + command, "press Enter"); return Play.Screen.Split('\n').First(l => l.StartsWith("[24,102 ")); }
        Play.Do("press F2");
        Assert.True(ForgeDebugConsole.IsOpen);
        // A spawn on the title is refused as unavailable.
        Assert.EndsWith(ForgeLocalization.T("use.unavailable"), Run("spawn saw 3")); // not on the title
        Play.Do("press Escape");
        StartRun();
        int swords = room.Swords.Count;
        Play.Do("press F2");
        Assert.Contains("spawn <종류> <0~20>", Run("help"));
        // Each malformed command maps to its refusal key, and none of them adds a sword.
        foreach (var (command, refusal) in new[] { ("spawn dragon 21", "debug.a1ba970593"), ("spawn dragon x", "debug.a1ba970593"),
            ("spawn axe 3", "debug.7c592efbae"), ("spawn 3", "debug.f2141ac83e"), ("forge dragon 3", "debug.f2141ac83e") })
            Assert.EndsWith(ForgeLocalization.T(refusal), Run(command));
        Assert.Equal(swords, room.Swords.Count);
        // A well-formed spawn with a Korean kind name and a +7 grade is accepted and puts the
        // sword on the floor.
        Assert.EndsWith("+7", Run("spawn 해물검 +7"));
        var s = room.Swords.Last();
        Assert.True(s.seafood && s.debugSpawned && s.place == Place.Floor);
        Assert.Equal(7, s.grade);
        Play.Do("press Escape");
        Assert.False(ForgeDebugConsole.IsOpen);
    }
}
