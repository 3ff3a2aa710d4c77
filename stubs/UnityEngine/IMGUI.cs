// Stand-in of the Unity engine (UnityEngine, IMGUI module): GUI, GUILayout (+ scopes), GUIUtility, GUIStyle,
// GUISkin, GUIContent, Event, Font, CharacterInfo. There is no screen: each frame, OnGUI runs once per
// KeyDown of the frame and once as Repaint; the Repaint pass records what is drawn (EngineLoop.Drawn), and a
// click or text queued by the host (EngineLoop.Click/Type) is delivered to the matching control in that pass.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class ExitGUIException : Exception { }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; } = EventType.Layout;
        public EventType rawType { get; internal set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        internal string Caption => !string.IsNullOrEmpty(text) ? text : image != null ? image.name : "";
        public override string ToString() => text;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = Array.Empty<Texture2D>();
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }

    public sealed class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset overflow { get; set; } = new();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        public float lineHeight => Size * 1.15f;
        int Size => fontSize > 0 ? fontSize : (font != null && font.fontSize > 0 ? font.fontSize : 13);
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", "");

        /// <summary>
        /// Size comes from character counts, not font metrics, and markup tags are stripped first:
        /// with no font size set, Size is 13, so each plain character is 7.15 wide and a line is
        /// 14.95 high, and "Hello" with no padding measures 35.75 by 14.95; Unity measures the real
        /// glyphs.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth + padding.horizontal;
            float h = Math.Max(1, lines.Length) * lineHeight + padding.vertical;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }
        /// <summary>
        /// Wrapping breaks each line every perLine characters rather than at word breaks as Unity
        /// does: a width of 100 with no padding and Size 13 gives perLine 13, so a 30-character
        /// line counts as 3 lines.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string[] lines = Plain(content?.text).Split('\n');
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int count = wordWrap ? lines.Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / (double)perLine))) : lines.Length;
            return count * lineHeight + padding.vertical;
        }
        public override string ToString() => $"GUIStyle '{name}'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new() { name = "box", padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle textField { get; set; } = new() { name = "textfield", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea { get; set; } = new() { name = "textarea", wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle { get; set; } = new() { name = "toggle", padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle window { get; set; } = new() { name = "window", padding = new RectOffset(8, 8, 20, 8) };
        public GUIStyle[] customStyles { get; set; } = Array.Empty<GUIStyle>();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        /// <summary>
        /// There are no control ids here: the getter turns the focused name's string hash into a
        /// nonzero odd number, which under .NET string hashing can differ from run to run, and
        /// setting any value but 0 is ignored; Unity stores and returns real ids.
        /// </summary>
        public static int keyboardControl
        {
            get => string.IsNullOrEmpty(GUI.s_Focused) ? 0 : Math.Abs(GUI.s_Focused.GetHashCode()) | 1;
            set { if (value == 0) GUI.s_Focused = null; }
        }
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public class GUI
    {
        // ---- frame recording and host input (see EngineLoop) ----
        internal static readonly List<string> s_PendingClicks = new();
        internal static readonly List<string> s_PendingText = new();
        internal static IReadOnlyList<string> s_LastDrawn = Array.Empty<string>();
        static List<string> s_Drawn = new();
        static List<string> s_Clicks = new();
        static List<string> s_Text = new();
        static bool s_Recording;
        internal static string s_Focused;
        static int s_UnnamedFields;
        static int s_Uncaptioned;
        static string s_NextName;
        static readonly List<(int id, Rect rect, WindowFunction func, string title)> s_Windows = new();
        static int s_Depth;

        static GUISkin s_DefaultSkin, s_Skin;
        public static GUISkin skin
        {
            // The built-in skin draws with the engine's own dynamic font (Arial).
            get { if (!s_DefaultSkin) s_DefaultSkin = new GUISkin { name = "GameSkin", font = Font.CreateDynamicFontFromOSFont("Arial", 16), hideFlags = HideFlags.HideAndDontSave }; return s_Skin ? s_Skin : s_DefaultSkin; }
            set => s_Skin = value;
        }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Never filled from a control's tooltip in this stub; Unity sets it for the control under
        /// the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";

        internal static void RunFrame()
        {
            s_Drawn = new List<string>();
            lock (s_PendingClicks) { s_Clicks = s_PendingClicks.ToList(); s_PendingClicks.Clear(); }
            lock (s_PendingText) { s_Text = s_PendingText.ToList(); s_PendingText.Clear(); }
            var behaviours = EngineLoop.GuiBehaviours().ToList();
            foreach (KeyCode k in Input.DownThisFrame)
            {
                var mods = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
                    | (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
                    | (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);
                // Mouse buttons give no event here, and OnGUI never sees Layout, MouseDown or
                // MouseUp events; Unity runs OnGUI for each of those too.
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) continue;
                Pass(behaviours, new Event { type = EventType.KeyDown, rawType = EventType.KeyDown, keyCode = k, modifiers = mods }, false);
            }
            Pass(behaviours, new Event { type = EventType.Repaint, rawType = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) }, true);
            foreach (string c in s_Clicks) s_Drawn.Add($"(no control with caption '{c}' to click)");
            foreach (string t in s_Text) s_Drawn.Add($"(no text field took '{t}')");
            s_Clicks.Clear(); s_Text.Clear();
            s_LastDrawn = s_Drawn;
            Event.current = null;
        }

        static void Pass(List<MonoBehaviour> behaviours, Event e, bool record)
        {
            s_Recording = record;
            s_UnnamedFields = 0;
            s_Uncaptioned = 0;
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b || !b.isActiveAndEnabled) continue;
                Event.current = e;
                s_Skin = null; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
                enabled = true; changed = false; matrix = Matrix4x4.identity; s_Depth = 0;
                s_Windows.Clear();
                EngineLoop.SendMessage(b, "OnGUI");
                var windows = s_Windows.ToList();
                s_Windows.Clear();
                foreach (var w in windows)
                {
                    if (record) s_Drawn.Add("Window: " + Flat(w.title));
                    s_Depth = 1;
                    try { w.func(w.id); }
                    catch (ExitGUIException) { }
                    catch (Exception ex) { Debug.LogException(ex); }
                    s_Depth = 0;
                }
            }
            s_Recording = false;
        }

        static string Flat(string s) => (s ?? "").Replace("\r", "").Replace("\n", " | ");
        static void Record(string kind, string caption, string value = null)
        {
            if (!s_Recording) return;
            string line = new string(' ', s_Depth * 2) + kind + ": " + Flat(caption) + (value != null ? " = " + Flat(value) : "") + (enabled ? "" : " (disabled)");
            s_Drawn.Add(line);
        }
        static string TakeName() { string n = s_NextName; s_NextName = null; return n; }
        static bool TakeClick(string caption, string name = null)
        {
            if (!s_Recording || !enabled || s_Clicks.Count == 0) return false;
            int i = s_Clicks.FindIndex(c => c == caption || (name != null && c == name));
            if (i < 0 && caption != null) i = s_Clicks.FindIndex(c => c.Trim() == Flat(caption).Trim());
            if (i < 0) return false;
            s_Clicks.RemoveAt(i);
            return true;
        }

        // ---- controls (shared by GUI and GUILayout) ----
        internal static void DoLabel(GUIContent c, string kind = "Label") { TakeName(); if (!string.IsNullOrEmpty(c?.Caption)) Record(kind, c.Caption); }
        // A button or toggle with neither caption nor name is known by its place among those drawn ("#1", "#2" ...), so a click can reach it.
        static string Place(GUIContent c, string n) => n == null && string.IsNullOrEmpty(c?.Caption) ? "#" + ++s_Uncaptioned : null;
        static string Kind(string kind, string place) => place == null ? kind : kind + "[" + place + "]";
        internal static bool DoButton(GUIContent c, string kind = "Button")
        {
            string n = TakeName(), place = Place(c, n);
            Record(Kind(kind, place), c?.Caption ?? "");
            if (!TakeClick(c?.Caption ?? "", n ?? place)) return false;
            changed = true;
            if (!string.IsNullOrEmpty(n)) s_Focused = n;
            return true;
        }
        internal static bool DoToggle(bool value, GUIContent c)
        {
            string n = TakeName(), place = Place(c, n);
            if (TakeClick(c?.Caption ?? "", n ?? place)) { value = !value; changed = true; }
            Record(Kind("Toggle", place), c?.Caption ?? "", value ? "on" : "off");
            return value;
        }
        internal static string DoTextField(string text, int maxLength, string kind = "TextField")
        {
            string n = TakeName();
            // An unnamed field is known by its place among the unnamed fields drawn, so a click can focus it.
            string id = n ?? "#" + ++s_UnnamedFields;
            text ??= "";
            if (s_Recording && enabled)
            {
                if (TakeClick(text, n)) s_Focused = id;
                bool focused = !string.IsNullOrEmpty(s_Focused) ? id == s_Focused : true;
                if (s_Text.Count > 0 && focused)
                {
                    text = s_Text[0];
                    s_Text.RemoveAt(0);
                    if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                    changed = true;
                    if (string.IsNullOrEmpty(s_Focused) && n != null) s_Focused = n;
                }
            }
            Record(string.IsNullOrEmpty(n) ? kind : kind + "[" + n + "]", text);
            return text;
        }
        internal static float DoSlider(float value, float left, float right)
        {
            string n = TakeName();
            string caption = n ?? "Slider";
            if (s_Recording && enabled && s_Text.Count > 0 && !string.IsNullOrEmpty(s_Focused) && n == s_Focused
                && float.TryParse(s_Text[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float typed))
            {
                s_Text.RemoveAt(0);
                value = Math.Clamp(typed, Math.Min(left, right), Math.Max(left, right));
                changed = true;
            }
            Record("Slider", caption, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
        internal static int DoSelection(int selected, GUIContent[] contents, string kind)
        {
            string n = TakeName();
            contents ??= Array.Empty<GUIContent>();
            for (int i = 0; i < contents.Length; i++)
                if (TakeClick(contents[i]?.Caption ?? "")) { if (selected != i) changed = true; selected = i; break; }
            Record(kind, string.Join(" | ", contents.Select((c, i) => i == selected ? "[" + c?.Caption + "]" : c?.Caption)));
            return selected;
        }
        internal static GUIContent[] Contents(string[] texts) => (texts ?? Array.Empty<string>()).Select(t => new GUIContent(t)).ToArray();
        internal static void BeginNested() => s_Depth++;
        internal static void EndNested() => s_Depth = Math.Max(0, s_Depth - 1);

        // ---- GUI API ----
        public delegate void WindowFunction(int id);
        public abstract class Scope : IDisposable
        {
            bool m_Disposed;
            protected abstract void CloseScope();
            public void Dispose() { if (m_Disposed) return; m_Disposed = true; CloseScope(); }
        }
        public class GroupScope : Scope { protected override void CloseScope() => EndGroup(); }
        public class ScrollViewScope : Scope
        {
            public bool handleScrollWheel { get; set; } = true;
            protected override void CloseScope() => EndScrollView(handleScrollWheel);
        }
        public class ClipScope : Scope { protected override void CloseScope() { } }

        /// <summary>
        /// The Rect and GUIStyle arguments of these overloads are ignored, so neither position nor
        /// style reaches the recorded frame.
        /// </summary>
        public static void Label(Rect position, string text) => DoLabel(new GUIContent(text));
        public static void Label(Rect position, string text, GUIStyle style) => DoLabel(new GUIContent(text));
        public static void Box(Rect position, string text) => DoLabel(new GUIContent(text), "Box");
        public static void Box(Rect position, GUIContent content) => DoLabel(content, "Box");
        public static void Box(Rect position, string text, GUIStyle style) => DoLabel(new GUIContent(text), "Box");
        public static bool Button(Rect position, string text) => DoButton(new GUIContent(text));
        /// <summary>
        /// Draws nothing and records nothing in this stub.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// The rect is returned unchanged, and DragWindow below does nothing, so a window never
        /// moves as it can in Unity.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => AddWindow(id, clientRect, func, text);
        static Rect AddWindow(int id, Rect rect, WindowFunction func, string title)
        {
            if (func != null) s_Windows.Add((id, rect, func, title ?? ""));
            return rect;
        }
        public static void DragWindow(Rect position) { }

        public static void EndGroup() => EndNested();
        /// <summary>
        /// Returns the scroll position it was given; with no scrollbars or wheel input here, the
        /// view never scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { BeginNested(); return scrollPosition; }
        public static void EndScrollView() => EndNested();
        public static void EndScrollView(bool handleScrollWheel) => EndNested();

        public static void SetNextControlName(string name) => s_NextName = name;
        public static string GetNameOfFocusedControl() => s_Focused == null || s_Focused.StartsWith("#") ? "" : s_Focused;
        public static void FocusControl(string name) => s_Focused = string.IsNullOrEmpty(name) ? null : name;
    }

    public class GUILayout
    {
        /// <summary>
        /// The width or height given is dropped; no layout is computed, so these options have no
        /// effect.
        /// </summary>
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.DoLabel(new GUIContent(text));
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.DoLabel(content);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoLabel(new GUIContent(text));
        public static void Box(string text, params GUILayoutOption[] options) => GUI.DoLabel(new GUIContent(text), "Box");
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.DoButton(new GUIContent(text));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(new GUIContent(text));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(content);
        /// <summary>
        /// True only in the pass where a queued click matches, as for Button; Unity's RepeatButton
        /// returns true on every frame while it is held down.
        /// </summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => GUI.DoButton(new GUIContent(text), "RepeatButton");
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.DoToggle(value, new GUIContent(text));
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.DoTextField(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.DoTextField(text, maxLength);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.DoSlider(value, leftValue, rightValue);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.DoSelection(selected, GUI.Contents(texts), "Toolbar");
        /// <summary>
        /// xCount is ignored, since the choices are recorded as one line rather than laid out in a
        /// grid.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GUI.DoSelection(selected, GUI.Contents(texts), "SelectionGrid");
        public static void Space(float pixels) { }

        /// <summary>
        /// Both do nothing here; the controls inside are recorded as if there were no horizontal
        /// group.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect screenRect) => GUI.BeginNested();
        public static void EndArea() => GUI.EndNested();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUI.BeginNested(); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { GUI.BeginNested(); return scrollPosition; }
        public static void EndScrollView() => GUI.EndNested();

        public class HorizontalScope : GUI.Scope
        {
            public HorizontalScope(params GUILayoutOption[] options) { }
            protected override void CloseScope() { }
        }
        public class VerticalScope : GUI.Scope
        {
            public VerticalScope(params GUILayoutOption[] options) { }
            public VerticalScope(GUIStyle style, params GUILayoutOption[] options) { }
            protected override void CloseScope() { }
        }
        public class AreaScope : GUI.Scope
        {
            public AreaScope(Rect screenRect) => BeginArea(screenRect);
            protected override void CloseScope() => EndArea();
        }
        public class ScrollViewScope : GUI.Scope
        {
            public Vector2 scrollPosition { get; private set; }
            public ScrollViewScope(Vector2 scrollPosition, params GUILayoutOption[] options) { this.scrollPosition = BeginScrollView(scrollPosition, options); }
            public ScrollViewScope(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { this.scrollPosition = BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, options); }
            protected override void CloseScope() => EndScrollView();
        }
    }

    // ---- fonts ----
    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    public sealed class Font : Object
    {
        readonly Dictionary<(char, int, FontStyle), CharacterInfo> m_Glyphs = new();
        public Font() { }
        public Font(string name) { this.name = name; }
        public string[] fontNames { get; set; } = Array.Empty<string>();
        public Material material { get; set; }
        public bool dynamic { get; private set; }
        public int fontSize { get; private set; }

        /// <summary>
        /// Lists the font file names, without extension, found by scanning common font folders;
        /// these can differ from the family names Unity returns.
        /// </summary>
        public static string[] GetOSInstalledFontNames()
        {
            var dirs = new[] { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts) };
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in dirs.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
                foreach (string f in Directory.EnumerateFiles(d, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".ttf" || ext == ".otf" || ext == ".ttc") names.Add(Path.GetFileNameWithoutExtension(f));
                }
            return names.ToArray();
        }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        /// <summary>
        /// No font file is looked up or loaded: any name gives a dynamic font with a blank 256 by
        /// 256 texture and a material from Shader.Find.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var f = new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font") { fontNames = fontnames ?? Array.Empty<string>(), dynamic = true, fontSize = size };
            var tex = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
            f.material = new Material(Shader.Find("GUI/Text Shader")) { mainTexture = tex, name = "Font Material" };
            return f;
        }
        /// <summary>A dynamic OS font renders any printable BMP character; a font without an OS face has none.</summary>
        public bool HasCharacter(char c) => dynamic && !char.IsControl(c) && !char.IsSurrogate(c);
        /// <summary>
        /// Glyph metrics are made up rather than rendered, and nothing is written to the texture:
        /// width is 0.55 of the size and height is the size, one glyph per 32-pixel cell in rows of
        /// eight; at size 16 the ninth new glyph gets width 8, height 16, cell (0, 32) and UVs from
        /// (0, 0.125) to (0.03125, 0.1875).
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            if (!dynamic || characters == null) return;
            int s = size > 0 ? size : Math.Max(1, fontSize);
            foreach (char c in characters)
            {
                if (!HasCharacter(c) || m_Glyphs.ContainsKey((c, s, style))) continue;
                int n = m_Glyphs.Count, cell = 32, perRow = 256 / cell;
                int cx = (n % perRow) * cell, cy = (n / perRow % perRow) * cell;
                int w = (int)(s * 0.55f), h = s;
                float u0 = cx / 256f, v0 = cy / 256f, u1 = (cx + Math.Min(cell, w)) / 256f, v1 = (cy + Math.Min(cell, h)) / 256f;
                m_Glyphs[(c, s, style)] = new CharacterInfo
                {
                    advance = w, glyphWidth = w, glyphHeight = h, minX = 0, maxX = w, minY = 0, maxY = h,
                    uvBottomLeft = new Vector2(u0, v0), uvBottomRight = new Vector2(u1, v0), uvTopLeft = new Vector2(u0, v1), uvTopRight = new Vector2(u1, v1)
                };
            }
        }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : Math.Max(1, fontSize);
            return m_Glyphs.TryGetValue((ch, s, style), out info);
        }
    }
}
