// Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule), not the real engine: just
// enough for PortalSelector to run here. Controls take mouse and keyboard events; on Repaint each
// one is recorded with its screen rect instead of being drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftAlt = 308
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        internal Vector2 screenMouse;
        public Vector2 mousePosition => screenMouse - GUI.Origin;
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) => this.text = text ?? "";
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public float fixedWidth;
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth;
            padding = other.padding; margin = other.margin; border = other.border;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            focused = Copy(other.focused); onNormal = Copy(other.onNormal); onFocused = Copy(other.onFocused);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        // An estimate: half an em a character.
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2(content.text.Length * size * 0.5f + padding.left + padding.right, size * 1.3f + padding.top + padding.bottom);
        }
    }

    public class GUISkin : Object
    {
        internal static readonly GUISkin Default = new GUISkin
        {
            name = "GameSkin",
            font = new Font("Arial"),
            box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(),
            window = new GUIStyle(), verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle()
        };

        public Font font;
        public GUIStyle box, label, button, textField, window, verticalScrollbar, verticalScrollbarThumb;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// GUI.matrix is only stored: rects are recorded and hit-tested unrotated, unlike Unity,
        /// which applies the matrix to drawing and input.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
            => GUI.matrix = Matrix4x4.RotateAround(angle, pivotPoint.x, pivotPoint.y) * GUI.matrix;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static Vector2 Origin;
        private static Rect _clip;
        private static readonly Stack<(Vector2, Rect)> Areas = new Stack<(Vector2, Rect)>();
        private static GUISkin _skin;
        private static string _nextName, _focused = "";

        public static GUISkin skin { get => _skin ?? GUISkin.Default; set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; }

        // Unity resets the GUI state before each OnGUI call.
        internal static void Begin()
        {
            Areas.Clear();
            Origin = Vector2.zero;
            _clip = new Rect(0f, 0f, Screen.width, Screen.height);
            _skin = null;
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
        }

        private static Rect ToScreen(Rect r) => new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height);

        private static void Push(Rect r, Vector2 scroll)
        {
            Areas.Push((Origin, _clip));
            Rect s = ToScreen(r);
            float x = Mathf.Max(s.x, _clip.x), y = Mathf.Max(s.y, _clip.y);
            _clip = new Rect(x, y, Mathf.Max(0f, Mathf.Min(s.xMax, _clip.xMax) - x), Mathf.Max(0f, Mathf.Min(s.yMax, _clip.yMax) - y));
            Origin = s.position - scroll;
        }

        private static void Pop() => (Origin, _clip) = Areas.Pop();

        private static bool Hit(Rect r)
        {
            Vector2 m = Event.current.screenMouse;
            return ToScreen(r).Contains(m) && _clip.Contains(m);
        }

        private static void Record(string kind, Rect r, string text, Font font)
        {
            if (Event.current.type != EventType.Repaint || !ToScreen(r).Overlaps(_clip)) return;
            StandInLoop.Drawn.Add(new DrawnControl { Kind = kind, Rect = ToScreen(r), Text = text, Enabled = enabled, Font = font });
        }

        // Like Unity, a control drawn without a style throws.
        private static Font FontOf(GUIStyle style) => style.font ?? skin.font;

        /// <summary>
        /// The window function runs at once inside the rect, and neither content nor style is
        /// drawn; Unity draws the window style and queues the function so windows end up above
        /// other controls.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Push(clientRect, Vector2.zero);
            try { func(id); }
            finally { Pop(); }
            return clientRect;
        }

        public static void BeginGroup(Rect position) => Push(position, Vector2.zero);
        public static void EndGroup() => Pop();

        /// <summary>
        /// No scrollbars are drawn and the position comes back unchanged, so nothing scrolls here;
        /// Unity's scroll view draws bars sized by viewRect and updates the position on input.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Push(position, scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => Pop();

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, FontOf(style));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content.text, FontOf(style));
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        // True for a left MouseDown inside while enabled; the event is used.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, content.text, FontOf(style));
            Event e = Event.current;
            // Fires on the press itself; a Unity button fires when the mouse is released over it
            // after being pressed there.
            if (e.type != EventType.MouseDown || !enabled || !Hit(position)) return false;
            e.Use();
            return true;
        }

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focused;
        internal static void Focus(string name) => _focused = name;

        public static string TextField(Rect position, string text, int maxLength)
        {
            string name = _nextName ?? "";
            _nextName = null;
            Event e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                if (enabled && Hit(position)) _focused = name;
                else if (_focused == name) _focused = "";
            }
            else if (e.type == EventType.KeyDown && name.Length > 0 && _focused == name)
            {
                // Edits only at the end of the text, with no cursor, selection or arrow keys, all
                // of which Unity's field has.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ' && text.Length < maxLength) text += e.character;
                e.Use();
            }
            Record("TextField", position, text, FontOf(skin.textField));
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        /// <summary>
        /// scaleMode is ignored and the whole texture is recorded as stretched, where Unity fits or
        /// crops by it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
            => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f));

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            if (!string.IsNullOrEmpty(image.name)) Record("Texture", position, image.name, null);
        }
    }
}
