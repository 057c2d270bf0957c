/*
 * Creates one persistent frame-pacing object before the first scene loads. Every frame, and on
 * focus or pause changes, it sets the target frame rate from the user's setting, window focus and
 * the language menu, with VSync and background running turned off.
 */
using UnityEngine;
using System;

/// <summary>Application-level presentation cap: focus loss runs at 15 Hz and the
/// open menu at no more than 30 Hz.</summary>
[DefaultExecutionOrder(-1000)]
public sealed class ForgeFramePacing : MonoBehaviour
{
    /// <summary>
    /// Allowed frame-rate choices; Normalize treats any other value as 60, e.g. 75 becomes 60.
    /// </summary>
    public static readonly int[] Limits = { 30, 60, 90, 120, 144, 165, 240 };
    private static ForgeFramePacing instance;
    private int previousTarget;
    private int previousVSync;
    private bool previousBackground;
    public static int Normalize(int value) { return Array.IndexOf(Limits, value) < 0 ? 60 : value; }
    /// <summary>
    /// Unfocused always runs at 15; an open menu caps at 30, so 144 becomes 30 there.
    /// </summary>
    public static int Target(int requested, bool focused, bool menu) { if (!focused) return 15; return menu ? Mathf.Min(30, Normalize(requested)) : Normalize(requested); }
    /// <summary>
    /// Clears the static before scenes load, so a play session without a domain reload starts with
    /// no stale instance.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetStatics() { instance = null; }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Boot() { if (instance) return; var go = new GameObject("Frame pacing"); DontDestroyOnLoad(go); go.AddComponent<ForgeFramePacing>(); }
    private void Awake(){ instance=this; previousTarget=Application.targetFrameRate; previousVSync=QualitySettings.vSyncCount; previousBackground=Application.runInBackground; Apply(); }
    public static void Refresh(){ if(instance) instance.Apply(); }
    private void Apply()
    { if (!enabled) return;
      // VSync is turned off because while it is on, targetFrameRate is ignored.
      if (QualitySettings.vSyncCount != 0) QualitySettings.vSyncCount = 0;
      if (Application.runInBackground) Application.runInBackground = false;
      int target = Target(ForgeUserSettings.Data.frameRate, Application.isFocused, ForgeLanguageMenu.IsOpen);
      if (Application.targetFrameRate != target) Application.targetFrameRate = target; }
    private void Update() { Apply(); }
    private void OnApplicationFocus(bool focused) { Apply(); }
    private void OnApplicationPause(bool paused) { Apply(); }
    /// <summary>
    /// Saved settings are restored only in the editor, so leaving play mode does not keep the
    /// game's caps.
    /// </summary>
    private void OnDestroy(){ if(instance==this){ instance=null; if(Application.isEditor){ Application.targetFrameRate=previousTarget; QualitySettings.vSyncCount=previousVSync; Application.runInBackground=previousBackground; } } }
}
