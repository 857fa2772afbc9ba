// Stand-in for Unity's immediate-mode GUI: only what the plugin's windows call. Nothing is painted:
// each pass records what it drew, layout controls get simple stacked rects, and a host can queue
// one click on a button by a part of its label and set the mouse position.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + width + ", " + height + ")";
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }
    }

    public class Texture2D
    {
        public Texture2D(int width, int height)
        {
        }

        /// <summary>
        /// Stores nothing, and Apply below does nothing either. In Unity, SetPixel writes the pixel
        /// and Apply uploads the texture.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public bool richText;
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();

        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only these five fields, so padding and every state, with its background and text
        /// colour, start fresh. Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
        }

        /// <summary>
        /// A rough measure: about 7 px a character and 15 px a line, plus the padding.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / 7f));
            int lines = 0;
            foreach (string line in (content.text ?? string.Empty).Split('\n'))
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return lines * 15f + padding.top + padding.bottom;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public class Event
    {
        private static readonly Event Mouse = new Event();

        public static Event current
        {
            // Always the same object and never null, whereas in Unity Event.current is null
            // outside OnGUI.
            get { return Mouse; }
        }

        /// <summary>
        /// Window-local inside a window function, as in Unity; the host sets it.
        /// </summary>
        public Vector2 mousePosition { get; set; }
    }

    /// <summary>
    /// Stand-in only: one thing a GUI pass drew.
    /// </summary>
    public sealed class DrawnControl
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool Enabled;
    }

    public sealed class GUILayoutOption
    {
        internal bool IsWidth;
        internal float Value;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static List<DrawnControl> drawing = new List<DrawnControl>();

        public static GUISkin skin { get; } = new GUISkin();

        public static bool enabled { get; set; } = true;

        /// <summary>
        /// Stand-in only: what the last finished pass drew, in order.
        /// </summary>
        public static List<DrawnControl> LastPass { get; private set; } = new List<DrawnControl>();

        /// <summary>
        /// Stand-in only: a part of a label; the next enabled button drawn whose label holds it
        /// reports one click.
        /// </summary>
        public static string PendingClick { get; set; }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Record("box", text, position);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("window", text, clientRect);
            GUILayout.BeginArea(clientRect.width);
            // Runs the window function at once and returns the rect unchanged, whereas Unity can
            // return a moved rect after dragging.
            func(id);
            return clientRect;
        }

        /// <summary>
        /// Does nothing, so a window never moves, whereas in Unity it lets the user drag the window
        /// by that area.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        internal static void Record(string kind, string text, Rect rect)
        {
            drawing.Add(new DrawnControl { Kind = kind, Text = text ?? string.Empty, Rect = rect, Enabled = enabled });
        }

        internal static bool TakeClick(string text)
        {
            if (!enabled || string.IsNullOrEmpty(PendingClick) || text.IndexOf(PendingClick, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            PendingClick = null;
            return true;
        }

        internal static void BeginPass()
        {
            drawing = new List<DrawnControl>();
            enabled = true;
        }

        internal static void EndPass()
        {
            LastPass = drawing;
        }

        internal static void Reset()
        {
            LastPass = new List<DrawnControl>();
            PendingClick = null;
            Event.current.mousePosition = new Vector2(-1f, -1f);
        }
    }

    /// <summary>
    /// Controls stack down the window 4 px apart; in a horizontal group they go left to right, and
    /// one with no width takes the row less 40 px, which leaves room for a small box beside it.
    /// </summary>
    public static class GUILayout
    {
        private const float Padding = 6f;
        private static float areaWidth;
        private static float cursorY;
        private static float cursorX;
        private static float rowHeight;
        private static bool horizontal;
        internal static Rect LastRect;

        internal static void BeginArea(float width)
        {
            areaWidth = width;
            cursorY = 22f;
            horizontal = false;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption { IsWidth = true, Value = width };
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption { Value = height };
        }

        public static void Space(float pixels)
        {
            if (horizontal)
                cursorX += pixels;
            else
                cursorY += pixels;
        }

        public static void BeginHorizontal()
        {
            horizontal = true;
            cursorX = Padding;
            rowHeight = 0f;
        }

        public static void EndHorizontal()
        {
            horizontal = false;
            cursorY += rowHeight + 4f;
        }

        public static void Label(string text, GUIStyle style)
        {
            // The style is ignored, so a label's size never depends on its font or padding as it
            // would in Unity's layout.
            GUI.Record("label", text, Place(null));
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            GUI.Record("box", text, Place(options));
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record("button", text, Place(options));
            return GUI.TakeClick(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The style is dropped here too, so sizes come only from Place.
            return Button(text, options);
        }

        private static Rect Place(GUILayoutOption[] options)
        {
            float width = horizontal ? areaWidth - Padding - cursorX - 40f : areaWidth - 2f * Padding;
            float height = 20f;
            foreach (GUILayoutOption option in options ?? new GUILayoutOption[0])
            {
                if (option.IsWidth)
                    width = option.Value;
                else
                    height = option.Value;
            }
            if (horizontal)
            {
                LastRect = new Rect(cursorX, cursorY, width, height);
                cursorX += width + 4f;
                rowHeight = Math.Max(rowHeight, height);
            }
            else
            {
                LastRect = new Rect(Padding, cursorY, width, height);
                cursorY += height + 4f;
            }
            return LastRect;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect()
        {
            return GUILayout.LastRect;
        }
    }
}
