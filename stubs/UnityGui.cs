// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Nothing is drawn: each
// repaint records the text of the controls in order, which the host reads as the screen. A Button or
// Toggle acts on a click that the host queued on its text (rich-text tags stripped; the n-th control
// of that text), a TextField takes the text the host typed while it has the keyboard focus, and the
// rest returns what it was given.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        // The controls of the last frame's repaint, one line each.
        public static IReadOnlyList<string> Drawn => GUI.drawn;
        public static void ClickGui(string text, int n = 0) => GUI.clicks.Add((text, n));
        public static void TypeText(string text) => GUI.typed = text;
    }

    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        internal static readonly List<(string text, int n)> clicks = new List<(string, int)>();
        internal static string typed;
        private static readonly List<string> recording = new List<string>();
        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        private static string nextName;
        internal static int depth;

        /// <summary>
        /// The skin can only be read here, unlike Unity, where GUI.skin can also be assigned.
        /// </summary>
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        internal static void BeginFrame() => recording.Clear();

        internal static void BeginPass()
        {
            CheckLayout();
            seen.Clear();
            enabled = true;
            color = Color.white;
        }

        internal static void EndFrame()
        {
            CheckLayout();
            drawn.Clear();
            drawn.AddRange(recording);
            clicks.Clear();
            typed = null;
        }

        internal static void Reset()
        {
            BeginFrame();
            EndFrame();
            GUIUtility.keyboardControl = 0;
        }

        private static void CheckLayout()
        {
            if (depth != 0) System.Console.WriteLine("[Unity] GUILayout: Mismatched LayoutGroup (" + depth + " left open)");
            depth = 0;
        }

        internal static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        private static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        internal static void Record(string line)
        {
            if (Repaint) recording.Add(line);
        }

        // Records a clickable control and tells whether the host clicked it in this repaint.
        internal static bool Clickable(string kind, string text)
        {
            if (!Repaint) return false;
            string plain = Plain(text);
            // A toggle without a label offers no text to click.
            if (plain.Length == 0 && kind != "button: ") { recording.Add(kind); return false; }
            seen.TryGetValue(plain, out int n);
            seen[plain] = n + 1;
            recording.Add(kind + plain + (enabled ? "" : " (off)"));
            int i = clicks.IndexOf((plain, n));
            if (i < 0 || !enabled) return false;
            clicks.RemoveAt(i);
            return true;
        }

        internal static string Field(string text, int maxLength)
        {
            int id = ControlId(nextName);
            nextName = null;
            if (Repaint && typed != null && GUIUtility.keyboardControl == id)
            {
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                typed = null;
            }
            Record("field: " + text);
            return text;
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Clickable("button: ", text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clickable("button: ", content.text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(Plain(text));
        public static void Box(Rect position, GUIContent content, GUIStyle style) { if (!string.IsNullOrEmpty(content.text)) Record(Plain(content.text)); }
        // Pictures carry no text, and nothing is rasterised.
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => GUIUtility.keyboardControl = ControlId(name);

        // A named control's keyboard id; never 0, which means no focus.
        private static int ControlId(string name) => (name ?? "").GetHashCode() | 1;
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public class GUILayoutOption
    {
        public readonly float size;
        public GUILayoutOption(float size) { this.size = size; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);
        public static void BeginArea(Rect screenRect) => GUI.depth++;
        public static void EndArea() => GUI.depth--;
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.depth++;
        public static void EndHorizontal() => GUI.depth--;
        /// <summary>
        /// The scroll position passed in is returned as is in this stub, unlike Unity, where
        /// scrolling the view returns the updated position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUI.depth++; return scrollPosition; }
        public static void EndScrollView() => GUI.depth--;
        // Spacing moves nothing that is recorded.
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(GUI.Plain(text));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clickable("button: ", text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clickable(value ? "[x] " : "[ ] ", text) ? !value : value;
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content.text, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
        /// <summary>
        /// The value comes back unchanged in this stub, so a slider never moves, unlike Unity,
        /// where dragging the thumb returns a new value between leftValue and rightValue.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect always starts at 0,0 with exactly the asked width and height in this stub,
        /// unlike Unity, which places it in the current layout group and may stretch it by the
        /// options.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public class GUIContent
    {
        public string text;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText, wordWrap;
        public TextAnchor alignment;
        public RectOffset margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            alignment = other.alignment; margin = other.margin; padding = other.padding;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
        }

        // A rough size from the longest line and the line count; no font is rasterised.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = GUI.Plain(content.text).Split('\n');
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(lines.Max(l => l.Length) * size * 0.55f + padding.left + padding.right,
                               lines.Length * size * 1.3f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle();
    }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
}
