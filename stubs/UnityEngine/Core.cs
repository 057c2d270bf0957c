// Part of the headless stand-in for Unity's engine (not Unity): objects, game objects, components, transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models engine objects in memory: every Object gets a rising id and tests false once its
    /// destroyed flag is set, every GameObject joins a static list that Find and FindObjectsByType
    /// scan, and components sit in their owner's list with the Transform first. A behaviour counts
    /// as live when enabled, not destroyed and active up its parent chain; SetActive and SetParent
    /// snapshot that state for the subtree, change it, then Transition wakes behaviours now active
    /// and calls OnDisable or OnEnable on each whose state flipped. Transforms store only local
    /// values and derive world values through parent matrices.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags;
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object o) => Destroy(o, 0);
        public static void Destroy(Object o, float delay) { if (o) PlayerLoop.ScheduleDestroy(o, delay); }
        public static void DestroyImmediate(Object o) { if (o) PlayerLoop.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o) { var go = o as GameObject ?? (o as Component)?.gameObject; if (go) go.transform.root.gameObject.keep = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var o = (T)Cloner.Clone(original, parent, false);
            var t = (o as GameObject)?.transform ?? (o as Component)?.transform;
            if (t) t.SetPositionAndRotation(position, rotation);
            return o;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) || (go.transform.root.gameObject.hideFlags & HideFlags.DontSave) != 0) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool keep;
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name; transform = new Transform(); transform.Attach(this); components.Add(transform); all.Add(this);
            foreach (var t in types) AddComponent(t);
        }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any string is simply compared here, so an undefined tag gives false; Unity logs an error
        /// for a tag not defined in the project.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        internal void SetActiveSilently(bool value) => active = value;
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Snapshot();
            active = value;
            Transition(before);
        }
        // behaviours whose "live" state (active in hierarchy and enabled) may change
        internal List<(Behaviour b, bool live)> Snapshot() => GetComponentsInChildren<Behaviour>(true).Select(b => (b, b.LiveNow)).ToList();
        internal static void Transition(List<(Behaviour b, bool live)> before)
        {
            foreach (var (b, live) in before) if (b && b.gameObject.activeInHierarchy) PlayerLoop.EnsureAwake(b);
            foreach (var (b, live) in before)
            {
                if (!b) continue;
                bool now = b.LiveNow;
                if (live && !now) { PlayerLoop.Call(b, "OnDisable"); if (b is MonoBehaviour m && !b.gameObject.activeInHierarchy) m.StopAllCoroutines(); }
                else if (!live && now) PlayerLoop.Call(b, "OnEnable");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 }) if (need != null && !GetComponent(need)) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this); components.Add(c);
            c.OnAddedByEngine();
            if (c is Behaviour b && activeInHierarchy) { PlayerLoop.EnsureAwake(b); if (b && b.LiveNow) PlayerLoop.Call(b, "OnEnable"); }
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> list) { list.Clear(); list.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(transform, includeInactive, l); return l.ToArray(); }
        static void Collect<T>(Transform t, bool inactive, List<T> l)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            l.AddRange(t.gameObject.GetComponents<T>());
            foreach (var c in t.children.ToArray()) Collect(c, inactive, l);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }
        /// <summary>
        /// Matches names only, so a path such as "A/B" finds nothing unless an object is literally
        /// named that; Unity's GameObject.Find walks such paths through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            // A cylinder falls to the default case and gets a MeshCollider here, whereas Unity
            // gives its cylinder primitive a CapsuleCollider.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);
        protected internal virtual void OnAddedByEngine() { }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> l) => owner.GetComponents(l);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                bool was = LiveNow; on = value;
                if (gameObject != null && gameObject.activeInHierarchy) PlayerLoop.EnsureAwake(this);
                if (was && !LiveNow) PlayerLoop.Call(this, "OnDisable"); else if (!was && LiveNow) PlayerLoop.Call(this, "OnEnable");
            }
        }
        internal bool LiveNow => on && !destroyed && gameObject != null && gameObject.activeInHierarchy;
        public bool isActiveAndEnabled => LiveNow;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();
        readonly List<(string method, float at, float repeat)> invokes = new();
        public bool useGUILayout = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine(this, routine); routines.Add(c); c.Advance(); return c;
        }
        public Coroutine StartCoroutine(string method) => StartCoroutine((IEnumerator)PlayerLoop.Call(this, method));
        public void StopCoroutine(Coroutine c) { if (c == null) return; c.done = true; routines.Remove(c); }
        public void StopCoroutine(IEnumerator e) { foreach (var c in routines.Where(c => c.Has(e)).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in routines.ToArray()) StopCoroutine(c); }
        public void Invoke(string method, float delay) => invokes.Add((method, Time.time + delay, -1));
        public void InvokeRepeating(string method, float delay, float rate) => invokes.Add((method, Time.time + delay, rate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string method) => invokes.RemoveAll(i => i.method == method);
        public bool IsInvoking(string method) => invokes.Any(i => i.method == method);
        public bool IsInvoking() => invokes.Count > 0;
        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var (m, at, rep) = invokes[i];
                if (at > Time.time) continue;
                if (rep >= 0) invokes[i] = (m, at + Mathf.Max(rep, .0001f), rep); else invokes.RemoveAt(i--);
                PlayerLoop.Call(this, m);
            }
        }
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            o.name = "";
            PlayerLoop.Call(o, "Awake"); PlayerLoop.Call(o, "OnEnable");
            return o;
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentT;
        Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
        public bool hasChanged { get; set; }
        internal Transform() { }
        public Vector3 localPosition { get => lp; set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get => lr; set { lr = value; hasChanged = true; } }
        public Vector3 localScale { get => ls; set { ls = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT == null ? lp : parentT.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Rotate(Vector3 euler, Space s = Space.Self) { var q = Quaternion.Euler(euler); if (s == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space s = Space.Self) => Rotate(new Vector3(x, y, z), s);
        public void Rotate(Vector3 axis, float angle, Space s = Space.Self) { var q = Quaternion.AngleAxis(angle, axis); if (s == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void LookAt(Transform t) => LookAt(t.position, Vector3.up);
        public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
        public void LookAt(Vector3 p, Vector3 up) { var d = p - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, up); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c && c.name == part); if (t == null) return null; }
            return t;
        }
        /// <summary>
        /// Root objects always report index 0 and ignore SetSiblingIndex here, while Unity orders
        /// them among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Insert(Mathf.Clamp(i, 0, parentT.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            var go = gameObject;
            var before = go?.Snapshot();
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wsc = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { var ps = p.lossyScale; ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z)); } else ls = wsc;
            }
            if (before != null) GameObject.Transition(before);
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;
        internal void Detach() { parentT?.children.Remove(this); parentT = null; }
    }
}
