// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, Event, Screen) driven by input
// events the host queues through HostInput; the controls drawn on the last Repaint pass are recorded for the host.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum FontStyle { Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum ControlKind { Label, Button, TextField, Slider, Texture }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public char character;
        internal Vector2 ScreenMouse;
        /// <summary>Mouse position in the current GUI space (inside a scroll view: relative to its content).</summary>
        public Vector2 mousePosition => ScreenMouse - GUIHost.Offset;
        public void Use() => type = EventType.Used;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, while Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public float fixedHeight, fixedWidth;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth;
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(),
            horizontalSlider = new GUIStyle { fixedHeight = 12f }, horizontalSliderThumb = new GUIStyle { fixedWidth = 12f, fixedHeight = 12f };
    }

    public class GUIContent
    {
        public string text = string.Empty;
        public static GUIContent none => new GUIContent();
    }

    /// <summary>One control drawn on a Repaint pass: its visible screen rect, its text (slider: value, texture: name).</summary>
    public class DrawnControl
    {
        public ControlKind Kind;
        public Rect Rect;
        public string Text;
        public bool Focused;
        public override string ToString() => $"{Kind} {Rect} \"{Text}\"{(Focused ? " [focus]" : "")}";
    }

    /// <summary>The host's side of the GUI: queue input, read what the last frame drew.</summary>
    public static class HostInput
    {
        public static IReadOnlyList<DrawnControl> LastFrame => GUIHost.Drawn;
        public static void Click(float x, float y)
        {
            GUIHost.Queue.Add(new Event { type = EventType.MouseDown, ScreenMouse = new Vector2(x, y) });
            GUIHost.Queue.Add(new Event { type = EventType.MouseUp, ScreenMouse = new Vector2(x, y) });
        }
        public static void Type(string text)
        {
            foreach (char c in text) GUIHost.Queue.Add(new Event { type = EventType.KeyDown, character = c });
        }
        public static void Key(KeyCode key) => GUIHost.Queue.Add(new Event { type = EventType.KeyDown, keyCode = key });
    }

    internal static class GUIHost
    {
        internal static readonly List<Event> Queue = new List<Event>();
        internal static readonly List<DrawnControl> Drawn = new List<DrawnControl>();
        private static readonly Stack<(Vector2 offset, Rect clip)> Spaces = new Stack<(Vector2, Rect)>();
        private static Dictionary<string, int> _names = new Dictionary<string, int>(), _prevNames = new Dictionary<string, int>();
        internal static string NextName;
        internal static int NextId, HotControl, KeyboardControl;
        internal static EventType PassType;

        internal static Vector2 Offset => Spaces.Count > 0 ? Spaces.Peek().offset : Vector2.zero;
        private static Rect Clip => Spaces.Count > 0 ? Spaces.Peek().clip : new Rect(0f, 0f, Screen.width, Screen.height);

        internal static IEnumerable<Event> FrameEvents()
        {
            var events = new List<Event>(Queue) { new Event { type = EventType.Repaint } };
            Queue.Clear();
            return events;
        }

        internal static void BeginPass(Event e)
        {
            Event.current = e;
            PassType = e.type;
            NextId = 0;
            NextName = null;
            Spaces.Clear();
            (_prevNames, _names) = (_names, _prevNames);
            _names.Clear();
            if (e.type == EventType.Repaint) Drawn.Clear();
        }

        internal static void EndPass()
        {
            if (PassType == EventType.MouseUp) HotControl = 0;
            Event.current = null;
        }

        internal static int NewId()
        {
            int id = ++NextId;
            if (NextName != null) { _names[NextName] = id; NextName = null; }
            return id;
        }

        internal static int IdOf(string name) =>
            _names.TryGetValue(name, out int id) || _prevNames.TryGetValue(name, out id) ? id : 0;

        internal static Rect ToScreen(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);

        private static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x0), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y0));
        }

        /// <summary>True when the current event is of <paramref name="type"/> and its point hits the visible part of r.</summary>
        internal static bool Hit(EventType type, Rect r)
        {
            var e = Event.current;
            return e != null && e.type == type && Intersect(ToScreen(r), Clip).Contains(e.ScreenMouse);
        }

        internal static bool Is(EventType type) => Event.current != null && Event.current.type == type;

        internal static void Record(ControlKind kind, Rect r, string text, bool focused = false)
        {
            if (!Is(EventType.Repaint)) return;
            Rect visible = Intersect(ToScreen(r), Clip);
            if (visible.width > 0f && visible.height > 0f)
                Drawn.Add(new DrawnControl { Kind = kind, Rect = visible, Text = text ?? string.Empty, Focused = focused });
        }

        internal static void PushSpace(Rect screenPosition, Vector2 scroll) =>
            Spaces.Push((new Vector2(screenPosition.x - scroll.x, screenPosition.y - scroll.y), Intersect(screenPosition, Clip)));

        internal static void PopSpace() { if (Spaces.Count > 0) Spaces.Pop(); }
    }

    public static class GUI
    {
        private static readonly GUISkin Skin = new GUISkin();
        public static GUISkin skin => Skin;
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// The style is ignored here, as in the other controls, while Unity draws with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUIHost.Record(ControlKind.Label, position, text);

        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text, null);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = GUIHost.NewId();
            var e = Event.current;
            if (GUIHost.Hit(EventType.MouseDown, position)) { GUIHost.HotControl = id; e.Use(); }
            else if (GUIHost.Is(EventType.MouseUp) && GUIHost.HotControl == id)
            {
                GUIHost.HotControl = 0;
                bool inside = GUIHost.Hit(EventType.MouseUp, position);
                e.Use();
                return inside;
            }
            GUIHost.Record(ControlKind.Button, position, text);
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIHost.NewId();
            text = text ?? string.Empty;
            var e = Event.current;
            if (GUIHost.Hit(EventType.MouseDown, position)) { GUIHost.KeyboardControl = id; e.Use(); }
            else if (GUIHost.Is(EventType.KeyDown) && GUIHost.KeyboardControl == id)
            {
                // Only Backspace and printable characters are handled, both at the end of the
                // text, while Unity's field also keeps a cursor and selection and handles arrow
                // keys and Delete.
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.keyCode == KeyCode.None && e.character != '\0' && !char.IsControl(e.character))
                {
                    if (text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            GUIHost.Record(ControlKind.TextField, position, text, GUIHost.KeyboardControl == id);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            GUIHost.NewId();
            var e = Event.current;
            if (GUIHost.Hit(EventType.MouseDown, position))
            {
                // Only a click sets the value, as the clicked fraction of the whole width, while
                // Unity's slider also follows a drag and allows for the thumb's width.
                float t = position.width > 0f ? (e.mousePosition.x - position.x) / position.width : 0f;
                value = Mathf.Lerp(leftValue, rightValue, t);
                e.Use();
            }
            GUIHost.Record(ControlKind.Slider, position, value.ToString(CultureInfo.InvariantCulture));
            return value;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // viewRect is ignored and the scroll position is returned unchanged, so there are no
            // scrollbars, wheel scrolling or clamping such as Unity's scroll view gives.
            GUIHost.PushSpace(GUIHost.ToScreen(position), scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => GUIHost.PopSpace();

        public static void DrawTexture(Rect position, Texture image) =>
            GUIHost.Record(ControlKind.Texture, position, image ? image.name : string.Empty);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) =>
            DrawTexture(position, image);

        public static void SetNextControlName(string name) => GUIHost.NextName = name;

        public static void FocusControl(string name) => GUIHost.KeyboardControl = GUIHost.IdOf(name);
    }
}
