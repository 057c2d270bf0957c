// Part of the headless stand-in for Unity's engine (not Unity): JsonUtility with Unity's field rules, carried by Newtonsoft.Json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        });

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null || obj is Object o && !o) return "";
            var text = new StringWriter();
            using (var w = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                lock (serializer) serializer.Serialize(w, obj);
            return text.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            try { lock (serializer) return serializer.Deserialize(new JsonTextReader(new StringReader(json)), type); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            try { lock (serializer) serializer.Populate(new JsonTextReader(new StringReader(json)), objectToOverwrite); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    // Unity's rules: instance fields that are public or [SerializeField], not [NonSerialized], not readonly, of a serializable type;
    // no properties; engine base classes (Object, MonoBehaviour, ScriptableObject...) contribute nothing.
    sealed class UnityFieldResolver : DefaultContractResolver
    {
        static readonly Assembly engine = typeof(Object).Assembly, core = typeof(object).Assembly;
        static readonly ConcurrentDictionary<Type, bool> recursive = new();

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool Plain(Type t) => t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(string) || t.IsEnum;

        static bool Serializable(Type t, bool inner = false)
        {
            if (Plain(t)) return true;
            if (t.IsArray) return !inner && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (IsList(t)) return !inner && Serializable(t.GetGenericArguments()[0], true);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.ContainsGenericParameters || t.Assembly == core) return false;
            return t.Assembly == engine && t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var x = t; x != null && x != typeof(object) && x != typeof(ValueType) && !(x.Assembly == engine && typeof(Object).IsAssignableFrom(x)); x = x.BaseType)
                chain.Insert(0, x);
            var seen = new HashSet<string>();
            foreach (var x in chain)
                foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType) && seen.Add(f.Name))
                        yield return f;
        }

        static object Create(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // a class that can reach itself through class fields is left null (Unity stops at depth 10)
        static bool Recursive(Type t) => recursive.GetOrAdd(t, s =>
        {
            var seen = new HashSet<Type>(); var todo = new Stack<Type>(); todo.Push(s);
            while (todo.Count > 0)
                foreach (var f in Fields(todo.Pop()))
                {
                    var ft = f.FieldType;
                    if (ft.IsValueType || Plain(ft) || ft.IsArray || IsList(ft)) continue;
                    if (ft == s) return true;
                    if (seen.Add(ft)) todo.Push(ft);
                }
            return false;
        });

        static object Blank(Type t) => t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0)
            : t.IsValueType || Recursive(t) ? null : Create(t);

        sealed class Filled : IValueProvider
        {
            readonly IValueProvider inner; readonly Type type;
            public Filled(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) => inner.SetValue(target, value);
            public object GetValue(object target) => inner.GetValue(target) ?? Blank(type);
        }

        protected override JsonContract CreateContract(Type t)
        {
            // Arrays, Lists, primitives and core types take Newtonsoft's default contract even at
            // the root, so in this stub ToJson writes an array as a JSON array and FromJson reads
            // one. Unity accepts only an object at the root: it writes "{}" for an array and
            // throws ArgumentException when asked to read one.
            if (Plain(t) || t.IsArray || IsList(t) || t == typeof(object) || t.Assembly == core) return base.CreateContract(t);
            var c = CreateObjectContract(t);
            if (!t.IsValueType) { c.DefaultCreator = () => Create(t); c.DefaultCreatorNonPublic = false; }
            return c;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization) =>
            Fields(type).Select(f =>
            {
                var p = base.CreateProperty(f, MemberSerialization.Fields);
                p.PropertyName = f.Name; p.Readable = p.Writable = true; p.Ignored = false;
                p.ShouldSerialize = null; p.ShouldDeserialize = null; p.DefaultValueHandling = DefaultValueHandling.Include;
                p.ValueProvider = new Filled(p.ValueProvider, f.FieldType);
                return p;
            }).ToList();
    }
}
