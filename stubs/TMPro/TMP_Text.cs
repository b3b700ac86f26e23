// Stand-in for TextMeshPro: the text components hold their text and settings; sizes are estimated from the character count.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
        Italic = 0x2,
        Underline = 0x4,
        LowerCase = 0x8,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100,
        Highlight = 0x200,
    }

    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Heavy = 800,
        Black = 900,
    }

    public enum HorizontalAlignmentOptions
    {
        Left = 0x1,
        Center = 0x2,
        Right = 0x4,
        Justified = 0x8,
        Flush = 0x10,
        Geometry = 0x20,
    }

    public enum VerticalAlignmentOptions
    {
        Top = 0x100,
        Middle = 0x200,
        Bottom = 0x400,
        Baseline = 0x800,
        Geometry = 0x1000,
        Capline = 0x2000,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Top,
        Top = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Top,
        TopRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Top,
        Left = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Middle,
        Center = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Middle,
        Right = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Middle,
        BottomLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Bottom,
        Bottom = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Bottom,
        BottomRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Bottom,
        BaselineLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Baseline,
        Baseline = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Baseline,
        MidlineLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Geometry,
        Midline = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Geometry,
        MidlineRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Geometry,
        CaplineLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Capline,
        Capline = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Capline,
        CaplineCenter = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Capline,
        CaplineRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Capline,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap,
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        None = 0x0,
        Vertices = 0x1,
        Uv0 = 0x2,
        Uv2 = 0x4,
        Uv4 = 0x8,
        Colors32 = 0x10,
        Uv = Uv0 | Uv2,
        Colors = Colors32,
        All = 0xFF,
    }

    public interface ITextPreprocessor
    {
        string PreprocessText(string text);
    }

    /// <summary>The character a text shows and where: positions are not laid out, so they stay zero.</summary>
    public struct TMP_Vertex
    {
        public Vector3 position;
        public Vector4 uv;
        public Vector2 uv2;
        public Color32 color;
    }

    public delegate void MissingCharacterEventCallback(int unicode, int stringIndex, string text, TMP_FontAsset fontAsset, TMP_Text textComponent);

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public TMP_TextElement textElement;
        public TMP_FontAsset fontAsset;
        public FontStyles style;
        public float pointSize;
        public float scale;
        public float xAdvance;
        public bool isUsingAlternateTypeface;
        public TMP_Vertex vertex_BL;
        public TMP_Vertex vertex_TL;
        public TMP_Vertex vertex_TR;
        public TMP_Vertex vertex_BR;
        public bool isVisible;
        public int lineNumber;
        public int materialReferenceIndex;
        public int vertexIndex;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public Color32 color;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float width;
        public float baseline;
        public float ascender;
        public float descender;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Material material;
        public int vertexCount;
        public Vector3[] vertices;
        public Color32[] colors32;
        public Vector4[] uvs0;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int lineCount;
        public int pageCount = 1;
        public int wordCount;
        public int materialCount = 1;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        public TMP_TextInfo() { }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }
    }

    /// <summary>Base of TextMeshPro's texts: holds the string and every setting the game reads back.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        private TMP_TextInfo m_textInfo;
        private ITextPreprocessor m_TextPreprocessor;

        public static event MissingCharacterEventCallback OnMissingCharacter;
        public event Action<TMP_TextInfo> OnPreRenderText;

        public Mesh mesh { get; } = new Mesh();

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text == value) return;
                m_text = value ?? string.Empty;
                havePropertiesChanged = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public ITextPreprocessor textPreprocessor
        {
            get { return m_TextPreprocessor; }
            set { m_TextPreprocessor = value; havePropertiesChanged = true; }
        }

        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; havePropertiesChanged = true; } }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get; set; }
        public Material[] fontSharedMaterials { get; set; } = new Material[0];
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; havePropertiesChanged = true; SetLayoutDirty(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public bool isUsingBold => (fontStyle & FontStyles.Bold) != 0;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get { return (HorizontalAlignmentOptions)((int)alignment & 0xFF); }
            set { alignment = (TextAlignmentOptions)((int)value | ((int)alignment & 0xFF00)); }
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get { return (VerticalAlignmentOptions)((int)alignment & 0xFF00); }
            set { alignment = (TextAlignmentOptions)((int)value | ((int)alignment & 0xFF)); }
        }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float characterWidthAdjustment { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public bool autoSizeTextContainer { get; set; }
        public bool havePropertiesChanged { get; set; }
        public bool isOverlay { get; set; }
        public bool enableVertexGradient { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public TMP_TextInfo textInfo => m_textInfo ?? (m_textInfo = new TMP_TextInfo(this));

        /// <summary>The string as shown: the preprocessor's result, else the text.</summary>
        protected string ShownText()
        {
            string shown = m_text ?? string.Empty;
            return m_TextPreprocessor != null ? m_TextPreprocessor.PreprocessText(shown) : shown;
        }

        /// <summary>Counts the shown characters (tags left out) into the text info; nothing is laid out.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            string shown = StripTags(ShownText());
            TMP_TextInfo info = textInfo;
            info.characterCount = shown.Length;
            info.characterInfo = new TMP_CharacterInfo[shown.Length];
            int line = 0;
            for (int i = 0; i < shown.Length; i++)
            {
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = shown[i],
                    index = i,
                    isVisible = !char.IsWhiteSpace(shown[i]),
                    lineNumber = line,
                    vertexIndex = i * 4,
                    color = color,
                    fontAsset = m_fontAsset,
                    style = fontStyle,
                    pointSize = m_fontSize,
                    scale = 1f,
                };
                if (shown[i] == '\n') line++;
            }
            info.lineCount = shown.Length == 0 ? 0 : line + 1;
            info.wordCount = shown.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            info.lineInfo = new TMP_LineInfo[info.lineCount];
            // Lines are stacked from the top of the rect inside the margins, each one line height
            // tall, as GetPreferredValues counts them.
            float lineHeight = m_fontSize * (1f + lineSpacing * 0.01f);
            float top = (rectTransform != null ? rectTransform.rect.yMax : 0f) - margin.y;
            for (int l = 0; l < info.lineCount; l++)
            {
                info.lineInfo[l].ascender = top - l * lineHeight;
                info.lineInfo[l].descender = top - (l + 1) * lineHeight;
            }
            havePropertiesChanged = false;
            OnPreRenderText?.Invoke(info);
        }

        public void UpdateVertexData() { }
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
        public virtual void UpdateMeshPadding() { }
        public void SetText(string sourceText) { text = sourceText; }
        public void SetText(string sourceText, bool syncTextInputBox) { text = sourceText; }
        public void SetText(string sourceText, float arg0) { text = string.Format(sourceText.Replace("{0}", "{0:0.##}"), arg0); }
        public void SetText(System.Text.StringBuilder sourceText) { text = sourceText.ToString(); }
        public void SetText(char[] sourceText) { text = new string(sourceText); }

        public string GetParsedText()
        {
            return StripTags(ShownText());
        }

        public TMP_TextInfo GetTextInfo(string text)
        {
            var info = new TMP_TextInfo(this);
            info.characterCount = StripTags(text ?? string.Empty).Length;
            return info;
        }

        private float CharWidth => m_fontSize * 0.5f + characterSpacing * 0.01f * m_fontSize;

        public Vector2 GetPreferredValues() { return GetPreferredValues(ShownText()); }

        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = StripTags(text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth + margin.x + margin.z, lines.Length * m_fontSize * (1f + lineSpacing * 0.01f) + margin.y + margin.w);
        }

        public Vector2 GetPreferredValues(float width, float height) { return GetPreferredValues(ShownText()); }
        public Vector2 GetPreferredValues(string text, float width, float height) { return GetPreferredValues(text); }

        public Vector2 GetRenderedValues() { return GetPreferredValues(); }
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) { return GetPreferredValues(); }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public bool isTextOverflowing => false;
        public int firstOverflowCharacterIndex => -1;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));
        public Bounds textBounds => bounds;

        public void CrossFadeColorText(Color targetColor) { color = targetColor; }

        /// <summary>The string without its rich-text tags (&lt;b&gt;, &lt;color=…&gt;, …).</summary>
        internal static string StripTags(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i)
                    {
                        i = end;
                        continue;
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
        public int sortingOrder { get; set; }
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_FontAsset fontAsset { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public class FastAction<A>
    {
        private readonly List<Action<A>> delegates = new List<Action<A>>();

        public void Add(Action<A> rhs) { if (!delegates.Contains(rhs)) delegates.Add(rhs); }
        public void Remove(Action<A> rhs) { delegates.Remove(rhs); }
        public void Call(A a) { foreach (Action<A> d in delegates.ToArray()) d(a); }
    }
}
