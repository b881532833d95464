// Stand-in for Unity's immediate-mode GUI, input and UI (UnityEngine GUI/Event/Input, UnityEngine.UI): records what is drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Stubs;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI and input so code can run outside the engine. Input
    /// answers from the Driver's held, down and up sets. GUI calls draw nothing; on Repaint events
    /// they append tag-stripped text and texture rects, with the current color, to Record. Buttons
    /// and sliders track a hot control by ids that GUIUtility hands out in call order and resets
    /// whenever Event.current is set. A control therefore keeps its id only if the same GUI calls
    /// run in the same order for every event. Mouse hits are tested after undoing GUI.matrix.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        static Event _current;
        public static Event current { get => _current; set { _current = value; GUIUtility.ResetIds(); } }
        public EventType type;
        public Vector2 mousePosition, delta;
        public int button, clickCount;
        public KeyCode keyCode;
        public char character;
        public bool shift, alt, control;
        public Event() { }
        public Event(Event o) { type = o.type; mousePosition = o.mousePosition; delta = o.delta; button = o.button; clickCount = o.clickCount; keyCode = o.keyCode; character = o.character; shift = o.shift; alt = o.alt; control = o.control; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode k) => IsMouse(k) ? GetMouseButton(k - KeyCode.Mouse0) : Driver.Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => IsMouse(k) ? GetMouseButtonDown(k - KeyCode.Mouse0) : Driver.Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => IsMouse(k) ? GetMouseButtonUp(k - KeyCode.Mouse0) : Driver.Up.Contains(k);
        /// <summary>
        /// Only button 0 is ever reported here, unlike Unity, which also reports the right and
        /// middle buttons, so GetMouseButton(1) and KeyCode.Mouse1 are always false.
        /// </summary>
        public static bool GetMouseButton(int b) => b == 0 && Driver.MouseHeld;
        public static bool GetMouseButtonDown(int b) => b == 0 && Driver.MouseDown;
        public static bool GetMouseButtonUp(int b) => b == 0 && Driver.MouseUp;
        public static Vector3 mousePosition => new Vector3(Driver.MousePos.x, Screen.height - Driver.MousePos.y, 0f);
        static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed at 1920 by 1080 unless code sets them, unlike Unity, where they are
        /// read-only and follow the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(1f, 1f, 1f, 1f);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public static GUIContent none => new GUIContent();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }

    public class GUIStyle
    {
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            name = o.name; font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText; clipping = o.clipping;
            normal = o.normal.Copy(); hover = o.hover.Copy(); active = o.active.Copy();
            padding = o.padding.Copy(); margin = o.margin.Copy();
        }
        // Measured plainly: each character 0.55 em wide, each line 1.3 em high.
        float Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13f;
        string[] Lines(GUIContent c) => (richText ? GUI.Strip(c?.text) : c?.text ?? "").Split('\n');
        public Vector2 CalcSize(GUIContent content)
        {
            int w = 0; string[] lines = Lines(content);
            foreach (string l in lines) w = Math.Max(w, l.Length);
            float iw = content?.image != null ? content.image.width : 0f, ih = content?.image != null ? content.image.height : 0f;
            return new Vector2(w * Size * 0.55f + iw + padding.horizontal,
                Math.Max(lines.Length * Size * 1.3f, ih) + padding.vertical);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true }, box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter },
            button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter }, horizontalSlider = new GUIStyle { name = "horizontalslider" },
            horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
    }

    public static class GUI
    {
        public static Color color = new Color(1f, 1f, 1f, 1f), backgroundColor = new Color(1f, 1f, 1f, 1f), contentColor = new Color(1f, 1f, 1f, 1f);
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        static GUISkin _skin;
        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }

        static readonly Regex Tags = new Regex(@"</?(color|b|i|size|material|quad|u|s)(=[^>]*)?>", RegexOptions.IgnoreCase);
        internal static string Strip(string t) => string.IsNullOrEmpty(t) ? "" : Tags.Replace(t, "");
        static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;
        static void Put(string t) { if (Repaint) { t = Strip(t); if (t.Length > 0) Record.Texts.Add(t); } }
        // The mouse in the space the current GUI.matrix draws in.
        internal static Vector2 Mouse()
        {
            Vector2 m = Event.current.mousePosition;
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(m.x, m.y, 0f));
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// Labels and boxes draw nothing here, unlike Unity. On a Repaint event their text, with
        /// rich-text tags stripped, is added to Record.Texts, and the rect and style are ignored.
        /// </summary>
        public static void Label(Rect r, string text) => Put(text);
        public static void Label(Rect r, string text, GUIStyle style) => Put(text);
        public static void Label(Rect r, GUIContent c) => Put(c?.text);
        public static void Label(Rect r, GUIContent c, GUIStyle style) => Put(c?.text);
        public static void Label(Rect r, Texture image) { }
        public static void Box(Rect r, string text) => Put(text);
        public static void Box(Rect r, string text, GUIStyle style) => Put(text);
        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent c) => Button(r, c, skin.button);
        public static bool Button(Rect r, GUIContent c, GUIStyle style)
        {
            int id = GUIUtility.NextId(); Event e = Event.current;
            Put(c?.text);
            if (e == null || !enabled || e.button != 0) return false;
            if (e.type == EventType.MouseDown && r.Contains(Mouse())) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                if (r.Contains(Mouse())) { changed = true; return true; }
            }
            return false;
        }
        public static float HorizontalSlider(Rect r, float value, float left, float right) => HorizontalSlider(r, value, left, right, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// Unlike Unity, the slider and thumb styles are ignored. The value maps linearly from the
        /// rect's left edge (left) to its right edge (right), with no allowance for thumb width.
        /// For example, in a rect at x 0 that is 200 wide, a mouse at x 50 with the range 0 to 10
        /// gives 2.5.
        /// </summary>
        public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.NextId(); Event e = Event.current;
            if (e == null || !enabled) return value;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(Mouse())) { GUIUtility.hotControl = id; e.Use(); return At(r, left, right); }
            if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id) { e.Use(); return At(r, left, right); }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }
        static float At(Rect r, float left, float right)
        {
            float t = r.width > 0f ? (Mouse().x - r.x) / r.width : 0f;
            float v = left + (right - left) * Math.Clamp(t, 0f, 1f);
            changed = true; return v;
        }
        /// <summary>
        /// No texture is drawn, unlike Unity. On Repaint the rect and GUI.color go to Record.Draws,
        /// and the image, scale mode and texture coordinates are ignored.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image) { if (Repaint) Record.Draws.Add(new KeyValuePair<Rect, Color>(r, color)); }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => DrawTexture(r, image);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) => DrawTexture(r, image);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float imageAspect) => DrawTexture(r, image);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => DrawTexture(r, image);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(r, image);
    }

    public static class GUIUtility
    {
        static int _ids;
        public static int hotControl { get; set; }
        internal static void ResetIds() => _ids = 0;
        internal static int NextId() => ++_ids;
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) => About(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1f));
        public static void RotateAroundPivot(float angle, Vector2 pivot) => About(pivot, Quaternion.Euler(0f, 0f, angle), new Vector3(1f, 1f, 1f));
        static void About(Vector2 pivot, Quaternion q, Vector3 s)
        {
            Vector3 p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, q, s) * Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, new Vector3(1f, 1f, 1f)) * GUI.matrix;
        }
    }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { w = width; h = height; format = textureFormat; px = new Color[width * height]; }
        static Texture2D _white;
        public static Texture2D whiteTexture { get { if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) _white.px[i] = new Color(1f, 1f, 1f, 1f); } return _white; } }
        int Wrap(int v, int n)
        {
            if (wrapMode == TextureWrapMode.Repeat) return ((v % n) + n) % n;
            return Math.Clamp(v, 0, n - 1);
        }
        int Index(int x, int y) => Wrap(y, h) * w + Wrap(x, w);
        public void SetPixel(int x, int y, Color c) { if (w > 0 && h > 0) px[Index(x, y)] = c; }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < px.Length; i++) px[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }
        /// <summary>
        /// Both Apply overloads do nothing here, unlike Unity, which uploads the pixels to the GPU.
        /// Pixels written by SetPixel are already held in the array.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object
    {
        public int fontSize { get; set; }
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// The size comes from sizeDelta alone, as if both anchors sat at one point. In Unity,
        /// sizeDelta equals the rect size only in that case; stretched anchors add the parent's
        /// size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void GetLocalCorners(Vector3[] c)
        {
            Rect r = rect;
            c[0] = new Vector3(r.x, r.y, 0f); c[1] = new Vector3(r.x, r.y + r.height, 0f);
            c[2] = new Vector3(r.x + r.width, r.y + r.height, 0f); c[3] = new Vector3(r.x + r.width, r.y, 0f);
        }
        public void GetWorldCorners(Vector3[] c) { GetLocalCorners(c); for (int i = 0; i < 4; i++) c[i] = TransformPoint(c[i]); }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 s = cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public Font font { get; set; }
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Color color { get; set; } = new Color(0.196f, 0.196f, 0.196f, 1f);
    }
}
