// Part of the headless stand-in for Unity's engine (not Unity): immediate-mode GUI, text measuring, textures, fonts, screen, cursor.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>Host side of IMGUI: the loop runs every OnGUI once per event of FrameEvents(), between BeginPass and EndPass.</summary>
    public static class GUIHost
    {
        /// <summary>Texts drawn during the last Repaint pass, in screen coordinates (top-left origin) after GUI.matrix and groups.</summary>
        public static readonly List<(Rect rect, string text)> Labels = new List<(Rect rect, string text)>();
        static Event lastRepaint;
        public static IEnumerable<Event> FrameEvents()
        {
            foreach (var e in InputFeed.frameEvents) { yield return new Event { type = EventType.Layout, screen = e.screen }; yield return e; }
            var p = InputFeed.GuiPointer;
            yield return new Event { type = EventType.Layout, screen = p };
            yield return new Event { type = EventType.Repaint, screen = p };
        }
        public static void BeginPass(Event e)
        {
            Event.current = e; GUI.Reset();
            if (e.type == EventType.Repaint && e != lastRepaint) { Labels.Clear(); lastRepaint = e; }
        }
        public static void EndPass() { GUI.Reset(); Event.current = null; }
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        internal Vector2 screen; // GUI screen coordinates: origin top-left, y down
        public EventType type { get; set; }
        public Vector2 mousePosition { get => GUI.ToLocal(screen); set => screen = GUI.ToScreen(value); }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        struct Clip { public Vector2 offset; public Rect rect; }
        static readonly Clip root = new Clip { rect = new Rect(-1e9f, -1e9f, 2e9f, 2e9f) };
        static readonly Stack<Clip> clips = new Stack<Clip>();
        static Clip top = root;
        static GUISkin skinValue;
        static int controls;
        static string nextName, focused, hot;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get => GUIDepth.Current ? GUIDepth.Of(GUIDepth.Current) : 0; set => GUIDepth.Set(value); }
        public static GUISkin skin { get => skinValue ??= new GUISkin(); set => skinValue = value; }

        internal static void Reset()
        {
            matrix = Matrix4x4.identity; color = backgroundColor = contentColor = Color.white; enabled = true;
            clips.Clear(); top = root; controls = 0; nextName = null;
        }
        internal static Vector2 ToLocal(Vector2 s) => (Vector2)matrix.inverse.MultiplyPoint3x4(s) - top.offset;
        internal static Vector2 ToScreen(Vector2 local) => matrix.MultiplyPoint3x4(local + top.offset);
        internal static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.min), b = ToScreen(r.max), c = ToScreen(new Vector2(r.xMin, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMin));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }
        static Rect Shift(Rect r) => new Rect(r.position + top.offset, r.size);
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));
        static bool Hit(Rect r) { var m = Event.current.mousePosition; return r.Contains(m) && top.rect.Contains(m + top.offset); }
        static string Control() { var n = nextName; nextName = null; controls++; return n ?? "#" + controls; }
        static void Record(Rect r, string text, GUIStyle style)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.Repaint || string.IsNullOrEmpty(text) || !top.rect.Overlaps(Shift(r))) return;
            if (color.a * contentColor.a * (style?.normal.textColor.a ?? 1f) < .01f) return;
            GUIHost.Labels.Add((ToScreen(r), style != null && style.richText ? GUIStyle.StripTags(text) : text));
        }

        public static void Label(Rect r, string text) => Record(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Record(r, text, style);
        public static void Label(Rect r, GUIContent content) => Record(r, content?.text, skin.label);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record(r, content?.text, style);
        public static void Box(Rect r, string text) => Record(r, text, skin.box);
        public static void Box(Rect r, GUIContent content) => Record(r, content?.text, skin.box);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record(r, content?.text, style);
        /// <summary>
        /// The DrawTexture overloads draw and record nothing, unlike Unity, which draws the
        /// texture, so images never show up in GUIHost.Labels.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent content) => Button(r, content, skin.button);
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            var key = Control(); var e = Event.current;
            Record(r, content?.text, style);
            if (e == null || !enabled) return false;
            // Unity reports a click only when the mouse is released over a button that was also
            // pressed on. Here, a MouseUp inside the rect returns true even if the press began
            // elsewhere.
            if (e.type == EventType.MouseDown && Hit(r)) { hot = key; e.Use(); }
            else if (e.type == EventType.MouseUp && Hit(r)) { hot = null; e.Use(); return true; }
            return false;
        }

        public static string TextField(Rect r, string text) => TextField(r, text, -1, skin.textField);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            var key = Control(); var e = Event.current; text ??= "";
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && Hit(r)) { focused = key; e.Use(); }
                else if (e.type == EventType.KeyDown && focused == key)
                {
                    // Editing only appends typed characters at the end or drops the last one on
                    // Backspace. There is no caret, selection or arrow-key movement as in Unity's
                    // text field.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); changed = true; e.Use(); }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    { if (maxLength < 0 || text.Length < maxLength) text += e.character; changed = true; e.Use(); }
                }
            }
            Record(r, text, style);
            return text;
        }

        public static float HorizontalSlider(Rect r, float value, float left, float right) => HorizontalSlider(r, value, left, right, skin.horizontalSlider, skin.horizontalSliderThumb);
        public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            var key = Control(); var e = Event.current;
            if (e == null || !enabled) return value;
            if (e.type == EventType.MouseDown && Hit(r)) hot = key;
            else if (e.type == EventType.MouseUp && hot == key) { hot = null; e.Use(); return value; }
            // Unlike Unity, a drag over the slider moves it even when the press began elsewhere.
            // The value also maps across the whole rect width without allowing for the thumb.
            if (e.type == EventType.MouseDown && hot == key || e.type == EventType.MouseDrag && (hot == key || Hit(r)))
            {
                value = left + (right - left) * Mathf.Clamp01((e.mousePosition.x - r.x) / r.width);
                changed = true; e.Use();
            }
            return value;
        }

        public static void BeginGroup(Rect r) { clips.Push(top); top = new Clip { offset = top.offset + r.position, rect = Intersect(top.rect, Shift(r)) }; }
        /// <summary>
        /// An EndGroup without a matching BeginGroup is silently ignored, whereas Unity reports an
        /// error for popping more clips than were pushed.
        /// </summary>
        public static void EndGroup() { if (clips.Count > 0) top = clips.Pop(); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            clips.Push(top);
            top = new Clip { offset = top.offset + position.position - scrollPosition - viewRect.position, rect = Intersect(top.rect, Shift(position)) };
            // The scroll position comes back unchanged: no scrollbars are drawn and wheel or drag
            // input never scrolls the view, unlike Unity.
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => focused = name;
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var old = GUI.matrix; GUI.matrix = Matrix4x4.identity;
            Vector3 p = GUI.ToScreen(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-p) * old;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Clone() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text, tooltip = "";
        public Texture image;
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) : this("", image) { }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    /// <summary>Text is measured deterministically: 0.55 em per character (1 em for CJK/Hangul), 1.25 em per line.</summary>
    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle { name = "none" };
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = other.normal.Clone(); hover = other.hover.Clone(); active = other.active.Clone(); focused = other.focused.Clone();
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }
        static RectOffset Copy(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);

        internal static string StripTags(string t) => Regex.Replace(t, "<[^<>]+>", "");
        /// <summary>
        /// A fontSize of 0 is measured as 13 pixels here, whereas Unity then uses the size of the
        /// font itself. font and fontStyle never change any measured width.
        /// </summary>
        float Size => fontSize > 0 ? fontSize : 13;
        float Line => Size * 1.25f;
        static bool Wide(char c) => c >= 0x1100 && (c <= 0x115F || c >= 0x2E80 && c <= 0xA4CF || c >= 0xAC00 && c <= 0xD7A3 || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFF60);
        float Char(char c) => (Wide(c) ? 1f : .55f) * Size;
        float Width(string s) { float w = 0; foreach (char c in s) w += Char(c); return w; }
        string[] Lines(GUIContent content) => (richText ? StripTags(content?.text ?? "") : content?.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content); float w = 0;
            foreach (var l in lines) w = Math.Max(w, Width(l));
            return new Vector2(fixedWidth > 0 ? fixedWidth : w + padding.horizontal, fixedHeight > 0 ? fixedHeight : lines.Length * Line + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            int n = 0; float avail = width - padding.horizontal;
            foreach (var l in Lines(content)) n += wordWrap ? Wrap(l, avail) : 1;
            return n * Line + padding.vertical;
        }
        int Wrap(string line, float avail)
        {
            int lines = 1; float x = 0, space = Char(' ');
            foreach (var word in line.Split(' '))
            {
                float w = Width(word), lead = x > 0 ? space : 0;
                if (x > 0 && x + lead + w > avail) { lines++; x = 0; lead = 0; }
                if (w <= avail) { x += lead + w; continue; }
                x += lead;
                foreach (char c in word) { float cw = Char(c); if (x > 0 && x + cw > avail) { lines++; x = 0; } x += cw; }
            }
            return lines;
        }
    }

    public sealed class GUISkin : Object
    {
        static GUIStyle Make(string name, TextAnchor anchor, RectOffset padding, bool wrap = false) =>
            new GUIStyle { name = name, alignment = anchor, padding = padding, wordWrap = wrap, normal = new GUIStyleState { textColor = new Color(.9f, .9f, .9f) } };
        public Font font;
        public GUIStyle label = Make("label", TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), true);
        public GUIStyle button = Make("button", TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3));
        public GUIStyle box = Make("box", TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), true);
        public GUIStyle textField = Make("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3));
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider", fixedHeight = 12 };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb", fixedWidth = 10, fixedHeight = 12 };
        public GUISkin() { name = "Default"; textField.clipping = TextClipping.Clip; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels are kept in a Color[] (row-major from the bottom row, like Unity).</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode says, whereas Unity
        /// repeats them when the texture uses Repeat wrapping.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? default : pixels[Index(x, y)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Apply does nothing here, while in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        static Texture2D Solid(string name, Color c) { var t = new Texture2D(4, 4) { name = name }; Array.Fill(t.pixels, c); return t; }
        public static Texture2D whiteTexture { get; } = Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture { get; } = Solid("UnityBlack", Color.black);
    }

    public class Font : Object
    {
        Material atlasMaterial;
#pragma warning disable CS0067
        /// <summary>
        /// textureRebuilt is never raised here, whereas Unity raises it when a dynamic font's
        /// texture is rebuilt. RequestCharactersInTexture likewise does nothing.
        /// </summary>
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067
        public string[] fontNames { get; set; }
        public Font() { }
        public Font(string name) { this.name = name; fontNames = new[] { name }; }
        public Material material
        {
            get => atlasMaterial ??= new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" } };
            set => atlasMaterial = value;
        }
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames };
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value:0.##}Hz";
    }

    public static class Screen
    {
        static Resolution Res(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>The (imaginary) desktop: 1920x1080 at 60 Hz.</summary>
        public static Resolution currentResolution => Res(1920, 1080);
        /// <summary>
        /// The list is fixed, whereas Unity lists the modes the monitor actually supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { Res(1280, 720), Res(1366, 768), Res(1600, 900), Res(1920, 1080) };
        /// <summary>
        /// The new size takes effect at once, whereas Unity switches resolution only when the
        /// current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
