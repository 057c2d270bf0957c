/*
 * Finds scene TextMesh labels whose text matches a fixed list of Korean source strings, maps each
 * to a localization key, and records its starting character size and rendered width. Apply runs
 * once from Start and again on every ForgeLocalization.Changed event. It rewrites each label in
 * the current language and shrinks it to fit, then has the room clear its notice, blank the anvil
 * result and streak text, and redraw its displays and rack slots. Initialize must run before Start
 * so the room is known when outcome tiles are detected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public sealed class ForgeSceneLocalization : MonoBehaviour {
    GPT6ForgeRoom room;
    readonly List<Label> labels = new List<Label>();
    /// <summary>
    /// size and width hold the values captured at startup; Apply restarts from size each time, so
    /// repeated language switches don't compound the shrinking.
    /// </summary>
    sealed class Label { public TextMesh text; public string key; public float size, width; public bool boardOutcome; }
    public void Initialize(GPT6ForgeRoom owner) {
        room = owner;
        gameObject.AddComponent<ForgeLanguageFonts>().Initialize(owner);
    }
    void Start() {
        TextMesh[] texts = FindObjectsByType<TextMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < texts.Length; i++) {
            TextMesh text = texts[i]; string korean = text.text;
            if (korean != "추 첨 표" && korean != "× 지움    + 추가" && korean != "강화 위험은 모루 확률에 반영" &&
                korean != "검 요구가치" && korean != "올려놓은 가치" && korean != "유물 상점" && korean != "상납 가치" &&
                korean != "파괴" && korean != "손상" && korean != "유지" && korean != "성공" && korean != "대성공") continue;
            string key = ForgeLocalization.KeyForKorean(korean); if (key == null) continue;
            // The width is floored at 0.11 so very short source labels still get usable room.
            float actualWidth = text.GetComponent<Renderer>().localBounds.size.x;
            bool boardOutcome = room && room.anvilDisplay &&
                Array.Exists(room.anvilDisplay.tiles, t => t.label == text);
            labels.Add(new Label { text = text, key = key, size = text.characterSize,
                width = Mathf.Max(actualWidth, 0.11f), boardOutcome = boardOutcome });
        }
        ForgeLocalization.Changed += Apply;
        Apply();
    }
    public void Apply() {
        foreach (Label label in labels) {
            if (!label.text) continue;
            label.text.text = ForgeLocalization.T(label.key);
            label.text.characterSize = label.size;
            float width = label.text.GetComponent<Renderer>().localBounds.size.x;
            // Board outcome tiles get a fixed 0.205 width outside Korean and English; other labels
            // may grow to 125% of their captured width. For example, a label captured at 0.2
            // allows 0.25, and a translation rendering 0.5 wide has its characterSize halved.
            float available = label.boardOutcome &&
                ForgeLocalization.LanguageCode != "ko" && ForgeLocalization.LanguageCode != "en"
                ? 0.205f : label.width * 1.25f;
            if (width > available) label.text.characterSize *= available / width;
        }
        if (!room) return;
        room.ClearLocalizedNotice();
        if (room.anvilDisplay) {
            room.anvilDisplay.ApplyIdentityLayout();
            room.anvilDisplay.resultText.text = "";
            room.anvilDisplay.streakText.text = "";
        }
        room.RefreshDisplays();
        if (room.rackSlots != null) foreach (var slot in room.rackSlots) if (slot) slot.Refresh();
    }
    /// <summary>
    /// Unsubscribes so the static event no longer calls Apply on a destroyed component.
    /// </summary>
    void OnDestroy() { ForgeLocalization.Changed -= Apply; }
}
