// Part of the headless stand-in for Unity's engine (not Unity): Resources reads a registry the host fills, then JSON/text files under Resources.Root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        string content = ""; byte[] raw;
        public TextAsset() { }
        public TextAsset(string text) { content = text ?? ""; }
        internal TextAsset(string text, byte[] bytes) { content = text ?? ""; raw = bytes; }
        public string text => content;
        public byte[] bytes => raw ?? Encoding.UTF8.GetBytes(content);
        public override string ToString() => content;
    }

    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> registry = new(StringComparer.Ordinal);
        static readonly Dictionary<(string, string, Type), Object> loaded = new();
        public static string Root = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources");

        static string Key(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        /// <summary>Host side: make an asset loadable at a Resources path (the latest registration that fits the requested type wins).</summary>
        public static void Register(string path, Object asset)
        {
            if (!registry.TryGetValue(Key(path), out var list)) registry[Key(path)] = list = new List<Object>();
            list.Add(asset);
        }

        /// <summary>Host side: blank placeholder art for a path that holds none (null when the host has none of that kind).</summary>
        public static Func<string, Type, Object> Placeholder;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            string key = Key(path);
            if (registry.TryGetValue(key, out var list))
                for (int i = list.Count - 1; i >= 0; i--)
                    if (list[i] && type.IsInstanceOfType(list[i])) return list[i];
            if (loaded.TryGetValue((Root, key, type), out var cached) && cached) return cached;
            var asset = FromFile(key, type) ?? Placeholder?.Invoke(key, type);
            if (asset) loaded[(Root, key, type)] = asset;
            return asset;
        }

        static Object FromFile(string key, Type type)
        {
            bool text = type.IsAssignableFrom(typeof(TextAsset)), scriptable = typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract;
            if (!text && !scriptable || key.Length == 0) return null;
            foreach (var ext in new[] { ".json", ".txt", ".bytes" })
            {
                string file = Path.Combine(Root, key + ext);
                if (!File.Exists(file)) continue;
                string name = Path.GetFileName(key);
                if (text) { var bytes = File.ReadAllBytes(file); return new TextAsset(File.ReadAllText(file), bytes) { name = name }; }
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                so.name = name;
                return so;
            }
            return null;
        }
    }
}
