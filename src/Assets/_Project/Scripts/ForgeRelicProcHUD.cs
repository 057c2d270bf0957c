/*
 * Turns relic proc events into on-screen receipts. Repeats of the same item merge into one
 * receipt, and at most three receipts show at a time. Initialize sets the room, loads portraits
 * and builds a soot backdrop texture. Update does nothing until Initialize has set the room.
 * Enqueue merges or queues a proc, and Update moves receipts from pending to visible, expires
 * them, assigns rows and throttles proc sounds. OnGUI draws the visible stack near the right edge.
 * Both lists clear whenever the player stops working or the run completes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Verbatim receipts from the engine: what item fired, by exactly how
/// much. No extra remarks, no verdicts, no phantom "next" effects.</summary>
public sealed class ForgeRelicProcHUD : MonoBehaviour
{
    /// <summary>
    /// Accumulates every merged proc for one item. pulse is when its entry animation and sound are
    /// due, and expires is when it leaves the screen.
    /// </summary>
    sealed class Receipt
    {
        public ForgeItemDefinition item;
        public ForgeProc latest;
        public Texture2D icon;
        public double gain;
        public int count;
        public float born, pulse, expires, y;
        public bool sound;
    }

    readonly List<Receipt> visible = new List<Receipt>(3), pending = new List<Receipt>(10);
    readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    GPT6ForgeRoom room;
    Texture2D soot;
    GUIStyle amount, countBadge;
    /// <summary>
    /// Global throttles: reveals are spaced at least 0.16 s apart and proc sounds at least 0.15 s
    /// apart.
    /// </summary>
    float nextReveal, nextSound;
    public int VisibleCount => visible.Count;
    public int PendingCount => pending.Count;
    public int ReceivedCount { get; private set; }
    public int MergedCount { get; private set; }

    public void Initialize(GPT6ForgeRoom source)
    {
        room = source;
        foreach (var item in ForgeEconomy.Data.items)
            icons[item.id] = Resources.Load<Texture2D>("Forge/RelicPortraits/" + item.id);
        // A feathered gutter where emblem and number meet. It hangs behind the
        // art rather than pasting a plate into it; its noise also breaks any
        // possible dithering moiré at this resolution and scale.
        soot = new Texture2D(96, 24, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[96 * 24];
        for (int y = 0; y < 24; y++) for (int x = 0; x < 96; x++)
        {
            // Alpha ramps in over 18 px from the left, 9 px from the right and 4 rows from top and
            // bottom, so x = 0 is fully transparent.
            float fade = Mathf.SmoothStep(0, 1, x / 18f) * Mathf.SmoothStep(0, 1, (95 - x) / 9f)
                * Mathf.SmoothStep(0, 1, Mathf.Min(y, 23 - y) / 4f);
            float grain = 0.87f + Mathf.PerlinNoise(x * 0.6f, y * 0.9f) * 0.13f;
            // Peak alpha is 0.79 times a grain factor between 0.87 and 1.
            pixels[y * 96 + x] = new Color(0.025f, 0.023f, 0.018f, fade * grain * 0.79f);
        }
        soot.SetPixels(pixels); soot.Apply();
    }

    public void Enqueue(ForgeProc proc)
    {
        var item = ForgeEconomy.Item(proc.item);
        // Unknown item ids are dropped before they are counted as received.
        if (item == null) return;
        ReceivedCount++;
        float now = Time.unscaledTime;
        // A visible receipt absorbs a new proc only while it has not expired; a pending one always
        // does. Two coin procs 1 s apart therefore become one receipt with a count of 2.
        var receipt = visible.Find(v => v.item.id == item.id && v.expires > now)
            ?? pending.Find(v => v.item.id == item.id);
        if (receipt == null)
        {
            // Setting pulse 0.12 s ahead holds a new receipt in pending briefly, because Update
            // reveals the front entry only once its pulse is reached.
            receipt = new Receipt { item = item, icon = icons.TryGetValue(item.id, out var tex) ? tex : null, pulse = now + 0.12f };
            pending.Add(receipt);
        }
        else MergedCount++;
        receipt.latest = new ForgeProc(proc.item, proc.text, proc.before, proc.after);
        // Only increases add to gain; a proc whose after value is below before adds 0.
        receipt.gain += Math.Max(0, proc.after - proc.before); receipt.count++;
        // Each merge restarts the 1.75 s life and re-arms the pulse and sound.
        receipt.expires = now + 1.75f; receipt.pulse = now + 0.1f; receipt.sound = true;
    }

    void Update()
    {
        if (!room) return;
        // Leaving work or finishing the run wipes both lists and resets the counters.
        if (!room.player.working || room.runComplete) { if ((visible.Count + pending.Count) > 0) Clear(); return; }
        float now = Time.unscaledTime;
        for (int i = visible.Count - 1; i >= 0; i--) if (now >= visible[i].expires) visible.RemoveAt(i);
        // Reveals one receipt when three conditions hold: 0.16 s have passed since the last
        // reveal, the front receipt's pulse time has been reached, and either a slot is free or
        // the newest visible receipt is at least 0.72 s old.
        if (pending.Count > 0 && now >= nextReveal && now >= pending[0].pulse
            && (visible.Count < 3 || now - visible[visible.Count - 1].born >= 0.72f))
        {
            // Index 0 is the newest receipt, so a full stack drops the oldest at the end.
            if (visible.Count == 3) visible.RemoveAt(visible.Count - 1);
            var receipt = pending[0]; pending.RemoveAt(0);
            receipt.born = receipt.pulse = now; receipt.expires = now + 1.75f; receipt.y = 0f;
            visible.Insert(0, receipt); nextReveal = now + 0.16f;
        }
        for (int i = 0; i < visible.Count; i++)
        {
            // Rows sit 166 units apart with the newest on top.
            var receipt = visible[i]; receipt.y = i * 166f;
            if (receipt.sound && now >= receipt.pulse && now >= nextSound)
            {
                // Passes count minus 1 capped at 2: a single proc passes 0, and three or more pass
                // 2.
                room.sound.PlayRelicProc(receipt.item.name, Mathf.Min(2, receipt.count - 1));
                receipt.sound = false; nextSound = now + 0.15f;
            }
            // A sound that could not play within 0.16 s of its pulse is dropped rather than played
            // late.
            if (now - receipt.pulse > 0.16f) receipt.sound = false;
        }
    }

    /// <summary>
    /// For these ids, a positive gain is shown as money instead of the proc's own text.
    /// </summary>
    static bool MoneyFirst(string id) => id == "coin" || id == "mold" || id == "bell" || id == "knot" || id == "shard";

    static string Effect(Receipt v)
    {
        // Money display needs a positive gain; with none, the id falls through to the checks
        // below.
        if (MoneyFirst(v.item.id) && v.gain > 0) return "+" + ForgeEnhancementBalance.Money(v.gain) + " G";
        if (v.item.id == "brace" || v.item.id == "star") return ForgeLocalization.T("ui.break_risk");
        if (v.item.id == "still" || v.item.id == "hold" || v.item.id == "echo") return ForgeLocalization.T("ui.fa1aeace32");
        return v.latest.text;
    }

    void OnGUI()
    {
        // Draws only on Repaint events, so layout and input events add no cost.
        if (Event.current.type != EventType.Repaint || ForgeLanguageMenu.IsOpen || !room || !room.player.working || room.runComplete || visible.Count == 0) return;
        // Styles are rebuilt when the room's interface font changes.
        if (amount == null || amount.font != room.interfaceFont)
        {
            amount = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 42, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = true };
            countBadge = new GUIStyle(amount) { fontSize = 23, alignment = TextAnchor.MiddleRight, wordWrap = false };
        }
        var restore = GUI.matrix;
        var color = GUI.color; int depth = GUI.depth; GUI.depth = -5;
        // Uses the smaller ratio to 1920×1080 and anchors the stack 470 scaled units from the
        // right edge at 42.5% of screen height.
        float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width - 470f * scale, Screen.height * 0.425f, 0f), Quaternion.identity, Vector3.one * scale);
        float now = Time.unscaledTime;
        foreach (var v in visible)
        {
            // enter ramps from 0 to 1 over 0.13 s after the pulse. alpha fades over the last 0.30
            // s before expiry.
            float age = Mathf.Max(0f, now - v.pulse), enter = Mathf.Clamp01(age / 0.13f), alpha = Mathf.Clamp01((v.expires - now) / 0.30f);
            // A sine bump over 0.24 s damped by exp(-12·age): 0 at the pulse, peaking early and
            // fading quickly.
            float punch = Mathf.Exp(-age * 12f) * Mathf.Sin(Mathf.Min(1f, age / 0.24f) * Mathf.PI);
            var tone = v.item.rarity >= 2 ? new Color(0.88f, 0.70f, 0.98f) : v.item.rarity == 1 ? new Color(0.75f, 0.85f, 0.78f) : new Color(0.92f, 0.76f, 0.44f);
            // Slides in from 48 units to the right with a quadratic ease.
            float push = (1f - enter) * (1f - enter) * 48f, top = v.y;
            GUI.color = new Color(1, 1, 1, alpha * 0.72f);
            GUI.DrawTexture(new Rect(push + 65, top + 24, 385, 104), soot);
            if (v.icon) { float icon = 164f * (1f + 0.22f * punch); GUI.color = new Color(1, 1, 1, alpha); GUI.DrawTexture(new Rect(push + 76 - icon * 0.5f, top + 75 - icon * 0.5f - punch * 5f, icon, icon), v.icon, ScaleMode.ScaleToFit, true); }
            string numberText = Effect(v);
            // Longer text gets a smaller font: more than 16 characters uses 27, 12 to 16 uses 32,
            // and shorter text uses 42. Each size grows up to 12% at peak punch.
            amount.fontSize = Mathf.RoundToInt((numberText.Length > 16 ? 27 : numberText.Length > 11 ? 32 : 42) * (1f + 0.12f * punch));
            var rect = new Rect(push + 166, top + 38, 290, 82);
            GUI.color = new Color(0, 0, 0, alpha * 0.90f);
            // Draws a black copy offset by (2, 3) behind the tinted text as a drop shadow.
            GUI.Label(new Rect(rect.x + 2, rect.y + 3, rect.width, rect.height), numberText, amount);
            GUI.color = new Color(tone.r, tone.g, tone.b, alpha); GUI.Label(rect, numberText, amount);
            if (v.count > 1)
            {
                GUI.color = new Color(0.93f, 0.89f, 0.78f, alpha * 0.90f);
                // The ×N badge appears only for receipts that absorbed more than one proc.
                GUI.Label(new Rect(push + 102, top + 116, 56, 32), "×" + v.count, countBadge);
            }
        }
        GUI.matrix = restore; GUI.color = color; GUI.depth = depth;
    }

    public void Clear()
    { visible.Clear(); pending.Clear(); nextReveal = nextSound = 0f; ReceivedCount = MergedCount = 0; }
    void OnDestroy() { if (soot) Object.Destroy(soot); }
}
