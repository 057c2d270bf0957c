// A stand-in for the Steam client API, not Steamworks.NET: no Steam client here, so SteamAPI.Init fails unless
// FORGE_STEAM_CLIENT=1 says one is present; then achievements live in a JSON file (FORGE_STEAM_DIR, else
// LocalApplicationData/ForgeTax/steam) between runs, StoreStats writes it and RunCallbacks reports UserStatsStored_t.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Steamworks
{
    public enum EResult { k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2, k_EResultIOFailure = 15 }

    public struct AppId_t { public uint m_AppId; public AppId_t(uint value) { m_AppId = value; } }

    public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }

    public static class SteamAPI
    {
        internal static bool running;
        internal static uint appId;
        internal static HashSet<string> achieved = new();
        internal static readonly Queue<object> pending = new();
        internal static readonly Dictionary<Type, List<Delegate>> listeners = new();

        internal static string Folder => Environment.GetEnvironmentVariable("FORGE_STEAM_DIR") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ForgeTax", "steam");
        internal static string File_ => Path.Combine(Folder, "achievements.json");

        public static bool Init()
        {
            if (Environment.GetEnvironmentVariable("FORGE_STEAM_CLIENT") != "1") return false;
            appId = uint.TryParse(Environment.GetEnvironmentVariable("FORGE_STEAM_APPID"), out var id) ? id : 0;
            try { achieved = File.Exists(File_) ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(File_)) ?? Array.Empty<string>()) : new HashSet<string>(); }
            catch (Exception) { achieved = new HashSet<string>(); }
            pending.Clear();
            return running = true;
        }
        public static void Shutdown() { running = false; pending.Clear(); }
        public static bool IsSteamRunning() => Environment.GetEnvironmentVariable("FORGE_STEAM_CLIENT") == "1";
        public static void RunCallbacks()
        {
            while (running && pending.Count > 0)
            {
                var value = pending.Dequeue();
                if (listeners.TryGetValue(value.GetType(), out var list))
                    foreach (var d in list.ToArray()) d.DynamicInvoke(value);
            }
        }
    }

    public static class SteamUserStats
    {
        /// <summary>
        /// Any non-empty name counts as an existing achievement here. Steam instead makes
        /// GetAchievement and SetAchievement return false for a name that is not an achievement of
        /// the app.
        /// </summary>
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = SteamAPI.running && SteamAPI.achieved.Contains(pchName);
            return SteamAPI.running && !string.IsNullOrEmpty(pchName);
        }
        public static bool SetAchievement(string pchName)
        {
            if (!SteamAPI.running || string.IsNullOrEmpty(pchName)) return false;
            SteamAPI.achieved.Add(pchName); return true;
        }
        public static bool StoreStats()
        {
            if (!SteamAPI.running) return false;
            var result = EResult.k_EResultOK;
            try { Directory.CreateDirectory(SteamAPI.Folder); File.WriteAllText(SteamAPI.File_, JsonSerializer.Serialize(SteamAPI.achieved.OrderBy(a => a, StringComparer.Ordinal).ToArray())); }
            catch (Exception) { result = EResult.k_EResultIOFailure; }
            SteamAPI.pending.Enqueue(new UserStatsStored_t { m_nGameID = SteamAPI.appId, m_eResult = result });
            return true;
        }
    }

    public static class SteamUtils
    {
        /// <summary>
        /// Without a FORGE_STEAM_APPID that parses as a number, the app id is 0, whereas Steam
        /// reports the id of the running game.
        /// </summary>
        public static AppId_t GetAppID() => new AppId_t(SteamAPI.appId);
    }

    public static class SteamApps
    {
        /// <summary>
        /// Without FORGE_STEAM_LANGUAGE this gives "english", while Steam gives the language the
        /// user picked for the game in the client.
        /// </summary>
        public static string GetCurrentGameLanguage() => Environment.GetEnvironmentVariable("FORGE_STEAM_LANGUAGE") is { Length: > 0 } l ? l : "english";
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        readonly DispatchDelegate func;
        Callback(DispatchDelegate func) { this.func = func; }
        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T>(func);
            if (!SteamAPI.listeners.TryGetValue(typeof(T), out var list)) SteamAPI.listeners[typeof(T)] = list = new List<Delegate>();
            list.Add(func);
            return c;
        }
        public void Dispose() { if (SteamAPI.listeners.TryGetValue(typeof(T), out var list)) list.Remove(func); }
    }
}
