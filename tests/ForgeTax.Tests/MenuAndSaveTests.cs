// The pause menu (every page by the host's pointer), the saved run, privacy with telemetry upload, Steam sync, codex and achievements.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ForgeTax.StatsServer;
using UnityEngine;
using Xunit;

public sealed class MenuAndSaveTests
{
    /// <summary>
    /// Looked up on each use, because returning to the title or restarting leaves a new room in the
    /// scene, and the tests pick it up again through this property.
    /// </summary>
    static GPT6ForgeRoom Room => UnityEngine.Object.FindFirstObjectByType<GPT6ForgeRoom>();
    static string M(string key) => ForgeLocalization.T("menu2." + key);
    /// <summary>
    /// Formats numbers for command strings with at most one decimal and an invariant dot whatever
    /// the machine's culture, e.g. 12.345 gives "12.3" and 5 gives "5".
    /// </summary>
    static string I(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    static bool Shows(string text) => GUIHost.Labels.Any(l => l.text == text);

    /// <summary>Taps the n-th (top to bottom) on-screen label reading text.</summary>
    static void Tap(string text, int n = 0)
    {
        // Matches are sorted by their top edge, so n = 1 picks the second such label from the top;
        // on a miss, the failure message carries the whole screen text.
        var hits = GUIHost.Labels.Where(l => l.text == text).OrderBy(l => l.rect.y).ToList();
        Assert.True(hits.Count > n, "no label '" + text + "' on screen:\n" + Play.Screen);
        // The label's centre is tapped and one frame runs, so the press is handled before the next
        // step.
        var c = hits[n].rect.center; Play.Do($"tap {I(c.x)} {I(c.y)}", "frames 1");
    }

    /// <summary>Taps the pause menu at its own 1280×800 layout coordinates.</summary>
    static void TapMenu(float x, float y)
    {
        // The menu is scaled to fit and centred. E.g. on 1920×1080, s = min(1.5, 1.35) = 1.35,
        // giving a 1728×1080 area offset by (96, 0), so menu point (235, 321) lands at (413.3,
        // 433.4).
        float s = Mathf.Min(Screen.width / 1280f, Screen.height / 800f);
        Play.Do($"tap {I((Screen.width - 1280 * s) / 2 + x * s)} {I((Screen.height - 800 * s) / 2 + y * s)}", "frames 1");
    }

    /// <summary>Turns the view onto a point with the mouse.</summary>
    static void Aim(Vector3 target)
    {
        var room = Room; var v = room.view.transform; var d = (target - v.position).normalized;
        float k = room.player.sensitivity * ForgeUserSettings.Data.sensitivity * (ForgeUserSettings.Data.invertY ? -1 : 1);
        // DeltaAngle keeps the turn within -180..180, so the view turns the short way: from
        // heading 350 to 10 it turns +20, not -340. Dividing by both sensitivities turns degrees
        // back into mouse units.
        float yaw = Mathf.DeltaAngle(v.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) / room.player.sensitivity / ForgeUserSettings.Data.sensitivity;
        // Euler x grows as the view looks down, hence Asin(-d.y); only this axis carries the
        // invert sign held in k.
        float pitch = (Mathf.DeltaAngle(0, v.eulerAngles.x) - Mathf.Asin(-d.y) * Mathf.Rad2Deg) / k;
        Play.Do($"move {I(yaw)} {I(pitch)}", "frames 2");
    }

    /// <summary>The seeded forge past the title strike, with the opening skipped (as after a first completed run).</summary>
    static GPT6ForgeRoom Begin(int seed = 1, bool fresh = true)
    {
        var room = Play.Forge(seed, fresh);
        ForgeTutorialProgress.Complete();
        // 2 is the value a declined answer stores, as the telemetry test checks.
        if (ForgeUserSettings.Data.anonymousLogs == 0) ForgeUserSettings.Data.anonymousLogs = 2; // privacy answered
        // The assertion below fails if the start screen, the tutorial or the issuing of swords is
        // still running after this sequence.
        Play.Do("click", "wait 1.5", "press P", "wait 2.5");
        Assert.False(room.StartScreenActive || room.TutorialActive || room.IssuingSwords);
        return room;
    }

    /// <summary>Picks up the first issued sword, heats it and sets it on the anvil.</summary>
    static GPT6Sword ToAnvil(GPT6ForgeRoom room)
    {
        var s = room.Swords.First(x => x.place == GPT6Sword.Place.Floor);
        Aim(s.GetComponentInChildren<Collider>().bounds.center); Play.Do("press E");
        // The sword is held at the furnace and the wait of 1.2 s heats it; each Aim runs two
        // frames before E is pressed.
        Aim(room.furnaceLight.transform.parent.position + Vector3.up * .9f); Play.Do("press E", "wait 1.2");
        Aim(room.anvilSocket.position - Vector3.up * .1f); Play.Do("press E", "wait 0.5");
        Assert.Same(s, room.OnAnvil);
        return s;
    }

    static void Start(GPT6ForgeRoom room)
    {
        // Clicks at most 12 times, 1.5 s apart, stopping as soon as the title is gone; the
        // assertion then fails if it never went.
        for (int i = 0; i < 12 && room.StartScreenActive; i++) Play.Do("click", "wait 1.5");
        Assert.False(room.StartScreenActive);
    }

    [Fact]
    public void StruckSwordAndRoundSurviveReturnToTitle()
    {
        var room = Begin();
        // The wallet and one rewind charge are set before the strike so both must come back from
        // the save; the charge is spent by R further down.
        var s = ToAnvil(room); room.Campaign.wallet = 777; room.Campaign.rewindCharges = 1;
        Play.Do("click", "wait 1.5");
        var (serial, grade, strikes, value, swords) = (s.serial, s.grade, s.strikes, s.value, room.Swords.Count);
        Assert.Equal(1, strikes);
        // Resume must close the menu, so the next Escape opens it afresh.
        Play.Do("press Escape"); Tap(M("resume"));
        Assert.False(ForgeLanguageMenu.IsOpen);
        Play.Do("press Escape"); Tap(M("returnTitle")); Tap(M("confirm")); Play.Do("wait 1");
        room = Room;
        Assert.True(room.StartScreenActive);
        Start(room);
        // The tutorial stays done because Begin completed it before the save.
        Assert.False(room.TutorialActive);
        var back = room.OnAnvil;
        Assert.Equal((serial, grade, strikes, value), (back.serial, back.grade, back.strikes, back.value));
        // Round, wallet and sword count must all match the run left at the title: round 1, 777 and
        // the same number of swords.
        Assert.Equal((1, 777d, swords), (room.Campaign.round, room.Campaign.wallet, room.Swords.Count));
        Play.Do("press R"); // the last strike's memory came back too
        Assert.Equal((0, 0), (back.grade, back.strikes));
        Play.Do("press Escape"); Tap(M("quit")); Tap(M("confirm"));
        Assert.True(Application.isQuitting);
        // The run written on quitting still holds the 777 wallet.
        Assert.Equal(777, ForgeSaveStore.Read<ForgeSavedRun>("run").campaign.wallet);
    }

    [Fact]
    public void RestartAndAnEndedRunBeginAFreshRun()
    {
        var room = Begin(); room.Campaign.wallet = 777;
        Play.Do("press Escape"); Tap(M("restart")); Tap(M("confirm")); Play.Do("wait 1");
        Assert.True(ForgeSaveStore.Read<ForgeSavedRun>("run").campaign.finished);
        room = Room; Start(room);
        // After a restart, a fresh run opens with the tutorial even though Begin had completed it.
        Assert.True(room.TutorialActive);
        Play.Do("press P", "wait 2.5");
        // A run flagged finished by hand is also discarded on return to the title: the next start
        // shows the tutorial and an empty wallet, not the 777 set here.
        room.Campaign.wallet = 777; room.Campaign.finished = true;
        Play.Do("press Escape"); Tap(M("returnTitle")); Tap(M("confirm")); Play.Do("wait 1");
        room = Room; Start(room);
        Assert.True(room.TutorialActive);
        Assert.Equal(0, room.Campaign.wallet);
    }

    [Fact]
    public void SettingsPagesApplyPersistAndClamp()
    {
        TestSetup.FreshSave();
        // Seeded with values out of range: master 4 must show as 100%, sensitivity 9 as 3.00× and
        // frame rate 75 as 60 FPS.
        ForgeSaveStore.Write("settings", new ForgeSettingsData { master = 4, sensitivity = 9, frameRate = 75, anonymousLogs = 2 });
        try
        {
            var room = Begin(fresh: false);
            Play.Do("press Escape"); Tap(M("settings"));
            Tap(M("audio"));
            Assert.True(Shows("100%"));
            // The slider track runs from 235 to 1044 in menu layout, so a tap a quarter along sets
            // master volume to 0.25.
            TapMenu(235 + 809 * .25f, 321);
            Assert.Equal(.25f, AudioListener.volume, 2);
            Play.Do("press Escape"); Tap(M("input"));
            Assert.True(Shows("3.00×"));
            // Half way along the sensitivity track gives 1.575, checked after the restart; the
            // toggle reading off then turns invertY on.
            TapMenu(235 + 809 * .5f, 321); Tap(M("off"));
            Play.Do("press Escape"); Tap(M("display"));
            Assert.True(Shows("60 FPS"));
            // The second › from the top and the first ‹ change the display choices, and applying
            // switches to 1600 wide until confirmed.
            Tap("›", 1); Tap("‹"); Tap(M("apply"));
            Assert.Equal(1600, Screen.width);
            // Left unconfirmed for 13 s, the change goes back to 1920 in a full-screen window.
            Play.Do("wait 13");
            Assert.Equal((1920, FullScreenMode.FullScreenWindow), (Screen.width, Screen.fullScreenMode));
            Tap("‹"); Tap(M("apply")); Tap(M("confirm"));
            // Applying again and confirming keeps 1600×900.
            Assert.Equal((1600, 900), (Screen.width, Screen.height));
            Play.Do("press Escape", "press Escape", "press Escape");
            Assert.False(ForgeLanguageMenu.IsOpen);
            float pitch = Mathf.DeltaAngle(0, room.view.transform.localEulerAngles.x);
            Play.Do("move 0 20", "frames 1");
            // 20 mouse units must move the pitch by 20 × 0.085 × 1.575 ≈ 2.68 degrees, compared to
            // one decimal place.
            Assert.Equal(pitch + 20 * .085f * 1.575f, Mathf.DeltaAngle(0, room.view.transform.localEulerAngles.x), 1);
            TestSetup.Restart();
            var d = ForgeUserSettings.Data;
            // After the restart every choice comes back from the save: master 0.25, sensitivity
            // 1.575, invert on, 90 FPS, width 1600 and mode 0.
            Assert.Equal((.25f, 1.575f, true, 90, 1600, 0), (MathF.Round(d.master, 2), MathF.Round(d.sensitivity, 3), d.invertY, d.frameRate, d.width, d.mode));
        }
        finally { Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow); } // the screen outlives a session here
    }

