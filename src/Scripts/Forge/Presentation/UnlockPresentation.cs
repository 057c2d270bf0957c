/*
 * Presents corner cards for relic unlocks, codex discoveries and supply bonuses, one at a time.
 * Initialize must run first: it subscribes to the unlock and discovery events, caches relic
 * portraits, builds two textures and creates the card's audio source. Unlocks go to their own
 * queue, which Update always drains before the shared queue of discoveries and bonuses. Update
 * times each card and plays its sound, and the draw code only reads age and current. OnGUI draws
 * cards except during a won ending, when other code must call DrawEndingOverlay instead.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class ForgeUnlockPresentation : MonoBehaviour
{
    /// <summary>
    /// One queued card. The unlock and discovery flags select its kind, and with neither set it is
    /// a compact bonus card.
    /// </summary>
    sealed class Receipt
    {
        public string item, key, nameKey, fallback;
        public object[] args;
        public Texture2D picture;
        public bool unlock;
        public bool discovery;
        /// <summary>
        /// Drives both the card's lifetime in Update and its fade-out in DrawOverlay.
        /// </summary>
        public float Duration => unlock ? 4.8f : discovery ? 2.7f : 2.3f;
    }

    GPT6ForgeRoom room;
    readonly Queue<Receipt> unlocks = new Queue<Receipt>();
    readonly Queue<Receipt> notices = new Queue<Receipt>();
    readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    Receipt current;
    Texture2D halo, soot;
    AudioSource voice;
    AudioClip reveal, register, bonus;
    /// <summary>
    /// age counts seconds since the current card appeared. gap counts down the pause before the
    /// next card.
    /// </summary>
    float age, gap;
    GUIStyle heading, label;

    public bool Visible => current != null;
    /// <summary>
    /// Counts every card dequeued, including cards cut short at the ending.
    /// </summary>
    public int PresentedCount { get; private set; }
    public int PendingCount => unlocks.Count + notices.Count;
    public string CurrentKind => current == null ? "" : current.unlock ? "unlock" : current.discovery ? "discovery" : "bonus";

    public void Initialize(GPT6ForgeRoom source)
    {
        room = source;
        ForgeAchievements.Unlocked += Enqueue;
        ForgeCodex.Discovered += Discovery;
        foreach (var item in ForgeEconomy.Data.items)
            icons[item.id] = Resources.Load<Texture2D>("Forge/RelicPortraits/" + item.id);
        halo = Backdrop(true);
        soot = Backdrop(false);
        var host = new GameObject("Discovery / forged seal");
        host.transform.SetParent(transform, false);
        voice = host.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 0f;
        voice.panStereo = 0.22f;
        // With the gain component already present, the settings runtime scan skips this source.
        host.AddComponent<ForgeAudioGain>();
        reveal = Resources.Load<AudioClip>("Forge/Audio/Discovery/RelicReveal");
        register = Resources.Load<AudioClip>("Forge/Audio/Discovery/CodexStamp");
        bonus = Resources.Load<AudioClip>("Forge/Audio/Discovery/BonusReceipt");
    }

    public void Enqueue(ForgeAchievementDefinition achievement)
    {
        // Drops achievements without a relic, and relic ids the economy does not know.
        if (achievement == null || string.IsNullOrEmpty(achievement.relic)) return;
        var relic = ForgeEconomy.Item(achievement.relic);
        if (relic == null) return;
        unlocks.Enqueue(new Receipt { item = achievement.relic, unlock = true, key = "unlock.new_relic", nameKey = "item." + achievement.relic + ".name", fallback = relic.name, picture = Icon(achievement.relic) });
    }

    void Discovery(ForgeCodexEntry entry)
    {
        // Discovery receipts carry no item, so they never pulse a desk slot.
        notices.Enqueue(new Receipt { discovery = true, key = "notice.codex", nameKey = "sword." + entry.id + ".name", fallback = entry.name, picture = ForgeCodex.Picture(entry) });
    }

    Texture2D Icon(string id) => icons.TryGetValue(id, out var icon) ? icon : null;

    public void Bonus(string item, string key, params object[] args)
    {
        // Bonuses for unknown items are dropped silently.
        if (ForgeEconomy.Item(item) == null) return;
        notices.Enqueue(new Receipt { item = item, key = key, args = args, picture = Icon(item) });
    }

    public void Supply(ForgeCampaign run)
    {
        if (run.Rank("supply") > 0) Bonus("supply", "notice.supply", 1);
        // A supply grade of exactly 2 with no all-grade shows the silver notice with arguments 1
        // and 2; any other case shows the plain supply notice.
        if (run.Rank("silverpermit") > 0)
            if (run.supplyAllGrade == 0 && run.supplyGrade == 2) Bonus("silverpermit", "notice.silver", 1, 2); else Bonus("silverpermit", "notice.supply", 1);
        if (!run.previousTributeSucceeded && run.Rank("patchbag") > 0) Bonus("patchbag", "notice.supply", 1);
        // For example, a supplyBonus of 5 with 2 funeral supplies gives a delivery card of 3 and a
        // funeral ledger card of 2.
        if (run.supplyBonus - run.funeralSupplied > 0) Bonus("delivery", "notice.supply", run.supplyBonus - run.funeralSupplied);
        if (run.funeralSupplied > 0) Bonus("funeralledger", "notice.supply", run.funeralSupplied);
        // An all-grade of 7 or more uses the lifecontract portrait; a lower one uses the badge.
        if (run.supplyAllGrade > 0) Bonus(run.supplyAllGrade >= 7 ? "lifecontract" : "badge", "notice.all_grade", run.supplyAllGrade);
        // With the silver permit and no all-grade, higher is 2. A supply grade of 2 then adds no
        // testament card, but a grade of 3 does.
        int higher = Mathf.Max(run.supplyAllGrade, run.Rank("silverpermit") > 0 ? 2 : 0);
        if (run.supplyGrade > higher) Bonus("testament", "notice.first_grade", run.supplyGrade);
    }

    bool Ending => room && room.runComplete && room.Campaign.finished && room.won;
    /// <summary>
    /// While hidden, Update returns before advancing age or gap, so the current card freezes rather
    /// than expiring.
    /// </summary>
    bool Hidden => !room || room.StartScreenActive || room.TutorialActive || ForgeLanguageMenu.IsOpen || (room.runComplete && room.Campaign.finished && !room.won) || (room.dragon && room.dragon.TailDeath && room.dragon.TailDeath.Active);

    void Update()
    {
        if (Hidden) return;
        // At a won ending, a showing notice is cut at once. Queued notices stay queued because
        // they are not dequeued while Ending holds.
        if (Ending && current != null && !current.unlock) { current = null; gap = 0f; voice.Stop(); }
        if (current == null)
        {
            if (gap > 0f) { gap -= Time.deltaTime; return; }
            // Waits while the room is busy and the player is working, so no card starts
            // mid-action.
            if (room.Busy && room.player.working) return;
            if (unlocks.Count > 0) current = unlocks.Dequeue(); else if (!Ending && notices.Count > 0) current = notices.Dequeue(); else return;
            age = 0f; PresentedCount++;
            voice.Stop();
            voice.clip = current.unlock ? reveal : current.discovery ? register : bonus;
            voice.volume = current.unlock ? .65f : current.discovery ? .46f : .42f;
            voice.Play();
            if (current.unlock && room.sound) room.sound.DuckAmbience(.8f, .65f);
            // The null-conditional skips empty relic slots.
            if (current.item != null) foreach (var slot in room.deskSlots) if (slot && room.Campaign.relics[slot.index]?.id == current.item) slot.Pulse();
        }
        age += Time.deltaTime;
        // Leaves a 0.16 s pause before the next card.
        if (age >= current.Duration) { current = null; gap = .16f; }
    }

    void OnGUI()
    {
        if (!Ending) DrawOverlay();
    }

    public void DrawEndingOverlay()
    {
        if (Ending) DrawOverlay();
    }

    void DrawOverlay()
    {
        // Draws only on Repaint, because Update owns all timing.
        if (Event.current.type != EventType.Repaint || Hidden || current == null) return;
        // Styles are rebuilt whenever the interface font changes.
        if (heading == null || heading.font != room.interfaceFont)
        {
            heading = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 24, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            label = new GUIStyle(heading) { fontSize = 27, fontStyle = FontStyle.Bold };
        }
        // The GUI matrix, color and depth are restored at the end so other GUI code is not
        // affected.
        var prev = GUI.matrix; var color = GUI.color; int depth = GUI.depth; GUI.depth = Ending ? -960 : -12;
        // Fits a 1920x1080 layout: a 2560x1080 screen gives min(1.33, 1) = 1.
        float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        if (Ending) scale *= 0.78f;
        
        // Fades in over 0.16 s and out over the last 0.45 s; an unlock at age 4.5 has alpha (4.8 -
        // 4.5) / 0.45 ≈ 0.67.
        float fade = Mathf.Min(Mathf.Clamp01(age / .16f), Mathf.Clamp01((current.Duration - age) / .45f));
        // A cubic ease-out over 0.30 s slides the card from 100 units right of its resting place,
        // 24 units in from the screen edge.
        float settle = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / .30f), 3f);
        bool compact = !current.unlock && !current.discovery;
        float width = compact ? 390 : 410;
        float height = compact ? 168 : current.unlock ? 445 : 326;
        GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width - (width + 24f) * scale + (1f - settle) * 100f * scale, Screen.height * .015f, 0), Quaternion.identity, Vector3.one * scale);
        GUI.color = new Color(1, 1, 1, fade);
        GUI.DrawTexture(new Rect(-25, -18, width + 50, height + 38), soot);
        Color tone = current.unlock ? new Color(.95f, .77f, .41f) : current.discovery ? new Color(.76f, .87f, .83f) : new Color(.95f, .88f, .69f);
        float lightAlpha = current.unlock ? .54f : .22f;
        GUI.color = new Color(tone.r, tone.g, tone.b, fade * lightAlpha);
        GUI.DrawTexture(new Rect(compact ? -5 : 20, compact ? -5 : -14, compact ? 172 : width - 40, compact ? 172 : height - 45), halo);
        // A restrained settling scale (original -> ~1.085 -> 1) and damped float make the rated craft feel alive.
        float pictureScale = 1f + .085f * Mathf.Exp(-age * 6f) * Mathf.Sin(Mathf.Clamp01(age / .24f) * Mathf.PI);
        var pictureRect = compact ? new Rect(4f, 2f, 154f, 154f) : current.unlock ? new Rect(36, 35, 338, 338) : new Rect(62, 24, 286, 225);
        // Bobs the picture ±3 units; size is then scaled about the bobbed center.
        pictureRect.center += Vector2.up * Mathf.Sin(age * 1.9f) * 3f;
        Vector2 center = pictureRect.center; pictureRect.size *= pictureScale; pictureRect.center = center;
        if (current.picture) { GUI.color = new Color(1, 1, 1, fade); GUI.DrawTexture(pictureRect, current.picture, ScaleMode.ScaleToFit, true); }
        // Cards with arguments use the formatting lookup, and the others use a plain lookup.
        string body = current.args == null ? ForgeLocalization.T(current.key) : ForgeLocalization.F(current.key, current.args);
        if (compact)
        {
            Text(new Rect(165, 24, 211, 122), body, label, tone, fade, 26);
        }
        else
        {
            float textY = current.unlock ? 354 : 240;
            GUI.color = new Color(tone.r, tone.g, tone.b, fade * .55f); GUI.DrawTexture(new Rect(58, textY, width - 116, 1), Texture2D.whiteTexture);
            Text(new Rect(20, textY + 8, width - 40, 34), body, heading, tone, fade, 23);
            // Falls back to the stored name when the name key has no translation.
            Text(new Rect(20, textY + 42, width - 40, 46), ForgeLocalization.T(current.nameKey, current.fallback), label, new Color(.97f, .93f, .83f), fade, 27);
        }
        GUI.matrix = prev; GUI.color = color; GUI.depth = depth;
    }

    static void Text(Rect r, string text, GUIStyle style, Color ink, float alpha, int size)
    {
        // Resets the shared style's size, then shrinks it one step at a time, down to 18, until
        // the text fits the rect height. It draws a black shadow offset 2 units, then the tinted
        // text.
        style.fontSize = size;
        while (style.fontSize > 18 && style.CalcHeight(new GUIContent(text), r.width) > r.height) style.fontSize--;
        GUI.color = new Color(0, 0, 0, alpha); GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
        GUI.color = new Color(ink.r, ink.g, ink.b, alpha); GUI.Label(r, text, style);
    }

    /// <summary>
    /// For the glow, alpha is (1 - d)^1.8, where d is 0 at the center and 1 at the edge midpoints,
    /// so corners are clear. For soot, alpha ramps up within a tenth of the size from each border,
    /// with Perlin noise varying it between 0.86 and 0.98.
    /// </summary>
    static Texture2D Backdrop(bool glow)
    {
        const int size = 128;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = glow ? "Warm relic spotlight" : "Soot receipt", wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float u = x / (size - 1f), v = y / (size - 1f);
                float alpha;
                if (glow) { float d = new Vector2((u - .5f) * 2, (v - .5f) * 2).magnitude; alpha = Mathf.Pow(Mathf.Clamp01(1 - d), 1.8f); }
                else alpha = Mathf.SmoothStep(0, 1, Mathf.Min(Mathf.Min(u, 1 - u), Mathf.Min(v, 1 - v)) * 10f) * (.86f + Mathf.PerlinNoise(x * .22f, y * .22f) * .12f);
                pixels[y * size + x] = glow ? new Color(1, 1, 1, alpha) : new Color(.035f, .026f, .016f, alpha);
            }
        // The second argument drops the CPU-side pixel copy once the texture is uploaded.
        texture.SetPixels(pixels); texture.Apply(false, true); return texture;
    }

    /// <summary>
    /// Empties both queues and hides the current card without a gap.
    /// </summary>
    public void Clear()
    {
        unlocks.Clear(); notices.Clear(); current = null; gap = 0f;
        if (voice) voice.Stop();
    }

    /// <summary>
    /// Unsubscribes both handlers and destroys the two textures this component created.
    /// </summary>
    void OnDestroy() { ForgeAchievements.Unlocked -= Enqueue; ForgeCodex.Discovered -= Discovery; if (halo) Destroy(halo); if (soot) Destroy(soot); }
}
