/*
 * Runs a pause menu drawn with immediate-mode GUI. Update watches Escape and opens the menu only
 * when the room allows it, freezing scaled time and audio; OnGUI then draws the current page,
 * scaled from a fixed 1280×800 layout. The static IsOpen and escapeFrame let other scripts see
 * that the menu owns input and whether Escape was already handled this frame. Display changes are
 * previewed against a 12-second deadline and revert unless confirmed. Restart, title and quit set
 * a pending confirmation, and ExecuteAction runs only from that dialog, saving or discarding the
 * run before it quits or reloads the active scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary> In-game pause menu. Three kinds of action carry immediate consequence,
/// and each one below is gated by a visible, cancellable confirmation: restarting,
/// leaving for the title, or quitting the process. The only exception is resuming,
/// which has no consequence of its own and acts directly. </summary>
[DefaultExecutionOrder(-500)]
public sealed class ForgeLanguageMenu : MonoBehaviour
{
    /// <summary>
    /// Language has no drawer of its own: DrawSettings handles it as settings tab 3.
    /// </summary>
    public enum Page { Home, Settings, Codex, Controls, Language, Privacy }
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// True only in the frame where this menu opened, closed or handled Escape. With execution
    /// order -500 this Update runs before default-order scripts, so they can check this flag and
    /// skip the same key press.
    /// </summary>
    public static bool ConsumedEscape => escapeFrame == Time.frameCount;
    /// <summary>
    /// Starts at -1, which no frame count matches, so nothing counts as consumed before the first
    /// use.
    /// </summary>
    static int escapeFrame = -1;
    static readonly Color Ink = new Color(.86f, .81f, .68f), Muted = new Color(.51f, .49f, .43f), Gold = new Color(.66f, .49f, .26f);

    GPT6ForgeRoom room;
    // Captured at open time and restored at close, so reopening the title menu during
    // a cinematic or while already open never resurrects a dead Time.timeScale value.
    float previousTimeScale;
    /// <summary>
    /// Restored in Close together with previousTimeScale, so a pause that was already active before
    /// opening stays in place.
    /// </summary>
    bool previousAudioPause;
    public Page CurrentPage { get; private set; } = Page.Home;
    /// <summary>
    /// filter 0 shows every family; filter n shows family n-1. pageIndex selects a page of 12 codex
    /// tiles.
    /// </summary>
    int filter, pageIndex;
    /// <summary>
    /// Set once ExecuteAction commits to an action and never cleared here, so a second action can't
    /// start while a quit or scene reload is under way.
    /// </summary>
    bool onlyFound, transitioning;
    Vector2 languageScroll;
    /// <summary>
    /// settingsTab -1 is the group list, 0 audio, 1 input, 2 display, 3 language. An empty
    /// confirmation means no dialog; otherwise it holds "restart", "title" or "quit".
    /// </summary>
    int settingsTab = -1, selectedId = -1; string confirmation = "";
    /// <summary>
    /// displayMode 0 is a borderless fullscreen window and 1 is windowed. resolutionIndex points
    /// into resolutions.
    /// </summary>
    bool glossary; int displayMode, resolutionIndex;
    readonly List<Vector2Int> resolutions = new List<Vector2Int>();
    /// <summary>
    /// previousDisplay is the snapshot that RevertDisplay restores. displayDeadline is the unscaled
    /// time at which a preview reverts; 0 means no preview is pending.
    /// </summary>
    ForgeSettingsData previousDisplay; float displayDeadline;
    GUIStyle label, small, title, buttonText;
    /// <summary>
    /// Prefixes every key, so T("back") looks up "menu2.back".
    /// </summary>
    string T(string key) => ForgeLocalization.T("menu2." + key);

    public void Initialize(GPT6ForgeRoom owner) { room = owner; IsOpen = false; }
    void Update()
    {
        // Checked before the Escape test so an unconfirmed preview reverts on time even without a
        // key press. It uses unscaled time because timeScale is 0 while the menu is open.
        if (displayDeadline > 0 && Time.unscaledTime >= displayDeadline) RevertDisplay();
        if (!room || ForgeDebugConsole.BlocksInput || Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame) return;
        // While open, Escape unwinds one layer at a time: a pending display preview reverts first,
        // otherwise a pending confirmation is cleared, otherwise GoBack goes up one page.
        if (IsOpen) { escapeFrame = Time.frameCount; if (displayDeadline > 0) RevertDisplay();
            else if (confirmation.Length > 0) { confirmation = ""; }
            else GoBack();
            return; }
        // Title, cinematic, and combat keep ESC for their own cancellation path.
        if (room.StartScreenActive || room.TutorialActive) return;
        // While the dragon's tail-death free movement is active, the busy checks are skipped so
        // the menu can open. Otherwise a busy room, sword issuing or a disabled player blocks
        // opening.
        if (!room.dragon || !room.dragon.TailDeath || !room.dragon.TailDeath.FreeMovement)
            { if (room.Busy || room.IssuingSwords || !room.player.enabled) return; }
        Open();
    }
    public void Open()
    {
        if (IsOpen || !room) return;
        // Save the current state first so an accidental crash closing the window before
        // the player touches anything still keeps recoverable progress.
        room.SaveRunNow();
        // Marks the opening key press as consumed so later scripts in this frame don't act on it
        // too.
        escapeFrame = Time.frameCount;
        previousTimeScale = Time.timeScale; previousAudioPause = AudioListener.pause;
        // Freezes scaled-time gameplay; the menu itself relies on unscaled time and on GUI events.
        IsOpen = true; Time.timeScale = 0; AudioListener.pause = true;
        room.player.ReleaseCursor(); CurrentPage = Page.Home; confirmation = "";
        // Rebuilt on each open so the list and index match the screen as it is now.
        PrepareResolutions();
        if (room.sound) room.sound.PlayCue(GPT6ForgeAudio.Cue.MenuOpen, room.view.transform.position);
    }
    /// <summary>
    /// Opening Language selects tab 3 so DrawSettings shows the language list; opening Settings
    /// returns to the group list.
    /// </summary>
    public void ShowPage(Page page) { CurrentPage = page; confirmation = ""; if (page == Page.Settings) settingsTab = -1; if (page == Page.Language) settingsTab = 3; }
    public void GoBack()
    {
        if (CurrentPage != Page.Home && room && room.sound) room.sound.PlayCue(GPT6ForgeAudio.Cue.MenuClose, room.view.transform.position);
        // Inside a settings group, back returns to the group list instead of Home. The Language
        // page has tab 3 but a different page, so it goes straight Home.
        if (CurrentPage == Page.Settings && settingsTab >= 0) { settingsTab = -1; return; }
        if (CurrentPage != Page.Home) ShowPage(Page.Home); else Close();
    }
    public void SelectCodex(int id) { selectedId = id; ForgeCodex.Seen(id); }
    /// <summary>
    /// Clamped to 0..3, and tab 3 also switches the page to Language.
    /// </summary>
    public void SelectSettingsTab(int tab) { settingsTab = Mathf.Clamp(tab, 0, 3); CurrentPage = settingsTab == 3 ? Page.Language : Page.Settings; }
    public void Close()
    {
        if (!IsOpen) return;
        // Closing with a preview pending reverts it rather than keeping it.
        if (displayDeadline > 0) RevertDisplay();
        // Settings, display, and codex discoveries persist the instant the player
        // leaves the pause menu, never just on a clean process exit.
        ForgeUserSettings.Save(); ForgeCodex.Flush();
        escapeFrame = Time.frameCount;
        // Puts back the values captured in Open.
        IsOpen = false; Time.timeScale = previousTimeScale; AudioListener.pause = previousAudioPause;
        if (room && room.sound) room.sound.PlayCue(GPT6ForgeAudio.Cue.MenuClose, room.view.transform.position);
        // The cursor is recaptured only while the run is unfinished or tail-death free movement is
        // active. During the opening tutorial's choice it is released instead.
        if (room && room.player && (!room.runComplete || room.dragon && room.dragon.TailDeath && room.dragon.TailDeath.FreeMovement))
        {
            if (room.TutorialActive && room.OpeningTutorial.Choosing) room.player.ReleaseCursor();
            else room.player.Capture();
        }
    }
    /// <summary>
    /// Disabling the component goes through Close, so time scale and audio pause are restored.
    /// </summary>
    void OnDisable() => Close();
    void PrepareResolutions()
    {
        resolutions.Clear(); var current = new Vector2Int(Screen.width, Screen.height);
        // The standard menu ladder (720p through 4K) is always offered when the
        // display can actually show it, independent of what the OS exposes.
        foreach (var r in new[] {
            new Vector2Int(1280, 720), new Vector2Int(1600, 900), new Vector2Int(1920, 1080),
            new Vector2Int(2560, 1440), new Vector2Int(3840, 2160) })
            if (r.x <= Screen.currentResolution.width && r.y <= Screen.currentResolution.height)
                resolutions.Add(r);
        // Then merge in the monitor's native listing, which keeps the unusual “odd”
        // modes (5:4, 21:9, 16:10...) that the fixed ladder doesn't cover.
        foreach (Resolution r in Screen.resolutions)
        {
            var candidate = new Vector2Int(r.width, r.height);
            // Native modes below 960×540 are dropped, and sizes already in the list are skipped.
            if (r.width >= 960 && r.height >= 540 && !resolutions.Contains(candidate)) resolutions.Add(candidate);
        }
        // The live window size is always added, so the IndexOf below never returns -1.
        if (!resolutions.Contains(current)) resolutions.Add(current);
        // Sorts by width, then height: 1920×1080 comes before 1920×1200, which comes before
        // 2560×1440.
        resolutions.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        resolutionIndex = resolutions.IndexOf(current);
        // Any mode other than FullScreenWindow is shown as windowed (1).
        displayMode = Screen.fullScreenMode == FullScreenMode.FullScreenWindow ? 0 : 1;
    }
    public void PreviewDisplay(int width, int height, int mode)
    {
        // A deep copy through a JSON round trip is made only on the first preview; later previews
        // reuse the same object.
        if (previousDisplay == null) previousDisplay = JsonUtility.FromJson<ForgeSettingsData>(JsonUtility.ToJson(ForgeUserSettings.Data));
        // Refreshed from the live screen on every call, so the snapshot holds whatever was showing
        // just before this preview was applied.
        previousDisplay.width = Screen.width; previousDisplay.height = Screen.height; previousDisplay.mode = Screen.fullScreenMode == FullScreenMode.FullScreenWindow ? 0 : 1;
        var data = ForgeUserSettings.Data; data.width = width; data.height = height; data.mode = mode; data.displayChosen = true;
        // The player has 12 seconds of unscaled time to confirm before Update reverts the change.
        ForgeUserSettings.ApplyDisplay(); displayDeadline = Time.unscaledTime + 12;
    }
    /// <summary>
    /// Keeps the applied settings, clears the snapshot and persists the result.
    /// </summary>
    public void ConfirmDisplay() { displayDeadline = 0; previousDisplay = null; ForgeUserSettings.Save(); }
    public void RevertDisplay()
    {
        // With no snapshot, nothing is restored; only the deadline is cleared and the list
        // rebuilt.
        if (previousDisplay != null)
        {
            var data = ForgeUserSettings.Data; data.width = previousDisplay.width; data.height = previousDisplay.height;
            data.mode = previousDisplay.mode; data.displayChosen = true; ForgeUserSettings.ApplyDisplay(); ForgeUserSettings.Save();
        }
        // PrepareResolutions realigns resolutionIndex and displayMode with the live screen.
        displayDeadline = 0; previousDisplay = null; PrepareResolutions();
    }
    /// <summary> Executes only after the confirmation dialog's button is pressed
    /// (or for resuming, which has nothing to confirm). Commits the run first so
    /// the current room, dragon and inventory can be restored; for restart, the
    /// saved run is discarded instead. </summary>
    public bool ExecuteAction(string action)
    {
        if (transitioning) return false;
        if (action == "restart")
        {
            // Restart discards the saved run and resets tutorial progress. Title and quit save the
            // run instead. If either step fails, the method returns false and the menu stays open.
            if (!room.DiscardSavedRun()) return false;
            ForgeTutorialProgress.Restart();
        }
        else if (!room.SaveRunNow()) return false;
        ForgeCodex.Flush(); ForgeUserSettings.Save(); transitioning = true;
        // Close restores the time scale from before opening; forcing it to 1 and unpausing audio
        // means the reloaded scene, or the quit, never starts paused.
        Close(); Time.timeScale = 1; AudioListener.pause = false;
        if (action == "quit") Application.Quit();
        else StartCoroutine(ReloadTitle());
        return true;
    }
    IEnumerator ReloadTitle()
    {
        // Yielding on the AsyncOperation suspends the coroutine until the load finishes.
        yield return SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().path);
    }
    void Style()
    {
        // Rebuilt on every OnGUI call from the room's interface font; every other style is derived
        // from label.
        label = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 22, wordWrap = true, alignment = TextAnchor.MiddleLeft };
        label.normal.textColor = Ink;
        small = new GUIStyle(label) { fontSize = 16 }; title = new GUIStyle(label) { fontSize = 38 };
        buttonText = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontSize = 26 };
    }
    /// <summary>
    /// Tints Unity's white texture to draw a flat rectangle, then resets GUI.color so later drawing
    /// isn't tinted.
    /// </summary>
    void Box(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = Color.white; }
    void Text(Rect r, string text, GUIStyle style = null, Color? tint = null)
    {
        var s = new GUIStyle(style ?? label); s.normal.textColor = tint ?? Ink;
        while (s.fontSize > 14 && s.CalcHeight(new GUIContent(text), r.width) > r.height) s.fontSize--;
        GUI.Label(r, text, s);
    }
    bool Button(Rect r, string text, bool selected = false)
    {
        // Hover counts only when GUI is enabled, so buttons behind an open dialog don't light up.
        bool hover = r.Contains(Event.current.mousePosition) && GUI.enabled;
        var textColor = !GUI.enabled ? Muted : hover || selected ? Color.white : Ink;
        Text(r, text, buttonText, textColor);
        // Selected buttons with no text, such as codex tiles, get a 30-pixel bar centred along
        // their bottom edge.
        if (selected && text.Length == 0) Box(new Rect(r.center.x - 15 , r.yMax - 2, 30, 2), Ink);
        // An invisible GUI.Button laid over the drawn text handles the click.
        bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
        if (pressed && room.sound) room.sound.PlayCue(GPT6ForgeAudio.Cue.MenuClick, room.view.transform.position);
        return pressed;
    }
    void Heading(string text) => Text(new Rect(280, 92, 720, 64), text, new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, fontSize = 32 });
    void OnGUI()
    {
        if (!IsOpen || !room) return;
        Style();
        // Saves the GUI state so it can be restored at the end and other OnGUI code isn't
        // affected.
        var old = GUI.matrix; var oldColor = GUI.color; int oldDepth = GUI.depth; bool oldEnabled = GUI.enabled;
        GUI.depth = -1000;
        Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .9f));
        // At 1920×1080 the scale is min(1.5, 1.35) = 1.35, so the layout covers 1728×1080 and sits
        // 96 pixels in from the left and right edges.
        float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 800f);
        GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1280 * scale) / 2, (Screen.height - 800 * scale) / 2, 0), Quaternion.identity, Vector3.one * scale);
        // Page controls are disabled while a confirmation or display preview is pending, so only
        // the dialog responds.
        GUI.enabled = confirmation.Length == 0 && displayDeadline <= 0;
        if (CurrentPage == Page.Home) DrawHome();
        else if (CurrentPage == Page.Privacy) DrawPrivacy();
        else if (CurrentPage == Page.Settings || CurrentPage == Page.Language) DrawSettings();
        else if (CurrentPage == Page.Codex) { GUI.BeginGroup(new Rect(-120, 0, 1400, 720)); DrawCodex(); GUI.EndGroup(); }
        else DrawControls();
        if (CurrentPage != Page.Home && Button(new Rect(490, 710, 300, 48), T("back"))) GoBack();
        if (!string.IsNullOrEmpty(ForgeSaveStore.LastError)) Text(new Rect(240, 763, 800, 30), T("saveError"), small, new Color(.9f, .45f, .3f));
        // Re-enabled so the dialog's own buttons work.
        GUI.enabled = true;
        // Drawn last so it covers the page.
        if (confirmation.Length > 0 || displayDeadline > 0) DrawConfirm();
        GUI.matrix = old; GUI.color = oldColor; GUI.depth = oldDepth; GUI.enabled = oldEnabled;
    }
    void DrawHome()
    {
        // The start screen has no restart or title rows, so its buttons begin lower.
        float y = room.StartScreenActive ? 192 : 132;
        // Home uses 32-point button text; the previous style is restored at the end.
        var oldButtonText = buttonText; buttonText = new GUIStyle(buttonText) { fontSize = 32 };
        if (Button(new Rect(390, y, 500, 52), T("resume"))) Close(); y += 64;
        if (Button(new Rect(390, y, 500, 52), "Language")) ShowPage(Page.Language); y += 64;
        if (Button(new Rect(390, y, 500, 52), T("settings"))) ShowPage(Page.Settings); y += 64;
        if (Button(new Rect(390, y, 500, 52), T("codex"))) ShowPage(Page.Codex); y += 64;
        if (Button(new Rect(390, y, 500, 52), T("controls"))) ShowPage(Page.Controls); y += 64;
        if (!room.StartScreenActive)
        {
            // These rows only set confirmation; ExecuteAction runs after DrawConfirm's confirm
            // button is pressed.
            if (Button(new Rect(390, y, 500, 52), T("restart"))) confirmation = "restart"; y += 64;
            if (Button(new Rect(390, y, 500, 52), T("returnTitle"))) confirmation = "title"; y += 64;
        }
        if (Button(new Rect(390, y, 500, 52), T("quit"))) confirmation = "quit";
        buttonText = oldButtonText;
    }
    void DrawSettings()
    {
        // The group list shows only the first three groups; language is reached from Home or
        // through SelectSettingsTab(3).
        string[] groups = { "audio", "input", "display", "language" };
        if (settingsTab < 0)
        {
            Heading(T("settings"));
            // Rows fall at y 220, 290 and 360, and the privacy button follows at 430.
            for (int i = 0; i < groups.Length - 1; i++) if (Button(new Rect(390, 220 + i*70, 500, 54), T(groups[i]))) SelectSettingsTab(i);
            if (Button(new Rect(390, 430, 500, 54), ForgeLocalization.T("telemetry.title"))) ShowPage(Page.Privacy);
            return;
        }
        Heading(T(groups[settingsTab])); GUI.BeginGroup(new Rect(-106, 0, 1386, 700));
        var d = ForgeUserSettings.Data; bool changed = false;
        if (settingsTab == 0)
        {
            changed |= Slider(260, "master", ref d.master, 0, 1, true);
            changed |= Slider(355, "effects", ref d.effects, 0, 1, true);
            changed |= Slider(450, "furnace", ref d.furnace, 0, 1, true);
        }
        else if (settingsTab == 1)
        {
            changed |= Slider(260, "sensitivity", ref d.sensitivity, .15f, 3f, false);
            Text(new Rect(338,364,350,42), T("invertY")); if (Button(new Rect(862,364,294,44), T(d.invertY ? "on" : "off"))) { d.invertY = !d.invertY; changed = true; }
        }
        else if (settingsTab == 2)
        {
            // Screen mode and resolution change only local fields until Apply is pressed. The
            // frame rate is written to the settings at once.
            Text(new Rect(338,258,310,44), T("screenMode")); if (Button(new Rect(742,258,412,44), T(displayMode == 0 ? "borderless" : "windowed"))) displayMode = 1 - displayMode;
            // Wraps around: with 5 entries, stepping back from index 0 gives (0+5-1)%5 = 4.
            Text(new Rect(338,349,310,44), T("resolution")); if (Button(new Rect(742,349,54,44), "‹")) resolutionIndex = (resolutionIndex + resolutions.Count - 1) % resolutions.Count;
            Text(new Rect(810,349,275,44), resolutions[resolutionIndex].x + " × " + resolutions[resolutionIndex].y, buttonText);
            if (Button(new Rect(1100,349,54,44), "›")) resolutionIndex = (resolutionIndex + 1) % resolutions.Count;
            Text(new Rect(338,437,310,44), T("frameRate"));
            int[] framePresets = ForgeFramePacing.Limits;
            // If the normalized rate isn't in the presets, frameIndex is -1. Then "›" picks preset
            // 0 and "‹" picks index n-2, for example 2 with four presets.
            int frameIndex = Array.IndexOf(framePresets, ForgeFramePacing.Normalize(d.frameRate));
            if (Button(new Rect(742,437,54,44), "‹")) { d.frameRate = framePresets[(frameIndex + framePresets.Length - 1) % framePresets.Length]; changed = true; }
            Text(new Rect(810,437,275,44), d.frameRate + " FPS", buttonText);
            if (Button(new Rect(1100,437,54,44), "›")) { d.frameRate = framePresets[(frameIndex + 1) % framePresets.Length]; changed = true; }
            if (Button(new Rect(742,531,412,48), T("apply"))) { var r = resolutions[resolutionIndex]; PreviewDisplay(r.x, r.y, displayMode); }
        }
        else
        {
            // Row height is 400 divided by the language count, capped at 60. Ten languages give
            // 40-pixel rows with 36-pixel buttons; five give 60-pixel rows with 48-pixel buttons.
            float rowHeight = Mathf.Min(60, 400 / Mathf.Max(1, ForgeLocalization.Languages.Count));
            languageScroll = GUI.BeginScrollView(new Rect(334, 220, 830, 410), languageScroll, new Rect(0, 0, 805, ForgeLocalization.Languages.Count * rowHeight));
            var oldButtonFont = buttonText.font;
            // Native language names are drawn in the universal font and the usual button font is
            // restored afterwards.
            buttonText.font = ForgeLocalization.UniversalFont;
            int row = 0; foreach (var info in ForgeLocalization.Languages) if (Button(new Rect(0, row++ * rowHeight, 805, Mathf.Min(48, rowHeight - 4)), info.nativeName, ForgeLocalization.LanguageCode == info.code)) ForgeLocalization.SetLanguage(info.code, true);
            buttonText.font = oldButtonFont;
            GUI.EndScrollView();
        }
        // Apply and save run only when a slider, the invert toggle or the frame rate changed
        // during this draw.
        if (changed) { ForgeUserSettings.Apply(); ForgeUserSettings.Save(); }
        // The reset button appears on the audio and input tabs only.
        if (settingsTab < 2 && Button(new Rect(536, 607, 420, 44), T("resetControls"))) ForgeUserSettings.Defaults();
        GUI.EndGroup();
    }
    void DrawPrivacy()
    {
        Heading(ForgeLocalization.T("telemetry.title"));
        Text(new Rect(270, 190, 740, 270), ForgeLocalization.T("telemetry.body"), new GUIStyle(label) { fontSize = 23 });
        // anonymousLogs 1 means opted in and 2 opted out; any other value highlights neither
        // button.
        bool current = ForgeUserSettings.Data.anonymousLogs == 1;
        if (Button(new Rect(280,525,340,64), ForgeLocalization.T("telemetry.no"), !current && ForgeUserSettings.Data.anonymousLogs == 2)) SetPrivacy(false);
        if (Button(new Rect(660,525,340,64), ForgeLocalization.T("telemetry.yes"), current)) SetPrivacy(true);
    }
    /// <summary>
    /// Making either choice saves it and closes the whole menu.
    /// </summary>
    public void SetPrivacy(bool enabled) { ForgeUserSettings.Data.anonymousLogs = enabled ? 1 : 2; ForgeUserSettings.Save(); Close(); }
    bool Slider(float y, string key, ref float value, float min, float max, bool percent)
    {
        // Percent sliders show 0.75 as "75%"; the others show two decimals, such as "1.50×".
        Text(new Rect(338,y,510,35), T(key)); Text(new Rect(1028,y,124,35), percent ? Mathf.RoundToInt(value*100) + "%" : value.ToString("0.00") + "×", buttonText);
        var rail = new Rect(341,y + 44,809,34); Box(new Rect(rail.x,rail.y + 14,rail.width,4), new Color(.23f,.21f,.16f));
        // Fill width comes from InverseLerp: a sensitivity of 1.5 on .15..3 gives 1.35/2.85 ≈
        // 0.47, about 383 of the 809 pixels.
        Box(new Rect(rail.x,rail.y + 14,rail.width * Mathf.InverseLerp(min,max,value),4), Ink);
        Box(new Rect(rail.x + rail.width * Mathf.InverseLerp(min,max,value) - 5,rail.y + 7,10,18), Ink);
        // Invisible styles let the drawn boxes show while Unity's slider still handles dragging.
        GUIStyle bar = new GUIStyle(GUIStyle.none) { fixedHeight = 34 }, thumb = new GUIStyle(GUIStyle.none) { fixedWidth = 16, fixedHeight = 34 };
        float next = GUI.HorizontalSlider(rail, value, min, max, bar, thumb);
        // Changes smaller than the epsilon count as no change, so no apply or save runs for them.
        if (Mathf.Abs(next - value) < .00001f) return false; value = next; return true;
    }
    void DrawControls()
    {
        Heading(T("controls"));
        if (glossary)
        {
            Text(new Rect(250,175,800,390), ForgeLocalization.T("items.glossary"), new GUIStyle(label) { wordWrap = true, fontSize = 24 });
            if (Button(new Rect(425, 660, 430, 44), T("controls"))) glossary = false;
            return;
        }
        // keys and names are parallel arrays of 10 entries each, paired by index.
        string[] keys = { "W A S D / ↑ ↓ ← →", "Mouse", "E", "LMB", "RMB", "1–9 / 0 / − / = → Q", "R", "X", "LMB / Space", "ESC" };
        string[] names = { "move", "look", "interact", "strike", "leaveSword", "ward", "rewind", "cancelSwap", "dialogue", "escape" };
        for (int i = 0; i < keys.Length; i++) { float y = 165 + i * 48; Text(new Rect(285,y + 3,310,43), keys[i], label, Muted); Text(new Rect(650,y + 3,460,43), T("key." + names[i])); }
        if (Button(new Rect(425, 660, 430, 44), T("glossary"))) glossary = true;
    }
    void DrawConfirm()
    {
        Box(new Rect(0, 0, 1280, 800), new Color(0, 0, 0, .96f));
        // A pending display preview takes priority over any action confirmation.
        string key = displayDeadline > 0 ? "keepDisplay" : confirmation == "restart" ? "confirmRestart" :
            confirmation == "title" ? "confirmTitle" : "confirmQuit";
        Text(new Rect(290, 256, 700, 140), T(key), new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontSize = 28 });
        // Rounded up, so 11.2 seconds left shows as "12 s".
        if (displayDeadline > 0) Text(new Rect(390,401,500,35), Mathf.CeilToInt(displayDeadline - Time.unscaledTime) + " s", buttonText, Muted);
        if (Button(new Rect(370, 480, 253, 48), T("cancel")))
        {
            if (displayDeadline > 0) RevertDisplay();
            confirmation = "";
        }
        if (Button(new Rect(657, 480, 253, 48), T("confirm")))
        {
            if (displayDeadline > 0) { ConfirmDisplay(); return; }
            // Cleared before executing, so an action that fails leaves the menu open with no
            // dialog.
            string action = confirmation; confirmation = "";
            ExecuteAction(action);
        }
    }
    void DrawCodex()
    {
        Text(new Rect(328,75,500,59), T("codex"), title);
        Text(new Rect(948,91,240,32), ForgeCodex.Discoveries.entries.Count + " / " + ForgeCodex.Entries.Length, buttonText, Gold);
        string[] families = { "all", "base", "fortress", "holy", "saw", "dragon", "rune", "split", "tree", "seafood", "funerary" };
        // Changing the filter or the found-only toggle resets to the first page.
        if (Button(new Rect(333,151,255,40), T("family." + families[filter]))) { filter = (filter + 1) % families.Length; pageIndex = 0; }
        if (Button(new Rect(604,151,250,40), T(onlyFound ? "foundOnly" : "showAll"), onlyFound)) { onlyFound = !onlyFound; pageIndex = 0; }
        var visible = new List<ForgeCodexEntry>();
        foreach (var e in ForgeCodex.Entries) if ((filter == 0 || e.family == filter - 1) && (!onlyFound || ForgeCodex.Find(e.id) != null)) visible.Add(e);
        // There is always at least one page: 25 visible entries give ceil(2.08) = 3. The clamp
        // keeps the page valid when a filter shrinks the list.
        int pages = Mathf.Max(1, Mathf.CeilToInt(visible.Count / 12f)); pageIndex = Mathf.Clamp(pageIndex, 0, pages - 1);
        // If the selection is no longer visible, it moves to the first visible entry, or -1 when
        // the list is empty.
        if (!visible.Exists(e => e.id == selectedId)) selectedId = visible.Count > 0 ? visible[0].id : -1;
        for (int i = 0; i < 12; i++)
        {
            int index = pageIndex * 12 + i; if (index >= visible.Count) break;
            var item = visible[index]; var discovery = ForgeCodex.Find(item.id);
            // Four columns by three rows: i = 5 falls in column 1, row 1, at x 466, y 354.
            var rect = new Rect(333 + i % 4 * 133, 211 + i / 4 * 143, 122, 132);
            if (Button(rect, "", selectedId == item.id)) { selectedId = item.id; ForgeCodex.Seen(item.id); }
            var image = ForgeCodex.Picture(item);
            // Undiscovered entries are drawn as a near-black silhouette.
            if (image) { GUI.color = discovery != null ? Color.white : new Color(.065f,.067f,.06f); GUI.DrawTexture(new Rect(rect.x+15,rect.y+7,92,88), image, ScaleMode.ScaleToFit); GUI.color = Color.white; }
            Text(new Rect(rect.x+7,rect.y+99,108,29), discovery != null ? "+" + item.grade : "???", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter }, discovery != null ? Ink : Muted);
            // A gold dot marks a discovery not yet viewed; selecting the tile calls Seen.
            if (discovery != null && !discovery.seen) Box(new Rect(rect.x+106,rect.y+8,6,6), Gold);
        }
        if (visible.Count == 0) Text(new Rect(341,312,490,100), T("noDiscovery"), label, Muted);
        if (Button(new Rect(333, 657, 76, 37), "‹")) pageIndex = (pageIndex + pages - 1) % pages;
        Text(new Rect(435,657,324,37), (pageIndex + 1) + " / " + pages, buttonText, Muted);
        if (Button(new Rect(777, 657, 76, 37), "›")) pageIndex = (pageIndex + 1) % pages;
        var selected = Array.Find(ForgeCodex.Entries, e => e.id == selectedId);
        if (selected != null)
        {
            var discovery = ForgeCodex.Find(selected.id); var image = ForgeCodex.Picture(selected);
            if (image) { GUI.color = discovery != null ? Color.white : new Color(.065f,.067f,.06f); GUI.DrawTexture(new Rect(901,233,270,288), image, ScaleMode.ScaleToFit); GUI.color = Color.white; }
            // The localized sword name falls back to the entry's own name.
            Text(new Rect(898,535,277,67), discovery != null ? ForgeLocalization.T("sword." + selected.id + ".name", selected.name) : "???", new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontSize = 22 }, discovery != null ? Ink : Muted);
            Text(new Rect(900,619,274,56), discovery != null ? T("bestGrade") + "  +" + discovery.best : T("undiscovered"), new GUIStyle(small) { alignment = TextAnchor.MiddleCenter }, Muted);
        }
    }
}
