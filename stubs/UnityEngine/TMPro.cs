// Stands in for TextMeshPro (the TMPro package): TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_Dropdown,
// TMP_TextInfo/TMP_LinkInfo, TMP_TextUtilities and their enums. Nothing is drawn: the text, its rich-text tags and
// links are parsed; sizes are estimated from the plain text's length and the font size (see TMP_Text.CharWidthEm).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified, TopFlush, TopGeoAligned,
        Left, Center
    }

    public abstract class TMP_Asset : UnityEngine.Object { }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; private set; }

        /// <summary>A font asset over a font whose source file holds TrueType/OpenType data; null otherwise
        /// (a font with no readable source, as TMP gives when FreeType cannot load it).</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null || font.sourcePath == null) return null;
            try
            {
                var head = new byte[4];
                using (var f = File.OpenRead(font.sourcePath)) if (f.Read(head, 0, 4) < 4) return null;
                string tag = Encoding.ASCII.GetString(head);
                bool isFont = head[0] == 0 && head[1] == 1 && head[2] == 0 && head[3] == 0 || tag == "OTTO" || tag == "true" || tag == "ttcf";
                if (!isFont) return null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            return new TMP_FontAsset { sourceFontFile = font, name = font.name + " SDF" };
        }
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string id, linkText;
        public string GetLinkID() => id ?? "";
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>Stand-in metrics: an average glyph is this many ems wide, a line this many ems high.</summary>
        public const float CharWidthEm = 0.5f, LineHeightEm = 1.2f;

        string raw = "";
        string plain = "";
        TMP_TextInfo info;
        bool dirty = true;

        public virtual string text { get => raw; set { raw = value ?? ""; dirty = true; } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        bool rich = true;
        public Vector4 margin { get; set; }

        /// <summary>The text with its rich-text tags taken out.</summary>
        public string GetParsedText() { Update(); return plain; }
        public TMP_TextInfo textInfo { get { Update(); return info; } }
        public void ForceMeshUpdate() => Update();

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetPreferredValues() => Measure(GetParsedText());

        Vector2 Measure(string s)
        {
            var lines = s.Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidthEm * fontSize + margin.x + margin.z,
                               (s.Length == 0 ? 0 : lines.Length) * LineHeightEm * fontSize + margin.y + margin.w);
        }

        void Update()
        {
            if (!dirty && info != null && info.textComponent == this) return; // a clone re-parses its own copy
            var links = new List<TMP_LinkInfo>();
            plain = Strip(raw, rich, links);
            for (int i = 0; i < links.Count; i++) { var l = links[i]; l.textComponent = this; links[i] = l; }
            int words = 0, spaces = 0;
            bool inWord = false;
            foreach (char c in plain)
            {
                if (char.IsWhiteSpace(c)) { spaces++; inWord = false; }
                else if (!inWord) { words++; inWord = true; }
            }
            // lineCount splits only at '\n', with no word wrapping. TMP also counts the lines made
            // by wrapping to the rect's width.
            info = new TMP_TextInfo(this)
            {
                characterCount = plain.Length, spaceCount = spaces, wordCount = words,
                lineCount = plain.Length == 0 ? 0 : plain.Split('\n').Length,
                linkCount = links.Count, linkInfo = links.ToArray()
            };
            dirty = false;
        }

        /// <summary>
        /// Any tag-shaped span is removed, whatever its name. TMP keeps tags it does not recognise
        /// in the visible text, as written.
        /// </summary>
        static readonly Regex Tag = new Regex(@"<(/?)([a-zA-Z#][^<>]*)>");
        static readonly Regex LinkOpen = new Regex(@"^link\s*=\s*(?:""([^""]*)""|'([^']*)'|(.*))$", RegexOptions.IgnoreCase);

        /// <summary>Takes the tags out of s (br becomes a new line) and, when links is given, collects each
        /// &lt;link=id&gt;…&lt;/link&gt; with its id and its place in the plain text.</summary>
        internal static string Strip(string s, bool rich, List<TMP_LinkInfo> links)
        {
            if (!rich || string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder();
            int pos = 0;
            TMP_LinkInfo? open = null;
            foreach (Match m in Tag.Matches(s))
            {
                sb.Append(s, pos, m.Index - pos);
                pos = m.Index + m.Length;
                string body = m.Groups[2].Value.Trim();
                bool closing = m.Groups[1].Value == "/";
                if (!closing && body.Equals("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
                else if (!closing && LinkOpen.Match(body) is Match lm && lm.Success)
                {
                    var g = lm.Groups[1].Success ? lm.Groups[1] : lm.Groups[2].Success ? lm.Groups[2] : lm.Groups[3];
                    string id = g.Value.Trim();
                    // hashCode comes from string.GetHashCode, which .NET seeds per process, so it
                    // changes between runs and does not match the hash TMP stores for the same id.
                    open = new TMP_LinkInfo
                    {
                        id = id, hashCode = id.GetHashCode(), linkIdFirstCharacterIndex = m.Groups[2].Index + g.Index,
                        linkIdLength = id.Length, linkTextfirstCharacterIndex = sb.Length
                    };
                }
                else if (closing && body.Equals("link", StringComparison.OrdinalIgnoreCase) && open != null)
                {
                    var l = open.Value;
                    l.linkTextLength = sb.Length - l.linkTextfirstCharacterIndex;
                    l.linkText = sb.ToString(l.linkTextfirstCharacterIndex, l.linkTextLength);
                    links?.Add(l);
                    open = null;
                }
            }
            sb.Append(s, pos, s.Length - pos);
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>The index in textInfo.linkInfo of the link under position, or -1. With no layout, the rect is
        /// divided into the plain text's lines from the top, and x across the rect's width is taken as a proportion
        /// of that line's characters.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null) return -1;
            var info = text.textInfo;
            string plain = text.GetParsedText();
            if (info.linkCount == 0 || plain.Length == 0) return -1;
            var rt = text.rectTransform;
            float left = 0f, width = text.preferredWidth, top = 0f, height = text.preferredHeight;
            if (rt != null)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                left = c[0].x; top = c[2].y;
                if (c[2].x - c[0].x > 0f) width = c[2].x - c[0].x;
                if (c[2].y - c[0].y > 0f) height = c[2].y - c[0].y;
                else top = c[0].y + height;
            }
            else top = height;
            float px = (position.x - left) / width, py = (top - position.y) / height;
            if (px < 0f || px >= 1f || py < 0f || py >= 1f) return -1;
            var lines = plain.Split('\n');
            int line = Math.Min(lines.Length - 1, (int)(py * lines.Length));
            int start = 0;
            for (int i = 0; i < line; i++) start += lines[i].Length + 1;
            if (lines[line].Length == 0) return -1;
            int ch = start + Math.Min(lines[line].Length - 1, (int)(px * lines[line].Length));
            for (int i = 0; i < info.linkCount; i++)
            {
                var l = info.linkInfo[i];
                if (ch >= l.linkTextfirstCharacterIndex && ch < l.linkTextfirstCharacterIndex + l.linkTextLength) return i;
            }
            return -1;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
        }
        public class DropdownEvent : UnityEvent<int> { }

        int val;
        List<OptionData> opts = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public TMP_Text captionText { get; set; }
        public List<OptionData> options => opts;
        public void AddOptions(List<string> texts)
        {
            foreach (var t in texts) opts.Add(new OptionData { text = t });
            RefreshShownValue();
        }

        /// <summary>The chosen index, clamped to the options; a change invokes onValueChanged.</summary>
        public int value { get => val; set => Set(value, true); }
        void Set(int v, bool notify)
        {
            v = opts.Count == 0 ? 0 : Mathf.Clamp(v, 0, opts.Count - 1);
            if (v == val) return;
            val = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(val);
        }
        public void RefreshShownValue()
        {
            if (captionText) captionText.text = val < opts.Count ? opts[val].text ?? "" : "";
        }
    }
}
