// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// IMGUI: nothing is drawn; each call is recorded for the frame so the Player can list labels and click buttons.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Not a Unity API: one thing an IMGUI call drew in a frame (kind "label", "box" or "button").</summary>
    public sealed class GuiRecord
    {
        public string Kind { get; }
        public string Text { get; }
        public GuiRecord(string kind, string text) { Kind = kind; Text = text; }
    }

    public enum EventType { Repaint = 7 }

    /// <summary>OnGUI runs once a frame, as a Repaint event.</summary>
    public sealed class Event
    {
        /// <summary>
        /// Unlike Unity, this is always the same Repeat event. Unity's OnGUI also runs for Layout
        /// and input events, and Event.current is null outside OnGUI.
        /// </summary>
        public static Event current { get; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
    }

    public static class GUI
    {
        internal static List<GuiRecord> lastFrame = new List<GuiRecord>();
        internal static string pendingClick;
        private static List<GuiRecord> s_frame = new List<GuiRecord>();
        private static string s_click;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>True in the frame after the Player clicked the button with this label.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", text);
            // Nothing is drawn. In Unity a mouse click inside the rect makes the button return
            // true. Here it returns true only when its label matches the click the Player queued
            // for the frame, and only for the first button drawn with that label.
            if (s_click == null || s_click != text) return false;
            s_click = null;
            return true;
        }
        /// <summary>
        /// Unlike Unity, this draws nothing and records nothing, so textures never show up in
        /// lastFrame.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", content?.text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);

        internal static void Record(string kind, string text)
        {
            if (!string.IsNullOrEmpty(text)) s_frame.Add(new GuiRecord(kind, text));
        }

        internal static void BeginFrame()
        {
            s_frame = new List<GuiRecord>();
            s_click = pendingClick;
            pendingClick = null;
            color = Color.white;
            matrix = Matrix4x4.identity;
            GUILayout.Reset();
        }

        internal static void EndFrame()
        {
            lastFrame = s_frame;
            s_click = null;
        }
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly float width;
        internal GUILayoutOption(float width) { this.width = width; }
    }

    /// <summary>A plain top-to-bottom layout: each label takes one line of the current area.</summary>
    public static class GUILayout
    {
        /// <summary>
        /// Every label gets one fixed line height and, with no option given, the area's full width.
        /// Unity instead sizes each element from its style and content.
        /// </summary>
        private const float LineHeight = 20f;
        private static Rect s_area;
        private static float s_cursor;
        private static readonly Stack<float> s_groups = new Stack<float>();
        internal static Rect lastRect;

        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);

        public static void BeginArea(Rect screenRect) { s_area = screenRect; s_cursor = 0f; }
        public static void EndArea() { s_area = default; s_cursor = 0f; }
        /// <summary>
        /// The style and options are ignored. Unity's BeginVertical draws the named style's
        /// background around the group.
        /// </summary>
        public static void BeginVertical(string style, params GUILayoutOption[] options) => s_groups.Push(s_cursor);
        public static void EndVertical()
        {
            float start = s_groups.Count > 0 ? s_groups.Pop() : 0f;
            lastRect = new Rect(0f, start, s_area.width, s_cursor - start);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            float w = options != null && options.Length > 0 ? options[0].width : s_area.width;
            lastRect = new Rect(0f, s_cursor, w, LineHeight);
            s_cursor += LineHeight;
            GUI.Record("label", text);
        }

        public static void Space(float pixels) => s_cursor += pixels;

        internal static void Reset() { s_area = default; s_cursor = 0f; s_groups.Clear(); lastRect = default; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>The rect of the last layout element or group, relative to its area.</summary>
        public static Rect GetLastRect() => GUILayout.lastRect;
    }
}
