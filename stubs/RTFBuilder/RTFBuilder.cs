// Replacement of the RTFBuilder library (RTFLib, "RTF Builder" by Anton, 2008): RTFBuilderbase, RTFBuilder,
// RTFRowDefinition and RTFCellDefinition as the project's code calls them, writing real RTF text. The enums
// and IBuilderContent come from the project's own file FenreRio/src/RTF/RTFControls.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace RTF
{
    /// <summary>
    /// A table row: its width (in hundredths of an A4 page width, 21 cm), its alignment on the
    /// page and its border.
    /// </summary>
    public struct RTFRowDefinition
    {
        public int RowWidth;
        public RTFAlignment Alignment;
        public RTFBorderSide BorderSide;
        public int BorderWidth;
        public Color BorderColor;
        public System.Windows.Forms.Padding Padding;

        public RTFRowDefinition(int rowWidth, RTFAlignment alignment, RTFBorderSide borderSide, int borderWidth, Color borderColor, System.Windows.Forms.Padding padding)
        {
            RowWidth = rowWidth;
            Alignment = alignment;
            BorderSide = borderSide;
            BorderWidth = borderWidth;
            BorderColor = borderColor;
            Padding = padding;
        }
    }

    /// <summary>
    /// A table cell: its width (in hundredths of an A4 page width, 21 cm), the alignment of its
    /// content and its border.
    /// </summary>
    public struct RTFCellDefinition
    {
        public int CellWidth;
        public RTFAlignment Alignment;
        public RTFBorderSide BorderSide;
        public int BorderWidth;
        public Color BorderColor;
        public System.Windows.Forms.Padding Padding;

        public RTFCellDefinition(int cellWidth, RTFAlignment alignment, RTFBorderSide borderSide, int borderWidth, Color borderColor, System.Windows.Forms.Padding padding)
        {
            CellWidth = cellWidth;
            Alignment = alignment;
            BorderSide = borderSide;
            BorderWidth = borderWidth;
            BorderColor = borderColor;
            Padding = padding;
        }
    }

    /// <summary>
    /// Appends text and RTF to a document body. Character formatting (FontSize, FontStyle,
    /// ForeColor, BackColor) applies to the next Append only; Alignment applies to the current
    /// paragraph.
    /// </summary>
    public abstract class RTFBuilderbase
    {
        // Colours and fonts are numbered the same way in every builder of the process, so the RTF
        // of one builder can be appended to another with AppendRTF.
        private static readonly List<Color> s_colors = new List<Color>();

        internal static readonly string[] FontNames =
        {
            "Arial", "Arial Black", "Bookman Old Style", "Broadway", "Century Gothic", "Consolas", "Cordia New",
            "Courier New", "Times New Roman", "Garamond", "Georgia", "Impact", "Lucida Console", "Symbol",
            "Wingdings", "MS Sans Serif"
        };

        private static readonly System.Text.RegularExpressions.Regex s_controlWord =
            new System.Text.RegularExpressions.Regex(@"^\\[a-z]+(-?[0-9]+)? ?$");

        internal const double TwipsPerWidthUnit = 21.0 * 567.0 / 100.0;

        protected readonly RTFFont m_font;
        protected readonly float m_defaultFontSize;

        private float m_fontSize;
        private FontStyle m_fontStyle;
        private Color m_foreColor;
        private Color m_backColor;

        protected RTFBuilderbase(RTFFont font, float fontSize)
        {
            m_font = font;
            m_defaultFontSize = fontSize;
            ResetCharacterFormat();
        }

        /// <summary>
        /// Where this builder writes its body.
        /// </summary>
        protected abstract StringBuilder Body { get; }

        public RTFBuilderbase Append(string text)
        {
            StringBuilder sb = Body;
            // A lone control word (the code appends "\sect" this way) goes in as RTF.
            if (text != null && s_controlWord.IsMatch(text))
            {
                sb.Append(text.TrimEnd()).Append(' ');
                ResetCharacterFormat();
                return this;
            }
            sb.Append('{');
            sb.Append(@"\f").Append((int)m_font);
            sb.Append(@"\fs").Append(Math.Max(1, (int)Math.Round(m_fontSize)));
            if ((m_fontStyle & System.Drawing.FontStyle.Bold) != 0)
            {
                sb.Append(@"\b");
            }
            if ((m_fontStyle & System.Drawing.FontStyle.Italic) != 0)
            {
                sb.Append(@"\i");
            }
            if ((m_fontStyle & System.Drawing.FontStyle.Underline) != 0)
            {
                sb.Append(@"\ul");
            }
            if ((m_fontStyle & System.Drawing.FontStyle.Strikeout) != 0)
            {
                sb.Append(@"\strike");
            }
            if (!m_foreColor.IsEmpty)
            {
                sb.Append(@"\cf").Append(ColorIndex(m_foreColor));
            }
            if (!m_backColor.IsEmpty)
            {
                int index = ColorIndex(m_backColor);
                sb.Append(@"\highlight").Append(index).Append(@"\cb").Append(index);
            }
            sb.Append(' ');
            sb.Append(Escape(text ?? ""));
            sb.Append('}');
            ResetCharacterFormat();
            return this;
        }

        public RTFBuilderbase AppendLine()
        {
            Body.Append(@"\line ");
            ResetCharacterFormat();
            return this;
        }

        public RTFBuilderbase AppendLine(string text)
        {
            Append(text);
            return AppendLine();
        }

        public RTFBuilderbase AppendPara()
        {
            Body.Append(@"\par ");
            return this;
        }

        public RTFBuilderbase AppendPage()
        {
            Body.Append(@"\page ");
            return this;
        }

        /// <summary>
        /// Appends RTF as it is. A whole document made by another builder is appended by its
        /// body, inside a group.
        /// </summary>
        public RTFBuilderbase AppendRTF(string rtf)
        {
            if (string.IsNullOrEmpty(rtf))
            {
                return this;
            }
            int marker = rtf.StartsWith(@"{\rtf", StringComparison.Ordinal) ? rtf.IndexOf(RTFBuilder.BodyMarker, StringComparison.Ordinal) : -1;
            if (marker >= 0)
            {
                int start = marker + RTFBuilder.BodyMarker.Length;
                int end = rtf.LastIndexOf('}');
                Body.Append('{').Append(rtf, start, Math.Max(0, end - start)).Append('}');
            }
            else
            {
                Body.Append(rtf);
                // A control word at the end must be closed before the text that follows.
                if (rtf[rtf.Length - 1] != '}' && rtf[rtf.Length - 1] != ' ' && rtf[rtf.Length - 1] != '\n')
                {
                    Body.Append(' ');
                }
            }
            return this;
        }

        /// <summary>
        /// The size in half points (22 is 11 pt), for the next Append.
        /// </summary>
        public RTFBuilderbase FontSize(float fontSize)
        {
            m_fontSize = fontSize;
            return this;
        }

        public RTFBuilderbase FontStyle(FontStyle fontStyle)
        {
            m_fontStyle = fontStyle;
            return this;
        }

        public RTFBuilderbase ForeColor(Color color)
        {
            m_foreColor = color;
            return this;
        }

        public RTFBuilderbase BackColor(Color color)
        {
            m_backColor = color;
            return this;
        }

        /// <summary>
        /// Aligns the current paragraph.
        /// </summary>
        public RTFBuilderbase Alignment(StringAlignment alignment)
        {
            switch (alignment)
            {
                case StringAlignment.Center:
                    Body.Append(@"\qc ");
                    break;
                case StringAlignment.Far:
                    Body.Append(@"\qr ");
                    break;
                default:
                    Body.Append(@"\ql ");
                    break;
            }
            return this;
        }

        /// <summary>
        /// Embeds the image as PNG, shown at 96 dots per inch.
        /// </summary>
        public RTFBuilderbase InsertImage(Image image)
        {
            if (image == null)
            {
                return this;
            }
            byte[] png;
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // 1440 twips per inch; the picture size is in hundredths of a millimetre.
            int goalWidth = image.Width * 15;
            int goalHeight = image.Height * 15;
            StringBuilder sb = Body;
            sb.Append(@"{\pict\pngblip");
            sb.Append(@"\picw").Append((int)Math.Round(image.Width * 2540.0 / 96.0));
            sb.Append(@"\pich").Append((int)Math.Round(image.Height * 2540.0 / 96.0));
            sb.Append(@"\picwgoal").Append(goalWidth);
            sb.Append(@"\pichgoal").Append(goalHeight);
            sb.Append(' ');
            for (int i = 0; i < png.Length; i++)
            {
                if (i > 0 && i % 64 == 0)
                {
                    sb.Append("\r\n");
                }
                sb.Append(png[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            sb.Append('}');
            return this;
        }

        /// <summary>
        /// Ends the character formatting: plain text of the builder's font and size follows.
        /// </summary>
        public RTFBuilderbase Clear()
        {
            Body.Append(@"\plain\f").Append((int)m_font).Append(@"\fs").Append((int)Math.Round(m_defaultFontSize)).Append(' ');
            ResetCharacterFormat();
            return this;
        }

        /// <summary>
        /// Ends the paragraph and character formatting: a plain paragraph follows.
        /// </summary>
        public RTFBuilderbase Reset()
        {
            Body.Append(@"\pard\plain\f").Append((int)m_font).Append(@"\fs").Append((int)Math.Round(m_defaultFontSize)).Append(' ');
            ResetCharacterFormat();
            return this;
        }

        private void ResetCharacterFormat()
        {
            m_fontSize = m_defaultFontSize;
            m_fontStyle = System.Drawing.FontStyle.Regular;
            m_foreColor = Color.Empty;
            m_backColor = Color.Empty;
        }

        /// <summary>
        /// The number of the colour in the colour table (1 and up; 0 is the automatic colour).
        /// </summary>
        internal static int ColorIndex(Color color)
        {
            lock (s_colors)
            {
                for (int i = 0; i < s_colors.Count; i++)
                {
                    if (s_colors[i].R == color.R && s_colors[i].G == color.G && s_colors[i].B == color.B)
                    {
                        return i + 1;
                    }
                }
                s_colors.Add(Color.FromArgb(color.R, color.G, color.B));
                return s_colors.Count;
            }
        }

        internal static string ColorTable()
        {
            var sb = new StringBuilder(@"{\colortbl ;");
            lock (s_colors)
            {
                foreach (Color c in s_colors)
                {
                    sb.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
                }
            }
            sb.Append('}');
            return sb.ToString();
        }

        internal static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length + 16);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '{': sb.Append(@"\{"); break;
                    case '}': sb.Append(@"\}"); break;
                    case '\t': sb.Append(@"\tab "); break;
                    case '\r': break;
                    case '\n': sb.Append(@"\line "); break;
                    default:
                        if (c < 0x80)
                        {
                            sb.Append(c);
                        }
                        else
                        {
                            // \uN takes a signed 16-bit number, followed by a '?' for readers
                            // without Unicode.
                            sb.Append(@"\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// An RTF document. ToString gives the whole document.
    /// </summary>
    public class RTFBuilder : RTFBuilderbase
    {
        // An ignorable destination that marks where the body starts, so AppendRTF can take the
        // body of a document made by another builder.
        internal const string BodyMarker = @"{\*\rtfbuilderbody}";

        private readonly StringBuilder m_body = new StringBuilder();

        public RTFBuilder(RTFFont font, float fontSize) : base(font, fontSize)
        {
        }

        protected override StringBuilder Body
        {
            get { return m_body; }
        }

        /// <summary>
        /// Writes one table row with a cell per definition and hands out a builder per cell, in
        /// order, to fill it. The row is closed when the enumeration ends.
        /// </summary>
        public IEnumerable<RTFBuilderbase> EnumerateCells(RTFRowDefinition fixedRow, RTFCellDefinition[] cells)
        {
            StringBuilder sb = m_body;
            sb.Append(@"\trowd\trgaph").Append(Math.Max(0, TwipsFromPixels(fixedRow.Padding.Left)) + 108);
            sb.Append(RowAlignment(fixedRow.Alignment));
            AppendBorders(sb, @"\trbrdr", fixedRow.BorderSide, fixedRow.BorderWidth, fixedRow.BorderColor);
            int right = 0;
            foreach (RTFCellDefinition cell in cells)
            {
                AppendBorders(sb, @"\clbrdr", cell.BorderSide, cell.BorderWidth, cell.BorderColor);
                sb.Append(VerticalAlignment(cell.Alignment));
                right += (int)Math.Round(cell.CellWidth * TwipsPerWidthUnit);
                sb.Append(@"\cellx").Append(right);
            }
            sb.Append(' ');

            foreach (RTFCellDefinition cell in cells)
            {
                sb.Append(@"\pard\intbl").Append(HorizontalAlignment(cell.Alignment)).Append(' ');
                sb.Append('{');
                yield return new RTFCell(this, m_font, m_defaultFontSize);
                sb.Append(@"}\cell ");
            }
            sb.Append(@"\row\pard ");
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033");
            sb.Append(@"{\fonttbl");
            for (int i = 0; i < FontNames.Length; i++)
            {
                sb.Append(@"{\f").Append(i).Append(i == (int)RTFFont.Symbol || i == (int)RTFFont.WingDings ? @"\ftech\fcharset2 " : @"\fnil\fcharset0 ").Append(FontNames[i]).Append(";}");
            }
            sb.Append('}');
            sb.Append(ColorTable());
            sb.Append(@"\viewkind4\uc1\pard\plain\f").Append((int)m_font).Append(@"\fs").Append((int)Math.Round(m_defaultFontSize)).Append(' ');
            sb.Append(BodyMarker);
            sb.Append(m_body);
            sb.Append('}');
            return sb.ToString();
        }

        private static int TwipsFromPixels(int pixels)
        {
            return pixels * 15;
        }

        private static string RowAlignment(RTFAlignment alignment)
        {
            if ((alignment & (RTFAlignment.TopCenter | RTFAlignment.MiddleCenter | RTFAlignment.BottomCenter)) != 0)
            {
                return @"\trqc";
            }
            if ((alignment & (RTFAlignment.TopRight | RTFAlignment.MiddleRight | RTFAlignment.BottomRight)) != 0)
            {
                return @"\trqr";
            }
            return @"\trql";
        }

        private static string HorizontalAlignment(RTFAlignment alignment)
        {
            if ((alignment & (RTFAlignment.TopCenter | RTFAlignment.MiddleCenter | RTFAlignment.BottomCenter)) != 0)
            {
                return @"\qc";
            }
            if ((alignment & (RTFAlignment.TopRight | RTFAlignment.MiddleRight | RTFAlignment.BottomRight)) != 0)
            {
                return @"\qr";
            }
            return @"\ql";
        }

        private static string VerticalAlignment(RTFAlignment alignment)
        {
            if ((alignment & (RTFAlignment.MiddleLeft | RTFAlignment.MiddleCenter | RTFAlignment.MiddleRight)) != 0)
            {
                return @"\clvertalc";
            }
            if ((alignment & (RTFAlignment.BottomLeft | RTFAlignment.BottomCenter | RTFAlignment.BottomRight)) != 0)
            {
                return @"\clvertalb";
            }
            return @"\clvertalt";
        }

        // Border width is in pixels (15 twips each); DoubleBorder draws a double line and
        // DoubleThickness a thick one.
        private static void AppendBorders(StringBuilder sb, string prefix, RTFBorderSide side, int width, Color color)
        {
            if ((side & RTFBorderSide.Default) == RTFBorderSide.None || width <= 0)
            {
                return;
            }
            string style = (side & RTFBorderSide.DoubleBorder) != 0 ? @"\brdrdb"
                : (side & RTFBorderSide.DoubleThickness) != 0 ? @"\brdrth" : @"\brdrs";
            int colorIndex = color.IsEmpty ? 0 : ColorIndex(color);
            var sides = new[]
            {
                new KeyValuePair<RTFBorderSide, string>(RTFBorderSide.Top, "t"),
                new KeyValuePair<RTFBorderSide, string>(RTFBorderSide.Left, "l"),
                new KeyValuePair<RTFBorderSide, string>(RTFBorderSide.Bottom, "b"),
                new KeyValuePair<RTFBorderSide, string>(RTFBorderSide.Right, "r")
            };
            foreach (var s in sides)
            {
                if ((side & s.Key) == 0)
                {
                    continue;
                }
                sb.Append(prefix).Append(s.Value).Append(style).Append(@"\brdrw").Append(Math.Min(255, width * 15));
                if (colorIndex > 0)
                {
                    sb.Append(@"\brdrcf").Append(colorIndex);
                }
            }
        }

        // The content of one table cell, written straight into the row of its builder.
        private sealed class RTFCell : RTFBuilderbase
        {
            private readonly RTFBuilder m_owner;

            public RTFCell(RTFBuilder owner, RTFFont font, float fontSize) : base(font, fontSize)
            {
                m_owner = owner;
            }

            protected override StringBuilder Body
            {
                get { return m_owner.m_body; }
            }

            public override string ToString()
            {
                return m_owner.ToString();
            }
        }
    }
}
