/*
 * Loads language packs from Resources as JSON on first use and caches each one with a key-to-text
 * table per language code. T and F resolve text through a chain of fallbacks. The current language
 * is resolved once from the saved choice, or else the Korean original. SetLanguage and
 * ApplySteamLanguage change it and raise Changed so listeners can restyle. A pack that fails to
 * load is cached as null with an empty table, so it is not looked up again. Reset clears all
 * static state at subsystem registration, so nothing carries over between play sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Language packs: Resources/Forge/Localization/&lt;code&gt;.json, one ForgeLanguagePack each.
/// Korean is the original; a key missing from the chosen pack falls back to the caller's text, then English, then Korean.
/// </summary>
public static class ForgeLocalization
{
    /// <summary>
    /// Folder plus a code gives the Resources path. SaveName is the ForgeSaveStore key for the
    /// player's explicit language choice.
    /// </summary>
    const string Folder = "Forge/Localization/", Original = "ko", SaveName = "language";
    /// <summary>
    /// Only these codes appear in Languages. A code mapped from a Steam name can still be selected
    /// if its pack asset exists.
    /// </summary>
    static readonly string[] Shipped = { "ko", "en" };
    static readonly Dictionary<string, ForgeLanguagePack> packs = new Dictionary<string, ForgeLanguagePack>();
    /// <summary>
    /// Every code that Pack has seen gets an entry here, even an empty one, which Text relies on
    /// when it indexes directly.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> texts = new Dictionary<string, Dictionary<string, string>>();
    static List<ForgeLanguageInfo> languages; static string code; static Font universal; static bool fontLoaded;
    // Steam's API language names; anything without a pack of its own reads English.
    static readonly Dictionary<string, string> steam = new Dictionary<string, string> {
        { "koreana", "ko" }, { "english", "en" }, { "japanese", "ja" }, { "schinese", "zh-Hans" }, { "tchinese", "zh-Hant" },
        { "german", "de" }, { "french", "fr" }, { "spanish", "es" }, { "latam", "es-419" }, { "brazilian", "pt-BR" },
        { "portuguese", "pt" }, { "russian", "ru" }, { "italian", "it" }, { "polish", "pl" }, { "turkish", "tr" } };

    public static event Action Changed;
    /// <summary>
    /// Built once, on first read. Codes whose pack fails to load are left out.
    /// </summary>
    public static IReadOnlyList<ForgeLanguageInfo> Languages => languages ??= Shipped.Where(c => Pack(c) != null)
        .Select(c => new ForgeLanguageInfo { code = c, nativeName = Pack(c).nativeName }).ToList();
    /// <summary>
    /// Resolved once: the saved code if its pack loads, otherwise "ko". After that, only
    /// SetLanguage or Reset change it.
    /// </summary>
    public static string LanguageCode => code ??= Saved?.code is string c && Pack(c) != null ? c : Original;
    public static bool IsEnglish => LanguageCode == "en";
    // Hangul packs more sound into a letter, so its lines reveal slower.
    public static float DialogueCharactersPerSecond => LanguageCode == "ko" ? 9f : 16f;
    /// <summary>
    /// fontLoaded lets a missing font asset be cached as null instead of being loaded again on
    /// every read.
    /// </summary>
    public static Font UniversalFont { get { if (!fontLoaded) { universal = Resources.Load<Font>("Forge/Fonts/Universal"); fontLoaded = true; } return universal; } }

    /// <summary>
    /// Example: with "ja" chosen and the key absent from ja.json, the caller's fallback wins if
    /// given; otherwise English, then Korean, and finally the key itself.
    /// </summary>
    public static string T(string key, string fallback = null) => Text(LanguageCode, key) ?? fallback ?? Text("en", key) ?? Text(Original, key) ?? key;
    /// <summary>
    /// Invariant culture keeps numbers in the arguments free of the system locale's separators.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, T(key), args);

    public static void SetLanguage(string next, bool remember = false)
    {
        if (Pack(next) == null) return;
        // Saving comes before the equality check, so re-choosing the current language still
        // records an explicit choice that ApplySteamLanguage will respect.
        if (remember) ForgeSaveStore.Write(SaveName, new ForgeLanguageInfo { code = next, nativeName = Pack(next).nativeName });
        if (next == LanguageCode) return;
        code = next; Changed?.Invoke();
    }
    /// <summary>Steam's game language, unless the player has chosen one in the menu.</summary>
    public static void ApplySteamLanguage(string name)
    {
        if (Saved != null || string.IsNullOrEmpty(name)) return;
        // Example: "Japanese" lowercases to "japanese" and maps to "ja". Without ja.json, or for
        // an unmapped name, the result is "en". Nothing is remembered, so the save stays empty.
        SetLanguage(steam.TryGetValue(name.ToLowerInvariant(), out var c) && Pack(c) != null ? c : "en");
    }
    /// <summary>The key whose Korean text is this scene label, or null.</summary>
    public static string KeyForKorean(string korean)
    {
        var pack = Pack(Original);
        // Linear scan over the Korean entries. If two keys share the same Korean text, the first
        // one wins.
        if (pack?.entries != null) foreach (var e in pack.entries) if (e.text == korean) return e.key;
        return null;
    }

    /// <summary>
    /// Reads the save store on every access; the result is not cached.
    /// </summary>
    static ForgeLanguageInfo Saved => ForgeSaveStore.Read<ForgeLanguageInfo>(SaveName);
    /// <summary>
    /// Calling Pack first guarantees that texts[language] exists before it is indexed.
    /// </summary>
    static string Text(string language, string key) => Pack(language) != null && texts[language].TryGetValue(key, out var text) ? text : null;
    static ForgeLanguagePack Pack(string language)
    {
        if (string.IsNullOrEmpty(language)) return null;
        if (packs.TryGetValue(language, out var pack)) return pack;
        var asset = Resources.Load<TextAsset>(Folder + language);
        // A missing asset leaves pack null. It is still cached, along with an empty table.
        pack = asset ? JsonUtility.FromJson<ForgeLanguagePack>(asset.text) : null;
        var table = new Dictionary<string, string>();
        // A duplicate key keeps the later entry's text.
        if (pack?.entries != null) foreach (var e in pack.entries) table[e.key] = e.text;
        texts[language] = table; return packs[language] = pack;
    }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { packs.Clear(); texts.Clear(); languages = null; code = null; universal = null; fontLoaded = false; Changed = null; }
}
