// Stand-in for TextMeshPro's text components (TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, the font
// asset and the text info. Nothing is drawn: the text and its settings are kept; textInfo is worked out
// from the text itself (rich-text tags removed, <link> tags collected, lines split at line breaks, as
// no glyphs are laid out to wrap them); preferred sizes are measured with a fixed glyph width, and each
// character is placed at that width from the rect's top left, where FindIntersectingLink looks for links.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, MidlineLeft = 4097, Midline = 4098, CaplineLeft = 8193, Capline = 8194
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset { }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode, linkIdFirstCharacterIndex, linkIdLength, linkTextfirstCharacterIndex, linkTextLength;
        internal string id, linkText;
        public string GetLinkID() => id ?? "";
    }

    public struct TMP_CharacterInfo
    {
        public Vector3 bottomLeft, topRight;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spaceCount, wordCount, linkCount, lineCount, pageCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];

        static readonly Regex tag = new Regex(@"<(/?)([a-zA-Z#][^<>]*)>");
        static readonly Regex linkOpen = new Regex(@"^link(?:=""([^""]*)""|='([^']*)'|=([^>]*))?$", RegexOptions.IgnoreCase);

        internal void Parse(string text, bool richText)
        {
            text ??= "";
            var plain = new StringBuilder();
            var links = new List<TMP_LinkInfo>();
            int open = -1, i = 0;
            foreach (var m in richText ? tag.Matches(text) : (IEnumerable<Match>)Array.Empty<Match>())
            {
                plain.Append(text, i, m.Index - i);
                i = m.Index + m.Length;
                var lm = linkOpen.Match(m.Groups[2].Value);
                if (m.Groups[1].Value == "" && lm.Success)
                {
                    var id = lm.Groups[1].Success ? lm.Groups[1].Value : lm.Groups[2].Success ? lm.Groups[2].Value : lm.Groups[3].Value;
                    // hashCode here comes from string.GetHashCode, not from TMP's own hash of the
                    // link ID, so it will not equal the value TMP stores.
                    // linkIdFirstCharacterIndex is left 0 in this stub, while TMP sets it to where
                    // the ID starts in the text.
                    links.Add(new TMP_LinkInfo { textComponent = textComponent, id = id, hashCode = id.GetHashCode(), linkIdLength = id.Length, linkTextfirstCharacterIndex = plain.Length });
                    open = links.Count - 1;
                }
                else if (m.Groups[1].Value == "/" && m.Groups[2].Value.Equals("link", StringComparison.OrdinalIgnoreCase) && open >= 0)
                {
                    var l = links[open];
                    l.linkTextLength = plain.Length - l.linkTextfirstCharacterIndex;
                    l.linkText = plain.ToString(l.linkTextfirstCharacterIndex, l.linkTextLength);
                    links[open] = l;
                    open = -1;
                }
            }
            plain.Append(text, i, text.Length - i);
            var s = plain.ToString();
            characterCount = s.Length;
            spaceCount = 0;
            foreach (var c in s) if (c == ' ') spaceCount++;
            wordCount = Regex.Matches(s, @"\w+").Count;
            lineCount = s.Length == 0 ? 0 : s.Split('\n').Length;
            // This is always 1 in this stub, while TMP counts pages when the overflow mode is
            // Page.
            pageCount = 1;
            linkInfo = links.ToArray();
            linkCount = linkInfo.Length;
            // Each character from the rect's top left, as wide as GetPreferredValues measures a glyph, lines 1.2 em apart.
            var r = textComponent.rectTransform.rect;
            float advance = textComponent.fontSize * (0.5f + textComponent.characterSpacing / 100f), height = textComponent.fontSize * 1.2f;
            characterInfo = new TMP_CharacterInfo[s.Length];
            for (int c = 0, line = 0, column = 0; c < s.Length; c++, column++)
            {
                characterInfo[c] = new TMP_CharacterInfo { bottomLeft = new Vector3(r.xMin + column * advance, r.yMax - (line + 1) * height),
                    topRight = new Vector3(r.xMin + (column + 1) * advance, r.yMax - line * height) };
                if (s[c] == '\n') { line++; column = -1; }
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected float m_fontSizeMin = 18f, m_fontSizeMax = 72f, m_characterSpacing;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [NonSerialized] TMP_TextInfo m_textInfo;

        public virtual string text
        {
            get => m_text;
            set { if (m_text == value) return; m_text = value; m_textInfo = null; }
        }

        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public bool richText { get => m_isRichText; set { m_isRichText = value; m_textInfo = null; } }

        public TMP_TextInfo textInfo
        {
            get
            {
                // Here textInfo is parsed lazily on the first read after a change. TMP fills
                // textInfo only when it generates the mesh, on rendering or ForceMeshUpdate.
                if (m_textInfo == null) { m_textInfo = new TMP_TextInfo { textComponent = this }; m_textInfo.Parse(m_text, m_isRichText); }
                return m_textInfo;
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(StringBuilder sourceText) => text = sourceText.ToString();

        // The size the text needs, measured without a font: each glyph half an em wide (plus the character
        // spacing), lines 1.2 em apart, words wrapped at the given width when word wrapping is on.
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // The glyph width is fixed here rather than taken from the font's glyph metrics as in
            // TMP. For example, with fontSize 36 and characterSpacing 0 a glyph is 18 wide, so at
            // width 200 a line holds (int)(200/18) = 11 characters, and "hello world" measures 198
            // by 43.2.
            float advance = m_fontSize * (0.5f + m_characterSpacing / 100f);
            if (advance <= 0) return Vector2.zero;
            string plain = m_isRichText ? Regex.Replace(text ?? "", @"<[^<>]+>", "") : text ?? "";
            int maxChars = m_enableWordWrapping && width > 0 && !float.IsInfinity(width) ? Math.Max(1, (int)(width / advance)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var paragraph in plain.Split('\n'))
            {
                int len = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    int add = len == 0 ? word.Length : len + 1 + word.Length;
                    if (add <= maxChars || len == 0) len = add;
                    else { widest = Math.Max(widest, len); lines++; len = word.Length; }
                    while (len > maxChars) { widest = maxChars; lines++; len -= maxChars; }
                }
                widest = Math.Max(widest, len);
            }
            return new Vector2(widest * advance, lines * m_fontSize * 1.2f);
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues(((RectTransform)transform).rect.width, float.PositiveInfinity).y;

        /// <summary>
        /// This only drops textInfo so that the next read reparses it, while TMP regenerates the
        /// mesh and textInfo at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { m_textInfo = null; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public static class TMP_TextUtilities
    {
        // The link one of whose characters (as textInfo places them in the rect) holds the screen point, else -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out var p);
            var info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
                for (int c = info.linkInfo[i].linkTextfirstCharacterIndex; c < info.linkInfo[i].linkTextfirstCharacterIndex + info.linkInfo[i].linkTextLength; c++)
                {
                    var box = info.characterInfo[c];
                    if (p.x >= box.bottomLeft.x && p.x <= box.topRight.x && p.y >= box.bottomLeft.y && p.y <= box.topRight.y) return i;
                }
            return -1;
        }
    }
}
