// Stand-in for Unity's immediate-mode GUI (IMGUI): draws nothing, but records each text drawn with its screen
// rect, and answers the clicks, drags and typing that the player loop feeds it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAlignment { Left, Center, Right }

    public class Font : Object { public Material material { get; set; } = new Material(Shader.Find("GUI/Text Shader")); public Font() { } public Font(string name) { this.name = name; } }

    public class Event
    {
        static Event current0 = new Event { type = EventType.Layout };
        public static Event current { get => current0; internal set => current0 = value ?? new Event { type = EventType.Layout }; }
        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        /// <summary>
        /// A value set here is ignored in this stub, while in Unity the setter changes the event's
        /// mouse position.
        /// </summary>
        public Vector2 mousePosition { get { Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); return GUI.InClip(m) ? GUI.ToGui(m) : new Vector2(-10000f, -10000f); } set { } }
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text = "", tooltip = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        /// <summary>
        /// A fontSize of 0 is measured here as 13; in Unity a size of 0 means the font's own
        /// default size.
        /// </summary>
        int Size => fontSize > 0 ? fontSize : 13;
        float LineHeight => Mathf.Ceil(Size * 1.25f);
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.54f);
        string Plain(GUIContent c) => richText ? GUI.StripTags(c.text) : c.text;

        // Estimates from the font size and text, as a plain monospaced measure.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float w = fixedWidth > 0 ? fixedWidth : longest * CharWidth + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(w, h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = Math.Max(1f, width - padding.horizontal);
            int perLine = Math.Max(1, (int)(inner / CharWidth));
            int count = 0;
            foreach (string line in Plain(content).Split('\n'))
                count += wordWrap ? Math.Max(1, WrappedLines(line, perLine)) : 1;
            return count * LineHeight + padding.vertical;
        }
        static int WrappedLines(string line, int perLine)
        {
            int lines = 1, used = 0;
            foreach (string word in line.Split(' '))
            {
                int need = used == 0 ? word.Length : used + 1 + word.Length;
                if (need <= perLine) { used = need; continue; }
                lines += used == 0 ? 0 : 1;
                used = word.Length;
                while (used > perLine) { lines++; used -= perLine; }
            }
            return lines;
        }
    }

    public sealed class GUISettings { public Color cursorColor = Color.white, selectionColor = Color.white; }
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { wordWrap = true }, button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUISettings settings = new GUISettings();
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        /// <summary>
        /// This buffer lives only in memory, whereas Unity's reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public struct DrawnText { public string Text; public Rect Rect; }
        static List<DrawnText> drawing = new List<DrawnText>();
        public static IReadOnlyList<DrawnText> LastFrameTexts { get; private set; } = new List<DrawnText>();

        static readonly Stack<(Vector2 offset, Rect clip)> groups = new Stack<(Vector2, Rect)>();
        static Vector2 offset;
        static Rect clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        static int nextId;
        static string nextName;
        static string focusRequest;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static bool textFieldClaimed;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // One frame of OnGUI: a pass for each input event, then Repaint; the texts of the Repaint pass are kept.
        internal static void RunFrame(List<MonoBehaviour> views, List<Event> events)
        {
            // No Layout pass runs here, while Unity calls OnGUI with a Layout event before each
            // other event.
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                bool repaint = e.type == EventType.Repaint;
                if (repaint) drawing = new List<DrawnText>();
                nextId = 0; names.Clear(); textFieldClaimed = false;
                foreach (MonoBehaviour view in views)
                {
                    if (view.destroyed || !view.isActiveAndEnabled) continue;
                    Event.current = e;
                    groups.Clear(); offset = Vector2.zero; clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
                    matrix = Matrix4x4.identity; color = Color.white; enabled = true;
                    PlayerLoop.Send(view, "OnGUI");
                }
                if (e.type == EventType.MouseDown && !textFieldClaimed) GUIUtility.keyboardControl = 0;
                if (e.type == EventType.MouseUp) GUIUtility.hotControl = 0;
                if (repaint) LastFrameTexts = drawing;
            }
            Event.current = null;
        }

        internal static string StripTags(string s) => Regex.Replace(s ?? "", "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");
        internal static Vector2 ToGui(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x, p.y) - offset;
        }
        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin + offset.x, r.yMin + offset.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + offset.x, r.yMax + offset.y, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        static bool Visible(Rect r) => r.Overlaps(clip);
        // As Unity's GUIClip: outside the topmost clip the mouse is moved far away, so clipped controls never see it.
        internal static bool InClip(Vector2 screen) => clip.Contains(screen);
        static bool Inside(Rect r) { Rect s = ToScreen(r); Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); return s.Contains(m) && clip.Contains(m); }
        static void Record(Rect r, string text, GUIStyle style)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Rect s = ToScreen(r);
            if (!Visible(s)) return;
            drawing.Add(new DrawnText { Text = style != null && style.richText ? StripTags(text) : text, Rect = s });
        }
        static int ControlId()
        {
            int id = ++nextId;
            if (nextName != null) { names[id] = nextName; if (focusRequest == nextName) { GUIUtility.keyboardControl = id; focusRequest = null; } nextName = null; }
            return id;
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) { ControlId(); Record(position, text, style); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text, style);
        /// <summary>
        /// These overloads draw and record nothing, where Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode, bool alphaBlend) { }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ControlId();
            Record(position, content?.text, style);
            Event e = Event.current;
            if (!enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && Inside(position)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                return Inside(position);
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ControlId();
            text ??= "";
            Record(position, text, style);
            Event e = Event.current;
            if (!enabled) return text;
            if (e.type == EventType.MouseDown && e.button == 0 && Inside(position)) { GUIUtility.keyboardControl = id; textFieldClaimed = true; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Only Backspace and printable characters change the text here; Unity's field also
                // has a caret, selection, arrow keys and copy and paste.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ' && (maxLength <= 0 || text.Length < maxLength)) text += e.character;
                else return text;
                e.Use();
            }
            return text;
        }
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = ControlId();
            Event e = Event.current;
            if (!enabled) return value;
            bool grab = e.type == EventType.MouseDown && e.button == 0 && Inside(position);
            if (grab) GUIUtility.hotControl = id;
            if (grab || (e.type == EventType.MouseDrag || e.type == EventType.MouseUp) && GUIUtility.hotControl == id)
            {
                // The slider and thumb styles are ignored, and the value maps over the whole rect
                // width; Unity draws both styles and lets the thumb's width shape the track.
                float t = Mathf.Clamp01((e.mousePosition.x - position.x) / Mathf.Max(1f, position.width));
                value = Mathf.Lerp(leftValue, rightValue, t);
                if (e.type == EventType.MouseUp) GUIUtility.hotControl = 0;
                e.Use();
            }
            return value;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";
        public static void FocusControl(string name)
        {
            foreach (var pair in names) if (pair.Value == name) { GUIUtility.keyboardControl = pair.Key; return; }
            focusRequest = name;
        }

        public static void BeginGroup(Rect position) => Push(position, Vector2.zero);
        public static void EndGroup() => Pop();
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && Inside(position))
            {
                scrollPosition.y -= Input.mouseScrollDelta.y * 20f;
                e.Use();
            }
            // As Unity: the scroll position stays inside the content (content narrower than the view scrolls to 0).
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            // No scrollbars are drawn here, and none take up room in the view, unlike Unity.
            Push(position, scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();
        static void Push(Rect position, Vector2 scroll)
        {
            groups.Push((offset, clip));
            Rect screen = ToScreen(position);
            clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, screen.xMin), Mathf.Max(clip.yMin, screen.yMin), Mathf.Min(clip.xMax, screen.xMax), Mathf.Min(clip.yMax, screen.yMax));
            offset += position.position - scroll;
        }
        static void Pop() { if (groups.Count > 0) (offset, clip) = groups.Pop(); }
    }
}
