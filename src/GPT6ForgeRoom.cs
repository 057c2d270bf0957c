/*
 * Runs the smithy scene. Awake adds and wires the helper components. Update polls input each frame
 * and moves swords between the floor, the hand, the furnace, the anvil, the racks and the tribute
 * window. Swords is the list of live swords, and Held and OnAnvil point into it. RemoveSword
 * clears every such reference before destroying a sword. Actions go to Campaign and ForgeEconomy
 * for the rules, then to sound, impact and anvilDisplay for presentation, and most end with
 * RefreshDisplays. The run is saved after each issue of swords and restored by the title strike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Place = GPT6Sword.Place;
using Kind = GPT6ForgeInteractable.Kind;

/// <summary>
/// 대장간 방. 타이틀 모루, 작업(집기·달구기·모루·타격), 신들림, 파편, 거치대, 소모품, 되감기와 저장된 판.
/// 상납·상점 쪽은 같은 partial 클래스의 다른 파일에 있다.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed partial class GPT6ForgeRoom : MonoBehaviour
{
    public GPT6FirstPerson player;
    public Camera view;
    public GPT6ForgeAudio sound;
    public ForgeAnvilDisplay anvilDisplay;
    public Transform anvilSocket, strikeContact, workStand, furnaceMouth, tributeMouth, bellButton;
    public Light furnaceLight;
    public ParticleSystem strikeSparks;
    public ForgeDragonTribute dragon;
    public ForgeRelicVending vending;
    public ForgeGhostMerchant merchant;
    public GPT6ItemSlot[] shopSlots, deskSlots;
    public GPT6WeaponRackSlot[] rackSlots;
    public TextMesh ledgerText;
    public Font interfaceFont;
    public GPT6Sword swordPrefab;
    public Transform[] supplyPoints;
    public ForgeTicketPaper ticketPaper;
    public ForgeRoundCalendar calendar;
    public ForgeEnhancementBalance balance;
    public Texture2D mousePrompt;
    public bool runComplete, won;
    /// <summary>
    /// Recomputed in RefreshDisplays; CollectTribute reads delivered as the tribute total.
    /// </summary>
    public double quota, delivered;

    public static string StartLabel => ForgeLocalization.T("start.start");
    public event Action<ForgeStrikeResult> StrikeResolved;
    public ForgeCampaign Campaign { get; private set; } = new ForgeCampaign();
    public List<GPT6Sword> Swords { get; } = new List<GPT6Sword>();
    public GPT6Sword Held { get; private set; }
    public GPT6Sword OnAnvil { get; private set; }
    public GPT6ForgeInteractable FocusedStation { get; private set; }
    public ForgeOpeningTutorial OpeningTutorial { get; private set; }
    public bool StartScreenActive { get; private set; }
    public bool IssuingSwords { get; private set; }
    public bool TutorialActive => OpeningTutorial && OpeningTutorial.Active;
    public bool InFever => OnAnvil && !OnAnvil.broken && ForgeReworkRules.Fever(OnAnvil.effects, Time.time);
    /// <summary>
    /// Blocks actions while any busy coroutine runs or a proc tally is still playing.
    /// </summary>
    public bool Busy => busy > 0 || tally != null;
    public Texture2D MousePromptTexture => mousePrompt ? mousePrompt : Texture2D.whiteTexture;

    ForgeLanguageMenu menu; ForgeBalanceTelemetry telemetry; ForgeUnlockPresentation unlocks; ForgeRelicProcHUD procHud;
    ForgeImpactFeedback impact; ForgeFeverPresentation fever; ForgeInteractionOutline outline;
    /// <summary>
    /// busy counts running blocking coroutines. nextSerial only increases, so serials stay unique
    /// within a scene.
    /// </summary>
    int busy, nextSerial = 1; string selectedUse, notice = ""; float noticeUntil; bool consoleWasOpen;
    /// <summary>
    /// lastStrike is the undo memory of the most recent strike; tallied is the result the running
    /// tally will complete.
    /// </summary>
    Coroutine tally; ForgeStrikeResult tallied; ForgeStrikeMemory lastStrike; ForgeSavedRun saved; Transform hand;
    GPT6Sword focusedSword; ForgeMerchantItem focusedItem; GPT6WeaponRackSlot focusedRack;
    /// <summary>
    /// Matches UseKeyNames index for index; each key selects the use at that position in Uses().
    /// </summary>
    static readonly Key[] UseKeys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0, Key.Minus, Key.Equals };
    static readonly string[] UseKeyNames = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "−", "=" };

    void Awake()
    {
        if (!balance) balance = ScriptableObject.CreateInstance<ForgeEnhancementBalance>();
        // Parented to the camera, so a held sword follows the view.
        hand = new GameObject("Held sword").transform; hand.SetParent(view.transform, false);
        hand.localPosition = new Vector3(.3f, -.32f, .62f); hand.localRotation = Quaternion.Euler(-8, -14, 0);
        gameObject.AddComponent<ForgeSettingsRuntime>();
        menu = gameObject.AddComponent<ForgeLanguageMenu>(); menu.Initialize(this);
        gameObject.AddComponent<ForgeDebugConsole>().Initialize(this);
        telemetry = gameObject.AddComponent<ForgeBalanceTelemetry>(); telemetry.Initialize(this);
        gameObject.AddComponent<ForgeContractOutlook>().Initialize(this);
        fever = gameObject.AddComponent<ForgeFeverPresentation>(); fever.Initialize(this);
        impact = gameObject.AddComponent<ForgeImpactFeedback>(); impact.Initialize(this);
        unlocks = gameObject.AddComponent<ForgeUnlockPresentation>(); unlocks.Initialize(this);
        procHud = gameObject.AddComponent<ForgeRelicProcHUD>(); procHud.Initialize(this);
        gameObject.AddComponent<ForgeSceneLocalization>().Initialize(this);
        gameObject.AddComponent<ForgeSteamAchievements>();
        outline = gameObject.AddComponent<ForgeInteractionOutline>();
        OpeningTutorial = gameObject.AddComponent<ForgeOpeningTutorial>();
        ForgeAchievements.Initialize();
    }

    // 타이틀: 시작 검이 모루 위에 있다. 쳐서 시작(50) · 유지(49) · 나가기(1).
    void Start()
    {
        // A record with a missing or finished campaign counts as no saved run, which is how
        // DiscardSavedRun's placeholder reads back.
        saved = ForgeSaveStore.Read<ForgeSavedRun>("run");
        if (saved != null && (saved.campaign == null || saved.campaign.finished)) saved = null;
        StartScreenActive = true;
        anvilDisplay.SetStartScreen(true);
        // The title sword starts at grade 0 on the anvil, and the player is put straight to work
        // on it.
        SetOnAnvil(SpawnSword(0, anvilSocket.position));
        player.BeginWork(workStand);
        RefreshDisplays();
    }

    void Update()
    {
        UpdateFocus();
        SyncSlots();
        // FinishFever reports a frenzy that ended this frame.
        foreach (var s in Swords) if (s && ForgeEconomy.FinishFever(s, Campaign, balance, Time.time)) FeverEnded(s);
        if (OnAnvil && !OnAnvil.broken && !StartScreenActive) anvilDisplay.ShowRuntimeState(OnAnvil, InFever);
        // Play time counts only during active play.
        if (!StartScreenActive && !TutorialActive && !Campaign.finished && !ForgeLanguageMenu.IsOpen) Campaign.Record.seconds += Time.deltaTime;
        // Unscaled time keeps notices running on schedule while time scale is changed.
        if (Time.unscaledTime >= noticeUntil) notice = "";
        var k = Keyboard.current; var m = Mouse.current;
        if (ForgeLanguageMenu.IsOpen || ForgeDebugConsole.BlocksInput || TutorialActive || k == null || m == null) return;
        // capturedThisFrame excludes the click that captured the mouse from counting as a strike.
        bool strike = m.leftButton.wasPressedThisFrame && player.Captured && !player.capturedThisFrame;
        if (StartScreenActive) { if (strike && busy == 0 && OnAnvil && !OnAnvil.broken) StartCoroutine(TitleStrike()); return; }
        // X cancels a pending swap even while busy.
        if (k.xKey.wasPressedThisFrame) CancelSwap();
        if (runComplete || busy > 0 || !player.enabled) return;
        // At the anvil, left click strikes and right click leaves with the sword. Elsewhere, right
        // click drops and E interacts.
        if (player.working) { if (strike) Strike(); else if (m.rightButton.wasPressedThisFrame) LeaveAnvil(); }
        else if (m.rightButton.wasPressedThisFrame && Held) Drop();
        else if (k.eKey.wasPressedThisFrame) Interact();
        // Number keys only select; Q uses the selection.
        for (int i = 0; i < UseKeys.Length; i++) if (k[UseKeys[i]].wasPressedThisFrame) SelectUse(i);
        if (k.qKey.wasPressedThisFrame) UseSelected();
        if (k.rKey.wasPressedThisFrame) Rewind();
    }

    // The title keeps ESC for its own menu; opened after every Update so the menu's own ESC handling cannot undo it.
    void LateUpdate()
    {
        var k = Keyboard.current;
        // consoleWasOpen holds last frame's console state, so the Escape that closes the console
        // cannot also open this menu.
        if (StartScreenActive && busy == 0 && !consoleWasOpen && !ForgeDebugConsole.IsOpen && !ForgeLanguageMenu.IsOpen && !ForgeLanguageMenu.ConsumedEscape
            && k != null && k.escapeKey.wasPressedThisFrame) menu.Open();
        consoleWasOpen = ForgeDebugConsole.IsOpen;
    }

    // ---- title and run start ----
    IEnumerator TitleStrike()
    {
        busy++;
        var s = OnAnvil; int before = s.grade; double worth = s.value;
        // Roll takes a number from 0 to 999, so the weights work as parts per thousand: 10 quit
        // the game, 490 hold and 500 start the run.
        var chances = new ForgeChances(new[] { 10, 0, 490, 500, 0 });
        var outcome = chances.Roll(UnityEngine.Random.Range(0, 1000));
        s.strikes++;
        // Success only raises the title sword to grade 1.
        if (outcome == ForgeOutcome.Success) s.grade = 1;
        if (outcome == ForgeOutcome.Destruction) s.broken = true;
        var r = new ForgeStrikeResult(s, outcome, before, worth, chances);
        StrikeResolved?.Invoke(r);
        sound.PlayStrike(r);
        // A Success is shown with the GreatSuccess burst.
        impact.Burst(outcome == ForgeOutcome.Success ? new ForgeStrikeResult(s, ForgeOutcome.GreatSuccess, before, worth, chances) : r);
        player.Punch(.6f);
        if (s.broken) Break(s);
        // A hold waits 0.25 s; quitting or starting waits 1.1 s so the effects can play.
        yield return new WaitForSeconds(outcome == ForgeOutcome.Hold ? .25f : 1.1f);
        busy--;
        if (outcome == ForgeOutcome.Destruction) Application.Quit();
        else if (outcome == ForgeOutcome.Success) BeginRun();
    }

    void BeginRun()
    {
        StartScreenActive = false;
        anvilDisplay.SetStartScreen(false);
        // The title sword is removed before play begins.
        var s = OnAnvil; OnAnvil = null; RemoveSword(s);
        player.EndWork();
        ResetTributeState();
        // A saved run skips the tutorial. A new campaign goes through it, and the tutorial ends by
        // calling CompleteOpeningTutorial.
        if (saved != null) { Restore(saved); saved = null; }
        else { Campaign = new ForgeCampaign(); OpeningTutorial.Begin(this); }
        RefreshDisplays();
    }

    public void CompleteOpeningTutorial()
    {
        Campaign.BeginRound();
        anvilDisplay.ResetForRound(); sound.ResetFeedback();
        IssueRoundSwords();
        RefreshDisplays();
    }

    void IssueRoundSwords() => StartCoroutine(Issue());

    IEnumerator Issue()
    {
        // While this is true the bell is refused.
        IssuingSwords = true;
        unlocks.Supply(Campaign);
        for (int i = 0, n = Campaign.SwordSupply; i < n; i++)
        {
            // Example: supplyGrade 3 with supplyAllGrade 1 gives a first sword of grade 3 and the
            // rest grade 1. Each gets a random branch of 0 or 1.
            SpawnSword(i == 0 ? Math.Max(Campaign.supplyGrade, Campaign.supplyAllGrade) : Campaign.supplyAllGrade, SupplySpot(i), -1, UnityEngine.Random.Range(0, 2));
            yield return new WaitForSeconds(.25f);
        }
        IssuingSwords = false;
        // The run is saved once every sword of the issue exists.
        RefreshDisplays(); SaveRunNow();
    }

    // ---- swords ----
    GPT6Sword SpawnSword(int grade, Vector3 position, int parent = -1, int branch = 0, bool tree = false, bool sea = false, bool funeral = false)
    {
        var s = Instantiate(swordPrefab, position, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
        s.gameObject.SetActive(true); s.name = "Sword " + nextSerial;
        // Each spawn uses up one serial.
        s.Initialize(nextSerial++, sound, balance, parent, branch, tree, sea, funeral);
        // Value is recomputed after the grade is set.
        s.grade = grade; ForgeEconomy.RefreshValue(s, Campaign, balance);
        if (s.Evolution) s.Evolution.SyncAppearance();
        Swords.Add(s); s.SetPlace(Place.Floor);
        return s;
    }

    Vector3 SupplySpot(int i)
    {
        var p = supplyPoints[i % supplyPoints.Length];
        // Example: with 4 points, i = 5 uses point 1 and is lifted by 0.05 + 0.09 × 1 = 0.14.
        return p.position + Vector3.up * (.05f + .09f * (i / supplyPoints.Length));
    }

    /// <summary>
    /// Counts unbroken swords outside the window; merchant swords need fewer than 12.
    /// </summary>
    bool SupplyRoom => Swords.Count(s => s && !s.broken && s.place != Place.Tribute) < 12;

    GPT6Sword TakeHeld() { var s = Held; Held = null; return s; }

    void Hold(GPT6Sword s) { Held = s; Seat(s, Place.Held, hand); }

    void SetOnAnvil(GPT6Sword s) { OnAnvil = s; if (s) Seat(s, Place.Anvil, anvilSocket); }

    static void Seat(GPT6Sword s, Place place, Transform socket)
    {
        s.SetPlace(place, socket);
        // After parenting, the local pose is zeroed so the sword sits exactly on the socket.
        s.transform.localPosition = Vector3.zero; s.transform.localRotation = Quaternion.identity;
    }

    void RemoveSword(GPT6Sword s)
    {
        if (!s) return;
        Swords.Remove(s);
        if (Held == s) Held = null;
        if (OnAnvil == s) OnAnvil = null;
        if (lastStrike != null && lastStrike.sword == s) lastStrike = null;
        if (rackSlots != null) foreach (var r in rackSlots) if (r && r.sword == s) { r.sword = null; r.Refresh(); }
        // Deactivating first hides the sword at once, since Destroy takes effect only at the end
        // of the frame.
        s.gameObject.SetActive(false); Destroy(s.gameObject);
    }

    void Drop()
    {
        var s = TakeHeld(); s.SetPlace(Place.Floor);
        // A small forward push makes the sword fall away from the camera.
        s.body.linearVelocity = view.transform.forward * .8f;
        RefreshDisplays();
    }

    // ---- focus and interaction ----
    void UpdateFocus()
    {
        focusedSword = null; focusedItem = null; focusedRack = null; GPT6ForgeInteractable station = null;
        // Focus is searched only during free movement in normal play.
        if (!StartScreenActive && !TutorialActive && !runComplete && player.enabled && !player.working)
            foreach (var hit in Physics.RaycastAll(view.transform.position, view.transform.forward, 3.2f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                // The 3.2 m ray includes triggers, and hits are sorted nearest first.
                var c = hit.collider;
                if (c.transform.IsChildOf(player.transform)) continue;
                focusedItem = c.GetComponentInParent<ForgeMerchantItem>();
                // A merchant item takes precedence over a rack it overlaps.
                focusedRack = focusedItem ? null : c.GetComponentInParent<GPT6WeaponRackSlot>();
                var s = c.GetComponentInParent<GPT6Sword>();
                // Only floor swords, and only when the hand is empty.
                if (!focusedItem && !focusedRack && s && !Held && s.place == Place.Floor) focusedSword = s;
                if (!focusedItem && !focusedRack && !focusedSword) station = c.GetComponentInParent<GPT6ForgeInteractable>();
                // Trigger colliders that match nothing are passed through; the first solid
                // collider ends the search.
                if (focusedItem || focusedRack || focusedSword || station || !c.isTrigger) break;
            }
        FocusedStation = station;
        outline.Select(focusedSword ? focusedSword.transform : focusedRack ? focusedRack.transform : focusedItem ? focusedItem.transform : station ? station.transform : null);
    }

    void Interact()
    {
        // Same priority as the focus search: merchant item, rack, sword, then station.
        if (focusedItem) BuyMerchant(focusedItem);
        else if (focusedRack) UseRack(focusedRack);
        else if (focusedSword) PickUp(focusedSword);
        else if (FocusedStation)
            switch (FocusedStation.kind)
            {
                case Kind.Furnace: UseFurnace(); break;
                case Kind.Anvil: UseAnvil(); break;
                case Kind.Window: UseWindow(); break;
                case Kind.Bell: RingBell(); break;
                case Kind.Relic: UseRelicSlot(FocusedStation); break;
                case Kind.Reroll: PressReroll(); break;
                case Kind.SwordDeposit: DepositHeld(); break;
            }
    }

    void PickUp(GPT6Sword s)
    {
        Hold(s);
        sound.PlayCue(GPT6ForgeAudio.Cue.SwordLift, s.transform.position);
        RefreshDisplays();
    }

    void UseRack(GPT6WeaponRackSlot r)
    {
        // Holding with an empty rack places the sword, and an empty hand takes from a full rack.
        // Any other case only refreshes the rack.
        if (Held && !r.sword)
        {
            var s = TakeHeld(); r.sword = s; Seat(s, Place.Rack, r.socket);
            sound.PlayCue(GPT6ForgeAudio.Cue.SwordSet, r.socket.position);
        }
        else if (!Held && r.sword)
        {
            var s = r.sword; r.sword = null; Hold(s);
            sound.PlayCue(GPT6ForgeAudio.Cue.SwordLift, r.socket.position);
        }
        r.Refresh();
    }

    void UseFurnace() { if (Held && !Held.broken) StartCoroutine(Heat(TakeHeld())); }

    IEnumerator Heat(GPT6Sword s)
    {
        busy++;
        s.SetPlace(Place.Heating, furnaceMouth); s.transform.localPosition = Vector3.zero;
        s.element = Campaign.selectedElement; // the loadout's element relic tints the glow and bursts at each strike
        sound.Heat(); s.SetGlow(.55f);
        // The sword is in the furnace for 0.9 s, with input blocked.
        yield return new WaitForSeconds(.9f);
        s.heated = true; busy--;
        Hold(s); RefreshDisplays();
    }

    void UseAnvil()
    {
        // With the anvil occupied, an empty hand goes back to work on that sword and a full hand
        // is refused.
        if (OnAnvil) { if (!Held) player.BeginWork(workStand); else Deny(ForgeLocalization.T("notice.anvil_busy")); return; }
        var s = Held; if (!s) return;
        if (s.broken) { Deny(ForgeLocalization.T("use.need_sword")); return; }
        // Heating is required unless the campaign waives it.
        if (!s.heated && !Campaign.NoHeatingRequired) { Deny(ForgeLocalization.T("notice.heat_first")); return; }
        SetOnAnvil(TakeHeld()); player.BeginWork(workStand);
        sound.PlayCue(GPT6ForgeAudio.Cue.SwordSet, anvilSocket.position);
        RefreshDisplays();
    }

    void LeaveAnvil()
    {
        // A pending tally is completed first, so its results are shown before the sword leaves.
        FinishTally(); player.EndWork();
        var s = OnAnvil; OnAnvil = null;
        if (s) Hold(s);
        RefreshDisplays();
    }

    // ---- strike ----
    void Strike()
    {
        var s = OnAnvil;
        if (!s || s.broken) return;
        if (!s.heated && !Campaign.NoHeatingRequired) { Deny(ForgeLocalization.T("notice.heat_first")); return; }
        // The previous strike's tally is completed before the new one starts.
        FinishTally();
        // The memory is taken before any change, so a rewind returns to the state just before this
        // strike.
        lastStrike = new ForgeStrikeMemory(s, Campaign);
        ForgeEconomy.PrimeSword(s, Campaign, balance);
        int before = s.grade; double worth = s.value;
        var chances = ForgeEconomy.Chances(s, Campaign, InFever);
        var raw = chances.Roll(UnityEngine.Random.Range(0, 1000));
        // frenzy means the sword was already in a frenzy; started means this strike begins one.
        // Either case passes frenzy to Apply.
        bool frenzy = InFever, started = !frenzy && ForgeEconomy.StartFever(s, Campaign, Time.time);
        // Read before Apply, which may change the ward.
        bool warded = raw == ForgeOutcome.Destruction && s.effects.wardArmed;
        ForgeEconomy.Apply(s, raw, Campaign, balance, () => UnityEngine.Random.value, frenzy || started);
        var r = new ForgeStrikeResult(s, raw, before, worth, chances);
        if (started) fever.Begin();
        // Debug-spawned swords never raise the recorded best grade.
        if (!s.debugSpawned && s.grade > Campaign.Record.highestGrade) Campaign.Record.highestGrade = s.grade;
        StrikeResolved?.Invoke(r);
        // A warded destruction plays the neutral hit instead of the destruction sound.
        if (warded) sound.HitOutcome(ForgeOutcome.None, r.streak); else sound.PlayStrike(r);
        impact.Burst(r);
        foreach (var p in r.procs) if (!string.IsNullOrEmpty(p.item)) impact.RelicBurst(p.item);
        impact.RelicBurst(ForgeReworkRules.ElementId(s.element));
        player.Punch(r.outcome == ForgeOutcome.GreatSuccess ? 1.2f : r.destroyed ? 1f : .55f);
        // Example: 100 → 250 gives 2.5 − 0.6 = 1.9, capped at 1.4; 100 → 120 gives 0.6. The Max(1,
        // …) keeps a zero start value from dividing by zero.
        if (r.valueAfter > r.valueBefore) player.RewardKick((float)Math.Min(1.4, r.valueAfter / Math.Max(1, r.valueBefore) - .6));
        ForgeCodex.Discover(s); ForgeAchievements.ObserveRun(Campaign);
        if (s.broken) Break(s);
        if (s.effects.duplicateRequested) Duplicate(s);
        RefreshDisplays();
        if (!s.broken) anvilDisplay.ShowRuntimeState(s, InFever);
        tallied = r;
        // A coroutine runs only when item procs need showing one by one; otherwise the tally
        // completes at once.
        if (Array.Exists(r.procs, p => !string.IsNullOrEmpty(p.item))) tally = StartCoroutine(Tally(r));
        else anvilDisplay.CompleteTally(r);
    }

    IEnumerator Tally(ForgeStrikeResult r)
    {
        foreach (var p in r.procs)
            if (!string.IsNullOrEmpty(p.item)) { procHud.Enqueue(p); anvilDisplay.ShowProc(p); yield return new WaitForSeconds(.22f); }
        anvilDisplay.CompleteTally(r); tally = null;
    }

    void FinishTally()
    {
        if (tally == null) return;
        // The stopped tally is completed with the stored result, so the display still ends in its
        // final state.
        StopCoroutine(tally); tally = null; anvilDisplay.CompleteTally(tallied);
    }

    void Break(GPT6Sword s)
    {
        s.SetGlow(0);
        // The scrap model takes over from the intact blade.
        s.GetComponent<ForgeScrapVisual>().Build(s);
        anvilDisplay.EmitFragments(s, s.steel.transform.position);
        anvilDisplay.contextText.text = anvilDisplay.streakText.text = "";
    }

    void Duplicate(GPT6Sword s)
    {
        // The copy spawns with the same visual parent, branch and special flags, one spot past the
        // current count.
        var copy = SpawnSword(s.grade, SupplySpot(Swords.Count + 1), s.visualParent, s.visualBranch, s.worldTree, s.seafood, s.funerary);
        // Apply skips the serial, so the copy keeps its own.
        ForgeSavedSword.Capture(s).Apply(copy);
        if (copy.Evolution) copy.Evolution.RebuildAfterUndo();
    }

    void FeverEnded(GPT6Sword s)
    {
        // Only the sword on the anvil gets the frenzy-end display.
        if (s != OnAnvil) return;
        if (s.effects.feverEndBonus > 0)
        {
            // The latest "headless" proc is shown late, when the frenzy ends.
            var p = s.effects.procs.FindLast(x => x.item == "headless");
            if (p != null) { procHud.Enqueue(p); anvilDisplay.ShowDeferredProc(p); }
            ForgeCodex.Discover(s);
        }
        RefreshDisplays();
    }

    // ---- consumables and rewind ----
    List<string> Uses()
    {
        var uses = new List<string>();
        // Ward and rewind come first, then forge consumables in campaign order without duplicates.
        // This order sets the number keys.
        if (Campaign.wardCharges > 0) uses.Add("ward");
        if (Campaign.rewindCharges > 0) uses.Add("rewind");
        foreach (var c in Campaign.consumables) if (c != null && c.count > 0 && ForgeCampaign.IsForgeUse(c.id) && !uses.Contains(c.id)) uses.Add(c.id);
        return uses;
    }

    /// <summary>
    /// A key beyond the current list is ignored.
    /// </summary>
    void SelectUse(int i) { var uses = Uses(); if (i < uses.Count) selectedUse = uses[i]; }

    void UseSelected()
    {
        var uses = Uses();
        // Falls back to the first use when the selection is no longer available.
        string id = uses.Contains(selectedUse) ? selectedUse : uses.FirstOrDefault();
        string error = id == null ? ForgeLocalization.T("use.unavailable") : Campaign.UseConsumable(id, OnAnvil, balance, InFever);
        if (error != null) { Deny(error); return; }
        sound.PlayCue(id == "ward" ? GPT6ForgeAudio.Cue.WardArm : id == "chalk" ? GPT6ForgeAudio.Cue.ChalkUse : id == "powder" ? GPT6ForgeAudio.Cue.PowderUse : GPT6ForgeAudio.Cue.StarCharge, strikeContact.position);
        telemetry.Used();
        RefreshDisplays();
    }

    void Rewind()
    {
        var m = lastStrike;
        if (Campaign.Uses("rewind") <= 0 || Campaign.finished || Campaign.settled) { Deny(ForgeLocalization.T("use.unavailable")); return; }
        // The remembered sword must still exist and not lie in the tribute window.
        if (m == null || !m.sword || m.sword.place == Place.Tribute) { Deny(ForgeLocalization.T("notice.rewind_none")); return; }
        FinishTally();
        var s = m.sword; bool wasBroken = s.broken;
        // A charge is spent only once a valid memory is restored, and the memory is used up.
        m.Restore(Campaign, Time.time); Campaign.AddUses("rewind", -1); lastStrike = null;
        // A sword brought back from breaking loses its scrap pieces and gets its visuals switched
        // back on.
        if (wasBroken && !s.broken)
        {
            s.GetComponent<ForgeScrapVisual>().RemovePieces();
            var visual = s.GetComponent<ForgeSwordVisual>(); if (visual) visual.enabled = true;
            if (s.Evolution) s.Evolution.enabled = true;
        }
        if (s.Evolution) s.Evolution.RebuildAfterUndo();
        s.SetGlow(s.ForgeHeat);
        anvilDisplay.resultText.text = "";
        sound.PlayCue(GPT6ForgeAudio.Cue.RewindUse, s.transform.position);
        telemetry.Used(); Notice(ForgeLocalization.T("notice.rewound"));
        RefreshDisplays();
    }

    // ---- debug ----
    public string DebugSpawnSword(int kind, int level)
    {
        if (StartScreenActive || TutorialActive || runComplete) return ForgeLocalization.T("use.unavailable");
        // Example: kind 5 gives parent 2, branch 1. Kind 6 is seafood and kind 7 funerary. Higher
        // kinds spawn plain, with parent -1.
        var s = SpawnSword(level, player.transform.position + player.transform.forward * .8f + Vector3.up,
            kind < 6 ? kind / 2 : -1, kind < 6 ? kind % 2 : 0, false, kind == 6, kind == 7);
        s.debugSpawned = true;
        RefreshDisplays();
        return s.DisplayLabel;
    }

    // ---- displays and notices ----
    public void RefreshDisplays()
    {
        if (!anvilDisplay) return;
        quota = Campaign.Quota;
        // The window total that CollectTribute takes as the tribute.
        delivered = Swords.Where(s => s && s.place == Place.Tribute).Sum(s => s.value);
        var a = OnAnvil;
        // A broken sword on the anvil leaves the display as it was.
        if (!a || !a.broken) anvilDisplay.Present(a, ForgeEconomy.Chances(a, Campaign, InFever), a && (a.heated || Campaign.NoHeatingRequired));
        if (ledgerText) ledgerText.text = ForgeLocalization.F("ledger.summary", Campaign.round, ForgeEnhancementBalance.Money(quota), ForgeEnhancementBalance.Money(Campaign.wallet));
        if (ticketPaper) ticketPaper.Show(ForgeEconomy.Deck(Campaign));
        if (calendar) calendar.Show(Campaign.round);
        if (rackSlots != null) foreach (var r in rackSlots) if (r) r.Refresh();
    }

    void Notice(string text, float seconds = 2.6f) { notice = text ?? ""; noticeUntil = Time.unscaledTime + seconds; }
    void Deny(string text) { Notice(text); sound.PlayCue(GPT6ForgeAudio.Cue.ActionDenied, view.transform.position); }
    public void ClearLocalizedNotice() { notice = ""; noticeUntil = 0; }

    /// <summary>
    /// Scene labels are authored in Korean. The Korean text finds its key, and the Korean itself
    /// stays as the fallback.
    /// </summary>
    static string Scene(string korean) { var key = ForgeLocalization.KeyForKorean(korean ?? ""); return key == null ? korean : ForgeLocalization.T(key, korean); }

    void OnGUI()
    {
        DrawHud();
        DrawTributeGUI();
    }

    void DrawHud()
    {
        // The HUD is hidden on the title, during the tutorial, after the run ends and under the
        // language menu.
        if (StartScreenActive || TutorialActive || runComplete || ForgeLanguageMenu.IsOpen) return;
        ForgeReadableUI.Prepare(interfaceFont);
        float w = Screen.width, h = Screen.height, scale = ForgeReadableUI.Scale;
        if (busy == 0)
        {
            if (FocusedStation)
            {
                // The station panel appears right of centre and is sized to fit its text.
                string heading = Scene(FocusedStation.label), text = Scene(FocusedStation.description); float width = 520 * scale;
                ForgeReadableUI.Panel(new Rect(w / 2 + 40 * scale, h * .55f, width, ForgeReadableUI.PanelHeight(width, heading, text, "E")), heading, text, "E");
            }
            else if (focusedSword) ForgeReadableUI.Caption(w / 2, h * .58f, 640 * scale, focusedSword.DisplayLabel + "  ·  " + ForgeEnhancementBalance.Money(focusedSword.value) + " G   [E]");
            else if (focusedRack && focusedRack.sword) ForgeReadableUI.Caption(w / 2, h * .58f, 640 * scale, focusedRack.sword.DisplayLabel + "   [E]");
            else if (focusedItem && focusedItem.Offer != null) ForgeReadableUI.Caption(w / 2, h * .58f, 640 * scale, focusedItem.Offer.Name + "  ·  " + ForgeEnhancementBalance.Money(focusedItem.Offer.price) + " G   [E]");
        }
        var uses = Uses();
        if (uses.Count > 0)
            ForgeReadableUI.Caption(w / 2, h - 150 * scale, w - 40, string.Join("   ", uses.Select((id, i) =>
                (id == selectedUse ? "▶ " : "") + (i < UseKeyNames.Length ? UseKeyNames[i] + " " : "") +
                (ForgeEconomy.Item(id)?.Name ?? id) + " ×" + Campaign.Uses(id))) + "   [Q]");
        if (notice.Length > 0) ForgeReadableUI.Caption(w / 2, h - 90 * scale, 900 * scale, notice);
    }

    // ---- saved run ----
    public bool SaveRunNow()
    {
        // Nothing is written on the title or during the tutorial, yet this still counts as
        // success.
        if (StartScreenActive || TutorialActive) return true;
        // A finished campaign overwrites the save with the discard placeholder instead.
        if (Campaign.finished) return DiscardSavedRun();
        var list = Swords.Where(s => s).ToList();
        var run = new ForgeSavedRun
        {
            campaign = Campaign,
            swords = list.Select(s => ForgeSavedSword.Capture(s)).ToArray(),
            places = list.Select(s => (int)s.place).ToArray(),
            racks = list.Select(s => rackSlots == null ? -1 : Array.FindIndex(rackSlots, r => r && r.sword == s)).ToArray(),
            positions = list.Select(s => s.transform.position).ToArray(),
            memoryIndex = lastStrike == null ? -1 : list.IndexOf(lastStrike.sword),
            gateBroken = dragon && dragon.Gate && dragon.Gate.Broken,
            gateCenter = dragon && dragon.Gate ? dragon.Gate.SavedCenter : 0
        };
        // Undo memory is saved only if its sword is among the saved ones.
        if (run.memoryIndex >= 0) run.memory = new ForgeSavedMemory { before = lastStrike.ExportBefore(), insured = lastStrike.Insured, grudge = lastStrike.Grudge };
        return ForgeSaveStore.Write("run", run);
    }

    // JsonUtility writes no nulls (an empty record would read back as a blank run): a finished record reads back as no run.
    public bool DiscardSavedRun() { saved = null; return ForgeSaveStore.Write("run", new ForgeSavedRun { campaign = new ForgeCampaign { finished = true } }); }

    void Restore(ForgeSavedRun run)
    {
        Campaign = run.campaign;
        Campaign.MigrateConsumables(); Campaign.MigrateContract();
        var list = new List<GPT6Sword>();
        for (int i = 0; i < (run.swords?.Length ?? 0); i++)
        {
            // Spawned at grade 0, then overwritten by Apply, which leaves the freshly issued
            // serial.
            var s = SpawnSword(0, run.positions[i]);
            run.swords[i].Apply(s); nextSerial = Math.Max(nextSerial, s.serial + 1); list.Add(s);
            if (s.broken) s.GetComponent<ForgeScrapVisual>().Build(s); else if (s.Evolution) s.Evolution.RebuildAfterUndo();
            var place = (Place)run.places[i]; int rack = run.racks[i];
            // The rack index is checked against the scene's racks before use.
            if (place == Place.Rack && rackSlots != null && rack >= 0 && rack < rackSlots.Length && rackSlots[rack])
            {
                var slot = rackSlots[rack]; slot.sword = s; Seat(s, Place.Rack, slot.socket);
            }
            else if ((place == Place.Held || place == Place.Heating) && !Held) Hold(s);
            else if (place == Place.Anvil && !OnAnvil) SetOnAnvil(s);
            else if (place == Place.Tribute) PlaceInWindow(s);
            else s.SetPlace(Place.Floor);
        }
        // The memory index is checked against the restored list before importing.
        if (run.memory != null && run.memoryIndex >= 0 && run.memoryIndex < list.Count) lastStrike = ForgeStrikeMemory.Import(list[run.memoryIndex], run.memory);
        if (run.gateBroken && dragon && dragon.Gate) dragon.Gate.RestoreDamage(run.gateCenter);
        anvilDisplay.ResetForRound();
        if (merchant) merchant.RestoreTrading();
    }
}

/// <summary>The whole run as the pause menu leaves it (ForgeSaveStore "run").</summary>
[Serializable]
public sealed class ForgeSavedRun
{
    public ForgeCampaign campaign;
    public ForgeSavedSword[] swords;
    /// <summary>
    /// Parallel to swords by index; rack -1 means the sword was not racked.
    /// </summary>
    public int[] places, racks;
    public Vector3[] positions;
    /// <summary>
    /// Index into swords of the last strike's sword, or -1 when there is none.
    /// </summary>
    public int memoryIndex = -1;
    public ForgeSavedMemory memory;
    public bool gateBroken;
    public float gateCenter;
}
