/*
 * Draws the contract's ending screen on each GUI pass and handles its two exits.
 * DrawContractEnding saves the GUI state, paints a dark full-screen backdrop, lays the run's
 * figures on a 1920×1080 canvas scaled to fit, and offers up to six discovered codex blades as
 * click cells. A click goes to ChooseEndingSword, which stores the id and picture the next pass
 * shows; the endless button runs ContinueEndless, which clears the result and the pick before
 * Reveal starts again.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed partial class ForgeDragonTribute
{
    readonly List<ForgeCodexEntry> endingChoices = new List<ForgeCodexEntry>();

    // The contract is sealed with one named blade from the codex; only discovered ones may be chosen.
    void ChooseEndingSword(ForgeCodexEntry entry)
    {
        endingSwordId = entry.id; endingSword = ForgeCodex.Picture(entry);
        ForgeLanguageMenu menu = room.GetComponent<ForgeLanguageMenu>();
        // With a language menu on the room the pick goes through its SelectCodex; without one the
        // entry is only marked seen in the codex.
        if (menu) menu.SelectCodex(entry.id); else ForgeCodex.Seen(entry.id);
        if (room.sound) room.sound.PlayCue(GPT6ForgeAudio.Cue.ContractStamp, room.view.transform.position);
    }

    void ContinueEndless()
    {
        // The checks short-circuit left to right, so ContinueContract is attempted only while the
        // result is showing and the room is not busy.
        if (!ResultVisible || room.Busy || !room.ContinueContract()) return;
        ResultVisible = false; endingSwordId = -1; endingSword = null;
        ReleaseView(false); SetStage("Idle");
        StartCoroutine(Reveal());
    }

    void DrawContractEnding()
    {
        Matrix4x4 old = GUI.matrix; Color oldColor = GUI.color; int oldDepth = GUI.depth; bool oldEnabled = GUI.enabled;
        GUI.depth = -950; GUI.color = new Color(.012f, .009f, .007f, 1f);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        // Scale fits the 1920×1080 layout inside the screen: at 1280×720 it is 0.667 and width
        // becomes 1920; at 2560×1080 it is 1 and width is 2560, so a wider screen widens the
        // canvas and center moves with it.
        float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        // alpha climbs from 0 to 1 in the half second after resultAt, so 0.25 s in gives 0.5;
        // blade cells take clicks only once it reaches 1.
        float width = Screen.width / scale, center = width * .5f, alpha = Mathf.Clamp01((Time.time - resultAt) / .5f);
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
        // Styles are built once and rebuilt when the room's interface font changes, as
        // ForgeLanguageFonts does on a language switch.
        if (endingTitle == null || endingTitle.font != room.interfaceFont)
        {
            endingTitle = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 62, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            endingText = new GUIStyle(endingTitle) { fontSize = 26 };
            endingSmall = new GUIStyle(endingTitle) { fontSize = 22, alignment = TextAnchor.MiddleLeft };
            endingValue = new GUIStyle(endingTitle) { fontSize = 28, alignment = TextAnchor.MiddleRight, wordWrap = false };
        }
        Color gold = new Color(.86f, .68f, .36f), ink = new Color(.88f, .82f, .7f), muted = new Color(.55f, .52f, .46f);
        EndingLabel(new Rect(0, 120, width, 90), ForgeLocalization.T("result.cleared"), endingTitle, gold, alpha);
        EndingRule(new Rect(center - 320, 222, 640, 1), gold, alpha * .6f);

        ForgeRunRecord record = room.Campaign.Record;
        string[] labels = { ForgeLocalization.T("result.time"), ForgeLocalization.T("result.best"), ForgeLocalization.T("result.gold"), ForgeLocalization.T("result.credits"), ForgeLocalization.T("result.round") };
        string[] values = { record.Duration, record.BestSword, ForgeEnhancementBalance.Money(record.goldEarned) + " G", record.swordCreditsEarned.ToString(), room.Campaign.round.ToString() };
        for (int i = 0; i < labels.Length; i++)
        {
            float y = 300 + i * 66;
            EndingLabel(new Rect(center - 820, y, 300, 52), labels[i], endingSmall, muted, alpha);
            EndingLabel(new Rect(center - 520, y, 420, 52), values[i], endingValue, ink, alpha);
            EndingRule(new Rect(center - 820, y + 58, 720, 1), muted, alpha * .25f);
        }

        endingChoices.Clear();
        // An entry counts as discovered only when Find returns a record for it, which the sort and
        // the grade labels below rely on.
        foreach (ForgeCodexEntry entry in ForgeCodex.Entries) if (ForgeCodex.Find(entry.id) != null) endingChoices.Add(entry);
        // Highest best grade first: bests of 3, 7 and 5 come out as 7, 5, 3.
        endingChoices.Sort((a, b) => ForgeCodex.Find(b.id).best.CompareTo(ForgeCodex.Find(a.id).best));
        // Only the top six stay; six cells 94 apart span 556 px, inside the 560-wide frame.
        if (endingChoices.Count > 6) endingChoices.RemoveRange(6, endingChoices.Count - 6);
        // chosen stays null when nothing is picked or the picked blade is not among the six shown.
        ForgeCodexEntry chosen = endingChoices.Find(IsEndingSword);
        Rect frame = new Rect(center + 120, 270, 560, 330);
        EndingRule(new Rect(frame.x, frame.yMax + 4, frame.width, 1), gold, alpha * .5f);
        if (endingSword) { GUI.color = new Color(1, 1, 1, alpha); GUI.DrawTexture(frame, endingSword, ScaleMode.ScaleToFit); }
        EndingLabel(new Rect(frame.x, frame.yMax + 14, frame.width, 56), chosen != null
            ? ForgeLocalization.T("sword." + chosen.id + ".name", chosen.name) : ForgeLocalization.T("result.pick_sword"), endingText, chosen != null ? ink : muted, alpha);
        for (int i = 0; i < endingChoices.Count; i++)
        {
            ForgeCodexEntry entry = endingChoices[i];
            Rect cell = new Rect(frame.x + i * 94, frame.yMax + 84, 86, 98);
            EndingRule(cell, IsEndingSword(entry) ? gold : new Color(.08f, .07f, .06f), alpha * (IsEndingSword(entry) ? .45f : 1f));
            Texture2D picture = ForgeCodex.Picture(entry);
            if (picture) { GUI.color = new Color(1, 1, 1, alpha); GUI.DrawTexture(new Rect(cell.x + 6, cell.y + 4, 74, 62), picture, ScaleMode.ScaleToFit); }
            EndingLabel(new Rect(cell.x, cell.y + 66, cell.width, 30), "+" + ForgeCodex.Find(entry.id).best, new GUIStyle(endingSmall) { alignment = TextAnchor.MiddleCenter }, ink, alpha);
            if (alpha >= 1 && GUI.Button(cell, GUIContent.none, GUIStyle.none)) ChooseEndingSword(entry);
        }

        // Endless keeps the same smithy and its debts; finishing seals the record and returns to the title.
        GUI.enabled = (chosen != null || endingChoices.Count == 0) && Time.time - resultAt >= 1f && !room.Busy && !ForgeLanguageMenu.IsOpen;
        // Both exits stay disabled until a shown blade is picked (or none exists), a full second
        // has passed since resultAt, the room is idle and the language menu is closed.
        if (EndingButton(new Rect(center - 430, 930, 380, 60), ForgeLocalization.T("result.endless"), ink, alpha)) ContinueEndless();
        else if (EndingButton(new Rect(center + 50, 930, 380, 60), ForgeLocalization.T("result.finish"), gold, alpha)) Restart();
        GUI.enabled = oldEnabled;
        GUI.matrix = old; GUI.color = oldColor; GUI.depth = oldDepth;
    }
}
