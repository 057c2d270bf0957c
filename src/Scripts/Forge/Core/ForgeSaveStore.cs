using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Per-user JSON files (settings, codex, achievements, tutorial, language, the run) under Root.
/// A write lands whole or not at all: temp file, then an atomic replace.
/// </summary>
public static class ForgeSaveStore
{
    /// <summary>Tests point the store at their own folder.</summary>
    public static string TestRoot;
    public static string Root => string.IsNullOrEmpty(TestRoot) ? Application.persistentDataPath : TestRoot;
    static readonly object gate = new object(), io = new object();
    static readonly Dictionary<string, string> errors = new Dictionary<string, string>();
    static Task deferred = Task.CompletedTask;

    /// <summary>Why a file failed its latest write; null once every file has been written again.</summary>
    public static string LastError { get { lock (gate) return errors.Values.FirstOrDefault(); } }
    public static bool DeferredBusy { get { lock (gate) return !deferred.IsCompleted; } }
    public static string PathOf(string key) => Path.Combine(Root, key + ".json");

    public static T Read<T>(string key) where T : class
    {
        try { string path = PathOf(key); return File.Exists(path) ? JsonUtility.FromJson<T>(File.ReadAllText(path)) : null; }
        catch (Exception) { return null; } // unreadable file: start over, the next write replaces it
    }
    public static bool Write(string key, object value) { FlushDeferred(); return Store(PathOf(key), JsonUtility.ToJson(value, true)); }
    /// <summary>Serialized now, written in the background; done(ok) runs on that background thread.</summary>
    public static void WriteDeferred(string key, object value, Action<bool> done = null)
    {
        string path = PathOf(key), json = JsonUtility.ToJson(value, true);
        lock (gate) deferred = deferred.ContinueWith(_ => { bool ok = Store(path, json); try { done?.Invoke(ok); } catch (Exception e) { Debug.LogException(e); } }, TaskScheduler.Default);
    }
    public static void FlushDeferred() { Task pending; lock (gate) pending = deferred; pending.Wait(); }

    static bool Store(string path, string json)
    {
        string temp = path + ".tmp";
        try
        {
            lock (io) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(temp, json); File.Move(temp, path, true); }
            lock (gate) errors.Remove(path);
            return true;
        }
        catch (Exception e)
        {
            lock (gate) errors[path] = e.Message;
            try { File.Delete(temp); } catch (Exception) { }
            return false;
        }
    }
}
