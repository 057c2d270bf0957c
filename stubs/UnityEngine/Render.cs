// Part of the headless stand-in for Unity's engine (not Unity): renderers, meshes, materials, lights, text meshes, legacy animation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.Universal
{
    public static class UniversalRenderPipeline { }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAlignment { Left, Center, Right }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        /// <summary>
        /// Any name gives a new shader here, unlike Unity's Shader.Find, which returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) { id = names.Count; names.Add(name); ids[name] = id; } return id; }
        }
        internal static string NameOf(int id) { lock (ids) return id >= 0 && id < names.Count ? names[id] : "#" + id; }
        // Properties a URP shader declares, with their defaults (HasProperty is true for these).
        internal static Dictionary<string, object> Defaults(Shader s)
        {
            var d = new Dictionary<string, object>();
            if (s == null || s.name == null || !s.name.StartsWith("Universal Render Pipeline/")) return d;
            d["_BaseColor"] = Color.white; d["_BaseMap"] = null; d["_EmissionColor"] = Color.black; d["_Cutoff"] = .5f;
            d["_Surface"] = 0f; d["_SrcBlend"] = 1f; d["_DstBlend"] = 0f; d["_ZWrite"] = 1f;
            if (s.name.EndsWith("/Lit")) { d["_Metallic"] = 0f; d["_Smoothness"] = .5f; d["_BumpMap"] = null; d["_MetallicGlossMap"] = null; }
            return d;
        }
    }

    public class Material : Object
    {
        Shader sh;
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        internal List<string> keywords = new List<string>();
        internal Dictionary<string, string> tags = new Dictionary<string, string>();
        internal List<string> disabledPasses = new List<string>();
        int queue = -1;
        public Material(Shader shader) { sh = shader; props = Shader.Defaults(shader); name = ""; }
        public Material(Material source)
        {
            sh = source.sh; name = source.name; queue = source.queue;
            props = new Dictionary<string, object>(source.props); keywords = new List<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags); disabledPasses = new List<string>(source.disabledPasses);
        }
        /// <summary>
        /// Assigning a shader only adds that shader's defaults for missing names and keeps every
        /// earlier entry, so stale properties stay readable here.
        /// </summary>
        public Shader shader { get => sh; set { sh = value; foreach (var kv in Shader.Defaults(value)) if (!props.ContainsKey(kv.Key)) props[kv.Key] = kv.Value; } }
        /// <summary>
        /// An unset queue always reads 2000 in this stub, whereas Unity reports the shader's own
        /// render queue when the material has no override.
        /// </summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// This is true for any name ever set on the material, so SetFloat on an undeclared name
        /// makes it true; Unity checks only the shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// Only tags set through SetOverrideTag are found, and searchFallbacks is ignored; Unity
        /// also reads the tags declared by the shader itself.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out var v) ? v : "";
        public void SetShaderPassEnabled(string pass, bool on) { disabledPasses.Remove(pass); if (!on) disabledPasses.Add(pass); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.props = new Dictionary<string, object>(props); return b; }
        public void Clear() => props.Clear();
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public bool HasColor(string n) => props.TryGetValue(n, out var v) && v is Color;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] mats = new Material[0];
        Material[] instances = new Material[0];
        MaterialPropertyBlock block;
        MaterialPropertyBlock[] slotBlocks = new MaterialPropertyBlock[0];
        bool hasLocalBounds; Bounds localOverride;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        // First access swaps the shared material for a copy owned by this renderer (as Unity does).
        public Material material
        {
            get
            {
                if (mats.Length == 0 || mats[0] == null || Array.IndexOf(instances, mats[0]) >= 0) return sharedMaterial;
                var m = new Material(mats[0]) { name = mats[0].name + " (Instance)" };
                mats[0] = m; instances = instances.Append(m).ToArray(); return m;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock p) => block = p?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock p, int index)
        {
            if (slotBlocks.Length <= index) Array.Resize(ref slotBlocks, index + 1);
            slotBlocks[index] = p?.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) foreach (var kv in block.props) dest.props[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int index)
        {
            dest.Clear();
            var b = index < slotBlocks.Length ? slotBlocks[index] : null;
            if (b != null) foreach (var kv in b.props) dest.props[kv.Key] = kv.Value;
        }

        // Local-space bounds of what this renderer draws; null when it has nothing of its own.
        internal virtual Bounds? OwnBounds()
        {
            var f = GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) return f.sharedMesh.bounds;
            var t = GetComponent<TextMesh>();
            return t != null ? t.TextBounds() : (Bounds?)null;
        }
        public Bounds localBounds
        {
            get => hasLocalBounds ? localOverride : OwnBounds() ?? new Bounds(Vector3.zero, Vector3.one);
            set { hasLocalBounds = true; localOverride = value; }
        }
        public Bounds bounds
        {
            get
            {
                if (!hasLocalBounds && OwnBounds() == null) return new Bounds(transform.position, Vector3.one);
                return Transform(localBounds, transform.localToWorldMatrix);
            }
        }
        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents; Bounds r = default; bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                if (first) { r = new Bounds(p, Vector3.zero); first = false; } else r.Encapsulate(p);
            }
            return r;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        float[] weights = new float[0];
        /// <summary>
        /// The weights are stored but never change the mesh, its normals or bounds, whereas Unity
        /// deforms the skinned mesh by them.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (weights.Length <= index) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }
        internal override Bounds? OwnBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public void SetPositions(Vector3[] ps) { for (int i = 0; i < Math.Min(ps.Length, points.Length); i++) points[i] = ps[i]; }
        internal override Bounds? OwnBounds()
        {
            // A world-space line reports no bounds of its own, so Renderer.bounds falls back to a
            // unit box at the transform position; Unity's bounds enclose the line's points.
            if (points.Length == 0 || useWorldSpace) return null;
            var b = new Bounds(points[0], Vector3.zero); foreach (var p in points) b.Encapsulate(p); return b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        int[][] subs = { new int[0] };
        Bounds b;
        internal List<string> shapeNames = new List<string>();
        internal List<Vector3[]> shapeDeltas = new List<Vector3[]>(), shapeNormals = new List<Vector3[]>();
        public IndexFormat indexFormat { get; set; }
        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value.Clone(); }
        /// <summary>
        /// Normals are read-only here and change only through RecalculateNormals, while Unity's
        /// Mesh.normals can also be assigned.
        /// </summary>
        public Vector3[] normals => (Vector3[])n.Clone();
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])value.Clone(); }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs = new[] { (int[])value.Clone() }; RecalculateBounds(); } }
        public int subMeshCount { get => subs.Length; set { int old = subs.Length; Array.Resize(ref subs, Math.Max(1, value)); for (int i = old; i < subs.Length; i++) subs[i] = new int[0]; } }
        public Bounds bounds => b;
        public void SetVertices(List<Vector3> list) => v = list.ToArray();
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(v); }
        /// <summary>
        /// Only channel 0 is stored and other channels are silently dropped; Unity keeps UVs for
        /// channels 0 through 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uv0 = list.ToArray(); }
        public void SetTriangles(int[] tris, int submesh) { subs[submesh] = (int[])tris.Clone(); RecalculateBounds(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void RecalculateBounds()
        {
            if (v.Length == 0) { b = default; return; }
            var r = new Bounds(v[0], Vector3.zero); foreach (var p in v) r.Encapsulate(p); b = r;
        }
        public void RecalculateNormals()
        {
            var acc = new Vector3[v.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], c = s[i + 1], d = s[i + 2];
                    var f = Vector3.Cross(v[c] - v[a], v[d] - v[a]);
                    acc[a] += f; acc[c] += f; acc[d] += f;
                }
            for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
            n = acc;
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            shapeNames.Add(shapeName); shapeDeltas.Add((Vector3[])deltaVertices?.Clone()); shapeNormals.Add((Vector3[])deltaNormals?.Clone());
        }

        // Mesh for GameObject.CreatePrimitive: a unit cube, or a box/quad with the primitive's dimensions.
        internal static Mesh Primitive(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Plane: return Quad("Plane", new Vector3(-5, 0, -5), new Vector3(0, 0, 10), new Vector3(10, 0, 0));
                case PrimitiveType.Quad: return Quad("Quad", new Vector3(-.5f, -.5f, 0), new Vector3(0, 1, 0), new Vector3(1, 0, 0));
                // Capsule, cylinder and sphere are plain boxes of the same outer size (1×2×1 or
                // 1×1×1), not the curved meshes Unity builds, so only their bounds match Unity.
                case PrimitiveType.Capsule: return Box("Capsule", new Vector3(1, 2, 1));
                case PrimitiveType.Cylinder: return Box("Cylinder", new Vector3(1, 2, 1));
                case PrimitiveType.Sphere: return Box("Sphere", Vector3.one);
                default: return Box("Cube", Vector3.one);
            }
        }
        static Mesh Quad(string name, Vector3 o, Vector3 u, Vector3 w)
        {
            var m = new Mesh { name = name };
            m.v = new[] { o, o + u, o + u + w, o + w };
            m.uv0 = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            m.subs = new[] { new[] { 0, 1, 2, 0, 2, 3 } };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        static Mesh Box(string name, Vector3 size)
        {
            var vs = new List<Vector3>(); var uvs = new List<Vector2>(); var ts = new List<int>();
            Vector3 h = size * .5f;
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var d in dirs)
            {
                Vector3 a = Mathf.Abs(d.y) > .5f ? Vector3.right : Vector3.up, c = Vector3.Cross(d, a);
                int k = vs.Count;
                foreach (var (s, t) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
                {
                    vs.Add(Vector3.Scale(d + a * s + c * t, h)); uvs.Add(new Vector2((s + 1) / 2, (t + 1) / 2));
                }
                ts.AddRange(new[] { k, k + 2, k + 1, k, k + 3, k + 2 });
            }
            var m = new Mesh { name = name, v = vs.ToArray(), uv0 = uvs.ToArray(), subs = new[] { ts.ToArray() } };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        protected internal override void OnAddedByEngine() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }

        // Approximate extent of the laid-out text in local units (Latin glyphs ~0.55 em wide, CJK/Hangul 1 em).
        internal Bounds TextBounds()
        {
            string s = text ?? "";
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]*>", "");
            string[] lines = s.Split('\n');
            float em = characterSize * (fontSize > 0 ? fontSize : 13) * .1f, w = 0f;
            foreach (var line in lines) w = Math.Max(w, line.Sum(ch => ch > 0x2E80 ? 1f : ch == ' ' ? .3f : .55f) * em);
            float h = em * lines.Length;
            int a = (int)anchor; // TextAnchor: Upper/Middle/Lower x Left/Center/Right
            float x = (a % 3) == 0 ? w / 2 : (a % 3) == 1 ? 0 : -w / 2, y = (a / 3) == 0 ? -h / 2 : (a / 3) == 1 ? 0 : h / 2;
            return new Bounds(new Vector3(x, y, 0), new Vector3(w, h, 0));
        }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        /// <summary>
        /// Does nothing here; Unity poses the object as the clip would at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public sealed class AnimationState
    {
        public string name; public AnimationClip clip; public float weight; public bool enabled;
        public static implicit operator bool(AnimationState s) => s != null;
    }

    public sealed class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        List<AnimationState> states = new List<AnimationState>();
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public void AddClip(AnimationClip c, string name) { states.RemoveAll(s => s.name == name); states.Add(new AnimationState { name = name, clip = c }); }
        /// <summary>
        /// Playing only flips enabled and weight on the states; no time advances and nothing is
        /// sampled, unlike Unity, which animates the object each frame.
        /// </summary>
        public bool Play() => clip != null && Play(clip.name);
        public bool Play(string name)
        {
            var s = this[name];
            if (s == null && clip != null && clip.name == name) AddClip(clip, name);
            s = this[name]; if (s == null) return false;
            foreach (var o in states) { o.enabled = false; o.weight = 0; }
            s.enabled = true; s.weight = 1; return true;
        }
        public void Blend(string name, float targetWeight, float fadeLength)
        {
            var s = this[name]; if (s == null) return;
            // The target weight is applied at once and fadeLength is ignored, whereas Unity blends
            // toward it over that many seconds.
            s.enabled = true; s.weight = targetWeight;
        }
        public void Stop() { foreach (var o in states) o.enabled = false; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws nothing in this stub; Unity queues the mesh to be rendered for the current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes) { }
    }
}
