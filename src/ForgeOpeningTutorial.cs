/*
 * Runs a one-time scripted opening in which the camera is taken from the player, moved between
 * points of interest in the forge, and a subtitled dragon line is shown at each stop. Begin
 * records the player's camera pose, input state, the dragon eye transforms, the quota text colour
 * and every furnace light, ember, particle and heat object, then darkens the furnace and starts
 * the Opening coroutine. Opening chains Focus camera moves with Say lines, and each Say waits
 * until Update or OnGUI feeds it an advance or a yes/no choice. Finish, reached at the end or
 * through Skip, restores the scene, tweens the camera home, gives control back and notifies the
 * room. OnGUI draws the fade, eyelid bars, subtitle box, choice buttons and skip hint, and
 * LateUpdate applies camera shake.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class ForgeOpeningTutorial : MonoBehaviour
{
    /// <summary>
    /// The current line's id and both texts; an empty korean string is what makes CurrentLine
    /// return "" and hides the subtitle box.
    /// </summary>
    string lineId, korean = "", english = "";
    /// <summary>
    /// choice stays -1 until answered, then 0 for yes and 1 for no; selected is the keyboard
    /// highlight; readyFrame is the frame a line became answerable, and input on that same frame is
    /// rejected.
    /// </summary>
    int choice = -1, selected = -1, readyFrame; bool advance, finishing, playerEnabled;
    GPT6ForgeRoom room; ForgeDragonMurmur voice; Coroutine sequence;
    Vector3 homePosition, stablePosition; Quaternion homeRotation, stableRotation;
    /// <summary>
    /// black is the alpha of a full-screen overlay and starts opaque; eyeOpen runs 0 to 1 during
    /// the wake; shake is the shake length in seconds and shakeAge the time elapsed in it;
    /// revealProgress is the typed fraction of the current line.
    /// </summary>
    float homeFov, stableFov, black = 1f, eyeOpen, shake, shakeAge, revealProgress;
    GUIStyle skipLabel, skipKey;
    /// <summary>
    /// Each furnace light's original intensity, so SetFurnace can scale from it instead of
    /// compounding earlier scaling.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Light,float> lamps=new System.Collections.Generic.Dictionary<Light,float>();
    /// <summary>
    /// emberBlocks keeps each emissive renderer's property block as captured so it can be put back;
    /// emberColors keeps the original emission colour that SetFurnace multiplies by the gain.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Renderer, MaterialPropertyBlock> emberBlocks = new System.Collections.Generic.Dictionary<Renderer, MaterialPropertyBlock>();
    readonly System.Collections.Generic.Dictionary<Renderer, Color> emberColors = new System.Collections.Generic.Dictionary<Renderer, Color>();
    /// <summary>
    /// Whether each particle system was playing at capture; only those are restarted when the
    /// furnace comes up.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<ParticleSystem, bool> fires=new System.Collections.Generic.Dictionary<ParticleSystem,bool>();
    /// <summary>
    /// Each heat object's original activeSelf, so objects that started inactive stay inactive.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<GameObject, bool> heatObjects=new System.Collections.Generic.Dictionary<GameObject,bool>();
    /// <summary>
    /// Snapshots taken in Begin and written back by RestoreEnvironment.
    /// </summary>
    Vector3 eyePosition, eyeScale, eyeSurfaceScale; TextMesh quotaDisplay; Color quotaColor;

    public bool Active { get; private set; }
    public string Stage { get; private set; } = "Idle";
    public bool Choosing { get; private set; }
    public bool Ready { get; private set; }
    public bool CanSkip { get; private set; }

    /// <summary>
    /// Korean and English return the stored text directly; any other language looks up "opening."
    /// plus lineId, with the English text passed as the fallback. Say uses this length for its
    /// timing, so the typed count follows the language that is active.
    /// </summary>
    public string CurrentLine {
        get {
            if (string.IsNullOrEmpty(korean)) return "";
            if (ForgeLocalization.LanguageCode == "ko") return korean;
            if (ForgeLocalization.LanguageCode == "en") return english;
            return ForgeLocalization.T("opening." + lineId, english);
        }
    }

    public int VisibleCharacters { get; private set; }

    public event Action<string> StageChanged;

    /// <summary>
    /// Ignored while a run is active. The caches are cleared because they are keyed by scene
    /// objects from any earlier run, and the home pose is read before anything moves the camera.
    /// </summary>
    public void Begin(GPT6ForgeRoom owner) {
        if (Active) return;
        // Removes a murmur voice left over from a previous run before a new one is created.
        if (voice) Destroy(voice.gameObject);
        lamps.Clear(); emberBlocks.Clear(); emberColors.Clear();
        fires.Clear(); heatObjects.Clear(); finishing = false; black = 1f; eyeOpen = 0f; shake = 0f;
        ClearLine(); CanSkip = ForgeTutorialProgress.CanSkip; room = owner; Active = true;
        homePosition = room.view.transform.position; homeRotation = room.view.transform.rotation; homeFov = room.view.fieldOfView;
        // The player's enabled flag is saved before it is turned off, so Finish and OnDisable can
        // restore it exactly.
        playerEnabled = room.player.enabled; room.player.enabled = false;
        room.player.actionLocked = true;
        room.player.Capture();
        room.ClearLocalizedNotice();
        var murmur = new GameObject("Opening / dragon murmur"); murmur.transform.SetParent(transform, false);
        voice = murmur.AddComponent<ForgeDragonMurmur>(); voice.Initialize(room.dragon.transform);
        eyePosition = room.dragon.eye.localPosition; eyeScale = room.dragon.eye.localScale; eyeSurfaceScale = room.dragon.eyeSurface.localScale;
        var meter = FindFirstObjectByType<ForgeTributeMeter>();
        // Uses the tribute meter's required-value text when a meter exists, otherwise the room
        // ledger text; its colour is cached because the Quota step tints it.
        quotaDisplay = meter ? meter.requiredText : room.ledgerText;
        quotaColor = quotaDisplay.color;
        // Capture has to come first: SetFurnace(0) multiplies the captured values, so the furnace
        // starts dark and can later be raised back to its real brightness.
        CaptureFurnace(); SetFurnace(0f);
        sequence = StartCoroutine(Opening());
    }

    void SetStage(string value) { Stage = value; StageChanged?.Invoke(value); }

    /// <summary>
    /// Every yield return runs the nested routine to completion, so the camera always arrives
    /// before a line starts and the script only moves on once the line has been advanced. The
    /// single branch depends on the answer given to the can_forge question.
    /// </summary>
    IEnumerator Opening() {
        SetStage("PlayerWake");
        // The opening frame uses the same dialogue pose that later DragonWarning and ReturnTribute
        // steps return to.
        room.view.transform.SetPositionAndRotation(DialoguePosition, Quaternion.LookRotation(DialogueTarget - DialoguePosition));
        room.view.fieldOfView = 60f;
        var d = room.dragon;
        // The eye stays hidden with its reveal at zero until the EyesOpen stage shows it and
        // tweens the reveal up.
        d.eye.gameObject.SetActive(false);
        d.LivingEye.SetReveal(0f);
        yield return new WaitForSeconds(0.35f);
        // Over 1.1 s the black overlay fades out while the eyelid bars open, both driven by the
        // same eased value.
        yield return Tween(1.1f, u => { black = 1f - u; eyeOpen = u; });
        yield return new WaitForSeconds(0.65f);
        SetStage("Approach");

        yield return room.dragon.ApproachWindow();
        yield return new WaitForSeconds(0.55f);
        SetStage("EyesOpen");
        d.eye.gameObject.SetActive(true);
        d.eye.localScale = ForgeDragonEye.StareScale;
        d.eye.localPosition = ForgeDragonEye.StareLocalPosition;
        d.LivingEye.SetReveal(0f);
        yield return Tween(0.7f, u => d.LivingEye.SetReveal(u));
        SetStage("OpeningStare");
        yield return Silence(2f);
        yield return Say("opening_pause", "...", "...", ForgeDragonMurmur.Mood.Dry);
        SetStage("Pause/BeforeInsult");
        yield return Silence(1f);
        yield return Say("ugly_dwarves", "드워프들은 하나같이 못생겼군", "Every last dwarf is ugly.", ForgeDragonMurmur.Mood.Dry);
        SetStage("Pause/BeforeQuestion");
        yield return Silence(2f);
        yield return Say("can_forge", "검은 만들 줄 알지?", "You know how to make a sword, right?", ForgeDragonMurmur.Mood.Question, true);
        // After an asked line, choice is 0 or 1, so the else branch is the "no" answer.
        if (choice == 0) {
            yield return Say("yes_good", "좋아", "Good.", ForgeDragonMurmur.Mood.Dry);
            yield return Say("yes_claim", "안다고 했으니까", "You said you know how.");
            yield return Say("yes_threat", "제대로 안 만들면 죽일게", "Get it wrong and I'll kill you.", ForgeDragonMurmur.Mood.Threat);
        } else {
            SetStage("Pause/AfterNo");
            yield return Silence(1f);
            yield return Say("no_sigh", "하........", "Hah........", ForgeDragonMurmur.Mood.Dry);
            yield return Say("no_listen", "집중해서 들어", "Pay attention.", ForgeDragonMurmur.Mood.Threat);
        }

        ClearLine();
        // The camera sits 1.65 units along the furnace mouth's negative up axis, raised 0.2, at
        // FOV 55; the furnace is then faded up over 0.7 s while in view.
        yield return Focus("Furnace", room.furnaceMouth.position, room.furnaceMouth.position - room.furnaceMouth.up * 1.65f + Vector3.up * 0.2f, 55);
        yield return Tween(0.7f, u => SetFurnace(u));
        yield return Say("furnace", "저건 화로야.", "That's the furnace.");
        yield return Say("heat", "검을 집었으면 먼저 달궈.", "Pick up a sword, then heat it first.");

        ClearLine();
        Vector3 anvilTarget = room.anvilSocket.position;
        Vector3 anvilPosition = room.anvilSocket.position;
        // The anvil's forward is flattened onto the horizontal plane, so the camera backs off 1.45
        // units level with it and only the added 0.7 gives height.
        Vector3 anvilForward = Vector3.ProjectOnPlane(room.anvilDisplay.transform.forward, Vector3.up);
        yield return Focus("Anvil", anvilTarget, anvilPosition - anvilForward.normalized * 1.45f + Vector3.up * 0.7f, 55);
        yield return Say("anvil", "달궜으면 모루에 올려.", "Once it's hot, put it on the anvil.");
        yield return Say("hit", "그리고 쳐.", "Then strike it.");

        // A fixed point in the anvil display's local space, so it follows the display wherever it
        // is placed.
        Vector3 streakTarget = room.anvilDisplay.transform.TransformPoint(new Vector3(0.3315f, -0.043f, -0.078f));
        ClearLine();
        yield return Focus("Streak", streakTarget, Frontal(room.anvilDisplay.transform, streakTarget, 1.3f), 50f);
        // The charge demo runs under the first Frenzy line, and passing TutorialChargeDemoSeconds
        // as the minimum keeps that line unanswerable until the demo has had its full time; the
        // demo is ended after the safety line.
        room.anvilDisplay.BeginTutorialChargeDemo();
        yield return Say("charge_hits", "망치질할 때마다 신들림 횟수가 올라가.", "Every hammer strike builds up Frenzy.", ForgeDragonMurmur.Mood.Low, false, ForgeAnvilDisplay.TutorialChargeDemoSeconds);
        yield return Say("streak", "검 하나에 10번을 채우면, 다음 타격에 신들림이 발동해.", "Build up ten strikes on one sword. Frenzy starts on the next strike.");
        yield return Say("streak_safety", "신들림 중에는 검이 파괴되지 않아", "Your sword cannot break while it lasts.");
        room.anvilDisplay.EndTutorialChargeDemo();

        // Without a ticket paper the camera aims at the anvil display and approaches from the
        // player's side through Toward.
        var paper = FindFirstObjectByType<ForgeTicketPaper>(); Vector3 ticketTarget = paper ? paper.transform.position : room.anvilDisplay.transform.position;
        ClearLine(); yield return Focus("Tickets", ticketTarget, paper ? Frontal(paper.transform, ticketTarget, 1.65f) : Toward(ticketTarget, 1.65f), 51);
        yield return Say("draw", "네가 망치를 칠 때마다\n여기서 결과 하나가 뽑혀.", "Every time you swing your hammer,\none result is drawn from here.");
        yield return Say("tickets", "표가 많을수록 뽑힐 가능성도 높아져.", "More tickets mean a higher chance of being drawn.");

        ClearLine(); yield return Focus("Tribute", room.tributeMouth.position, room.dragon.transform.TransformPoint(new Vector3(0,1.9f,-1.65f)), 57);
        yield return Say("offer", "다 만들었으면 여기 둬.", "When you're done, put it here.");
        yield return Say("count", "몇 자루를 올리든 상관없어.", "I don't care how many swords you offer.");
        yield return Say("pay", "보수는 충분히 줄 테니", "I'll pay you well.");
        // The camera aims at the centre of the quota text's world-space renderer bounds, so the
        // text object needs a Renderer.
        var quotaBounds = quotaDisplay.GetComponent<Renderer>().bounds;
        Vector3 quotaTarget = quotaBounds.center;
        ClearLine();
        yield return Focus("Quota", quotaTarget, Frontal(quotaDisplay.transform, quotaTarget, 1.5f), 52f);
        // The quota text is tinted only while the quota line is on screen and is then set back to
        // its cached colour.
        quotaDisplay.color = new Color(1f, 0.91f, 0.64f);
        yield return Say("quota", "내가 원하는 만큼 채워.", "Meet the value I demand.");
        quotaDisplay.color = quotaColor;

        ClearLine(); yield return Focus("Bell", room.bellButton.position, room.bellButton.position - room.dragon.transform.forward * 1.05f + Vector3.up * 0.45f, 51);
        yield return Say("bell", "끝났으면 종을 쳐.", "When you're done, ring the bell.");
        yield return Silence(0.65f);

        ClearLine(); yield return Focus("DragonWarning", DialogueTarget, DialoguePosition, 60);
        yield return Say("if", "만약", "But if...", ForgeDragonMurmur.Mood.Threat);
        yield return Say("shortfall", "상납량이 부족하다면", "...the tribute comes up short,", ForgeDragonMurmur.Mood.Threat);
        yield return Say("fewer_swords", "지급하는 검을 하나 줄일 거야", "you get one less sword next time.", ForgeDragonMurmur.Mood.Threat);
        yield return Say("failure", "내 인내심도 세 번까지고", "And my patience runs out on the third time.", ForgeDragonMurmur.Mood.Threat);

        // The rack target is the average of all non-null slot positions, raised 0.35; the last
        // valid slot sets the facing. With no slots, this stop is skipped entirely.
        Vector3 rackTarget = Vector3.zero; Transform rackAnchor = null; int rackCount = 0;
        foreach (var r in room.rackSlots) if (r) { rackTarget += r.transform.position; rackAnchor = r.transform; rackCount++; }
        if (rackCount > 0) {
            rackTarget = rackTarget / rackCount + Vector3.up * 0.35f;
            ClearLine();
            yield return Focus("Rack", rackTarget, Frontal(rackAnchor, rackTarget, 2.15f), 57f);
            yield return Say("rack", "불안하면 거치대에 검 여유분을 걸어놔.", "If you're nervous, hang some spare swords on the rack.");
        }
        Vector3 shopIntakeTarget = room.vending.intake.position + Vector3.up * 0.35f, shopDisplayTarget = Vector3.zero;
        int shopDisplayCount = 0;
        foreach (var s in room.shopSlots) if (s) { shopDisplayTarget += s.transform.position; shopDisplayCount++; }
        // The target sits 58% of the way from the intake to the shop-slot centroid; for example,
        // intake y = 1 and centroid y = 2 gives y = 1.58. With no slots it stays 0.35 above the
        // intake.
        if (shopDisplayCount > 0) shopIntakeTarget = Vector3.Lerp(room.vending.intake.position, shopDisplayTarget / shopDisplayCount, 0.58f);
        ClearLine(); yield return Focus("Vending", shopIntakeTarget, Frontal(room.vending.transform, shopIntakeTarget, 2.1f), 56f);
        yield return Say("exchange", "검을 들고 넣어서 유물과 교환해.", "Put a sword in to exchange it for relics.");
        yield return Say("equal", "무슨 검을 넣든 가치는 같아.", "Every sword is worth the same here.");
        yield return Silence(0.65f);
        yield return Say("unused", "안 쓸 검을 넣어.", "Use a sword you don't need.", ForgeDragonMurmur.Mood.Dry);

        // The calendar camera move is optional, but the contract lines that follow are spoken
        // either way.
        var calendar = FindFirstObjectByType<ForgeRoundCalendar>();
        if (calendar) {
            Vector3 calendarTarget = (calendar.page ? calendar.page.position : calendar.transform.position) - Vector3.up * 0.16f;
            ClearLine(); yield return Focus("Calendar", calendarTarget, Frontal(calendar.transform, calendarTarget, 1.8f), 50f);
        }
        yield return Say("contract_days", "오늘부터 21일 동안이다.", "Twenty-one days, starting today.");
        yield return Say("contract_terms", "5월 5일까지 계약을 잘 지키면", "Honor your contract through May 5...");
        yield return Say("contract_freedom", "넌 자유야.", "...and you're free.", ForgeDragonMurmur.Mood.Dry);
        ClearLine(); yield return Focus("ReturnTribute", DialogueTarget, DialoguePosition, 60);
        yield return Silence(1f);

        yield return Say("replace", "또 새로 데려오게 하지 마.", "Don't make me find another one.", ForgeDragonMurmur.Mood.Threat);
        yield return Say("begin", "시작해.", "Begin.", ForgeDragonMurmur.Mood.Threat);

        yield return Silence(0.7f);
        // Passing false means the run counts as completed in ForgeTutorialProgress.
        yield return Finish(false);
    }

    /// <summary>
    /// Resets the per-line state, sets the duration from the text length, starts voice and eye
    /// expression, types the text over that duration, then blocks until advanced or answered.
    /// </summary>
    IEnumerator Say(string id, string ko, string en, ForgeDragonMurmur.Mood mood = ForgeDragonMurmur.Mood.Low, bool ask = false, float minimumSeconds = 0f) {
        lineId = id; korean = ko; english = en; Ready = false; Choosing = false; advance = false; VisibleCharacters = 0; revealProgress = 0f; SetStage("Line/" + id);
        // Localization owns the reading between letter reveals; it is clamped so
        // short lines pause calmly instead of racing by.
        float seconds = Mathf.Max(0.38f, CurrentLine.Length / ForgeLocalization.DialogueCharactersPerSecond);
        // A roar lasts at least 1.15 s and starts a 1.15 s shake around the camera pose captured
        // here, which LateUpdate oscillates around and then restores.
        if (mood == ForgeDragonMurmur.Mood.Roar) { seconds = Mathf.Max(1.15f, seconds); shake = 1.15f; shakeAge = 0; stablePosition = room.view.transform.position; stableRotation = room.view.transform.rotation; stableFov = room.view.fieldOfView; }
        // Ambience is ducked for 0.25 s longer than the reveal, using 0.18 for roars and 0.68
        // otherwise.
        room.sound.DuckAmbience(seconds + 0.25f, mood == ForgeDragonMurmur.Mood.Roar ? 0.18f : 0.68f);
        voice.Speak(CurrentLine, seconds, mood, room.dragon.growlClip); if (room.dragon.LivingEye) room.dragon.LivingEye.Express(mood);
        // Characters are revealed once per frame; for example, with 20 characters over 0.5 s, at t
        // = 0.26 the progress is 0.52 and 10 characters are visible.
        for (float t = 0; t < seconds; t += Time.deltaTime) { revealProgress = Mathf.Clamp01(t / seconds); VisibleCharacters = Mathf.FloorToInt(CurrentLine.Length * revealProgress); yield return null; }
        revealProgress = 1f; VisibleCharacters = CurrentLine.Length;
        // Pads the wait when a minimum is longer than the reveal, as with the charge demo.
        if (minimumSeconds > seconds) yield return new WaitForSeconds(minimumSeconds - seconds);
        // readyFrame makes Advance and Choose ignore presses on this frame, so the press that ends
        // the typing cannot also dismiss the line.
        Ready = true; readyFrame = Time.frameCount;
        if (ask) {
            // For a question, the cursor is freed so the buttons can be clicked, and the loop
            // waits until Choose sets choice.
            Choosing = true; choice = -1; selected = -1; room.player.ReleaseCursor();
            while (choice < 0) yield return null;
        } else {
                while (!advance) yield return null;
        }
        Ready = false; voice.Stop(false);
    }
    // A breath between lines reads as a decision, not as a click masquerading as dialogue.
    IEnumerator Silence(float seconds) {
        ClearLine(); yield return new WaitForSeconds(seconds);
    }
    /// <summary>
    /// Clearing advance here stops a press left over from one line from skipping the next.
    /// </summary>
    void ClearLine() { korean = english = ""; Ready = false; Choosing = false; advance = false; VisibleCharacters = 0; }

    /// <summary>
    /// Both poses are in the dragon's local space: the camera is 2 units behind and 1.68 up from
    /// its origin, looking at a point 1.65 ahead and 1.92 up.
    /// </summary>
    Vector3 DialoguePosition => room.dragon.transform.TransformPoint(new Vector3(0, 1.68f, -2.0f));
    Vector3 DialogueTarget => room.dragon.transform.TransformPoint(new Vector3(0, 1.92f, 1.65f));

    Vector3 Toward(Vector3 target, float distance) {
        // Places the camera distance units from the target on the line toward the player's home
        // camera position, so the view comes from the player's side.
        return target + (homePosition - target).normalized * distance;
    }

    // Keep a surface described in front of the camera, not on a distant back face.
    Vector3 Frontal(Transform surface, Vector3 target, float distance) {
        Vector3 direction = surface.forward;
        // If the surface's forward points away from the home camera, it is flipped. For example,
        // with forward (0,0,1) and home at target + (0,0,-3), the dot product is -3, so the camera
        // goes to target - distance·z.
        if (Vector3.Dot(direction, homePosition - target) < 0f) direction = -direction;
        return target + direction * distance;
    }

    IEnumerator Focus(string stage, Vector3 target, Vector3 position, float fov) {
        // Tickets and Vending lower both the target and the camera by the same amount, which drops
        // the framing without changing the viewing angle.
        if (stage == "Tickets" || stage == "Vending") {
            float lift = stage == "Tickets" ? 0.14f : 0.2f;
            target -= Vector3.up * lift;
            position -= Vector3.up * lift;
        }
        SetStage("Camera/" + stage);
        Vector3 from = room.view.transform.position;
        // The final look rotation is worked out from the destination, then slerped from the
        // current rotation over 0.9 s together with position and FOV.
        Quaternion rotation = room.view.transform.rotation, to = Quaternion.LookRotation(target - position);
        float oldFov = room.view.fieldOfView;
        yield return Tween(0.9f, u => { room.view.transform.SetPositionAndRotation(Vector3.Lerp(from, position, u), Quaternion.Slerp(rotation, to, u)); room.view.fieldOfView = Mathf.Lerp(oldFov, fov, u); });
    }

    IEnumerator Tween(float seconds, Action<float> tick) {
        // Progress is eased with SmoothStep; for example, halfway through, t/seconds = 0.5 gives
        // 0.5, and 0.25 gives about 0.156.
        for (float t = 0; t < seconds; t += Time.deltaTime) { tick(Mathf.SmoothStep(0, 1, t / seconds)); yield return null; }
        // The loop can end just short of 1, so a final tick(1) lands exactly on the end value;
        // with zero seconds, only this tick runs.
        tick(1);
    }

    IEnumerator Finish(bool skipped) {
        // finishing is set first so Advance, Skip and the skip hint stop working at once, and the
        // furnace, quota and dragon are restored before the camera leaves.
        finishing = true; ClearLine(); voice.Stop(true); shake = 0; RestoreEnvironment(); SetStage(skipped ? "SkippedReturn" : "PlayerReturn");
        Vector3 from = room.view.transform.position; Quaternion rot = room.view.transform.rotation; float fov = room.view.fieldOfView, fromBlack = black;
        // The overlay fades from its current alpha, which matters when skipping during the wake
        // while it is still dark; a skip returns in 0.35 s instead of 0.8 s.
        yield return Tween(skipped ? 0.35f : 0.8f, u => { room.view.transform.SetPositionAndRotation(Vector3.Lerp(from, homePosition, u), Quaternion.Slerp(rot, homeRotation, u)); room.view.fieldOfView = Mathf.Lerp(fov, homeFov, u); black = fromBlack * (1 - u); });
        // AdoptViewPose hands the exact home pose back to the player, and a one-second SupplyWait
        // stage follows before control returns.
        room.player.AdoptViewPose(homePosition, homeRotation); room.view.fieldOfView = homeFov; SetStage("SupplyWait"); yield return new WaitForSeconds(1f);
        // Skipping never records completion in ForgeTutorialProgress.
        if (!skipped) ForgeTutorialProgress.Complete();
        Active = false; room.player.enabled = playerEnabled; room.player.actionLocked = false; room.player.Capture(); SetStage("Complete");
        room.CompleteOpeningTutorial();
    }

    void Update() {
        // All input waits while the language menu is open or the debug console is taking input.
        if (!Active || ForgeLanguageMenu.IsOpen || ForgeDebugConsole.BlocksInput) return;
        // P is checked before anything else, and that frame handles nothing more.
        if (Keyboard.current != null && Keyboard.current.pKey.wasPressedThisFrame) { Skip(); return; }
        if (Choosing) {
            room.player.ReleaseCursor();
            var keyboard = Keyboard.current;
            if (keyboard != null) {
                if (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.aKey.wasPressedThisFrame) selected = 0;
                if (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.dKey.wasPressedThisFrame) selected = 1;
                // Confirming needs a prior left/right selection, because selected starts at -1.
                if (selected >= 0 && (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame)) Choose(selected == 0);
            }
        }
        else if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame || Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame) Advance();
    }

    /// <summary>
    /// Returns whether the press was accepted; it is refused while typing, during a question, while
    /// finishing, or on the frame the line became ready.
    /// </summary>
    public bool Advance() { if (!Active || !Ready || Choosing || finishing || ForgeLanguageMenu.IsOpen || Time.frameCount <= readyFrame) return false; advance = true; return true; }
    /// <summary>
    /// Records 0 for yes and 1 for no, which ends the wait in Say, then takes the cursor back for
    /// camera control.
    /// </summary>
    public bool Choose(bool yes) { if (!Active || !Choosing || !Ready || ForgeLanguageMenu.IsOpen || Time.frameCount <= readyFrame) return false; choice = yes ? 0 : 1; Choosing = false; Ready = false; room.player.Capture(); return true; }
    /// <summary>
    /// The running script is stopped and sequence is pointed at Finish, so OnDisable would stop the
    /// return rather than the old script.
    /// </summary>
    public void Skip() {
        if (!Active || !CanSkip || finishing || ForgeLanguageMenu.IsOpen) return;
        if (sequence != null) StopCoroutine(sequence);
        sequence = StartCoroutine(Finish(true));
    }

    /// <summary>
    /// Runs after other updates so the shake overrides this frame's camera pose. Sine waves at
    /// unrelated frequencies give the wobble, a linear fade reaches zero at shake seconds, and an
    /// exponential decay handles the pull-back and FOV squeeze. For example, at age 0 the camera
    /// sits 0.075 units back with FOV stableFov - 7; once the fade reaches 0 the stable pose is
    /// restored exactly.
    /// </summary>
    void LateUpdate() {
        if (!Active || ForgeLanguageMenu.IsOpen) return;
        if (shake > 0) {
            shakeAge += Time.deltaTime;
            float fade = Mathf.Clamp01(1 - shakeAge / shake), decay = Mathf.Exp(-shakeAge * 4.5f);
            var position = stablePosition + stableRotation * new Vector3(Mathf.Sin(shakeAge * 93f) * 0.036f * fade, Mathf.Sin(shakeAge * 71f) * 0.024f * fade, -0.075f * decay);
            var rotation = stableRotation * Quaternion.Euler(Mathf.Sin(shakeAge * 77f) * 2.1f * fade, Mathf.Sin(shakeAge * 103f) * 1.2f * fade, Mathf.Sin(shakeAge * 91f) * 1.5f * fade);
            room.view.transform.SetPositionAndRotation(position, rotation); room.view.fieldOfView = stableFov - 7f * decay;
            if (fade <= 0) { shake = 0; room.view.fieldOfView = stableFov; room.view.transform.SetPositionAndRotation(stablePosition, stableRotation); }
        }
    }

    void CaptureFurnace() {
        // Lights, particles and emissive renderers are gathered under the furnace light's parent,
        // including inactive ones; heat objects are matched by exact name anywhere in the room.
        var root = room.furnaceLight.transform.parent;
        foreach (var l in root.GetComponentsInChildren<Light>(true)) lamps[l] = l.intensity;
        // Only renderers whose shared material has a non-zero _EmissionColor are tracked, with
        // both their current block and their emission colour stored.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true)) if (r.sharedMaterial && r.sharedMaterial.HasProperty("_EmissionColor") && r.sharedMaterial.GetColor("_EmissionColor").maxColorComponent > 0) { var p = new MaterialPropertyBlock(); r.GetPropertyBlock(p); emberBlocks[r]=p; emberColors[r]=r.sharedMaterial.GetColor("_EmissionColor"); }
        foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true)) fires[p] = p.isPlaying;
        foreach (var t in room.GetComponentsInChildren<Transform>(true)) if (t.name == "Heat shimmer / furnace mouth only" || t.name == "Furnace / slow ash plume") heatObjects[t.gameObject] = t.gameObject.activeSelf;
    }

    /// <summary>
    /// The gain scales from the captured values; for example, a lamp captured at 4 gives 2 at gain
    /// 0.5. At 0.08 and below, particles are stopped and cleared and heat objects are hidden; above
    /// it, systems that were playing at capture restart.
    /// </summary>
    void SetFurnace(float gain) {
        foreach (var l in lamps) if (l.Key) l.Key.intensity = l.Value * gain;
        foreach (var r in emberColors) if (r.Key) { var p = new MaterialPropertyBlock(); r.Key.GetPropertyBlock(p); p.SetColor("_EmissionColor", r.Value * gain); r.Key.SetPropertyBlock(p); }
        foreach (var f in fires) if (f.Key) { if (gain > .08f && f.Value && !f.Key.isPlaying) f.Key.Play(); else if (gain <= .08f) f.Key.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        foreach (var h in heatObjects) if (h.Key) h.Key.SetActive(gain > .08f && h.Value);
        room.sound.StartScreenAmbienceGain = gain;
    }

    void RestoreEnvironment() {
        if (room.anvilDisplay) room.anvilDisplay.EndTutorialChargeDemo();
        // Emission is first scaled back to full, then every captured block is reapplied, so each
        // renderer ends up with exactly the block it had before the tutorial.
        SetFurnace(1f);
        foreach (var r in emberBlocks) if (r.Key) r.Key.SetPropertyBlock(r.Value);
        room.sound.StartScreenAmbienceGain = 1f;
        if (quotaDisplay) quotaDisplay.color = quotaColor;
        room.dragon.ResetPresentation(); room.dragon.eye.localPosition = eyePosition; room.dragon.eye.localScale = eyeScale; room.dragon.eyeSurface.localScale = eyeSurfaceScale;
    }
    /// <summary>
    /// If the component is disabled mid-run, the scene, camera and player are put back at once,
    /// without a fade, completion record or room notification.
    /// </summary>
    void OnDisable() {
        if (!Active || !room) return;
        if (sequence != null) StopCoroutine(sequence);
        if (voice) voice.Stop(true);
        RestoreEnvironment(); room.player.AdoptViewPose(homePosition, homeRotation); room.view.fieldOfView = homeFov; room.player.enabled = playerEnabled; room.player.actionLocked = false; Active = false;
    }
    void OnDestroy() { if (voice) Destroy(voice.gameObject); }

    void OnGUI() {
        if (!Active || ForgeLanguageMenu.IsOpen) return;
        var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldDepth = GUI.depth;
        GUI.depth = -850;

        // Draws on a virtual 960×540 canvas scaled to fit; for example, at 1920×1200 the scale is
        // min(2, 2.22) = 2, which makes the canvas 960×600.
        float scale = Mathf.Min(Screen.width / 960f, Screen.height / 540f);
        float width = Screen.width / scale, height = Screen.height / scale;
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);

        if (black > 0) {
            GUI.color = new Color(0, 0, 0, black); GUI.DrawTexture(new Rect(0, 0, width, height), Texture2D.whiteTexture);
        }
        if (eyeOpen < 1 && Stage == "PlayerWake") {
            // Each eyelid bar covers half the height times 1 - eyeOpen, so both bars close the
            // screen at 0 and vanish at 1.
            GUI.color = Color.black; float bar = height * 0.5f * (1 - eyeOpen);
            GUI.DrawTexture(new Rect(0, 0, width, bar), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, height - bar, width, bar), Texture2D.whiteTexture);
        }
        if (CurrentLine.Length > 0) {
            // The subtitle box is at most 850 virtual units wide, keeps a 32-unit margin on each
            // side, and sits 148 above the bottom.
            float w = Mathf.Min(850, width - 64), x = (width - w) / 2, y = height - 148;
            GUI.color = new Color(.016f,.012f,.009f,.86f); GUI.DrawTexture(new Rect(x,y,w,126), Texture2D.whiteTexture);
            var style = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 23, wordWrap = true, padding = new RectOffset(), alignment = TextAnchor.UpperLeft };
            style.normal.textColor = new Color(.94f,.89f,.77f);
            GUI.color = Color.white;
            var full = CurrentLine;
            // The visible text is cut from the same revealProgress that Say advances, so it
            // matches VisibleCharacters.
            int count = Mathf.Min(full.Length, Mathf.FloorToInt(full.Length * revealProgress));
            string text = full.Substring(0,count);
            GUI.Label(new Rect(x + 24, y + 18, w - 48, 70), text, style);
            if (Choosing) {
                for (int i=0;i<2;i++) {
                    // Two 170-wide buttons 190 apart, centred; a button is highlighted by mouse
                    // hover or keyboard selection, and a left click on it calls Choose.
                    var r = new Rect(width*.5f-180+i*190, y+80, 170, 34); bool h = r.Contains(Event.current.mousePosition);
                    GUI.color = (h || i==selected) ? new Color(.27f,.23f,.17f,.96f) : new Color(.09f,.075f,.052f,.95f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = Color.white;
                    var buttonStyle = new GUIStyle(style) { fontSize = 19, alignment = TextAnchor.MiddleCenter };
                    GUI.Label(r, ForgeLocalization.T(i == 0 ? "common.yes" : "common.no"), buttonStyle);
                    if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && h) { Choose(i == 0); Event.current.Use(); }
                }
            }
        }
        if (CanSkip && !finishing) {
            // The skip styles are rebuilt only when missing or when the interface font has
            // changed.
            if (skipLabel == null || skipLabel.font != room.interfaceFont) {
                skipLabel = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 20, alignment = TextAnchor.MiddleLeft, padding = new RectOffset() };
                skipLabel.normal.textColor = new Color(.96f, .92f, .82f);
                skipKey = new GUIStyle(skipLabel) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            float left = width - 154f;
            GUI.color = new Color(.025f,.02f,.014f,.9f); GUI.DrawTexture(new Rect(left,18,132,48), Texture2D.whiteTexture);
            GUI.color = Color.white; GUI.Label(new Rect(left + 14, 22, 61, 38), "Skip", skipLabel);
            GUI.color = new Color(.88f,.83f,.7f); GUI.DrawTexture(new Rect(left + 85, 25, 32, 33), Texture2D.whiteTexture);
            GUI.color = new Color(.1f,.09f,.07f); GUI.DrawTexture(new Rect(left + 87, 27, 28, 27), Texture2D.whiteTexture);
            GUI.color = Color.white; GUI.Label(new Rect(left + 87, 25, 28, 30), "P", skipKey);
        }
        // Restores the GUI matrix, colour and depth so other OnGUI code draws unaffected.
        GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
    }
}
