// Stand-in for Unity (UnityEngine): immediate-mode GUI. Nothing is drawn: each call is recorded with its
// text and its rect on screen, and a button answers a press of the mouse or a touch inside that rect.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    /// One call of a frame's OnGUI: what it is, its text and its rect in screen pixels from the top-left.
    public sealed class GuiCall
    {
        public string Kind, Text;
        public Rect Rect;
        public override string ToString() => $"{Kind} \"{Text}\" at ({Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0})";
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState();
        public RectOffset border = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            focused = Copy(other.focused); onNormal = Copy(other.onNormal);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public static class GUI
    {
        internal static readonly List<GuiCall> drawn = new List<GuiCall>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; private set; } = new GUISkin();

        internal static void BeginFrame()
        {
            drawn.Clear();
            matrix = Matrix4x4.identity;
        }

        internal static void Reset()
        {
            drawn.Clear();
            matrix = Matrix4x4.identity;
            color = backgroundColor = Color.white;
            skin = new GUISkin();
        }

        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text, r);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("box", content.text, r);
        public static void DrawTexture(Rect r, Texture image) => Record("texture", "", r);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => Record("texture", "", r);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(r, content.text, style);

        /// True in the frame in which the mouse or a touch is pressed inside the button's rect on screen.
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            var onScreen = Record("button", text, r);
            return PointerDown(out var p) && onScreen.Contains(p);
        }

        static Rect Record(string kind, string text, Rect r)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            var b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            var onScreen = new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            drawn.Add(new GuiCall { Kind = kind, Text = text ?? "", Rect = onScreen });
            return onScreen;
        }

        /// The press of this frame, in pixels from the top-left.
        static bool PointerDown(out Vector2 p)
        {
            var t = Touchscreen.current;
            var m = Mouse.current;
            Vector2 at;
            if (t != null && t.primaryTouch.press.wasPressedThisFrame) at = t.primaryTouch.position.ReadValue();
            else if (m != null && m.leftButton.wasPressedThisFrame) at = m.position.ReadValue();
            else { p = default; return false; }
            p = new Vector2(at.x, Screen.height - at.y);
            return true;
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static Rect safeArea => new Rect(0, 0, width, height);
    }
}
