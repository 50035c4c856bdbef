// Stand-in for the engine's immediate-mode GUI (UnityEngine GUI, GUIUtility, GUIStyle, Event): real input handling, no drawing; each Repaint records the controls drawn.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, ContextClick = 16 }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        /// <summary>
        /// GUI coordinates: pixels, origin top-left.
        /// </summary>
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
        /// <summary>
        /// Makes a new empty content on each read, where Unity's GUIContent.none is one shared
        /// static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            fixedHeight = other.fixedHeight; alignment = other.alignment;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
        public GUIStyle toggle { get; } = new GUIStyle();
    }

    /// <summary>
    /// Stand-in only: one control as the last Repaint drew it; Rect is in screen pixels, origin
    /// top-left.
    /// </summary>
    public sealed class DrawnControl
    {
        public string Kind, Text, Value;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() => Kind + " \"" + Text + "\"" + (Value != null ? " " + Value : "") +
            " " + Rect + (Enabled ? "" : " disabled");
    }

    public static class GUI
    {
        private static readonly Stack<Vector2> groups = new Stack<Vector2>();
        private static int controlId;
        private static object owner;
        private static (object, int) focus;
        private static List<DrawnControl> drawing = new List<DrawnControl>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Stand-in only: the controls of the last frame's Repaint, in drawing order.
        /// </summary>
        public static IReadOnlyList<DrawnControl> Drawn { get; private set; } = new List<DrawnControl>();

        /// <summary>
        /// Runs every OnGUI once for each event of the frame: Layout, the input events, Repaint.
        /// </summary>
        internal static void RunEvents(MonoBehaviour[] handlers)
        {
            var at = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event> { new Event { type = EventType.Layout, mousePosition = at } };
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b)) events.Add(new Event { type = EventType.MouseDown, mousePosition = at, button = b });
            if (Input.pointerMoved && Input.GetMouseButton(0))
                events.Add(new Event { type = EventType.MouseDrag, mousePosition = at });
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonUp(b)) events.Add(new Event { type = EventType.MouseUp, mousePosition = at, button = b });
            events.AddRange(Input.KeysDown.Select(k => new Event { type = EventType.KeyDown, mousePosition = at, keyCode = k }));
            events.AddRange(Input.typed.ToString().Select(c => new Event { type = EventType.KeyDown, mousePosition = at, character = c }));
            events.Add(new Event { type = EventType.Repaint, mousePosition = at });
            drawing = new List<DrawnControl>();
            foreach (Event e in events)
                foreach (MonoBehaviour handler in handlers.Where(h => h.live))
                {
                    Event.current = e;
                    matrix = Matrix4x4.identity;
                    enabled = true;
                    groups.Clear();
                    controlId = 0;
                    owner = handler;
                    Engine.Send(handler, "OnGUI");
                }
            Event.current = null;
            Drawn = drawing;
        }

        internal static void Reset()
        {
            focus = default;
            Drawn = drawing = new List<DrawnControl>();
        }

        private static Rect Place(Rect position)
        {
            float x = position.x + groups.Sum(g => g.x), y = position.y + groups.Sum(g => g.y);
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(x, y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(x + position.width, y + position.height, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private static bool Hit(EventType type, Rect screen) =>
            enabled && Event.current.type == type && screen.Contains(Event.current.mousePosition);

        private static void Record(string kind, string text, string value, Rect screen)
        {
            if (Event.current.type == EventType.Repaint)
                drawing.Add(new DrawnControl { Kind = kind, Text = text, Value = value, Rect = screen, Enabled = enabled });
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, null, Place(position));

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content.text)) Record("box", content.text, null, Place(position));
        }

        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Rect at = Place(position);
            Record("button", text, null, at);
            // Any MouseUp inside the rect counts as a click, even if the press began elsewhere;
            // Unity's Button and Toggle fire only when the MouseDown also landed on that same
            // control.
            if (!Hit(EventType.MouseUp, at)) return false;
            Event.current.Use();
            return true;
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Rect at = Place(position);
            Record("toggle", text, value ? "on" : "off", at);
            if (!Hit(EventType.MouseUp, at)) return value;
            Event.current.Use();
            return !value;
        }

        /// <summary>
        /// A MouseDown inside takes the keyboard focus and one outside drops it; while focused, a
        /// KeyDown character is added and Backspace removes the last one.
        /// </summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            Rect at = Place(position);
            Event e = Event.current;
            var id = (owner, ++controlId);
            bool focused = focus.Equals(id);
            if (enabled && e.type == EventType.MouseDown)
            {
                if (at.Contains(e.mousePosition)) { focus = id; e.Use(); }
                else if (focused) focus = default;
            }
            else if (enabled && focused && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    text += e.character;
                    e.Use();
                }
            }
            Record("textfield", text, null, at);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Rect at = Place(position);
            // A drag counts only while the pointer is inside the slider's rect; Unity keeps
            // dragging a grabbed slider even when the pointer leaves it.
            if (Hit(EventType.MouseDown, at) || Hit(EventType.MouseDrag, at))
            {
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp01((Event.current.mousePosition.x - at.x) / at.width);
                Event.current.Use();
            }
            Record("slider", "", value.ToString("0.##", CultureInfo.InvariantCulture), at);
            return value;
        }

        /// <summary>
        /// Groups only offset their controls: nothing is clipped to the group's rect, while Unity
        /// clips a group's contents and hides what falls outside it.
        /// </summary>
        public static void BeginGroup(Rect position) => groups.Push(new Vector2(position.x, position.y));
        public static void EndGroup() => groups.Pop();

        /// <summary>
        /// Controls here have no names, so any name leaves no control focused.
        /// </summary>
        public static void FocusControl(string name) => focus = default;
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) =>
            GUI.matrix = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)) *
                Matrix4x4.Translate(-(Vector3)pivotPoint) * GUI.matrix;
    }
}