    [Fact]
    public void LanguageSwitchRelabelsSceneAndMenuPages()
    {
        var room = Begin();
        Aim(room.anvilSocket.position - Vector3.up * .1f);
        // Aimed at the anvil, the label first reads in Korean, the language this fresh save starts
        // in.
        Assert.True(Shows("모루"));
        Play.Do("press Escape"); Tap("Language"); Tap("English");
        // The lookup must switch at once, before any page is reopened.
        Assert.Equal("Back", M("back"));
        Assert.True(Shows("Back"));
        Play.Do("press Escape"); Tap(M("controls"));
        Assert.True(Shows(M("key.interact")));
        Tap(M("glossary"));
        Assert.True(Shows(ForgeLocalization.T("items.glossary")));
        Play.Do("press Escape", "press Escape");
        Assert.False(ForgeLanguageMenu.IsOpen);
        Assert.True(Shows("Anvil"));
        var texts = GUIHost.Labels.Select(l => l.text).Concat(UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Select(t => t.text));
        // [가-힣] is the Hangul syllable block, so no Korean syllable may remain in any GUI label or
        // TextMesh.
        Assert.DoesNotMatch("[가-힣]", string.Join("\n", texts)); // HUD and scene texts alike
        Assert.StartsWith("Day 1", room.ledgerText.text);
        Assert.Equal("Hold", room.anvilDisplay.tiles[2].label.text);
        TestSetup.Restart();
        // The chosen language must survive a restart.
        Assert.Equal("en", ForgeLocalization.LanguageCode);
    }

