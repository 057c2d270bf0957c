// Part of the headless stand-in for Unity's engine (not Unity): the player loop, coroutines, time, scenes, attributes, cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - PlayerLoop.levelStart;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1;
        public static float fixedDeltaTime { get; set; } = .02f;
        /// <summary>
        /// Returns deltaTime unchanged, whereas Unity averages deltaTime over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3;
        /// <summary>
        /// Returns the sum of the dt values passed to Step, not wall-clock time as Unity does, so
        /// it stops advancing between steps.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool isQuitting { get; internal set; }
        public static string persistentDataPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ForgeTax");
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// A fixed string, whereas Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0";
        public static string productName => "Forge Tax";
        public static event Action quitting;
        /// <summary>
        /// Only raises the quitting event and OnApplicationQuit; unlike Unity, it does not end the
        /// application, so the host's loop keeps calling Step until it stops on its own.
        /// </summary>
        public static void Quit() { if (isQuitting) return; isQuitting = true; quitting?.Invoke(); foreach (var m in PlayerLoop.Behaviours) PlayerLoop.Call(m, "OnApplicationQuit"); }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to the process's standard error. The overloads that take a context object ignore
        /// it, whereas Unity uses it to link the message to that object.
        /// </summary>
        public static void Log(object m) => Console.Error.WriteLine(m);
        public static void Log(object m, Object context) => Log(m);
        public static void LogWarning(object m) => Console.Error.WriteLine("warning: " + m);
        public static void LogWarning(object m, Object context) => LogWarning(m);
        public static void LogError(object m) => Console.Error.WriteLine("error: " + m);
        public static void LogError(object m, Object context) => LogError(m);
        public static void LogException(Exception e) => Console.Error.WriteLine("exception: " + e);
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void Assert(bool c, object m = null) { if (!c) LogError("Assertion failed " + m); }
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) => seconds = s; }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected internal set; }
        public float progress { get; protected internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        event Action<AsyncOperation> done;
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else done += value; } remove => done -= value; }
        protected internal void Complete() { isDone = true; progress = 1; var d = done; done = null; d?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        internal bool done;
        object waiting;
        float waitUntil = -1;
        internal bool endOfFrame;
        internal Coroutine(MonoBehaviour owner, IEnumerator e) { this.owner = owner; stack.Push(e); }
        internal bool Has(IEnumerator e) => stack.Contains(e);
        bool Blocked()
        {
            if (waitUntil >= 0) { if (Time.time < waitUntil) return true; waitUntil = -1; }
            switch (waiting)
            {
                case Coroutine c when !c.done: return true;
                case AsyncOperation a when !a.isDone: return true;
            }
            waiting = null;
            return false;
        }
        // runs until the next yield that waits; returns when suspended or finished
        internal void Advance(bool atEndOfFrame = false)
        {
            if (done || Blocked()) return;
            if (endOfFrame && !atEndOfFrame) return;
            endOfFrame = false;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w: waitUntil = Time.time + w.seconds; return;
                    case WaitForEndOfFrame: endOfFrame = true; return;
                    case Coroutine c: waiting = c; if (Blocked()) return; continue;
                    case AsyncOperation a: waiting = a; if (Blocked()) return; continue;
                    case IEnumerator e: stack.Push(e); continue;
                    default: return;
                }
            }
            Finish();
        }
        void Finish() { done = true; owner?.routines.Remove(this); }
    }

    /// <summary>The frame loop: the host calls Step once a frame.</summary>
    public static class PlayerLoop
    {
        internal static float levelStart;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static readonly List<(Object o, float at)> doomed = new();
        static long order;
        static readonly Dictionary<Behaviour, long> created = new();

        internal static MethodInfo Find(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(i => i.Name == name && i.GetParameters().Length <= 1);
            return methods[(t, name)] = m;
        }
        internal static object Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var r = m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (r is IEnumerator e && target is MonoBehaviour mb && (name == "Start" || name == "OnEnable" || name == "Awake")) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); return null; }
        }
        internal static void EnsureAwake(Behaviour b)
        {
            if (b.awoken || !b) return;
            b.awoken = true; created[b] = order++;
            Call(b, "Awake");
        }
        static readonly Dictionary<Type, int> orders = new();
        static int ExecutionOrder(Type t) => orders.TryGetValue(t, out var o) ? o : orders[t] = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static List<Behaviour> Live() => GameObject.all.ToArray().Where(g => g && g.activeInHierarchy)
            .SelectMany(g => g.components.ToArray()).OfType<Behaviour>().Where(b => b && b.enabled && b.awoken)
            .OrderBy(b => ExecutionOrder(b.GetType())).ThenBy(b => created.TryGetValue(b, out var o) ? o : 0).ToList();

        public static IEnumerable<MonoBehaviour> Behaviours => Live().OfType<MonoBehaviour>();

        /// <summary>Runs one frame of dt seconds (scaled by Time.timeScale).</summary>
        public static void Step(float dt)
        {
            // Unlike Unity, deltaTime is not capped at maximumDeltaTime. Step also never calls
            // FixedUpdate, which Unity runs on a fixedDeltaTime timestep.
            Time.unscaledDeltaTime = dt; Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt; Time.time += Time.deltaTime; Time.frameCount++;
            InputFeed.NextFrame();
            var live = Live(); var monos = live.OfType<MonoBehaviour>().ToList();
            foreach (var b in live) if (!b.started && b.LiveNow) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (b.LiveNow) Call(b, "Update");
            foreach (var m in monos) { m.RunInvokes(); foreach (var c in m.routines.ToArray()) if (m.LiveNow || m.gameObject.activeInHierarchy) c.Advance(); }
            foreach (var b in live) if (b.LiveNow) Call(b, "LateUpdate");
            var gui = monos.Where(m => Find(m.GetType(), "OnGUI") != null).ToList();
            foreach (var e in GUIHost.FrameEvents())
            {
                GUIHost.BeginPass(e);
                bool draw = e.type == EventType.Repaint || e.type == EventType.Layout;
                foreach (var m in draw ? gui.OrderByDescending(GUIDepth.Of) : gui.OrderBy(GUIDepth.Of)) if (m.LiveNow) { GUIDepth.Current = m; GUIDepth.first = true; Call(m, "OnGUI"); }
                GUIHost.EndPass();
            }
            foreach (var m in monos) foreach (var c in m.routines.ToArray()) if (c.endOfFrame) c.Advance(true);
            ProcessDestroys();
        }

        internal static void ScheduleDestroy(Object o, float delay) => doomed.Add((o, Time.time + delay));
        static void ProcessDestroys()
        {
            var now = doomed.Where(d => d.at <= Time.time).ToList();
            doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var (o, _) in now) if (o) DestroyNow(o);
        }
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var t in go.GetComponentsInChildren<Transform>(true).Reverse()) Kill(t.gameObject);
                go.transform.Detach();
            }
            else if (o is Component c && o is not Transform)
            {
                if (c is Behaviour b && b.LiveNow) Call(b, "OnDisable");
                if (c is MonoBehaviour m) m.StopAllCoroutines();
                if (c is Behaviour b2 && b2.awoken) Call(b2, "OnDestroy");
                c.destroyed = true; c.gameObject.components.Remove(c);
            }
            else { Call(o, "OnDisable"); Call(o, "OnDestroy"); o.destroyed = true; }
        }
        static void Kill(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is Behaviour b && b.LiveNow) Call(b, "OnDisable");
                if (c is MonoBehaviour m) m.StopAllCoroutines();
            }
            foreach (var c in go.components.ToArray()) { if (c is Behaviour b && b.awoken) Call(b, "OnDestroy"); c.destroyed = true; }
            go.destroyed = true; GameObject.all.Remove(go);
        }

        /// <summary>Destroys every object not kept with DontDestroyOnLoad (scene unload).</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.all.ToArray()) if (go && go.transform.parent == null && !go.keep) DestroyNow(go);
            levelStart = Time.time;
        }

        /// <summary>Runs [RuntimeInitializeOnLoadMethod] methods of the given assemblies of one load type.</summary>
        public static void RunInitializers(RuntimeInitializeLoadType type, params Assembly[] assemblies)
        {
            if (type == RuntimeInitializeLoadType.SubsystemRegistration) Application.isQuitting = false;
            foreach (var a in assemblies)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } r && r.loadType == type && !m.ContainsGenericParameters) m.Invoke(null, null);
        }
    }

    static class GUIDepth
    {
        internal static MonoBehaviour Current;
        internal static bool first;
        static readonly Dictionary<MonoBehaviour, int> depths = new();
        internal static int Of(MonoBehaviour m) => depths.TryGetValue(m, out var d) ? d : 0;
        // the first depth a behaviour sets in its OnGUI is its layer (the callers restore the old value on the way out)
        internal static void Set(int d) { if (Current && first) depths[Current] = d; first = false; }
    }

    // Instantiate: clones a GameObject hierarchy (or any object), copying serialized fields and re-pointing references inside the clone.
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                var map0 = new Dictionary<object, object> { [original] = copy };
                CopyFields(original, copy, map0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>();
            var root = Build(go, map);
            foreach (var (o, c) in map.ToList()) if (o is Component oc && oc is not Transform) CopyFields(o, c, map);
            var rt = root.transform;
            rt.localPosition = go.transform.localPosition; rt.localRotation = go.transform.localRotation; rt.localScale = go.transform.localScale;
            root.name = go.name + "(Clone)";
            if (parent != null)
            {
                if (worldStays) { var p = go.transform.position; var r = go.transform.rotation; rt.SetParent(parent, false); rt.SetPositionAndRotation(p, r); }
                else rt.SetParent(parent, false);
            }
            else { rt.position = go.transform.position; rt.rotation = go.transform.rotation; }
            var before = root.Snapshot().Select(x => (x.b, false)).ToList();
            root.SetActiveSilently(go.activeSelf);
            GameObject.Transition(before);
            return original is GameObject ? root : (Object)map[original];
        }
        static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            g.SetActiveSilently(false);
            map[src] = g; map[src.transform] = g.transform;
            var t = g.transform;
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(g); g.components.Add(copy); map[c] = copy;
            }
            foreach (var child in src.transform.children.ToArray())
            {
                var cg = Build(child.gameObject, map);
                cg.transform.SetParent(t, false);
                cg.SetActiveSilently(child.gameObject.activeSelf);
            }
            if (src.transform.parent != null || true) { }
            return g;
        }
        static bool Stand(Type t) => t.Assembly == typeof(Cloner).Assembly;
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !Stand(t)) continue;
                    if (Stand(t) ? (f.DeclaringType == typeof(Behaviour) && f.Name != "on") || f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(MonoBehaviour) : !Serialized(f)) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, Stand(t)));
                }
        }
        static bool Serialized(FieldInfo f) => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsStatic && !typeof(Delegate).IsAssignableFrom(f.FieldType);
        static object Copy(object v, Dictionary<object, object> map, bool deep)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string: return v;
                case Array a:
                    {
                        var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, deep), i);
                        return n;
                    }
                case IList l when v.GetType().IsGenericType:
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var x in l) n.Add(Copy(x, map, deep));
                        return n;
                    }
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is Delegate) return v;
            if (type.IsValueType && !type.IsDefined(typeof(SerializableAttribute))) return v;
            if (!type.IsDefined(typeof(SerializableAttribute)) && !deep) return v;
            // A public or SerializeField field whose class lacks [Serializable] ends up sharing
            // the original's instance in the clone. Unity does not serialize such a field, so its
            // clone gets its own freshly constructed value instead.
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute))) return v;
            var copy = type.IsValueType ? v : Activator.CreateInstance(type, true);
            if (type.IsValueType) { object boxed = v; CopyStruct(boxed, map); return boxed; }
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Stand(t) || Serialized(f)) f.SetValue(copy, Copy(f.GetValue(v), map, deep));
            return copy;
        }
        static void CopyStruct(object boxed, Dictionary<object, object> map)
        {
            foreach (var f in boxed.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive) f.SetValue(boxed, Copy(f.GetValue(boxed), map, true));
        }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) => this.order = order; }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public readonly float min; public MinAttribute(float min) => this.min = min; }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int a, int b) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; public int order; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) => m_Type0 = a;
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() => loadType = RuntimeInitializeLoadType.AfterSceneLoad;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) => loadType = t;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        internal string scene;
        public string name => scene;
        /// <summary>
        /// Returns the bare scene name, whereas Unity returns the scene asset's project path.
        /// </summary>
        public string path => scene;
        /// <summary>
        /// Always 0, whereas Unity returns the scene's index in the build settings, or -1 if it is
        /// not there.
        /// </summary>
        public int buildIndex => 0;
        /// <summary>
        /// Always true, even for a default Scene that IsValid rejects. Unity reports false for a
        /// scene that is not loaded.
        /// </summary>
        public bool isLoaded => true;
        public bool IsValid() => scene != null;
    }
    public static class SceneManager
    {
        /// <summary>The host's scene loader: builds the named scene's objects.</summary>
        public static Action<string> Loader;
        static string active;
        public static Scene GetActiveScene() => new Scene { scene = active };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Unloads and builds the scene synchronously inside this call, whereas Unity's LoadScene
        /// takes effect in the next frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            PlayerLoop.UnloadScene();
            active = name;
            Loader?.Invoke(name);
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
        /// <summary>
        /// Loads synchronously and completes the operation before returning it. Unlike Unity,
        /// allowSceneActivation and priority have no effect, and isDone is already true on the
        /// first check.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string name) { var op = new AsyncOperation(); LoadScene(name); op.Complete(); return op; }
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        /// <summary>
        /// Every member is a no-op, so nothing is recorded, unlike Unity's profiler markers.
        /// </summary>
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
        public void Begin() { }
        public void End() { }
        public readonly struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
