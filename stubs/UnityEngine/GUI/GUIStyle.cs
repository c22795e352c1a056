// Stand-in for Unity's IMGUI styles (GUIStyle, GUIStyleState, RectOffset, GUIContent, GUISkin, Font
// and the IMGUI enums). Styles keep their settings; sizes are a plain estimate from the character
// count and the font size. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Native, Keyboard, Passive }

    /// <summary>Thrown by GUIUtility.ExitGUI to leave the current GUI event.</summary>
    public sealed class ExitGUIException : Exception
    {
        public ExitGUIException() { }
        public ExitGUIException(string message) : base(message) { }
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    [Serializable]
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text = "";
        public Texture image;
        public string tooltip = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { if (src != null) { text = src.text; image = src.image; tooltip = src.tooltip; } }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        public Texture2D[] scaledBackgrounds = new Texture2D[0];

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = (Texture2D[])scaledBackgrounds?.Clone() };
    }

    [Serializable]
    public class GUIStyle
    {
        /// <summary>Taille utilisee quand ni le style ni la police n'en donnent une.</summary>
        internal const int DefaultFontSize = 13;
        static readonly Regex Tags = new Regex("<[^<>]*>");

        public static GUIStyle none => new GUIStyle { name = "none" };

        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static RectOffset Copy(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);

        public static implicit operator GUIStyle(string str) => GUI.skin.FindStyle(str) ?? new GUIStyle { name = str };

        /// <summary>Taille de police effective : celle du style, sinon celle de la police, sinon 13.</summary>
        internal int EffectiveFontSize => fontSize > 0 ? fontSize : (font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize);
        float CharWidth => EffectiveFontSize * ((fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic) ? 0.58f : 0.52f);
        public float lineHeight => Mathf.Ceil(EffectiveFontSize * 1.25f);

        string Plain(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            return richText ? Tags.Replace(t, "") : t;
        }

        float LineWidth(string line) => line.Length * CharWidth;

        // Taille du texte seul (sans marges intérieures), ligne par ligne.
        Vector2 TextSize(string text)
        {
            string t = Plain(text);
            if (t.Length == 0) return Vector2.zero;
            string[] lines = t.Split('\n');
            float w = 0f;
            foreach (string l in lines) w = Mathf.Max(w, LineWidth(l));
            return new Vector2(Mathf.Ceil(w), lines.Length * lineHeight);
        }

        Vector2 ImageSize(GUIContent c) => c?.image != null ? new Vector2(c.image.width, c.image.height) : Vector2.zero;

        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 t = imagePosition == ImagePosition.ImageOnly ? Vector2.zero : TextSize(content?.text);
            Vector2 i = imagePosition == ImagePosition.TextOnly ? Vector2.zero : ImageSize(content);
            Vector2 s = imagePosition == ImagePosition.ImageAbove
                ? new Vector2(Mathf.Max(t.x, i.x), t.y + i.y)
                : new Vector2(t.x + i.x, Mathf.Max(t.y, i.y));
            if (s.y <= 0f && imagePosition != ImagePosition.ImageOnly) s.y = lineHeight;
            s += new Vector2(padding.horizontal, padding.vertical);
            if (fixedWidth > 0f) s.x = fixedWidth;
            if (fixedHeight > 0f) s.y = fixedHeight;
            return s;
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            float avail = Mathf.Max(1f, width - padding.horizontal - ImageSize(content).x);
            int lines = 0;
            foreach (string para in Plain(content?.text).Split('\n'))
            {
                lines++;
                float x = 0f;
                foreach (string word in para.Split(' '))
                {
                    float w = LineWidth(word);
                    float add = x > 0f ? CharWidth + w : w;
                    if (x > 0f && x + add > avail) { lines++; x = w; }
                    else x += add;
                }
            }
            float h = Mathf.Max(lines * lineHeight, ImageSize(content).y);
            return h + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = maxWidth;
            if (wordWrap && fixedWidth <= 0f)
            {
                float longest = 0f;
                foreach (string word in Plain(content?.text).Split(' ', '\n')) longest = Mathf.Max(longest, LineWidth(word));
                minWidth = Mathf.Min(maxWidth, Mathf.Ceil(longest) + padding.horizontal + ImageSize(content).x);
            }
        }

        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(
            fixedWidth > 0f ? fixedWidth : contentSize.x + padding.horizontal,
            fixedHeight > 0f ? fixedHeight : contentSize.y + padding.vertical);

        // Dessin : rien n'est rendu.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID) { }
        public void Draw(Rect position, GUIContent content, int controlID, bool on) { }

        public override string ToString() => $"GUIStyle '{name}'";
    }

    [Serializable]
    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord = true, tripleClickSelectsLine = true;
        public Color cursorColor = Color.white, selectionColor = new Color(0.5f, 0.5f, 1f);
        public float cursorFlashSpeed = -1f;
    }

    public sealed class GUISkin : Object   // ScriptableObject dans Unity (absent du noyau pour l'instant)
    {
        public Font font;
        public GUIStyle box, button, toggle, label, textField, textArea, window;
        public GUIStyle horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb;
        public GUIStyle horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton;
        public GUIStyle verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton;
        public GUIStyle scrollView;
        public GUIStyle[] customStyles = new GUIStyle[0];
        public GUISettings settings = new GUISettings();

        public GUISkin()
        {
            label = Make("label", 2, 2, 1, 2, 4, 4, 2, 2); label.normal.textColor = new Color(0.9f, 0.9f, 0.9f); label.wordWrap = true;
            button = Make("button", 6, 6, 3, 3, 4, 4, 2, 2); button.alignment = TextAnchor.MiddleCenter; button.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            box = Make("box", 4, 4, 4, 4, 4, 4, 4, 4); box.alignment = TextAnchor.UpperCenter; box.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
            toggle = Make("toggle", 15, 0, 3, 0, 4, 4, 2, 2); toggle.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            textField = Make("textfield", 3, 3, 3, 3, 4, 4, 2, 2); textField.clipping = TextClipping.Clip; textField.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
            textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
            window = Make("window", 8, 8, 18, 8, 0, 0, 0, 0); window.alignment = TextAnchor.UpperCenter; window.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            horizontalSlider = Make("horizontalslider", -1, -1, 0, 0, 4, 4, 4, 4); horizontalSlider.fixedHeight = 12;
            horizontalSliderThumb = Make("horizontalsliderthumb", 7, 7, 0, 0, 0, 0, 0, 0); horizontalSliderThumb.fixedWidth = 12; horizontalSliderThumb.fixedHeight = 12;
            verticalSlider = Make("verticalslider", 0, 0, -1, -1, 4, 4, 4, 4); verticalSlider.fixedWidth = 12; verticalSlider.stretchWidth = false; verticalSlider.stretchHeight = true;
            verticalSliderThumb = Make("verticalsliderthumb", 0, 0, 7, 7, 0, 0, 0, 0); verticalSliderThumb.fixedWidth = 12; verticalSliderThumb.fixedHeight = 12;
            horizontalScrollbar = Make("horizontalscrollbar", 0, 0, 0, 0, 4, 4, 1, 4); horizontalScrollbar.fixedHeight = 15;
            horizontalScrollbarThumb = Make("horizontalscrollbarthumb", 6, 6, 6, 4, 0, 0, 0, 0); horizontalScrollbarThumb.fixedHeight = 13;
            horizontalScrollbarLeftButton = Make("horizontalscrollbarleftbutton", 0, 0, 0, 0, 0, 0, 0, 0);
            horizontalScrollbarRightButton = Make("horizontalscrollbarrightbutton", 0, 0, 0, 0, 0, 0, 0, 0);
            verticalScrollbar = Make("verticalscrollbar", 0, 0, 0, 0, 1, 4, 0, 0); verticalScrollbar.fixedWidth = 15; verticalScrollbar.stretchWidth = false;
            verticalScrollbarThumb = Make("verticalscrollbarthumb", 6, 6, 6, 6, 0, 0, 0, 0); verticalScrollbarThumb.fixedWidth = 15;
            verticalScrollbarUpButton = Make("verticalscrollbarupbutton", 0, 0, 0, 0, 0, 0, 0, 0);
            verticalScrollbarDownButton = Make("verticalscrollbardownbutton", 0, 0, 0, 0, 0, 0, 0, 0);
            scrollView = Make("scrollview", 0, 0, 0, 0, 0, 0, 0, 0);
        }

        static GUIStyle Make(string name, int pl, int pr, int pt, int pb, int ml, int mr, int mt, int mb) => new GUIStyle
        {
            name = name,
            padding = new RectOffset(pl, pr, pt, pb),
            margin = new RectOffset(ml, mr, mt, mb),
        };

        IEnumerable<GUIStyle> All()
        {
            yield return box; yield return button; yield return toggle; yield return label; yield return textField; yield return textArea; yield return window;
            yield return horizontalSlider; yield return horizontalSliderThumb; yield return verticalSlider; yield return verticalSliderThumb;
            yield return horizontalScrollbar; yield return horizontalScrollbarThumb; yield return horizontalScrollbarLeftButton; yield return horizontalScrollbarRightButton;
            yield return verticalScrollbar; yield return verticalScrollbarThumb; yield return verticalScrollbarUpButton; yield return verticalScrollbarDownButton;
            yield return scrollView;
            if (customStyles != null) foreach (var s in customStyles) yield return s;
        }

        public GUIStyle FindStyle(string styleName)
        {
            foreach (var s in All())
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    /// <summary>Police : garde son nom, sa taille et les noms de polices système demandés.</summary>
    public sealed class Font : Object
    {
        public Material material;
        public string[] fontNames = new string[0];
        public int fontSize { get; private set; }
        public bool dynamic { get; private set; }
        public int ascent { get; private set; }
        public int lineHeight { get; private set; }
        public CharacterInfo[] characterInfo = new CharacterInfo[0];

        public Font() { }
        public Font(string name) { this.name = name; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var f = new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial")
            {
                fontNames = fontnames ?? new string[0], fontSize = size, dynamic = true,
            };
            f.ascent = Mathf.RoundToInt(size * 0.8f);
            f.lineHeight = Mathf.RoundToInt(size * 1.15f);
            return f;
        }

        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };

        public bool HasCharacter(char c) => dynamic || c < 128;

        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, 0, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : (fontSize > 0 ? fontSize : GUIStyle.DefaultFontSize);
            int adv = Mathf.RoundToInt(s * (style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? 0.58f : 0.52f));
            info = new CharacterInfo { index = ch, size = s, style = style, advance = adv, glyphWidth = adv, glyphHeight = s, maxY = Mathf.RoundToInt(s * 0.8f), minY = -Mathf.RoundToInt(s * 0.2f) };
            return HasCharacter(ch);
        }
    }

    public struct CharacterInfo
    {
        public int index, size, advance, glyphWidth, glyphHeight, minX, maxX, minY, maxY, bearing;
        public FontStyle style;
    }
}
