/*
 * Converts the byte strings of a font's text into Unicode, using mapping data loaded once per
 * font. The constructor reads the font dictionary in a fixed order. It resolves the base font
 * name, picks a .NET Encoding from the /Encoding name, records /Differences entries that map codes
 * to glyph names, and parses the /ToUnicode CMap into code-to-UTF-16 sequences. ToString then
 * decodes in stages: a first decoding chosen by byte-order mark, leading zero byte or encoding; a
 * glyph-name pass when differences exist; and a ToUnicode pass only when neither a byte-order mark
 * nor differences applied. Static tables shared by all instances supply glyph names and the byte
 * fixes used by GetString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace C1.Silverlight.PdfViewer
{
    /// <summary>
    /// Each instance holds the mapping state of one font and is not changed after the constructor
    /// returns.
    /// </summary>
    internal class PdfEncoding
    {
        /// <summary>
        /// Byte substitutions for the zero-prefixed strings handled by GetString; a byte absent
        /// here is shifted by a fixed offset instead. Keys are ints but are looked up with byte
        /// values, so only keys 0–255 can ever match.
        /// </summary>
        private static Dictionary<int, byte> _charMap;
        /// <summary>
        /// Glyph names, without the leading slash, mapped to single UTF-16 characters; this is the
        /// first table tried when a /Differences name is resolved.
        /// </summary>
        private static Dictionary<string, char> _lgtMap;
        /// <summary>
        /// Set by SetEncoding from the font's encoding name; stays null when there is no name or
        /// the name is not one SetEncoding recognises, which sends ToString to its later branches.
        /// </summary>
        private System.Text.Encoding _encoding;
        /// <summary>
        /// Font name with the leading slash removed; IsSymbol reads it.
        /// </summary>
        private string _baseFont;
        /// <summary>
        /// Character code to the UTF-16 units it stands for, filled from the ToUnicode CMap. When
        /// it is null, the final pass in ToString is off and zero-prefixed bytes go to GetString.
        /// </summary>
        private Dictionary<int, ushort[]> _toUnicode;
        /// <summary>
        /// Character code to glyph name from /Differences; when non-null it turns on the glyph-name
        /// pass in ToString and turns off the ToUnicode pass.
        /// </summary>
        private Dictionary<int, string> _differences;

        /// <summary>
        /// Fills the two shared tables once, before any instance is built or GetString runs.
        /// _lgtMap uses Add, so a repeated glyph name would throw and make the type unusable;
        /// _charMap uses the indexer, where a repeated key keeps the last value.
        /// </summary>
        static PdfEncoding()
        {
            _charMap = new Dictionary<int, byte>();
            _lgtMap = new Dictionary<string, char>();

            // Cyrillic font characters fix
            _charMap[105] = 225;
            _charMap[107] = 226;
            _charMap[108] = 228;
            _charMap[112] = 233;
            _charMap[113] = 232;
            _charMap[123] = 244;
            _charMap[124] = 246;
            _charMap[150] = 45;
            _charMap[128] = 183;
            _charMap[129] = 252;
            _charMap[137] = 223;
            _charMap[160] = 230;
            _charMap[161] = 248;
            _charMap[164] = 169;
            _charMap[178] = 45;

            // Glyph names to unicode mapping
            _lgtMap.Add("A", (char)0x0041);
            _lgtMap.Add("AE", (char)0x00C6);
            _lgtMap.Add("Aacute", (char)193);
            _lgtMap.Add("Acircumflex", (char)0x00C2);
            _lgtMap.Add("Adieresis", (char)0x00C4);
            _lgtMap.Add("Agrave", (char)0x00C0);
            _lgtMap.Add("Aring", (char)0x00C5);
            _lgtMap.Add("Atilde", (char)0x00C3);
            _lgtMap.Add("B", (char)0x0042);
            _lgtMap.Add("C", (char)0x0043);
            _lgtMap.Add("Ccedilla", (char)0x00C7);
            _lgtMap.Add("D", (char)0x0044);
            _lgtMap.Add("E", (char)0x0045);
            _lgtMap.Add("Eacute", (char)0x00C9);
            _lgtMap.Add("Ecircumflex", (char)0x00CA);
            _lgtMap.Add("Edieresis", (char)0x00CB);
            _lgtMap.Add("Egrave", (char)0x00C8);
            _lgtMap.Add("Eth", (char)0x00D0);
            _lgtMap.Add("Euro1", (char)0x20AC);
            _lgtMap.Add("F", (char)0x0046);
            _lgtMap.Add("G", (char)0x0047);
            _lgtMap.Add("H", (char)0x0048);
            _lgtMap.Add("I", (char)0x0049);
            _lgtMap.Add("Iacute", (char)0x00CD);
            _lgtMap.Add("Icircumflex", (char)0x00CE);
            _lgtMap.Add("Idieresis", (char)0x00CF);
            _lgtMap.Add("Igrave", (char)0x00CC);
            _lgtMap.Add("J", (char)0x004A);
            _lgtMap.Add("K", (char)0x004B);
            _lgtMap.Add("L", (char)0x004C);
            _lgtMap.Add("Lslash", (char)0x0141);
            _lgtMap.Add("M", (char)0x004D);
            _lgtMap.Add("N", (char)0x004E);
            _lgtMap.Add("Ntilde", (char)0x00D1);
            _lgtMap.Add("O", (char)0x004F);
            _lgtMap.Add("OE", (char)0x0152);
            _lgtMap.Add("Oacute", (char)0x00D3);
            _lgtMap.Add("Ocircumflex", (char)0x00D4);
            _lgtMap.Add("Odieresis", (char)0x00D6);
            _lgtMap.Add("Ograve", (char)0x00D2);
            _lgtMap.Add("Oslash", (char)0x00D8);
            _lgtMap.Add("Otilde", (char)0x00D5);
            _lgtMap.Add("P", (char)0x0050);
            _lgtMap.Add("Q", (char)0x0051);
            _lgtMap.Add("R", (char)0x0052);
            _lgtMap.Add("S", (char)0x0053);
            _lgtMap.Add("Scaron", (char)0x0160);
            _lgtMap.Add("T", (char)0x0054);
            _lgtMap.Add("Thorn", (char)0x00DE);
            _lgtMap.Add("U", (char)0x0055);
            _lgtMap.Add("Uacute", (char)0x00DA);
            _lgtMap.Add("Ucircumflex", (char)0x00DB);
            _lgtMap.Add("Udieresis", (char)0x00DC);
            _lgtMap.Add("Ugrave", (char)0x00D9);
            _lgtMap.Add("V", (char)0x0056);
            _lgtMap.Add("W", (char)0x0057);
            _lgtMap.Add("X", (char)0x0058);
            _lgtMap.Add("Y", (char)0x0059);
            _lgtMap.Add("Yacute", (char)0x00DD);
            _lgtMap.Add("Ydieresis", (char)0x0178);
            _lgtMap.Add("Z", (char)0x005A);
            _lgtMap.Add("Zcaron", (char)0x017D);
            _lgtMap.Add("a", (char)0x0061);
            _lgtMap.Add("aacute", (char)0x00E1);
            _lgtMap.Add("acircumflex", (char)0x00E2);
            _lgtMap.Add("acute", (char)0x00B4);
            _lgtMap.Add("adieresis", (char)0x00E4);
            _lgtMap.Add("ae", (char)0x00E6);
            _lgtMap.Add("agrave", (char)0x00E0);
            _lgtMap.Add("ampersand", (char)0x0026);
            _lgtMap.Add("aring", (char)0x00E5);
            _lgtMap.Add("asciicircum", (char)0x005E);
            _lgtMap.Add("asciitilde", (char)0x007E);
            _lgtMap.Add("asterisk", (char)0x002A);
            _lgtMap.Add("at", (char)0x0040);
            _lgtMap.Add("atilde", (char)0x00E3);
            _lgtMap.Add("b", (char)0x0062);
            _lgtMap.Add("backslash", (char)0x005C);
            _lgtMap.Add("bar", (char)0x007C);
            _lgtMap.Add("braceleft", (char)0x007B);
            _lgtMap.Add("braceright", (char)0x007D);
            _lgtMap.Add("bracketleft", (char)0x005B);
            _lgtMap.Add("bracketright", (char)0x005D);
            _lgtMap.Add("breve", (char)0x02D8);
            _lgtMap.Add("brokenbar", (char)0x00A6);
            _lgtMap.Add("bullet", (char)0x2022);
            _lgtMap.Add("c", (char)0x0063);
            _lgtMap.Add("caron", (char)0x02C7);
            _lgtMap.Add("ccedilla", (char)0x00E7);
            _lgtMap.Add("cedilla", (char)0x00B8);
            _lgtMap.Add("cent", (char)0x00A2);
            _lgtMap.Add("circumflex", (char)0x02C6);
            _lgtMap.Add("colon", (char)0x003A);
            _lgtMap.Add("comma", (char)0x002C);
            _lgtMap.Add("copyright", (char)0x00A9);
            _lgtMap.Add("currency", (char)0x00A4);
            _lgtMap.Add("d", (char)0x0064);
            _lgtMap.Add("dagger", (char)0x2020);
            _lgtMap.Add("daggerdbl", (char)0x2021);
            _lgtMap.Add("degree", (char)0x00B0);
            _lgtMap.Add("dieresis", (char)0x00A8);
            _lgtMap.Add("divide", (char)0x00F7);
            _lgtMap.Add("dollar", (char)0x0024);
            _lgtMap.Add("dotaccent", (char)0x02D9);
            _lgtMap.Add("dotlessi", (char)0x0131);
            _lgtMap.Add("e", (char)0x0065);
            _lgtMap.Add("eacute", (char)0x00E9);
            _lgtMap.Add("ecircumflex", (char)0x00EA);
            _lgtMap.Add("edieresis", (char)0x00EB);
            _lgtMap.Add("egrave", (char)0x00E8);
            _lgtMap.Add("eight", (char)0x0038);
            _lgtMap.Add("ellipsis", (char)0x2026);
            _lgtMap.Add("emdash", (char)0x2014);
            _lgtMap.Add("endash", (char)0x2013);
            _lgtMap.Add("equal", (char)0x003D);
            _lgtMap.Add("eth", (char)0x00F0);
            _lgtMap.Add("exclam", (char)0x0021);
            _lgtMap.Add("exclamdown", (char)0x00A1);
            _lgtMap.Add("f", (char)0x0066);
            _lgtMap.Add("fi", (char)0xFB01);
            _lgtMap.Add("five", (char)0x0035);
            _lgtMap.Add("fl", (char)0xFB02);
            _lgtMap.Add("florin", (char)0x0192);
            _lgtMap.Add("four", (char)0x0034);
            _lgtMap.Add("fraction", (char)0x2044);
            _lgtMap.Add("g", (char)0x0067);
            _lgtMap.Add("germandbls", (char)0x00DF);
            _lgtMap.Add("grave", (char)0x0060);
            _lgtMap.Add("greater", (char)0x003E);
            _lgtMap.Add("guillemotleft", (char)0x00AB);
            _lgtMap.Add("guillemotright", (char)0x00BB);
            _lgtMap.Add("guilsinglleft", (char)0x2039);
            _lgtMap.Add("guilsinglright", (char)0x203A);
            _lgtMap.Add("h", (char)0x0068);
            _lgtMap.Add("hungarumlaut", (char)0x02DD);
            _lgtMap.Add("hyphen", (char)0x002D);
            _lgtMap.Add("i", (char)0x0069);
            _lgtMap.Add("iacute", (char)0x00ED);
            _lgtMap.Add("icircumflex", (char)0x00EE);
            _lgtMap.Add("idieresis", (char)0x00EF);
            _lgtMap.Add("igrave", (char)0x00EC);
            _lgtMap.Add("j", (char)0x006A);
            _lgtMap.Add("k", (char)0x006B);
            _lgtMap.Add("l", (char)0x006C);
            _lgtMap.Add("less", (char)0x003C);
            _lgtMap.Add("logicalnot", (char)0x00AC);
            _lgtMap.Add("lslash", (char)0x0142);
            _lgtMap.Add("m", (char)0x006D);
            _lgtMap.Add("macron305370257257", (char)0x00AF);
            _lgtMap.Add("minus", (char)0x2212);
            _lgtMap.Add("mu", (char)0x00B5);
            _lgtMap.Add("multiply", (char)0x00D7);
            _lgtMap.Add("n", (char)0x006E);
            _lgtMap.Add("nine", (char)0x0039);
            _lgtMap.Add("ntilde", (char)0x00F1);
            _lgtMap.Add("numbersign", (char)0x0023);
            _lgtMap.Add("o", (char)0x006F);
            _lgtMap.Add("oacute", (char)0x00F3);
            _lgtMap.Add("ocircumflex", (char)0x00F4);
            _lgtMap.Add("odieresis", (char)0x00F6);
            _lgtMap.Add("oe", (char)0x0153);
            _lgtMap.Add("ogonek", (char)0x02DB);
            _lgtMap.Add("ograve", (char)0x00F2);
            _lgtMap.Add("one", (char)0x0031);
            _lgtMap.Add("onehalf", (char)0x00BD);
            _lgtMap.Add("onequarter", (char)0x00BC);
            _lgtMap.Add("onesuperior", (char)0x00B9);
            _lgtMap.Add("ordfeminine", (char)0x00AA);
            _lgtMap.Add("ordmasculine", (char)0x00BA);
            _lgtMap.Add("oslash", (char)0x00F8);
            _lgtMap.Add("otilde", (char)0x00F5);
            _lgtMap.Add("p", (char)0x0070);
            _lgtMap.Add("paragraph", (char)0x00B6);
            _lgtMap.Add("parenleft", (char)0x0028);
            _lgtMap.Add("parenright", (char)0x0029);
            _lgtMap.Add("percent", (char)0x0025);
            _lgtMap.Add("period", (char)0x002E);
            _lgtMap.Add("periodcentered", (char)0x00B7);
            _lgtMap.Add("perthousand", (char)0x2030);
            _lgtMap.Add("plus", (char)0x002B);
            _lgtMap.Add("plusminus", (char)0x00B1);
            _lgtMap.Add("q", (char)0x0071);
            _lgtMap.Add("question", (char)0x003F);
            _lgtMap.Add("questiondown", (char)0x00BF);
            _lgtMap.Add("quotedbl", (char)0x0022);
            _lgtMap.Add("quotedblbase", (char)0x201E);
            _lgtMap.Add("quotedblleft", (char)0x201C);
            _lgtMap.Add("quotedblright", (char)0x201D);
            _lgtMap.Add("quoteleft", (char)0x2018);
            _lgtMap.Add("quoteright", (char)0x2019);
            _lgtMap.Add("quotesinglbase", (char)0x201A);
            _lgtMap.Add("quotesingle", (char)0x0027);
            _lgtMap.Add("r", (char)0x0072);
            _lgtMap.Add("registered", (char)0x00AE);
            _lgtMap.Add("ring", (char)0x02DA);
            _lgtMap.Add("s", (char)0x0073);
            _lgtMap.Add("scaron", (char)0x0161);
            _lgtMap.Add("section", (char)0x00A7);
            _lgtMap.Add("semicolon", (char)0x003B);
            _lgtMap.Add("seven", (char)0x0037);
            _lgtMap.Add("six", (char)0x0036);
            _lgtMap.Add("slash", (char)0x002F);
            _lgtMap.Add("space", (char)0x0020);
            _lgtMap.Add("sterling", (char)0x00A3);
            _lgtMap.Add("t", (char)0x0074);
            _lgtMap.Add("thorn", (char)0x00FE);
            _lgtMap.Add("three", (char)0x0033);
            _lgtMap.Add("threequarters", (char)0x00BE);
            _lgtMap.Add("threesuperior", (char)0x00B3);
            _lgtMap.Add("tilde", (char)0x02DC);
            _lgtMap.Add("trademark", (char)0x2122);
            _lgtMap.Add("two", (char)0x0032);
            _lgtMap.Add("twosuperior", (char)0x00B2);
            _lgtMap.Add("u", (char)0x0075);
            _lgtMap.Add("uacute", (char)0x00FA);
            _lgtMap.Add("ucircumflex", (char)0x00FB);
            _lgtMap.Add("udieresis", (char)0x00FC);
            _lgtMap.Add("ugrave", (char)0x00F9);
            _lgtMap.Add("underscore", (char)0x005F);
            _lgtMap.Add("v", (char)0x0076);
            _lgtMap.Add("w", (char)0x0077);
            _lgtMap.Add("x", (char)0x0078);
            _lgtMap.Add("y", (char)0x0079);
            _lgtMap.Add("yacute", (char)0x00FD);
            _lgtMap.Add("ydieresis", (char)0x00FF);
            _lgtMap.Add("yen", (char)0x00A5);
            _lgtMap.Add("z", (char)0x007A);
            _lgtMap.Add("zcaron", (char)0x017E);
            _lgtMap.Add("zero", (char)0x0030);
            _lgtMap.Add("alpha", (char)0x03B1);
            _lgtMap.Add("arrowdown", (char)0x2193);
            _lgtMap.Add("arrowleft", (char)0x2190);
            _lgtMap.Add("arrowright", (char)0x2192);
            _lgtMap.Add("arrowup", (char)0x2191);
            _lgtMap.Add("beta", (char)0x03B2);
            _lgtMap.Add("delta", (char)0x03B4);
            _lgtMap.Add("eta", (char)0x03B7);
            _lgtMap.Add("euro", (char)0x20AC);
            _lgtMap.Add("infinity", (char)0x221E);
            _lgtMap.Add("integral", (char)0x222B);
            _lgtMap.Add("kappa", (char)0x03BA);
            _lgtMap.Add("lambda", (char)0x03BB);
            _lgtMap.Add("nonbreakingspace", (char)0x00A0);
            _lgtMap.Add("nu", (char)0x03BD);
            _lgtMap.Add("omega", (char)0x03C9);
            _lgtMap.Add("omicron", (char)0x03BF);
            _lgtMap.Add("peseta", (char)0x20A7);
            _lgtMap.Add("phi", (char)0x03C6);
            _lgtMap.Add("pi", (char)0x03C0);
            _lgtMap.Add("quotedblmonospace", (char)0xFF02);
            _lgtMap.Add("quotedblprime", (char)0x301E);
            _lgtMap.Add("quotedblprimereversed", (char)0x301D);
            _lgtMap.Add("rho", (char)961);
            _lgtMap.Add("sigma", (char)0x03C3);
            _lgtMap.Add("theta", (char)0x03B8);
            _lgtMap.Add("xi", (char)0x03BE);
            _lgtMap.Add("zeta", (char)0x03B6);
        }

        /// <summary>
        /// Reads everything ToString needs from a font dictionary; a null font or one without a
        /// dictionary leaves all fields null. The base font is resolved before the ToUnicode map is
        /// parsed because AddToUnicodeMap consults IsSymbol, which reads _baseFont.
        /// </summary>
        public PdfEncoding(PdfObject fontObject)
        {
            if (fontObject == null || fontObject.Dictionary == null)
                return;

            object baseFont = fontObject.GetValue("/BaseFont");
            if (baseFont != null && baseFont is string)
            {
                // Names arrive with their leading slash, so "/Symbol" is stored as "Symbol".
                _baseFont = ((string)baseFont).Substring(1);
                int fontNumber;
                // A name made of F followed only by digits, such as F12, is replaced by a
                // descendant font's /BaseFont; when several descendants have one, the last in the
                // array wins.
                if (_baseFont.StartsWith("F") && Int32.TryParse(_baseFont.Substring(1), out fontNumber))
                {
                    object descendantFonts = fontObject.GetValue("/DescendantFonts");
                    if (descendantFonts != null && descendantFonts is IList<object>)
                    {
                        foreach (var descendantFontsEl in descendantFonts as IList<object>)
                        {
                            if (descendantFontsEl != null && descendantFontsEl is PdfObject)
                            {
                                baseFont = ((PdfObject)descendantFontsEl).GetValue("/BaseFont");
                                if (baseFont != null && baseFont is string)
                                {
                                    _baseFont = ((string)baseFont).Substring(1);
                                }
                            }
                        }
                    }
                }
            }

            // /Encoding may be a plain name, an object with a dictionary, or an inline dictionary,
            // and each shape is handled separately below.
            object encoding = fontObject.GetValue("/Encoding");
            if (encoding != null)
            {
                string encodingString = encoding as string;
                if (encodingString != null)
                {
                    SetEncoding(encodingString);
                }
                else
                {
                    List<object> differences = null;

                    var encodingAsObject = encoding as PdfObject;
                    if (encodingAsObject != null && encodingAsObject.Dictionary != null)
                    {
                        // A /BaseEncoding name sets _encoding just as a plain name would, and the
                        // /Differences read next are applied on top of it in ToString.
                        encodingString = encodingAsObject.GetString("/BaseEncoding");
                        if (encodingString != null)
                        {
                            SetEncoding(encodingString);
                        }
                        differences = encodingAsObject.GetValue("/Differences") as List<object>;
                    }
                    else if (encoding is Dictionary<string, object>)
                    {
                        // An inline dictionary contributes only its /Differences entry.
                        object value;
                        (encoding as Dictionary<string, object>).TryGetValue("/Differences", out value);
                        differences = value as List<object>;
                    }

                    if (differences != null && differences.Count > 0)
                    {
                        // Walks the array with a running code: a number resets the code, and each
                        // following name takes the current code and advances it. For [32 /space
                        // /exclam 65 /A] this stores 32→space, 33→exclam and 65→A.
                        ushort currentCode = 0;
                        _differences = new Dictionary<int, string>();
                        foreach (var differencesEl in differences)
                        {
                            string differencesElString = differencesEl.ToString();
                            // Anything that is not a name longer than the bare slash goes to the
                            // numeric branch; a value that does not parse sets the code to zero,
                            // because TryParse writes zero on failure.
                            if (differencesElString.Length > 1 && differencesElString[0] == '/')
                            {
                                // Add throws if the array assigns the same code twice.
                                _differences.Add(currentCode, differencesElString.Substring(1));
                                currentCode++;
                            }
                            else
                            {
                                ushort.TryParse(differencesElString, out currentCode);
                            }
                        }
                    }
                }
            }

            // The CMap stream is read line by line. Two flags record whether the current lines lie
            // inside a bfrange or a bfchar block, and each mapping line is parsed according to the
            // open block; lines outside both blocks are ignored.
            PdfObject toUnicode = fontObject.GetValue("/ToUnicode") as PdfObject;
            if (toUnicode != null)
            {
                bool isBfrange = false;
                bool isBfchar = false;
                _toUnicode = new Dictionary<int, ushort[]>();
                using (MemoryStream ms = new MemoryStream(toUnicode.GetStreamData()))
                {
                    using (StreamReader reader = new StreamReader(ms, Encoding.Default))
                    {
                        while (reader.Peek() >= 0)
                        {
                            // Trimming lets indented lines match the exact keywords tested below.
                            string line = reader.ReadLine().Trim();

                            // Lines that open a block set its flag and lines that close it clear
                            // it, so mapping lines are read only between them.
                            if (line.Equals("begincmap") || line.Equals("endcmap"))
                            {
                                continue;
                            }
                            else if (line.EndsWith("beginbfrange"))
                            {
                                Convert.ToInt32(line.Substring(0, (line.Length - 13)));
                                isBfrange = true;
                            }
                            else if (line.Equals("endbfrange"))
                            {
                                isBfrange = false;
                            }
                            else if (line.EndsWith("beginbfchar"))
                            {
                                Convert.ToInt32(line.Substring(0, (line.Length - 12)));
                                isBfchar = true;
                            }
                            else if (line.Equals("endbfchar"))
                            {
                                isBfchar = false;
                            }
                            else if (isBfrange)
                            {
                                // Splitting on brackets separates the array form, where each code
                                // in a range gets its own destination, as in "<0001> <0003>
                                // [<0041> <0042> <0043>]", from the single-destination form
                                // handled in the else branch.
                                string[] bfRange = line.Split(new string[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
                                if (bfRange.Length > 1)
                                {
                                    string[] firstSecond = bfRange[0].Split(new string[] { "><", "> <" }, StringSplitOptions.RemoveEmptyEntries);
                                    string[] values = bfRange[1].Split(new string[] { "><", "> <" }, StringSplitOptions.RemoveEmptyEntries);
                                    if (firstSecond.Length == 2)
                                    {
                                        int first = Int32.Parse(firstSecond[0].Trim(' ', '<', '>'), System.Globalization.NumberStyles.HexNumber);
                                        int second = Int32.Parse(firstSecond[1].Trim(' ', '<', '>'), System.Globalization.NumberStyles.HexNumber);
                                        // Codes take the array's entries in order, so the example
                                        // above gives 1→0041, 2→0042 and 3→0043; codes beyond the
                                        // array's length get no entry.
                                        for (int i = first; i <= second; i++)
                                        {
                                            if (values.Length > (i - first))
                                            {
                                                AddToUnicodeMap(i, i, values[i - first].Trim(' ', '<', '>'));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Splitting "<0020> <0022> <0041>" on the separators gives
                                    // three pieces with stray angle brackets that the trims
                                    // remove; AddToUnicodeMap then counts the destination upward
                                    // across the range.
                                    string[] bfRangeSingle = line.Split(new string[] { "><", "> <" }, StringSplitOptions.RemoveEmptyEntries);
                                    if (bfRangeSingle.Length == 3)
                                    {
                                        ushort first = ushort.Parse(bfRangeSingle[0].Trim(' ', '<', '>'), System.Globalization.NumberStyles.HexNumber);
                                        ushort second = ushort.Parse(bfRangeSingle[1].Trim(' ', '<', '>'), System.Globalization.NumberStyles.HexNumber);
                                        AddToUnicodeMap(first, second, bfRangeSingle[2].Trim(' ', '<', '>', '[', ']'));
                                    }
                                }
                            }
                            else if (isBfchar)
                            {
                                // A bfchar line such as "<0003> <0020>" maps one source code to
                                // one destination sequence; lines that do not split into exactly
                                // two parts are skipped.
                                string[] bfChar = line.Split(new string[] { "><", "> <" }, StringSplitOptions.RemoveEmptyEntries);
                                if (bfChar.Length == 2)
                                {
                                    int first = Int32.Parse(bfChar[0].Trim(' ', '<', '>'), System.Globalization.NumberStyles.HexNumber);
                                    AddToUnicodeMap(first, first, bfChar[1].Trim(' ', '<', '>'));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Case-sensitive substring test on the resolved base font name; it expects _baseFont to be
        /// set, which the constructor does before the ToUnicode map is built.
        /// </summary>
        public bool IsSymbol
        {
            get
            {
                return _baseFont.Contains("Symbol");
            }
        }

        /// <summary>
        /// Decodes one string of font bytes in up to three passes. The first pass picks a decoder
        /// in this order: an FE FF byte-order mark, a leading zero byte, the declared encoding, one
        /// char per byte when only differences exist, and finally Encoding.Default. The glyph-name
        /// pass runs whenever differences exist, and the ToUnicode pass runs only while inEncoding
        /// is still true. NUL characters at either end are trimmed in every branch except the
        /// one-char-per-byte branch.
        /// </summary>
        public string ToString(byte[] bytes)
        {
            string text;
            bool inEncoding = true;
            // A byte-order mark means the bytes are already UTF-16BE text, so the ToUnicode map is
            // not applied afterwards.
            if (bytes.Length > 1 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                text = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2).Trim('\0');
                inEncoding = false;
            }
            else if (bytes.Length > 0 && bytes[0] == 0x00)
            {
                // With a ToUnicode map, zero-prefixed bytes are read as two-byte big-endian codes
                // so that the later pass can look each one up; 00 41 becomes the single char
                // 0x0041. Without a map, GetString applies its byte fixes instead.
                text = (_toUnicode == null) ? GetString(bytes) : Encoding.BigEndianUnicode.GetString(bytes, 0, bytes.Length).Trim('\0');
            }
            else if (_encoding != null)
            {
                text = _encoding.GetString(bytes, 0, bytes.Length).Trim('\0');
            }
            else if (_differences != null)
            {
                // Each byte becomes the char of the same value, so text.Length equals bytes.Length
                // and the next pass can look up differences by raw byte.
                StringBuilder sb = new StringBuilder(bytes.Length);
                for (int i = 0; i < bytes.Length; i++)
                    sb.Append((char)bytes[i]);
                text = sb.ToString();
            }
            else
            {
                text = Encoding.Default.GetString(bytes, 0, bytes.Length).Trim('\0');
            }

            // Replaces each char whose code has a /Differences entry with the character its glyph
            // name denotes; chars without an entry, or with a name that cannot be resolved, pass
            // through unchanged.
            if (_differences != null)
            {
                StringBuilder sb = new StringBuilder(text.Length);
                inEncoding = false;
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    string differences;
                    // When the decoded text kept one char per byte, the raw byte is the key;
                    // otherwise, as after a two-byte decoding, the decoded char's code is used.
                    if (_differences.TryGetValue(text.Length == bytes.Length ? bytes[i] : (int)ch, out differences))
                    {
                        char symbol;
                        // Names resolve in this order: the shared glyph table, then C followed by
                        // decimal digits (C65 gives char 65), then afii names by numeric offset.
                        if (_lgtMap.TryGetValue(differences, out symbol))
                        {
                            ch = symbol;
                        }
                        else if (differences.Length > 1 && differences.StartsWith("C"))
                        {
                            int code;
                            if (Int32.TryParse(differences.Substring(1), out code))
                                ch = (char)code;
                        }
                        else if (differences.StartsWith("afii"))
                        {
                            int param;
                            // afii numbers map to char codes by fixed offsets over four ranges:
                            // afii10017 gives 10017 − 8977 = 1040, and afii10072 gives 10072 −
                            // 8994 = 1078. 10023 and 10071 are set directly, and numbers outside
                            // the ranges leave the char unchanged.
                            if (Int32.TryParse(differences.Substring(4), out param))
                            {
                                if (param >= 10017 && param <= 10022)
                                {
                                    ch = (char)(param - 8977);
                                }
                                else if (param == 10023)
                                {
                                    ch = 'Ё';
                                }
                                else if (param >= 10024 && param <= 10049)
                                {
                                    ch = (char)(param - 8978);
                                }
                                else if (param >= 10065 && param <= 10070)
                                {
                                    ch = (char)(param - 8993);
                                }
                                else if (param == 10071)
                                {
                                    ch = 'ё';
                                }
                                else if (param >= 10072 && param <= 10097)
                                {
                                    ch = (char)(param - 8994);
                                }
                            }
                        }
                    }
                    sb.Append(ch);
                }
                text = sb.ToString();
            }

            // Replaces each code with its ToUnicode sequence. It tries each char alone first and,
            // if that finds nothing, the char and its successor together as one two-byte code.
            if (inEncoding && _toUnicode != null)
            {
                StringBuilder sb = new StringBuilder(text.Length);
                for (int i = 0; i < text.Length; i++)
                {
                    ushort[] chars;
                    _toUnicode.TryGetValue(text[i], out chars);
                    if (chars == null)
                    {
                        // Chars 0x01 and 0x23 combine to key 0x0123; on a hit the second char is
                        // consumed as well.
                        if (i + 1 < text.Length && _toUnicode.TryGetValue((text[i] << 8) + text[i + 1], out chars))
                            i++;
                    }
                    // A code may expand to several UTF-16 units; unmapped chars are copied as they
                    // are.
                    if (chars != null)
                    {
                        for (int n = 0; n < chars.Length; n++)
                            sb.Append((char)chars[n]);
                    }
                    else
                    {
                        sb.Append(text[i]);
                    }
                }
                text = sb.ToString();
            }

            return text;
        }

        /// <summary>
        /// Parses a hex destination in groups of four digits into UTF-16 units and stores a copy
        /// for every code from first to second. After each stored code the last unit is
        /// incremented, so &lt;0020&gt; &lt;0022&gt; &lt;0041&gt; yields 0x20→0x41, 0x21→0x42 and
        /// 0x22→0x43. Codes already in the map keep their earlier value, and the destination still
        /// advances past them. An empty value stores nothing.
        /// </summary>
        private void AddToUnicodeMap(int first, int second, string value)
        {
            List<ushort> unicodeChars = new List<ushort>();
            for (int i = 0; i < value.Length; i += 4)
            {
                ushort c = ushort.Parse(value.Substring(i, 4), System.Globalization.NumberStyles.HexNumber);
                if (c == 0xF0B7 && IsSymbol)
                    c = 0x2022; // Fix bullet symbol
                unicodeChars.Add(c);
            }
            if (unicodeChars.Count > 0)
            {
                for (int i = first; i <= second; i++)
                {
                    if (!_toUnicode.ContainsKey(i))
                    {
                        // ToArray makes a separate array for each code, so the increment below
                        // does not change entries already stored.
                        _toUnicode.Add(i, unicodeChars.ToArray());
                    }
                    unicodeChars[unicodeChars.Count - 1]++;
                }
            }
        }

        /// <summary>
        /// Maps an encoding name, including its slash, to a .NET Encoding. A name not listed leaves
        /// _encoding unchanged, so ToString falls through to the differences or default branch.
        /// </summary>
        private void SetEncoding(string code)
        {
            switch (code)
            {
                case "/Identity-H":
                case "/Identity-V":
                case "/UniGB-UCS2-H":
                case "/UniJIS-UCS2-H":
                case "/UniCNS-UCS2-H":
                case "/UniKS-UCS2-H":
                    _encoding = Encoding.BigEndianUnicode;
                    break;

                case "/WinAnsiEncoding":
                    _encoding = Encoding.Default;
                    break;

                case "/UniCNS-UTF16-H":
                case "/UniGB-UTF16-H":
                case "/UniKS-UTF16-H":
                case "/UniJIS-UTF16-H":
                    _encoding = Encoding.BigEndianUnicode;
                    break;

                case "/MacRomanEncoding":
                case "/MacExpertEncoding":
                    _encoding = Encoding.Macintosh;
                    break;
            }
        }

        /// <summary>
        /// Decodes bytes without any font data; ToString uses it for zero-prefixed strings when the
        /// font has no ToUnicode map. A byte-order mark selects UTF-16BE, a leading zero byte
        /// selects the byte fixes below, and anything else decodes with Encoding.Default.
        /// </summary>
        public static string GetString(byte[] bytes)
        {
            if (bytes.Length > 1 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2).Trim('\0');
            }

            if (bytes.Length > 0 && bytes[0] == 0x00)
            {
                // Every zero byte is dropped, and each remaining byte is either replaced from
                // _charMap or shifted up by 29 before the result decodes as single-byte text. For
                // example, 00 69 00 64 becomes 225 and 100 + 29 = 129. The byte cast wraps, so 230
                // becomes 3.
                int cyrilicOffset = 29;
                List<byte> charBytes = new List<byte>();
                foreach (byte b in bytes)
                {
                    if (b != 0x00)
                    {
                        byte nb = b;
                        if (!_charMap.TryGetValue(b, out nb))
                            nb = (byte)(b + cyrilicOffset);
                        charBytes.Add(nb);
                    }
                }
                bytes = charBytes.ToArray();
                return Encoding.Default.GetString(bytes, 0, bytes.Length).Trim('\0');
            }

            return Encoding.Default.GetString(bytes, 0, bytes.Length).Trim('\0');
        }
    }
}