    [Fact]
    public void TelemetryReachesTheStatsServerOnlyWithConsent()
    {
        string dir = TestSetup.FreshSave();
        // Binding port 0 lets the system pick a free loopback port, which is released at once for
        // the collector to take.
        int port; { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        using var server = new Collector(port, Path.Combine(dir, "stats.jsonl"));
        // Points the host name stats.example at the local collector.
        Environment.SetEnvironmentVariable("FORGE_HOST_MAP", "stats.example=127.0.0.1:" + port);
        try
        {
            var room = Play.Forge(1, false);
            Play.Do("wait 2.5");
            // With no answer saved yet, the privacy page opens on its own within 2.5 s.
            Assert.Equal(ForgeLanguageMenu.Page.Privacy, room.GetComponent<ForgeLanguageMenu>().CurrentPage);
            Tap(ForgeLocalization.T("telemetry.no"));
            ForgeTutorialProgress.Complete(); Start(room); Play.Do("press P", "wait 3");
            Assert.Equal(2, ForgeSaveStore.Read<ForgeSettingsData>("settings").anonymousLogs);
            // Declining must leave nothing queued for upload.
            Assert.Equal(0, room.GetComponent<ForgeBalanceTelemetry>().PendingCount);
            Play.Do("press Escape"); Tap(M("settings")); Tap(ForgeLocalization.T("telemetry.title")); Tap(ForgeLocalization.T("telemetry.yes"));
            Assert.False(ForgeLanguageMenu.IsOpen);
            // Steps one frame at a time until the collector holds an entry, giving up after 10 s
            // of wall-clock time so that Single below fails instead of the test hanging.
            for (var until = DateTime.UtcNow.AddSeconds(10); server.Entries.Count == 0 && DateTime.UtcNow < until;) Play.Do("frames 1");
            var entry = JsonUtility.FromJson<ForgeBalanceTelemetry.Entry>(server.Entries.Single());
            // The first entry must be the run's start in round 1, carrying the campaign's
            // anonymous run id.
            Assert.Equal(("start", 1, room.Campaign.anonymousRunId), (entry.kind, entry.round, entry.runId));
        }
        finally { Environment.SetEnvironmentVariable("FORGE_HOST_MAP", null); }
    }

    [Fact]
    public void SteamStandInSyncsAchievementsBothWays()
    {
        string dir = TestSetup.FreshSave(), steam = Path.Combine(dir, "steam");
        // With the test root cleared, XDG_DATA_HOME is pointed into the fresh directory instead.
        ForgeSaveStore.TestRoot = null; Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("FORGE_STEAM_DIR", steam);
        // The Steam side lists FORGE_SOLDOUT while local progress lists FORGE_CLEAR, so a sync
        // shows in both directions.
        Directory.CreateDirectory(steam); File.WriteAllText(Path.Combine(steam, "achievements.json"), "[\"FORGE_SOLDOUT\"]");
        try
        {
            ForgeSaveStore.Write("achievements", new ForgeAchievementProgress { earned = { "FORGE_CLEAR" } });
            var steamSide = Play.Forge(1, false).GetComponent<ForgeSteamAchievements>();
            Play.Do("frames 3");
            // Without FORGE_STEAM_CLIENT set, the Steam side's achievement is not taken in.
            Assert.StartsWith("Steam unavailable", steamSide.Status); // no Steam client: local only
            Assert.False(ForgeAchievements.Has("FORGE_SOLDOUT"));
            Environment.SetEnvironmentVariable("FORGE_STEAM_CLIENT", "1");
            // A new forge session is started so the variable just set is seen.
            steamSide = Play.Forge(1, false).GetComponent<ForgeSteamAchievements>();
            Play.Do("frames 3");
            Assert.Equal("Synchronized", steamSide.Status);
            Assert.True(ForgeAchievements.Has("FORGE_SOLDOUT"));
            // The local achievement must also be written out to the Steam side's file.
            Assert.Contains("FORGE_CLEAR", File.ReadAllText(Path.Combine(steam, "achievements.json")));
            Assert.Equal("en", ForgeLocalization.LanguageCode); // the client's game language, nothing chosen yet
        }
        finally
        {
            // Clears every variable set above and starts a fresh save again, so later tests do not
            // run against the Steam setup.
            foreach (var v in new[] { "XDG_DATA_HOME", "FORGE_STEAM_DIR", "FORGE_STEAM_CLIENT" }) Environment.SetEnvironmentVariable(v, null);
            TestSetup.FreshSave();
        }
    }

    [Fact]
    public void StrikeRecordsCodexAndUnlocksAchievementRelic()
    {
        var room = Begin();
        // Five fever events are set before the strike, which then earns FORGE_FRENZY5 and shows
        // its relic as newly unlocked.
        var s = ToAnvil(room); room.Campaign.feverEvents = 5;
        Play.Do("click", "wait 0.5");
        Assert.True(Shows(ForgeLocalization.T("unlock.new_relic")) && Shows(ForgeLocalization.T("item.everwick.name")));
        Assert.True(ForgeEconomy.PermanentUnlock("FORGE_FRENZY5"));
        Assert.Contains("FORGE_FRENZY5", ForgeSaveStore.Read<ForgeAchievementProgress>("achievements").earned);
        int id = ForgeCodex.Id(s);
        Play.Do("wait 5", "press Escape"); Tap(M("codex"));
        // The codex opens on page 1 of 7, and › moves to page 2.
        Assert.True(Shows("1 / 7"));
        Tap("›"); Assert.True(Shows("2 / 7"));
        // Show all lists every entry; the struck sword's entry is reached by its "+grade" label,
        // e.g. "+3" for grade 3, and tapping it must mark it seen in the saved codex.
        Tap(M("showAll")); Tap("+" + Array.Find(ForgeCodex.Entries, e => e.id == id).grade);
        Assert.True(ForgeSaveStore.Read<ForgeDiscoveries>("codex").entries.Single(e => e.id == id).seen);
    }
}
