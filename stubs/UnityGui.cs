// Stand-in for Unity's immediate-mode GUI (IMGUI). It is a renderer, so it draws nothing: it records
// what each control shows, with its screen rectangle (through groups, scroll views and GUI.matrix),
// and it takes input: a click makes the first button drawn under the point return true and focuses a
// text field there, typed text goes into the focused field, and the wheel over a scroll view scrolls it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Used = 12,
    }

    public class Event
    {
        // Text typed into the focused field (a whole replacement, as the host types it).
        internal string Typed;

        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        // How far the wheel turned, in notches, positive downwards.
        public Vector2 delta { get; set; }

        public void Use() => type = EventType.Used;
    }

    public sealed class ExitGUIException : Exception { }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        public GUIContent(string text) { this.text = text; }

        public string text { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        // One control as the last Repaint pass showed it.
        public struct Drawn
        {
            public string Kind;
            public string Text;
            public Rect Screen;
            public bool Focused;
        }

        private struct Area
        {
            internal Vector2 Origin;  // where local (0,0) lies, in unscaled screen space
            internal Rect Clip;       // what is visible, in the same space
        }

        private static readonly GUISkin DefaultSkin = ScriptableObject.CreateInstance<GUISkin>();
        private static readonly Stack<Area> Areas = new Stack<Area>();
        internal static readonly List<Drawn> Shown = new List<Drawn>();
        private static string _nextName;
        private static string _focused;
        private static int _fieldIndex;

        public static GUISkin skin { get; set; } = DefaultSkin;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void BeginPass(Event evt)
        {
            Event.current = evt;
            Areas.Clear();
            Areas.Push(new Area { Clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f) });
            skin = DefaultSkin;
            matrix = Matrix4x4.identity;
            color = Color.white;
            contentColor = Color.white;
            _nextName = null;
            _fieldIndex = 0;
            if (evt.type == EventType.Repaint)
            {
                Shown.Clear();
            }
        }

        public static void BeginGroup(Rect position)
        {
            Area outer = Areas.Peek();
            var origin = new Vector2(outer.Origin.x + position.x, outer.Origin.y + position.y);
            Areas.Push(new Area { Origin = origin, Clip = Intersect(outer.Clip, new Rect(origin.x, origin.y, position.width, position.height)) });
        }

        public static void EndGroup() => Areas.Pop();

        // The content is moved by the scroll position and clipped to the view. The wheel over the view
        // scrolls it 80 a notch (two rows of the category list), between the top and the end of the content.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Event evt = Event.current;
            if (evt.type == EventType.ScrollWheel && ToScreen(position, out bool visible).Contains(evt.mousePosition) && visible)
            {
                scrollPosition = new Vector2(
                    Math.Clamp(scrollPosition.x + evt.delta.x * 80f, 0f, Math.Max(0f, viewRect.width - position.width)),
                    Math.Clamp(scrollPosition.y + evt.delta.y * 80f, 0f, Math.Max(0f, viewRect.height - position.height)));
                evt.Use();
            }

            Area outer = Areas.Peek();
            var view = new Rect(outer.Origin.x + position.x, outer.Origin.y + position.y, position.width, position.height);
            Areas.Push(new Area
            {
                Origin = new Vector2(view.x + viewRect.x - scrollPosition.x, view.y + viewRect.y - scrollPosition.y),
                Clip = Intersect(outer.Clip, view),
            });
            return scrollPosition;
        }

        public static void EndScrollView() => Areas.Pop();

        public static void SetNextControlName(string name) => _nextName = name;

        public static void FocusControl(string name) => _focused = name;

        public static string GetNameOfFocusedControl() =>
            _focused != null && !_focused.StartsWith("#", StringComparison.Ordinal) ? _focused : string.Empty;

        public static bool Button(Rect position, string text, GUIStyle style) =>
            Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            TakeName();
            Rect screen = ToScreen(position, out bool visible);
            Record("Button", content.text, screen, visible, false);
            // A click counts on the MouseDown event itself here, unlike Unity's GUI.Button, which
            // returns true only when the mouse button is released over the button it was pressed
            // on.
            return visible && Clicked(screen);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            TakeName();
            Rect screen = ToScreen(position, out bool visible);
            Record("Label", text, screen, visible, false);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            TakeName();
            Rect screen = ToScreen(position, out bool visible);
            Record("Box", content.text, screen, visible, false);
        }

        public static void DrawTexture(Rect position, Texture image) => TakeName();

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string key = TakeName() ?? "#" + _fieldIndex;
            _fieldIndex++;
            Rect screen = ToScreen(position, out bool visible);
            Event evt = Event.current;
            if (visible && Clicked(screen))
            {
                _focused = key;
            }
            else if (evt.type == EventType.KeyDown && evt.Typed != null && _focused == key)
            {
                // Typed text replaces the whole contents of the focused field in one KeyDown event
                // here, unlike Unity's GUI.TextField, which edits the text one keystroke at a time
                // at the cursor.
                text = evt.Typed.Length > maxLength ? evt.Typed.Substring(0, maxLength) : evt.Typed;
                evt.Use();
            }

            Record("TextField", text, screen, visible, _focused == key);
            return text;
        }

        private static string TakeName()
        {
            string name = _nextName;
            _nextName = null;
            return name;
        }

        private static bool Clicked(Rect screen)
        {
            Event evt = Event.current;
            if (evt.type != EventType.MouseDown || !screen.Contains(evt.mousePosition))
            {
                return false;
            }

            evt.Use();
            return true;
        }

        private static Rect ToScreen(Rect local, out bool visible)
        {
            Area area = Areas.Peek();
            // A control counts as shown only when its centre lies inside the clip, and is then
            // recorded whole, unlike Unity, which draws the visible part of a partly clipped
            // control.
            visible = area.Clip.Contains(new Vector2(area.Origin.x + local.x + local.width / 2f,
                area.Origin.y + local.y + local.height / 2f));
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(area.Origin.x + local.x, area.Origin.y + local.y, 0f));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(area.Origin.x + local.xMax, area.Origin.y + local.yMax, 0f));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        // Only the Repaint pass is kept, and an empty label or box is nothing to see. A text drawn again
        // right over itself (a drop shadow) is one thing on screen and is kept once, where it was drawn last.
        private static void Record(string kind, string text, Rect screen, bool visible, bool focused)
        {
            if (Event.current.type != EventType.Repaint || !visible || (string.IsNullOrEmpty(text) && kind != "TextField" && kind != "Button"))
            {
                return;
            }

            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            int last = Shown.Count - 1;
            if (last >= 0 && Shown[last].Text == text && Shown[last].Kind == kind
                && Math.Abs(Shown[last].Screen.x - screen.x) <= 3f && Math.Abs(Shown[last].Screen.y - screen.y) <= 3f)
            {
                Shown.RemoveAt(last);
            }

            Shown.Add(new Drawn { Kind = kind, Text = text, Screen = screen, Focused = focused });
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }
    }
}
