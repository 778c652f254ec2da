// Stand-in for Unity's immediate-mode GUI (IMGUI): events, GUI, styles and contents. Nothing is
// rendered; the texts that a Repaint draws are kept for the host, and buttons answer clicks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public KeyCode keyCode;
        public bool control, shift, alt;
        internal KeyCode[] mods = new KeyCode[0];
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public int fontSize;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; fontSize = other.fontSize;
        }

        // Text is measured from the font size: an average glyph is a little over half the size wide.
        float Size => fontSize > 0 ? fontSize : 13;
        float LineHeight => (float)Math.Round(Size * 1.3f);
        float TextWidth(string s) => (s ?? "").Length * Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);

        public Vector2 CalcSize(GUIContent c) => new Vector2(TextWidth(c.text), LineHeight);

        public float CalcHeight(GUIContent c, float width)
        {
            if (!wordWrap || width <= 0f) return LineHeight;
            return Math.Max(1, (int)Math.Ceiling(TextWidth(c.text) / width)) * LineHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13 };
    }

    public static class GUI
    {
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        static Vector2 offset;
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Stored but never read in this stub, whereas Unity uses depth to order the GUI drawn by
        /// several scripts.
        /// </summary>
        public static int depth { get; set; }

        internal static void Reset() { groups.Clear(); offset = Vector2.zero; matrix = Matrix4x4.identity; color = Color.white; }

        static Rect Screen(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text))
                Frames.Texts.Add(new KeyValuePair<string, Rect>(text, Screen(position)));
        }

        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Label(position, content.text, style);
            Event e = Event.current;
            // Unity's button reports a click on the mouse-up that follows a press inside it. This
            // stub returns true on the MouseDown itself and ignores the style.
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition - offset)) return false;
            e.Use();
            return true;
        }

        public static void BeginGroup(Rect position)
        {
            groups.Push(offset);
            offset += new Vector2(position.x, position.y);
        }

        public static void EndGroup() => offset = groups.Pop();
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            var rot = new Matrix4x4 { m00 = c, m01 = -s, m10 = s, m11 = c,
                                      m03 = pivot.x - c * pivot.x + s * pivot.y, m13 = pivot.y - s * pivot.x - c * pivot.y };
            GUI.matrix = rot * GUI.matrix;
        }
    }
}
