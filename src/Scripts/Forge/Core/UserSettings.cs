/*
 * Keeps the player's preferences in a static cache that is filled on first access from the save
 * store under "settings", or from defaults when nothing is stored. Values are clamped into range
 * before they are saved or applied. Apply pushes the volumes to the audio listener and to two
 * static gain fields, and ApplyDisplay pushes the resolution to the screen. ForgeSettingsRuntime
 * runs both on Awake, then four times a second attaches a ForgeAudioGain to every AudioSource that
 * lacks one.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class ForgeSettingsData
{
    public bool invertY;
    public int mode;                 // 0 = borderless, 1 = windowed
    public bool displayChosen;       // set once a display shape has been picked
    public int anonymousLogs;
    public float master = 1f;
    public float effects = 1f;
    public float furnace = 1f;
    public float sensitivity = 1f;
    public int width = 1920;
    public int height = 1080;
    public int frameRate = 60;
}

public static class ForgeUserSettings
{
    static ForgeSettingsData data;
    /// <summary>
    /// Loads at most once per cache lifetime. A fresh default object is only persisted once Save
    /// runs.
    /// </summary>
    public static ForgeSettingsData Data { get { return data ?? (data = ForgeSaveStore.Read<ForgeSettingsData>("settings") ?? new ForgeSettingsData()); } }

    /// <summary>
    /// Clamps first so out-of-range values are never written, and returns the store's write result.
    /// </summary>
    public static bool Save() { Clamp(); return ForgeSaveStore.Write("settings", Data); }
    /// <summary>
    /// Clearing the cache makes Apply's first read of Data load from storage again.
    /// </summary>
    public static void Reload() { data = null; Apply(); }
    public static void Clamp()
    {
        Data.master = Mathf.Clamp01(Data.master);
        Data.effects = Mathf.Clamp01(Data.effects);
        Data.furnace = Mathf.Clamp01(Data.furnace);
        // Sensitivity 5 becomes 3, and 0 becomes 0.15.
        Data.sensitivity = Mathf.Clamp(Data.sensitivity, .15f, 3f);
        Data.mode = Mathf.Clamp(Data.mode, 0, 1);
        Data.width = Mathf.Clamp(Data.width, 640, 7680);
        Data.height = Mathf.Clamp(Data.height, 480, 4320);
        Data.frameRate = ForgeFramePacing.Normalize(Data.frameRate);
    }
    public static void Apply()
    {
        Clamp();
        AudioListener.volume = Data.master;
        EffectsGain = Data.effects;
        FurnaceGain = Data.furnace;
    }
    public static void ApplyDisplay()
    {
        Clamp();
        // Until a display shape has been picked, the current screen mode is left untouched.
        if (!Data.displayChosen) return;
        Screen.SetResolution(Data.width, Data.height, Data.mode == 0 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
    public static void Defaults()
    {
        // Only the volumes, sensitivity and invertY are reset; display fields, frameRate and
        // anonymousLogs keep their values.
        Data.master = Data.effects = Data.furnace = Data.sensitivity = 1f;
        Data.invertY = false;
        Apply();
        Save();
    }
    // Domain reload disabled for editor play: the static cache must not survive play sessions.
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { data = null; EffectsGain = 1f; FurnaceGain = 1f; }

    /// <summary>
    /// Both gains start at 1, and Reset sets them back to 1 at the start of every play session.
    /// </summary>
    public static volatile float EffectsGain = 1f;
    public static volatile float FurnaceGain = 1f;
}

[DefaultExecutionOrder(-600)] // apply saved preferences before any scene's first sound
public sealed class ForgeSettingsRuntime : MonoBehaviour
{
    float nextScan;
    void Awake() { ForgeUserSettings.Apply(); ForgeUserSettings.ApplyDisplay(); }
    void Update()
    {
        // Uses unscaled time so the scan keeps running when timeScale is zero.
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + .25f;
        // Inactive objects are included, so disabled sources get their gain before they are
        // enabled.
        foreach (var source in FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (!source.GetComponent<ForgeAudioGain>())
            {
                var gain = source.gameObject.AddComponent<ForgeAudioGain>();
                // The furnace gain is chosen only by an exact match on the GameObject name.
                gain.furnace = source.name == "Furnace ambience volume";
            }
    }
}
