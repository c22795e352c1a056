// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and its enums).
// Texts keep their settings; textBounds and the preferred sizes are a plain estimate from the
// character count and the font size, placed in the RectTransform by the alignment. Nothing is meshed.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16,
        SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public abstract class TMP_Asset : Object   // ScriptableObject dans Unity (absent du noyau pour l'instant)
    {
        public Material material;
    }

    /// <summary>Police TMP : garde ses caractères ; une police dynamique accepte d'en ajouter.</summary>
    public class TMP_FontAsset : TMP_Asset
    {
        readonly HashSet<uint> characters = new HashSet<uint>();
        public Font sourceFontFile { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font)
            => new TMP_FontAsset { name = font != null ? font.name : "", sourceFontFile = font, atlasPopulationMode = AtlasPopulationMode.Dynamic };

        public bool TryAddCharacters(string characters) => TryAddCharacters(characters, out _);
        public bool TryAddCharacters(string characters, out string missingCharacters)
        {
            missingCharacters = "";
            if (characters == null) return true;
            if (atlasPopulationMode == AtlasPopulationMode.Static)
            {
                foreach (char c in characters) if (!this.characters.Contains(c)) missingCharacters += c;
                return missingCharacters.Length == 0;
            }
            foreach (char c in characters) this.characters.Add(c);
            return true;
        }

        public bool HasCharacter(int character) => characters.Contains((uint)character);
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characters.Contains(character)) return true;
            if (tryAddCharacter && atlasPopulationMode != AtlasPopulationMode.Static) { characters.Add(character); return true; }
            if (searchFallbacks && fallbackFontAssetTable != null)
                foreach (var f in fallbackFontAssetTable)
                    if (f != null && f != this && f.HasCharacter(character, false, tryAddCharacter)) return true;
            return false;
        }

        public bool HasCharacters(string text)
        {
            if (text == null) return true;
            foreach (char c in text) if (!HasCharacter(c)) return false;
            return true;
        }
    }

    /// <summary>Texte TMP : réglages conservés, emprise estimée depuis le nombre de caractères.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tags = new Regex("<[^<>]*>");

        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public TMP_FontAsset font { get; set; }
        Material m_SharedMaterial;
        public Material fontSharedMaterial
        {
            get => m_SharedMaterial != null ? m_SharedMaterial : (font != null ? font.material : null);
            set => m_SharedMaterial = value;
        }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode
        {
            get => enableWordWrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            set => enableWordWrapping = value == TextWrappingModes.Normal || value == TextWrappingModes.PreserveWhitespace;
        }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public bool isRightToLeftText { get; set; }
        public Color faceColor { get => color; set => color = value; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }

        // Lignes affichées (balises retirées en texte riche).
        string[] Lines()
        {
            string t = richText ? Tags.Replace(text ?? "", "") : (text ?? "");
            if (t.Length > maxVisibleCharacters) t = t.Substring(0, maxVisibleCharacters);
            return t.Length == 0 ? new string[0] : t.Split('\n');
        }

        float CharWidth => fontSize * (((fontStyle & FontStyles.Bold) != 0) ? 0.58f : 0.52f) + characterSpacing * fontSize * 0.01f;
        float LineHeight => fontSize * (1.2f + lineSpacing * 0.01f);

        Vector2 TextSize()
        {
            string[] lines = Lines();
            float w = 0f;
            foreach (string l in lines) w = Mathf.Max(w, l.Length * CharWidth);
            return new Vector2(w, lines.Length * LineHeight);
        }

        public float preferredWidth => TextSize().x + margin.x + margin.z;
        public float preferredHeight => TextSize().y + margin.y + margin.w;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) { string keep = m_text; m_text = t ?? ""; Vector2 v = GetPreferredValues(); m_text = keep; return v; }
        public Vector2 GetRenderedValues() => TextSize();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => TextSize();

        /// <summary>Cadre des glyphes, en local : taille estimée, placée dans le rectangle selon l'alignement.</summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = TextSize();
                if (size.x <= 0f) return new Bounds(Vector3.zero, Vector3.zero);
                RectTransform rt = rectTransform;
                Rect r = rt != null ? rt.rect : new Rect(-size.x * 0.5f, -size.y * 0.5f, size.x, size.y);
                r = new Rect(r.x + margin.x, r.y + margin.w, r.width - margin.x - margin.z, r.height - margin.y - margin.w);
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + size.x * 0.5f : (a & 4) != 0 ? r.xMax - size.x * 0.5f : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - size.y * 0.5f : (a & 1024) != 0 ? r.yMin + size.y * 0.5f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
        public Bounds bounds => textBounds;

        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
        public override void SetAllDirty() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Texte 3D : comme dans Unity, il vient avec son MeshRenderer.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }
}
