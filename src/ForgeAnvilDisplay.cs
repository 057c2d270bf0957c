/*
 * Keeps the anvil's TextMesh labels, outcome tiles, probability bar and ten charge pegs in step
 * with the forge room and its current sword. Present redraws the sword and its odds, and OnStrike,
 * hooked to the room's StrikeResolved event, starts an impact pulse and a value tween. ShowProc,
 * ShowDeferredProc and CompleteTally hold that tween and then settle it while proc results are
 * shown. Update advances the tween, shrinks labels to fit their faces and scales the pulse.
 * LateUpdate lets a start-screen layout, which snapshots and later restores the children, or a
 * tutorial charge demo take over the faces every frame.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using UnityEngine;

/// <summary>
/// The anvil's own readout. It draws onto the anvil faces through the head's existing TextMesh labels, so it needs
/// no extra world canvases.
/// </summary>
public sealed class ForgeAnvilDisplay : MonoBehaviour
{
    /// <summary>Value tween duration.</summary>
    [Min(0.05f)] public float valueTweenSeconds = 0.32f;
    /// <summary>The impact beat that lands once per real strike.</summary>
    [Min(0.05f)] public float impactSeconds = 0.45f;

    /// <summary>
    /// Source of strike events; Subscribe compares it with subscribedRoom and moves the handler
    /// whenever this reference changes.
    /// </summary>
    public GPT6ForgeRoom room;
    public TextMesh gradeText;
    public TextMesh valueText;
    public TextMesh resultText;
    /// <summary>Right anvil face, lower row. Frenzy charge readout.</summary>
    public TextMesh streakText;
    public TextMesh contextText;
    [SerializeField] private TextMesh identityText;
    /// <summary>
    /// Alias of identityText, which ApplyIdentityLayout may clone from contextText at runtime.
    /// </summary>
    public TextMesh swordNameText => identityText;
    /// <summary>
    /// Indexed by outcome: tile i takes OutcomeColor(i) and the label of (ForgeOutcome)i, and
    /// highlighted indexes into this array.
    /// </summary>
    public ForgeProbabilityTile[] tiles;
    /// <summary>
    /// Laid left to right by Present, each segment as wide as its share of the chances.
    /// </summary>
    public Transform[] probabilitySegments;
    /// <summary>Material for the pooled break fragments.</summary>
    public Material fragmentMaterial;
    /// <summary>
    /// Created during play by OnEnable; EmitFragments does nothing while it is missing.
    /// </summary>
    ForgeBreakFragments fragments;
    /// <summary>World-space UI font and its material.</summary>
    public Font worldFont;
    public Material worldTextMaterial;
    /// <summary>
    /// Rest scales captured in OnEnable; Update multiplies the impact pulse onto these rather than
    /// onto the current scale.
    /// </summary>
    Vector3 gradeRest, valueRest, resultRest;

    /// <summary>
    /// The shown value runs from startValue toward targetValue as valueT goes from 0 to 1.
    /// </summary>
    double shownValue;
    double startValue;
    double targetValue;
    /// <summary>
    /// True while a sword is presented; a destroying strike clears it, which stops Update's tween.
    /// </summary>
    bool populated;
    /// <summary>
    /// A change in roll availability makes Present settle the value instead of tweening.
    /// </summary>
    bool lastCanRoll;
    MaterialPropertyBlock block;

    GPT6ForgeRoom subscribedRoom;
    /// <summary>
    /// While true, Update leaves valueText alone so proc text is not overwritten by the tween.
    /// </summary>
    bool tallying;
    /// <summary>
    /// Last name written; null forces ShowSwordName to rewrite and refit.
    /// </summary>
    string shownName;
    MaterialPropertyBlock chargeBlock;
    /// <summary>Last rendered peg mask; -1 forces a repaint.</summary>
    int shownChargeMask = -1;
    bool shownChargeFever;
    /// <summary>
    /// Peg i is lit when bit i of the charge mask is set.
    /// </summary>
    Renderer[] chainPegs;
    Material pegMaterial;
    public const float TutorialChargeDemoSeconds = 3.4f;
    /// <summary>
    /// Demo start time and the streak label's text and colour, restored by EndTutorialChargeDemo.
    /// </summary>
    float tutorialChargeStarted;
    string tutorialPreviousText;
    Color tutorialPreviousColor;
    /// <summary>
    /// Fever flag from the last ShowRuntimeState; a change triggers one room redraw.
    /// </summary>
    bool lastFever;

    /// <summary>Lays out the sword identity label and the other face labels.</summary>
    public void ApplyIdentityLayout()
    {
        // PlaceText below overwrites characterSize, so cached fits are dropped and every label is
        // measured again.
        fittedText.Clear();
        // contextText is the template for the identity label, so without it the whole layout is
        // skipped.
        if (!contextText) return;
        if (!identityText)
        {
            // The clone carries contextText's font and material, so the identity label matches the
            // other face labels.
            identityText = Instantiate(contextText, transform);
            identityText.name = "Sword identity";
            identityText.text = "";
        }
        // Left column sits at x -0.60 anchored left, right column near 0.60 anchored right; rows
        // are 0.216 for name and grade, 0.102 for value, 0.012 for result and streak, -0.040 for
        // context.
        PlaceText(identityText, new Vector3(-0.60f, 0.216f, -0.071f), TextAnchor.MiddleLeft, 0.0058f);
        identityText.color = new Color(0.98f, 0.94f, 0.82f);
        PlaceText(gradeText, new Vector3(0.61f, 0.216f, -0.071f), TextAnchor.MiddleRight, 0.0062f);
        PlaceText(valueText, new Vector3(0.60f, 0.102f, -0.071f), TextAnchor.MiddleRight, 0.0070f);
        valueText.color = new Color(1.000f, 0.830f, 0.400f);
        PlaceText(resultText, new Vector3(-0.60f, 0.012f, -0.071f), TextAnchor.MiddleLeft, 0.00305f);
        PlaceText(streakText, new Vector3(0.60f, 0.012f, -0.071f), TextAnchor.MiddleRight, 0.00250f);
        PlaceText(contextText, new Vector3(-0.60f, -0.040f, -0.071f), TextAnchor.MiddleLeft, 0.00235f);

        var grade = transform.Find("Grade caption");
        if (grade) grade.gameObject.SetActive(false);
        var value = transform.Find("Value caption");
        // The value caption shares the value row on the left face while the amount is
        // right-aligned.
        if (value) { value.gameObject.SetActive(true); var t = value.GetComponent<TextMesh>(); t.text = ForgeLocalization.T("ui.2008de5064"); PlaceText(t, new Vector3(-0.60f, 0.102f, -0.071f), TextAnchor.MiddleLeft, 0.00225f); }
        var rule = transform.Find("Header separator");
        if (rule) rule.gameObject.SetActive(false);
        var split = transform.Find("Results rule");
        if (split) split.localPosition = new Vector3(0.000f, 0.047f, -0.058f);

        // Forces ShowSwordName to write the name into the freshly placed label.
        shownName = null;
    }

    /// <summary>Repositions a reusable face label in the head's local coordinates.</summary>
    static void PlaceText(TextMesh text, Vector3 position, TextAnchor anchor, float size)
    {
        if (!text) return;
        text.transform.localPosition = position;
        // Scale is reset so characterSize alone sets the glyph size that FitWidth measures.
        text.transform.localScale = Vector3.one;
        text.anchor = anchor;
        // Only MiddleRight gets right alignment; any other anchor, centre included, gets left, so
        // callers wanting centred text set it afterwards.
        text.alignment = anchor == TextAnchor.MiddleRight ? TextAlignment.Right : TextAlignment.Left;
        text.characterSize = size;
    }

    void FitWidth(TextMesh text, float size, float width)
    {
        if (!text) return;
        // Skips the measurement when text, font, target size, width and current characterSize all
        // match the last fit, which keeps the per-frame calls in Update cheap.
        if (fittedText.TryGetValue(text, out var state) && state.text == text.text && state.size == size && state.width == width && state.font == text.font && state.fontSize == text.fontSize && state.fitted == text.characterSize) return;
        text.characterSize = size;
        float actual = text.GetComponent<Renderer>().localBounds.size.x;
        // Only ever shrinks. Example: base 0.0070, width 0.96, measured 1.20 gives 0.0070 × 0.8 =
        // 0.0056.
        if (actual > width) text.characterSize *= width / actual;
        fittedText[text] = new FittedLabel { text = text.text, size = size, width = width, fitted = text.characterSize, font = text.font, fontSize = text.fontSize };
    }

    void ShowSwordName(GPT6Sword sword)
    {
        // Lays the labels out on demand when the identity label has not been created yet.
        if (!identityText && Application.isPlaying) ApplyIdentityLayout();
        if (!swordNameText) return;
        string name = sword ? sword.DisplayName : "";
        // Same name means nothing to refit.
        if (shownName == name) return;
        shownName = name;
        swordNameText.text = name;
        FitWidth(swordNameText, 0.0058f, 1.00f);
    }

    /// <summary>Shows the sword's frenzy charge or remaining frenzy time and lights the charge pegs to match.</summary>
    public void ShowRuntimeState(GPT6Sword sword, bool fever)
    {
        // The demo owns the streak label and pegs until it ends.
        if (TutorialChargeDemoActive) return;
        ShowSwordName(sword);
        bool effectFeverActive = ForgeReworkRules.FeverVisible(sword.effects, Time.time);
        // The envelope is 0 whenever fever is not visible, so the all-lit mask below needs both.
        float feverEnvelope = effectFeverActive ? ForgeReworkRules.FeverEnvelope(ForgeReworkRules.FeverAge(sword.effects, Time.time)) : 0f;

        // During visible fever it shows seconds left after the grace, floored at 0, e.g. 2.34
        // gives "2.3s"; otherwise a charge of 10 or more shows the ready label and lower charges
        // show "7 / 10".
        if (streakText != null) streakText.text = effectFeverActive ? Mathf.Max(0f, sword.effects.feverUntil - Time.time - ForgeReworkRules.FeverGrace).ToString("0.0") + "s" : sword.effects.charge >= 10 ? ForgeLocalization.T("fever.ready") : sword.effects.charge + " / 10";
        // Visible fever gives 1023, all ten bits. Without the fever flag, charge 4 gives (1 << 4)
        // - 1 = 15, lighting pegs 0 to 3, and the clamp caps charge 10 at 1023. A fever flag
        // without visible fever gives 0, all dark.
        int mask = effectFeverActive && feverEnvelope > 0f ? 1023 : !fever ? (1 << Mathf.Clamp(sword.effects.charge, 0, 10)) - 1 : 0;
        // Repaints only on a change; shownChargeMask of -1 forces it.
        if (chainPegs != null && (mask != shownChargeMask || fever != shownChargeFever))
        {
            shownChargeMask = mask; shownChargeFever = fever;
            for (int i = 0; i < chainPegs.Length; i++)
            {
                bool lit = (mask & (1 << i)) != 0;
                chargeBlock.SetColor("_BaseColor", lit ? new Color(1f, 0.69f, 0.15f) : new Color(0.11f, 0.10f, 0.07f));
                // Lit pegs glow at 1.8 during fever and 0.5 otherwise.
                chargeBlock.SetColor("_EmissionColor", lit ? new Color(1f, 0.48f, 0.03f) * (fever ? 1.8f : 0.5f) : Color.black);
                chainPegs[i].SetPropertyBlock(chargeBlock);
            }
        }
        if (fever != lastFever)
        {
            lastFever = fever;
            // Called once per fever transition, not every frame.
            room.RefreshDisplays();
        }
    }

    /// <summary>Shows a procced value immediately.</summary>
    public void ShowProc(ForgeProc proc)
    {
        // Holds the Update tween until CompleteTally, so this snapped value stays on screen.
        tallying = true;
        shownValue = proc.after;
        valueText.text = ForgeEnhancementBalance.Money(proc.after) + " G";
        // A rise shows the gain in gold; anything else shows the proc's effect label.
        contextText.text = proc.after > proc.before
            ? "+" + ForgeEnhancementBalance.Money(proc.after - proc.before) + " G"
            : ForgeRewardPresentation.EffectLabel(proc);
        // Restarts the impact pulse for this proc.
        impactT = 0f;
    }

    /// <summary>Settles the value once the procs have been shown.</summary>
    public void CompleteTally(ForgeStrikeResult result)
    {
        tallying = false;
        // Setting all three and valueT = 1 leaves no tween running after the tally.
        shownValue = targetValue = startValue = result.valueAfter;
        valueT = 1f;
        // A destroyed sword keeps the value text OnStrike already wrote.
        if (!result.destroyed) valueText.text = ForgeEnhancementBalance.Money(result.valueAfter) + " G";
        // Example: 200 to 500 gives "+300 G · 2.5" plus the localized suffix; Max(1.0, before)
        // keeps the divisor at least 1, and "0.##" drops trailing zeros.
        if (!result.destroyed && result.valueAfter > result.valueBefore)
            contextText.text = "+" + ForgeEnhancementBalance.Money(result.valueAfter - result.valueBefore) + " G   ·   " + (result.valueAfter / System.Math.Max(1.0, result.valueBefore)).ToString("0.##") + ForgeLocalization.T("ui.61569786db");
    }

    /// <summary>Delayed reward text uses the same value path as an immediate text proc.</summary>
    public void ShowDeferredProc(ForgeProc proc)
    {
        ShowProc(proc);
        // Unlike ShowProc it does not hold the tally; the value settles at proc.after at once.
        tallying = false;
        shownValue = startValue = targetValue = proc.after;
        valueT = 1f;
    }

    /// <summary>The chances this display is showing.</summary>
    public ForgeChances DisplayedChances { get; private set; }

    /// <summary>Clears the previous strike's visual state.</summary>
    public void ResetForRound()
    {
        // -2 differs from the -1 used for an empty anvil, so the next Present counts as new even
        // without a sword.
        serial = -2;
        highlighted = -1;
        // Far past impactSeconds, so the pulse is already over.
        impactT = 10f;
        valueT = 1f;
        tallying = false;
    }

    /// <summary>
    /// Index matches the tile index and outcome cast: 3 blue, 2 green, 1 orange, 0 red; every other
    /// index gets violet.
    /// </summary>
    public static Color OutcomeColor(int i)
    {
        switch (i)
        {
            case 3: return new Color(0.26f, 0.67f, 1f);
            case 2: return new Color(0.25f, 1f, 0.43f);
            case 1: return new Color(1f, 0.38f, 0.025f);
            case 0: return new Color(0.92f, 0.12f, 0.10f);
            default: return new Color(0.84f, 0.38f, 1f);
        }
    }

    void OnEnable()
    {
        // Layout, fragment pool and pegs are built only in play mode.
        if (Application.isPlaying)
        {
            ApplyIdentityLayout();
            if (!fragments)
            {
                var pools = new GameObject("Pooled forge fragments");
                pools.transform.SetParent(transform, false);
                fragments = pools.AddComponent<ForgeBreakFragments>();
                fragments.Initialize(fragmentMaterial);
            }
            ForgeScrapVisual.Warm();
        }

        gradeRest = gradeText != null ? gradeText.transform.localScale : Vector3.one;
        valueRest = valueText != null ? valueText.transform.localScale : Vector3.one;
        resultRest = resultText != null ? resultText.transform.localScale : Vector3.one;
        if (tiles != null)
            for (int i = 0; i < tiles.Length; i++)
            {
                // Tile colours set here are read later by Present, OnStrike and Update.
                tiles[i].color = OutcomeColor(i);
                if (tiles[i].root != null) tiles[i].restScale = tiles[i].root.localScale;
            }
        block = new MaterialPropertyBlock();
        chargeBlock = new MaterialPropertyBlock();
        // Late atlas growth must repaint without waiting for the next game event.
        Font.textureRebuilt += FontRebuilt;
        SyncFontAtlas();
        // Subscribe is a no-op for a room already bound, so calling it here and in Start adds the
        // handler once.
        Subscribe();

        // 10 unlit pegs down the right-hand face's lower row.
        if (Application.isPlaying && chainPegs == null && contextText != null)
        {
            chainPegs = new Renderer[10];
            // One runtime material shared by all pegs; per-peg colours go through property blocks,
            // and OnDestroy frees it.
            pegMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            pegMaterial.EnableKeyword("_EMISSION");
            for (int i = 0; i < 10; i++)
            {
                var peg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                peg.name = "Frenzy charge " + i;
                peg.transform.SetParent(transform, false);
                // x runs from 0.120 in 0.047 steps, so peg 9 sits at 0.543.
                peg.transform.localPosition = new Vector3(0.120f + i * 0.047f, -0.043f, -0.078f);
                peg.transform.localScale = new Vector3(0.024f, 0.017f, 0.009f);
                // The cube's collider is removed so pegs are display only.
                Destroy(peg.GetComponent<Collider>());
                chainPegs[i] = peg.GetComponent<Renderer>();
                chainPegs[i].sharedMaterial = pegMaterial;
            }
        }
    }

    void Start()
    {
        Subscribe();
        // Asks the room for a first redraw once the handler is attached.
        if (room != null) room.RefreshDisplays();
    }

    void Subscribe()
    {
        if (room == subscribedRoom) return;
        // Detaches from the previous room before binding the new one.
        if (subscribedRoom != null) subscribedRoom.StrikeResolved -= OnStrike;
        subscribedRoom = room;
        if (room != null) room.StrikeResolved += OnStrike;
    }

    void OnDisable()
    {
        Font.textureRebuilt -= FontRebuilt;
        if (subscribedRoom != null) subscribedRoom.StrikeResolved -= OnStrike;
        // Cleared so the next Subscribe reattaches even to the same room.
        subscribedRoom = null;
    }

    void FontRebuilt(Font font)
    {
        // A rebuilt atlas can change glyph metrics, so every cached fit is discarded.
        if (font == worldFont) { fittedText.Clear(); SyncFontAtlas(); }
    }

    void OnDestroy()
    {
        if (pegMaterial != null) Destroy(pegMaterial);
    }

    public void SyncFontAtlas()
    {
        // Every display label shares the one registered font; point its material's texture at the font's current atlas.
        if (worldFont != null && worldTextMaterial != null) worldTextMaterial.mainTexture = worldFont.material.mainTexture;
    }

    /// <summary>Presents the current sword and its odds. <paramref name="canRoll"/> false hides the odds.</summary>
    public void Present(GPT6Sword sword, ForgeChances chances, bool canRoll)
    {
        // The start screen replaces the normal readout entirely.
        if (startScreenLayout) { PresentStartScreen(); return; }
        // An empty anvil counts as serial -1, so switching between no sword and a sword is also a
        // new sword.
        bool newSword = (sword == null ? -1 : sword.serial) != serial;
        bool rollAvailabilityChanged = canRoll != lastCanRoll;
        lastCanRoll = canRoll;
        serial = sword == null ? -1 : sword.serial;
        populated = sword != null;
        DisplayedChances = chances;
        ShowSwordName(sword);
        // Happens after the name update, so the identity label still tracks the sword without a
        // grade label.
        if (gradeText == null) return;
        if (!populated && chainPegs != null)
        {
            // Pegs are darkened and the mask reset so the next ShowRuntimeState repaints them.
            shownChargeMask = -1;
            chargeBlock.SetColor("_BaseColor", new Color(0.11f, 0.10f, 0.07f));
            chargeBlock.SetColor("_EmissionColor", Color.black);
            foreach (var p in chainPegs) p.SetPropertyBlock(chargeBlock);
        }

        gradeText.text = populated ? "+" + sword.grade.ToString() : "—";

        // Tween only between values that both existed — a new sword, or the first sword of a round, is a change of state
        // and should appear settled rather than ticking up from whatever the previous sword was worth.
        if (newSword || rollAvailabilityChanged || !Application.isPlaying)
        {
            // Outside play mode values always settle, so the editor shows the final number.
            shownValue = targetValue = startValue = populated ? sword.value : 0;
            valueT = 1f;
            impactT = 10f;
            highlighted = -1;
            resultText.text = "";
            resultText.color = new Color(0.64f, 0.63f, 0.57f);
            streakText.text = "";
            gradeText.color = new Color(0.98f, 0.88f, 0.62f);
        }
        else if (populated && Math.Abs(targetValue - sword.value) > 0.01)
        {
            startValue = shownValue;
            targetValue = sword.value;
            valueT = 0f;
        }

        // Shows the current tweened amount; Update keeps it moving.
        valueText.text = populated ? ForgeEnhancementBalance.Money(shownValue) + " G" : "— G";
        contextText.text = "";

        for (int i = 0; i < tiles.Length; i++)
        {
            tiles[i].label.text = ForgeEnhancementBalance.Label((ForgeOutcome)i);
            tiles[i].percent.text = populated && canRoll
                ? chances.Percent(i).ToString("0.0", CultureInfo.InvariantCulture) + "%"
                : "—";
            tiles[i].label.color = tiles[i].color;
            tiles[i].percent.color = populated ? Color.Lerp(tiles[i].color, Color.white, 0.12f)
                                               : new Color(0.34f, 0.34f, 0.31f);
        }

        // -0.635 is half of the 1.27 bar width, so the bar is centred; a chance of 250 out of 1000
        // gives width 0.3175.
        float cursor = -0.635f;
        for (int i = 0; i < probabilitySegments.Length; i++)
        {
            float width = populated && canRoll ? 1.27f * chances[i] / 1000f : 0f;
            probabilitySegments[i].localPosition = new Vector3(cursor + width / 2f, -0.257f, -0.065f);
            // The 0.002 trim leaves a gap between segments, and the Max keeps the scale from
            // reaching zero.
            probabilitySegments[i].localScale = new Vector3(Mathf.Max(0.00001f, width - 0.002f), 0.009f, 0.002f);
            probabilitySegments[i].gameObject.SetActive(width > 0.001f);
            var renderer = probabilitySegments[i].GetComponent<Renderer>();
            if (renderer != null)
            {
                // A fresh block per segment carries that segment's outcome colour.
                var segmentBlock = new MaterialPropertyBlock();
                segmentBlock.SetColor("_BaseColor", OutcomeColor(i));
                segmentBlock.SetColor("_EmissionColor", OutcomeColor(i) * 0.65f);
                renderer.SetPropertyBlock(segmentBlock);
            }
            cursor += width;
        }
    }

    void OnStrike(ForgeStrikeResult result)
    {
        // Only procs naming an item hold the tween for a tally.
        tallying = result.procs != null && Array.Exists(result.procs, p => !string.IsNullOrEmpty(p.item));
        // Also indexes tiles below, so the outcome must be a valid tile index.
        highlighted = (int)result.outcome;
        impactT = 0f;

        if (result.destroyed)
        {
            // Clearing populated stops the tween, so the value is written directly.
            populated = false;
            gradeText.text = ForgeLocalization.T("ui.3956478e26");
            valueText.text = ForgeEnhancementBalance.Money(result.valueAfter) + " G";
        }
        else
        {
            // Tween restarts from the pre-strike value rather than whatever was shown.
            startValue = result.valueBefore;
            shownValue = startValue;
            targetValue = result.valueAfter;
            valueT = 0f;
        }

        int move = result.gradeAfter - result.gradeBefore;
        // Destroyed and outcome 0 get their own suffix; otherwise a grade change of 3 to 5 appends
        // "  +2", a drop appends e.g. "  -1", and no change appends nothing.
        resultText.text = ForgeEnhancementBalance.Label(result.outcome) + (result.destroyed ? ForgeLocalization.T("ui.506cbcc2b8") : (int)result.outcome == 0 ? ForgeLocalization.T("ui.0b54bfeb04") : move == 0 ? "" : move > 0 ? "  +" + move : "  " + move);
        resultText.color = tiles[highlighted].color;
        // Outcome 0 tints the grade with tile 0's colour.
        gradeText.color = (int)result.outcome == 0 ? tiles[0].color : new Color(0.98f, 0.88f, 0.62f);
    }

    void Update()
    {
        // Unscaled time keeps animations running when the time scale changes.
        float dt = Time.unscaledDeltaTime;

        if (valueT < 1f && populated && !tallying)
        {
            valueT = Mathf.Min(1f, valueT + dt / valueTweenSeconds);
            double eased = 1f - System.Math.Pow(1f - valueT, 3);
            // Cubic ease-out: valueT 0.5 gives eased 0.875, so 100 toward 200 shows 187.5.
            shownValue = startValue + (targetValue - startValue) * eased;
            valueText.text = ForgeEnhancementBalance.Money(shownValue) + " G";
        }

        // Keeps dynamically updating text inside its tablet at every magnitude (values can grow into the thousands).
        if (!startScreenLayout)
        {
            // Refit each frame because tweened values change width; the fit cache skips unchanged
            // labels.
            FitWidth(valueText, 0.0070f, 0.96f);
            FitWidth(gradeText, 0.0062f, 0.19f);
            FitWidth(resultText, 0.00305f, 0.82f);
            FitWidth(contextText, 0.00235f, 0.84f);
        }

        impactT += dt;
        float p = Mathf.Clamp01(impactT / impactSeconds);
        // Pulse is 0 at both ends of the beat; at p = 0.5 it is 1 × 0.25 = 0.25, scaling grade by
        // 1.0375.
        float pulse = Mathf.Sin(p * Mathf.PI) * Mathf.Pow(1f - p, 2);
        // Outcome 4 pulses 1.8 times harder.
        float scale = highlighted == 4 ? 1.8f : 1f;

        if (gradeText != null) gradeText.transform.localScale = gradeRest * (1f + pulse * 0.15f * scale);
        if (valueText != null) valueText.transform.localScale = valueRest * (1f + pulse * 0.05f * scale);
        if (resultText != null) resultText.transform.localScale = resultRest * (1f + pulse * 0.12f * scale);

        if (tiles != null)
            for (int i = 0; i < tiles.Length; i++)
            {
                var tile = tiles[i];
                // Emphasis decays from 1 to 0 across the beat and applies only to the highlighted
                // tile.
                float emphasis = i == highlighted ? Mathf.Pow(1f - p, 2) : 0f;

                if (tile.root != null) tile.root.localScale = tile.restScale * (1f + (i == highlighted ? pulse * 0.18f : 0f));

                if (tile.accent != null)
                {
                    // The shared block is cleared so each tile gets only its own colours.
                    block.Clear();
                    block.SetColor("_BaseColor", tile.color * (0.6f + emphasis * 0.7f));
                    block.SetColor("_EmissionColor", tile.color * emphasis * 1.3f);
                    tile.accent.SetPropertyBlock(block);
                }
            }

    }

    /// <summary>Emits break fragments from the steel origin.</summary>
    public void EmitFragments(GPT6Sword sword, Vector3 steelOrigin)
    {
        if (fragments) fragments.Emit(steelOrigin);
    }

    readonly Dictionary<GameObject, bool> startActive = new Dictionary<GameObject, bool>();
    readonly Dictionary<Transform, Vector3> startPositions = new Dictionary<Transform, Vector3>();
    readonly Dictionary<Transform, Vector3> startAccentScales = new Dictionary<Transform, Vector3>();
    bool startScreenLayout;

    public void SetStartScreen(bool active)
    {
        // Repeated calls are ignored, so the snapshot is never retaken from the start layout
        // itself.
        if (active == startScreenLayout) return;
        if (active)
        {
            // Normal layout first, so the snapshot restores a laid-out anvil.
            ApplyIdentityLayout();
            // Capture exactly the authored/runtime state by object identity.
            foreach (Transform child in transform)
            {
                startActive[child.gameObject] = child.gameObject.activeSelf;
                startPositions[child] = child.localPosition;
            }
            foreach (var tile in tiles) if (tile.accent) startAccentScales[tile.accent.transform] = tile.accent.transform.localScale;
            startScreenLayout = true;
            PresentStartScreen();
            return;
        }
        startScreenLayout = false;
        // Null checks skip objects destroyed since the snapshot.
        foreach (var pair in startActive) if (pair.Key) pair.Key.SetActive(pair.Value);
        foreach (var pair in startPositions) if (pair.Key) pair.Key.localPosition = pair.Value;
        foreach (var pair in startAccentScales) if (pair.Key) pair.Key.localScale = pair.Value;
        startActive.Clear(); startPositions.Clear(); startAccentScales.Clear();
        // The start screen rewrote tile labels, so the outcome labels go back.
        for (int i = 0; i < tiles.Length; i++) tiles[i].label.text = ForgeEnhancementBalance.Label((ForgeOutcome)i);
        ApplyIdentityLayout();
        // Makes the next Present settle as a new sword.
        ResetForRound();
    }

    void LateUpdate()
    {
        // Runs after Update, so its pulse and tile scaling are overwritten by the start layout
        // every frame.
        if (startScreenLayout) { PresentStartScreen(); return; }
        // Reapplied each frame so the demo's peg colours win over ShowRuntimeState.
        if (TutorialChargeDemoActive) { UpdateTutorialChargeDemo(); return; }
    }

    void PresentStartScreen()
    {
        // The tablet carries a deliberately large title; the ordinary identity label stays suppressed here.
        const string presentedTitle = "FORGE TAX";
        // The identity label becomes the title.
        identityText.text = presentedTitle;
        PlaceText(identityText, new Vector3(0, 0.135f, -0.071f), TextAnchor.MiddleCenter, 0.012f);
        // PlaceText left-aligns centre anchors, so centring is set here.
        identityText.alignment = TextAlignment.Center;
        identityText.color = new Color(1f, 0.86f, 0.48f);
        FitWidth(identityText, 0.012f, 1.18f);
        foreach (var value in new[] { valueText, gradeText, streakText, contextText }) if (value) value.gameObject.SetActive(false);
        // The result line shows only once the sword on the anvil has been struck.
        resultText.gameObject.SetActive(room.OnAnvil && room.OnAnvil.strikes > 0);
        if (room.OnAnvil && room.OnAnvil.grade > 0) resultText.text = GPT6ForgeRoom.StartLabel;
        resultText.transform.localPosition = new Vector3(0f, 0.005f, -0.071f); resultText.anchor = TextAnchor.MiddleCenter; resultText.alignment = TextAlignment.Center;
        FitWidth(resultText, 0.0048f, 1.15f);
        foreach (string caption in new[] { "Value caption", "Grade caption", "Results rule", "Header separator" })
        { var item = transform.Find(caption); if (item) item.gameObject.SetActive(false); }
        if (chainPegs != null) foreach (var peg in chainPegs) if (peg) peg.gameObject.SetActive(false);
        foreach (var segment in probabilitySegments) segment.gameObject.SetActive(false);
        // Tiles 0, 2 and 3 fill rows 0, 1 and 2, i.e. left, centre and right.
        int[] visible = new[] { 0, 2, 3 };
        for (int i = 0; i < tiles.Length; i++)
        {
            bool on = i == 0 || i == 2 || i == 3;
            tiles[i].root.gameObject.SetActive(on);
        }
        for (int row = 0; row < 3; row++)
        {
            int i = visible[row];
            var tile = tiles[i];
            // Rows land at x -0.44, 0 and 0.44.
            tile.root.localPosition = new Vector3((row - 1) * 0.44f, -0.150f, 0f);
            tile.root.localScale = tile.restScale;
            if (tile.accent) { var s = tile.accent.transform.localScale; s.x = 0.44f; tile.accent.transform.localScale = s; }
            // Tile 3 carries the start label, tile 0 the exit label, tile 2 its outcome label.
            tile.label.text = i == 3 ? GPT6ForgeRoom.StartLabel : i == 0 ? ForgeLocalization.T("start.exit") : ForgeEnhancementBalance.Label((ForgeOutcome)i);
            // Fixed figures per row: left "1%", centre "49%", right "50%".
            tile.percent.text = row == 1 ? "49%" : row == 0 ? "1%" : "50%";
            tile.label.color = tile.color;
            tile.percent.color = Color.Lerp(tile.color, Color.white, 0.12f);
        }
    }

    public bool TutorialChargeDemoActive { get; private set; }
    public int TutorialChargeDemoCount { get; private set; }
    public void BeginTutorialChargeDemo()
    {
        // Re-entry is ignored so the saved label is not replaced by demo text.
        if (TutorialChargeDemoActive) return;
        TutorialChargeDemoActive = true; TutorialChargeDemoCount = 0; tutorialChargeStarted = Time.time;
        tutorialPreviousText = streakText ? streakText.text : "";
        tutorialPreviousColor = streakText ? streakText.color : Color.white;
        UpdateTutorialChargeDemo();
    }
    void UpdateTutorialChargeDemo()
    {
        float elapsed = Mathf.Max(0f, Time.time - tutorialChargeStarted);
        // The first peg lights at 0.35 s and one more every 0.25 s: 0.1 s gives 0, 0.6 s gives 2,
        // and all ten are lit by 2.6 s.
        int charged = Mathf.Clamp(Mathf.FloorToInt((elapsed - 0.35f) / 0.25f) + 1, 0, 10);
        TutorialChargeDemoCount = charged;
        if (streakText) { streakText.text = charged + " / 10"; streakText.color = charged == 10 ? new Color(1f, 0.83f, 0.40f) : tutorialPreviousColor; }
        if (chainPegs == null) return;
        // Guards a demo started before OnEnable built the block.
        if (chargeBlock == null) chargeBlock = new MaterialPropertyBlock();
        for (int i = 0; i < chainPegs.Length; i++)
        {
            if (!chainPegs[i]) continue;
            bool lit = i < charged;
            float since = elapsed - (0.35f + i * 0.25f);
            // Each newly lit peg flashes and fades over 0.25 s.
            float pop = lit ? Mathf.Max(0f, 1f - since / 0.25f) : 0f;
            // Once all ten are lit, a flare fades from 2.6 s to zero by 3.4 s.
            float flare = charged == 10 ? Mathf.Max(0f, 1f - (elapsed - 2.6f) / 0.8f) : 0f;
            chargeBlock.SetColor("_BaseColor", lit ? new Color(1f, 0.69f, 0.15f) : new Color(0.11f, 0.10f, 0.07f));
            // A peg just lit glows at 0.5 + 1.2 = 1.7 before settling back to 0.5.
            chargeBlock.SetColor("_EmissionColor", lit ? new Color(1f, 0.48f, 0.03f) * (0.5f + pop * 1.2f + flare * 0.7f) : Color.black);
            chainPegs[i].SetPropertyBlock(chargeBlock);
        }
    }
    public void EndTutorialChargeDemo()
    {
        if (!TutorialChargeDemoActive) return;
        // Resetting the mask forces ShowRuntimeState to repaint every peg.
        TutorialChargeDemoActive = false; TutorialChargeDemoCount = 0; shownChargeMask = -1;
        if (streakText) { streakText.text = tutorialPreviousText; streakText.color = tutorialPreviousColor; }
        // Without a sword on the anvil the pegs are simply darkened.
        if (room && room.OnAnvil) ShowRuntimeState(room.OnAnvil, room.InFever);
        else if (chainPegs != null) { chargeBlock.SetColor("_BaseColor", new Color(0.11f, 0.10f, 0.07f)); chargeBlock.SetColor("_EmissionColor", Color.black); foreach (var p in chainPegs) if (p) p.SetPropertyBlock(chargeBlock); }
    }

    /// <summary>
    /// 1 means settled.
    /// </summary>
    float valueT = 1f;
    /// <summary>
    /// Large enough that the pulse reads as finished.
    /// </summary>
    float impactT = 10f;
    /// <summary>
    /// -1 highlights no tile.
    /// </summary>
    int highlighted = -1;
    int serial = -1;
    readonly Dictionary<TextMesh, FittedLabel> fittedText = new Dictionary<TextMesh, FittedLabel>();
    /// <summary>
    /// Inputs and resulting characterSize of the last fit, compared by FitWidth to skip work.
    /// </summary>
    struct FittedLabel { public string text; public float size, width, fitted; public Font font; public int fontSize; }
}
