/*
 * Mirrors locally earned achievements to Steam and pulls achievements held on Steam back into
 * local progress. Outside the editor and test runs, Start tries to initialize Steam and retries
 * every 30 seconds while that fails; a mismatched app ID shuts Steam down and disables the
 * component. Once connected, Update pumps callbacks and every 15 seconds merges achievement state
 * both ways, then requests an upload while one is pending. OnStored clears the pending flag on
 * success, and Status carries a readable summary throughout.
 */
using System;
using Steamworks;
using UnityEngine;
public sealed class ForgeSteamAchievements : MonoBehaviour {
    public const uint AppId = 0; // Steam AppID placeholder
    bool initialized, storing, pendingUpload;
    float nextAttempt, storeDeadline;
    public string Status { get; private set; } = "Local only";
    Callback<UserStatsStored_t> stored;
    void Start() {
        // Disabled in the editor and when a test save root is set, so neither touches Steam.
        if (Application.isEditor || !string.IsNullOrEmpty(ForgeSaveStore.TestRoot)) { enabled = false; return; }
        TryInitialize();
    }
    void TryInitialize() {
        nextAttempt = Time.realtimeSinceStartup + 30;
        try {
            if (!SteamAPI.Init()) { Status = "Steam unavailable; local progress retained"; return; }
            if (SteamUtils.GetAppID().m_AppId != AppId) { SteamAPI.Shutdown(); Status = "Wrong Steam AppID; sync disabled"; enabled = false; return; }
            // Achievements already earned locally are queued for upload on the first sync.
            initialized = true; pendingUpload = ForgeAchievements.Progress.earned.Count > 0;
            ForgeLocalization.ApplySteamLanguage(SteamApps.GetCurrentGameLanguage());
            stored = Callback<UserStatsStored_t>.Create(OnStored);
            Status = "Connected"; nextAttempt = 0;
        } catch (DllNotFoundException) { Status = "Steam native library missing; local progress retained"; enabled = false; }
        catch (Exception error) { Status = "Steam unavailable: " + error.GetType().Name; }
    }
    void Update() {
        float now = Time.realtimeSinceStartup;
        if (!initialized) { if (now >= nextAttempt) TryInitialize(); return; }
        SteamAPI.RunCallbacks();
        // While an upload is in flight, syncing waits up to 20 seconds for OnStored before trying
        // again.
        if (storing && now < storeDeadline) return;
        if (now < nextAttempt) return;
        nextAttempt = now + 15; storing = false;
        bool mutated = false;
        foreach (var definition in ForgeAchievements.Definitions) {
            bool current;
            if (!SteamUserStats.GetAchievement(definition.id, out current)) {
                Status = "Waiting for published achievement schema"; continue;
            }
            // Achievements held on Steam are earned locally with false passed; ones held only
            // locally are set on Steam and count as a mutation.
            if (current) ForgeAchievements.Earn(definition.id, false);
            else if (ForgeAchievements.Has(definition.id) && SteamUserStats.SetAchievement(definition.id)) mutated = true;
        }
        pendingUpload |= mutated;
        if (pendingUpload) { storing = SteamUserStats.StoreStats(); storeDeadline = now + 20; Status = storing ? "Uploading achievements" : "Upload pending"; }
        ForgeAchievements.Flush();
    }
    void OnStored(UserStatsStored_t value) {
        if (value.m_nGameID != AppId) return;
        storing = false; Status = value.m_eResult == EResult.k_EResultOK ? "Synchronized" : "Upload pending: " + value.m_eResult;
        // The next sync is scheduled 15 seconds out whatever the result; a failed upload leaves
        // pendingUpload set, so it is retried.
        if (value.m_eResult == EResult.k_EResultOK) pendingUpload = false; nextAttempt = Time.realtimeSinceStartup + 15;
    }
    /// <summary>
    /// Flushes local progress first, and shuts Steam down only if initialization succeeded.
    /// </summary>
    void OnDestroy() { ForgeAchievements.Flush(); stored?.Dispose(); if (initialized) SteamAPI.Shutdown(); }
}
