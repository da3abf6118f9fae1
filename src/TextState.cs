/*
 * Holds the state used to draw one piece of PDF text, turns its bytes into a string and builds a
 * Silverlight TextBlock for it. GetTextBlock positions the block with the matrix from
 * GetRenderTransform, which combines Tfs, Th, Trise and Offset with Tm. It then reads the font's
 * /BaseFont name to set weight and style, and to build a comma-separated family list.
 * GetFontFamily and the static GetFonts table supply an installed family for that list, and
 * GetEmbeddedFont adds a FontSource taken from the font descriptor's font file. Clone is shallow,
 * so clones share FontObject and the per-instance embedded-font cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace C1.Silverlight.PdfViewer
{
    class TextState
    {
        /// <summary>
        /// Every TextBlock is laid out at this size, and GetRenderTransform divides its scale terms
        /// by the same value, so the drawn size comes from Tfs and Tm; Tfs 12 gives a scale of
        /// 12/1000 on 1000-unit glyphs, i.e. 12 units.
        /// </summary>
        public const double FontFactor = 1000;

        public TextState()
        {
            // GetRenderTransform uses Th / 100 as the horizontal scale, so 100 means unscaled;
            // left at 0, text would collapse horizontally.
            Th = 100;
        }

        public TextState Clone()
        {
            // Matrix is a struct, so Tm and Tlm are copied by value, but FontObject and the
            // _embeddedFonts dictionary are shared references between the clone and the original.
            return (TextState)MemberwiseClone();
        }

        /// <summary>
        /// True only when /Encoding is a string ending in "V", e.g. "/Identity-V"; a missing font,
        /// a missing entry or a non-string value all give false.
        /// </summary>
        internal bool IsVerticalEncoding()
        {
            if (FontObject == null)
                return false;
            object encoding = FontObject.GetValue("/Encoding");
            if (encoding == null)
                return false;
            string s = encoding as string;
            if (s == null)
                return false;
            return s.EndsWith("V");
        }

        /// <summary>
        /// Without a font object the bytes go to PdfEncoding; otherwise the font's own parser
        /// decodes them, with the font object passed along.
        /// </summary>
        public string GetString(byte[] bytes)
        {
            if (FontObject == null)
            {
                return PdfEncoding.GetString(bytes);
            }
            return FontObject.Parser.DecodeString(bytes, FontObject);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public TextBlock GetTextBlock()
        {
            TextBlock tb = new TextBlock();
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            tb.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            tb.RenderTransform = GetRenderTransform();
            // With no font object the block keeps this size, the transform and the default family.
            tb.FontSize = FontFactor;
            if (FontObject == null)
            {
                return tb;
            }
            string baseFont = FontObject.GetString("/BaseFont");
            if (baseFont != null)
            {
                // Drops the first character (the slash of the PDF name) and turns "#20" escapes
                // into spaces, so "/Arial#20Bold" becomes "Arial Bold".
                baseFont = baseFont.Substring(1).Replace("#20", " ");
                // Keeps the full name, including any prefix before '+', as a second entry in the
                // family list.
                string originalBaseFont = baseFont;
                if (baseFont.Contains("Bold") || baseFont.Contains("-Bd") || baseFont.Contains("Gras"))
                    tb.FontWeight = FontWeights.Bold;
                // Runs after the bold test, so a name such as "Arial-DemiBold" ends up SemiBold,
                // not Bold.
                if (baseFont.Contains("Demi"))
                    tb.FontWeight = FontWeights.SemiBold;

                if (baseFont.Contains("Italic") || baseFont.Contains("-It") || baseFont.Contains("Oblique") || baseFont.Contains("-Ob") || baseFont.Contains("Italique"))
                    tb.FontStyle = FontStyles.Italic;

                // Everything up to the first '+' is dropped, e.g. "ABCDEF+Arial,Bold" becomes
                // "Arial,Bold"; only the text before the first comma is then used as ff.
                int index = baseFont.IndexOf('+');
                if (index > -1)
                    baseFont = baseFont.Substring(index + 1);
                string[] parts = baseFont.Split(',');
                string ff = parts[0].Trim();
                string ff2 = GetFontFamily(ff);
                if (ff2 != null)
                {
                    ff2 = ff2 + ",";
                }
                else
                {
                    ff2 = "";
                }
                // The family list is ff, the full name, the mapped installed family if one was
                // found, and ff up to its first hyphen. For "/ABCDEF+Arial-BoldMT" this is
                // "Arial-BoldMT,ABCDEF+Arial-BoldMT,Arial,Arial", with bold weight already set.
                GetEmbeddedFont(ff + "," + originalBaseFont + "," + ff2 + ff.Split('-')[0], tb);
                try
                {
                    double test = tb.BaselineOffset;
                }
                catch
                {
                    //sometimes we end up with an invalid font source, which throws an exception in BaselineOffset getter
                    tb.FontSource = null;
                }
            }
            return tb;
        }

        Transform GetRenderTransform()
        {
            // Builds glyph space before Tm: x scaled by Tfs·Th/100, y flipped by -Tfs and shifted
            // by Tfs + Trise. Offset is applied along x, or along y for vertical encodings. Tfs
            // 10, Th 100, Offset 5 gives M11 0.01, M22 -0.01, OffsetX 50, OffsetY 10.
            Matrix m = new Matrix();
            //horizontal scaling 
            m.M11 = Tfs * (Th / 100);
            m.M22 = -Tfs;
            m.OffsetY = Tfs + Trise;
            if (IsVerticalEncoding())
            {
                // M22 is -Tfs here, so a positive Offset moves the text toward negative y.
                m.OffsetY += Offset * m.M22;
            }
            else
            {
                m.OffsetX += Offset * m.M11;
            }

            // Only the scale terms are divided; the offsets computed above stay in unscaled units.
            m.M11 /= FontFactor;
            m.M22 /= FontFactor;

            // AppendMatrix applies m first and Tm second.
            m = Util.AppendMatrix(m, this.Tm);
            return new MatrixTransform() { Matrix = m };
        }

        #region Fonts

        /// <summary>
        /// Strips style suffixes and turns hyphens into spaces. "-BoldItalic" must go before
        /// "-Bold", or "Arial-BoldItalic" would leave "ArialItalic". Times names become "Times New
        /// Roman", and Helvetica maps to Arial with the rest kept ("Helvetica-Narrow" gives "Arial
        /// Narrow"). After that come a case-insensitive exact key, a key whose spaceless form
        /// equals ff, and then any substring match either way; null if nothing matches.
        /// </summary>
        string GetFontFamily(string ff)
        {

            if (ff.IndexOf('-') > -1)
            {
                ff = ff.Replace("-BoldItalic", string.Empty);
                ff = ff.Replace("-BoldOblique", string.Empty);
                ff = ff.Replace("-Bold", string.Empty);
                ff = ff.Replace("-Demi", string.Empty);
                ff = ff.Replace("-Italic", string.Empty);
                ff = ff.Replace('-', ' ');
            }

            if (ff.Contains("Times")) return "Times New Roman";
            if (ff.Contains("Helvetica")) return ff.Replace("Helvetica", "Arial");

            Dictionary<string, string> fonts = GetFonts();

            if (fonts.ContainsKey(ff))
            {
                return ff;
            }

            // Catches spaceless names, e.g. "CourierNew" matches the value of "Courier New"; this
            // comparison is case-sensitive.
            foreach (string s in fonts.Keys)
            {
                if (fonts[s] == ff)
                {
                    return s;
                }
            }
            // Loosest pass: "ArialMT" contains "Arial" and maps to it. An empty ff is contained in
            // every value, so it matches whichever key comes first.
            foreach (string k in fonts.Keys)
            {
                if (ff.Contains(fonts[k]) || fonts[k].Contains(ff))
                {
                    return k;
                }
            }
            return null;
        }

        /// <summary>
        /// Static table built on first use and shared by every instance; keys are display names
        /// compared ignoring case, and values are the same names with spaces removed.
        /// </summary>
        static Dictionary<string, string> _fonts;
        Dictionary<string, string> GetFonts()
        {
            if (_fonts == null)
            {
                _fonts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in "Arial,Arial Black,Comic Sans MS,Courier New,Georgia,Lucida Grande,Lucida Grande Unicode,Times New Roman,Trebuchet MS,Verdana,Batang,BatangChe,DFKai-SB,Dotum,DutumChe,FangSong,GulimChe,Gungsuh,GungsuhChe,KaiTi,Malgun Gothic,Meiryo,Microsoft JhengHei,Microsoft YaHei,MingLiU,MingLiu_HKSCS,MingLiu_HKSCS-ExtB,MingLiu-ExtB,MS Gothic,MS Mincho,MS PGothic,MS PMincho,MS UI Gothic,NSimSun,NSimSun-18030,PMingLiU,PMingLiu-ExtB,SimHei,SimSun,SimSun-18030,SimSun-ExtB,Wingdings".Split(','))
                {
                    _fonts[s] = s.Replace(" ", string.Empty);
                }
            }
            return _fonts;
        }
        #endregion

        #region Embedded fonts

        /// <summary>
        /// Pairs a FontSource read from an embedded font file (null when there is none or it fails
        /// to unpack) with a FontFamily built from the family list; Apply sets both on a TextBlock.
        /// </summary>
        class EmbeddedFont
        {
            FontSource _fontSource;
            FontFamily _fontFamily;

            /// <summary>
            /// Big-endian reads with no bounds check; ExtractFontFamily catches the
            /// IndexOutOfRangeException from short data.
            /// </summary>
            static int Read16(byte[] data, int offset)
            {
                return (data[offset] << 8) | data[offset + 1];
            }

            static int Read32(byte[] data, int offset)
            {
                return (Read16(data, offset) << 16) | Read16(data, offset + 2);
            }

            /// <summary>
            /// Walks a TrueType table directory: table count at byte 4, then 16-byte records from
            /// byte 12, each with a tag and, 8 bytes in, a table offset. In the "name" table it
            /// scans 12-byte name records and returns the first with platform 0 or 3, name ID 1 and
            /// language 1033. Malformed data gives null.
            /// </summary>
            static string ExtractFontFamily(byte[] data)
            {
                try
                {
                    int numTables = Read16(data, 4);
                    for (int i = 0; i < numTables; i++)
                    {
                        string str = new StringBuilder(4).Append((char)data[16 * i + 12]).Append((char)data[16 * i + 13]).Append((char)data[16 * i + 14]).Append((char)data[16 * i + 15]).ToString();
                        if (str == "name")
                        {
                            int offset = Read32(data, 16 * i + 20);
                            int count = Read16(data, offset + 2);
                            int offset1 = Read16(data, offset + 4);
                            for (int k = 0; k < count; k++)
                            {
                                int platform = Read16(data, offset + 6 + 12 * k);
                                int encoding = Read16(data, offset + 8 + 12 * k);
                                int language = Read16(data, offset + 10 + 12 * k);
                                int ident = Read16(data, offset + 12 + 12 * k);
                                int length = Read16(data, offset + 14 + 12 * k);
                                int offs = Read16(data, offset + 16 + 12 * k);
                                if (platform == 0 || platform == 3)
                                {
                                    if (ident == 1 && language == 1033)
                                    {
                                        // The string lies at the name-table offset plus the
                                        // string-storage offset plus the record's own offset,
                                        // stored as UTF-16 big-endian.
                                        return System.Text.Encoding.BigEndianUnicode.GetString(data, offset + offset1 + offs, length);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (ArgumentException)
                {
                }
                return null;
            }

            public EmbeddedFont(string fontName, int fontID, PdfObject fontFile)
            {
                if (fontFile != null)
                {
                    try
                    {
                        byte[] ff = fontFile.GetStreamData();
                        _fontSource = new FontSource(new MemoryStream(ff));
                        string n = ExtractFontFamily(ff);
                        if (n != null)
                        {
                            // The family name read from the file is appended as one more fallback
                            // in the comma-separated list.
                            fontName = fontName + "," + n;
                        }

                    }
                    catch (C1.C1Zip.ZLib.ZStreamException) { }//just ignore if cannot unzip
                }
                // Built even without a font file, so the family list still resolves against
                // installed fonts.
                _fontFamily = new FontFamily(fontName);
            }

            public void Apply(TextBlock tb)
            {
                tb.FontSource = _fontSource;
                tb.FontFamily = _fontFamily;
            }
        }

        /// <summary>
        /// Instance cache keyed by the hash of name, weight and style; clones made by Clone share
        /// this same dictionary.
        /// </summary>
        Dictionary<int, EmbeddedFont> _embeddedFonts = new Dictionary<int, EmbeddedFont>();

        bool GetEmbeddedFont(string fontName, TextBlock tb)
        {
            // Weight and style are part of the key because GetTextBlock sets them before this
            // call; the same family list in bold and in regular gives separate entries.
            int hash = string.Format("{0}:{1}:{2}", fontName, tb.FontWeight, tb.FontStyle).GetHashCode();
            EmbeddedFont ef = null;
            if (!_embeddedFonts.TryGetValue(hash, out ef))
            {
                ef = GetEmbeddedFont(fontName, hash);
                if (ef != null)
                {
                    _embeddedFonts[hash] = ef;
                }
            }

            if (ef != null)
            {
                ef.Apply(tb);
            }

            return (ef != null);
        }

        /// <summary>
        /// Looks for /FontDescriptor on the font itself, then on the first /DescendantFonts entry
        /// that has one. It takes the first of /FontFile, /FontFile2 or /FontFile3 that is present;
        /// with no descriptor or file the result has only a family list.
        /// </summary>
        EmbeddedFont GetEmbeddedFont(string fontName, int fontID)
        {
            PdfObject fontdesc = FontObject.GetPdfObject("/FontDescriptor");
            if (fontdesc == null)
            {
                // The value goes through PdfObject.Dereference first; anything other than a list
                // skips the descendant search.
                List<object> descends = PdfObject.Dereference(FontObject.GetValue("/DescendantFonts")) as List<object>;
                if (descends != null)
                {
                    foreach (object o in descends)
                    {
                        if (o is PdfObject)
                        {
                            fontdesc = ((PdfObject)o).GetPdfObject("/FontDescriptor");
                            if (fontdesc != null) break;
                        }
                    }


                }
            }
            PdfObject fontfile = null;
            if (fontdesc != null)
            {
                fontfile = fontdesc.GetPdfObject("/FontFile") ?? // Type1
                   fontdesc.GetPdfObject("/FontFile2") ?? // TrueType
                   fontdesc.GetPdfObject("/FontFile3"); // Type0C
            }
            return new EmbeddedFont(fontName, fontID, fontfile);
        }

        #endregion

        #region Properties

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Tc
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Tw
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Th
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Tl
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Tfs
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public int Tr
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Trise
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Matrix Tm
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Matrix Tlm
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double Offset
        {
            get;
            set;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public PdfObject FontObject
        {
            get;
            set;
        }
        #endregion
    }
}
