/*
 * Copies a PDF from a file or stream into memory and builds a table of PdfObject entries keyed by
 * object number, whose offsets point into that in-memory copy. Parse runs the steps in order: it
 * copies and trims the input, checks the header, and calls ReadXRef, which reads classic xref
 * tables, cross-reference streams with their object streams, or else scans the bytes for "obj"
 * markers. Parse then walks the /Pages tree and the top-level outline chain. The tokenizer methods
 * take the reader as an argument, so they work on any reader positioned at PDF syntax, including
 * readers over the data of object streams. GetObject returns one shared PdfObject per referenced
 * object number, creating an empty one the first time a number is seen.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace C1.Silverlight.PdfViewer
{
    //----------------------------------------------------------------
    internal class PdfParser
    {
        /// <summary>
        /// Caches one PdfEncoding per font object, built on the first DecodeString call for that
        /// font and reused after that; Parse does not clear it.
        /// </summary>
        Dictionary<object, PdfEncoding> _eMap = new Dictionary<object, PdfEncoding>();

        /// <summary>
        /// Only creates empty collections; Pages and Outline stay empty until Parse has run.
        /// </summary>
        public PdfParser()
        {
            _objects = new Dictionary<int, PdfObject>();
            _pages = new List<PdfPage>();
            _outline = new List<PdfOutlineNode>();
        }

        //--------------------------------------------------------
        #region ** fields

        Dictionary<int, PdfObject> _objects;
        /// <summary>
        /// Pages in document order, filled by GetPages; each page's index is its position in this
        /// list.
        /// </summary>
        List<PdfPage> _pages;
        List<PdfOutlineNode> _outline;
        /// <summary>
        /// In-memory copy of the whole document; every object offset recorded by this class is a
        /// position in this stream.
        /// </summary>
        MemoryStream _stream;
        /// <summary>
        /// The /Root dictionary, taken from a trailer, a cross-reference stream or the object scan;
        /// Parse throws if it is still null after ReadXRef.
        /// </summary>
        PdfObject _catalog;
        /// <summary>
        /// Set from a trailer or cross-reference stream; Parse resets it and _ID to null before
        /// reading a new document.
        /// </summary>
        internal PdfObject _encrypt;
        internal List<object> _ID;
        /// <summary>
        /// Only stored and returned by FastMode; nothing in this class reads it.
        /// </summary>
        bool _fastMode;
        /// <summary>
        /// Set of xref offsets already visited, so a /Prev chain that loops back on itself is not
        /// read twice.
        /// </summary>
        Dictionary<int, bool> _xrefOffsets = new Dictionary<int, bool>();

        #endregion

        //--------------------------------------------------------
        #region ** object model

        // parse pdf file stream
        public void Parse(string fileName)
        {
            // The file is opened read-only and closed as soon as Parse(Stream) returns, which is
            // possible because the whole content is copied to memory.
            using (FileStream file = File.Open(fileName, FileMode.Open, FileAccess.Read))
            {
                this.Parse(file);
            }
        }
        /// <summary>
        /// If a step throws PdfParserException, the fields reset at the start stay reset, while
        /// _pages and _outline still hold the previous document until their own Clear calls are
        /// reached.
        /// </summary>
        public void Parse(Stream stream)
        {
            // clear everything
            _objects.Clear();
            _catalog = null;
            _encrypt = null;
            _ID = null;

            // copy stream to memory stream
            _stream = new MemoryStream();

            // Copies the input in chunks of 0x10000 bytes (65536), so a stream that cannot seek or
            // report its length still works.
            byte[] data = new byte[0x10000];
            int count;
            while ((count = stream.Read(data, 0, data.Length)) != 0)
            {
                _stream.Write(data, 0, count);
            }

            _stream.Flush();

            // make sure everything works from the beginning
            _stream.Position = 0;

            // remove trailing zeros
            byte[] buffer = _stream.GetBuffer();
            // GetBuffer can be longer than the data, so the scan starts from Length. Trailing zero
            // bytes are cut so that ReadXRef, which searches only the last 2000 bytes, still finds
            // %%EOF; a file padded with 5000 zeros would otherwise show only zeros there.
            long length = _stream.Length;
            while (length > 0 && buffer[length - 1] == 0)
            {
                length--;
            }
            _stream.SetLength(length);

            // create reader around memory stream
            BinaryReader br = new BinaryReader(_stream, Encoding.Default);

            // should be a valid PDF file
            byte[] header = br.ReadBytes(8);
            // When the file begins with this particular three-byte prefix, the prefix is skipped
            // and the eight header bytes are read again from offset 3.
            if (header.Length > 2 && header[0] == 239 && header[1] == 187 && header[2] == 191)
            {
                br.BaseStream.Position = 3;
                header = br.ReadBytes(8);
            }
            string s = Encoding.Default.GetString(header, 0, header.Length);
            // Only the "%PDF-" prefix is checked; the version digits after it are not examined.
            if (!s.StartsWith("%PDF-", StringComparison.InvariantCulture))
            {
                Throw("invalid file format (missing pdf header)");
            }

            // process cross-reference sections
            ReadXRef(br);

            // make sure we found the document catalog
            if (_catalog == null)
            {
                Throw("invalid file format (can't find catalog)");
            }

            // expand the /Pages node
            PdfObject tPages = _catalog.GetPdfObject("/Pages");
            if (tPages == null)
            {
                Throw("invalid file format (can't find pages in catalog)");
            }

            // get all the pages
            _pages.Clear();
            // The root is passed a null MediaBox because it has no parent to inherit one from.
            this.GetPages(tPages, null);

            // get the outline
            _outline.Clear();
            // Only the top-level outline items are collected, following the /Next chain from
            // /First; the visited set ends the walk if an item points back to one already added.
            PdfObject outNode = _catalog.GetValue("/Outlines") as PdfObject;
            if (outNode != null)
            {
                PdfObject tItem = outNode.GetValue("/First") as PdfObject;
                Dictionary<int, bool> visitedItems = new Dictionary<int, bool>();
                while (tItem != null && !visitedItems.ContainsKey(tItem.ID))
                {
                    visitedItems[tItem.ID] = true;
                    PdfOutlineNode newNode = new PdfOutlineNode(this, tItem.ID);
                    _outline.Add(newNode);
                    tItem = newNode.Next;
                }
            }

            // done!
        }
        /// <summary>
        /// Returns the same list instance each time; a later Parse clears and refills it, so
        /// references held by callers see the new document.
        /// </summary>
        public List<PdfPage> Pages
        {
            get { return _pages; }
        }
        public List<PdfOutlineNode> Outline
        {
            get { return _outline; }
        }
        public bool FastMode
        {
            get { return _fastMode; }
            set { _fastMode = value; }
        }

        public event EventHandler<NavigateLinkEventArgs> NavigateLink;
        /// <summary>
        /// Raised only through the internal overload below, which wraps an annotation dictionary
        /// and the page list into the event arguments.
        /// </summary>
        protected virtual void OnNavigateLink(NavigateLinkEventArgs e)
        {
           if (NavigateLink != null)
            {
                NavigateLink(this, e);
            }
        }
        internal void OnNavigateLink(Dictionary<string, object> annot, List<PdfPage> pages)
        {
            NavigateLinkEventArgs e = new NavigateLinkEventArgs(annot,pages);
            OnNavigateLink(e);
        }

        public event EventHandler<TextBlockAddedEventArgs> TextBlockAdded;
        /// <summary>
        /// Lets a listener see each TextBlock as it is produced; nothing happens when no handler is
        /// attached.
        /// </summary>
        internal void OnTextBlockAdded(System.Windows.Controls.TextBlock t)
        {
            if (TextBlockAdded != null)
            {
                TextBlockAdded(this, new TextBlockAddedEventArgs { TextBlock=t});
            }
        }
        #endregion

        //--------------------------------------------------------
        #region ** internals

        internal MemoryStream DocumentStream
        {
            // The reader position of this shared stream moves during parsing, so any code reading
            // from it must set Position itself first.
            get { return _stream; }
        }
        /// <summary>
        /// The live object table; objects added here by any caller become visible to reference
        /// lookups in GetObject.
        /// </summary>
        internal Dictionary<int, PdfObject> Objects
        {
            get { return _objects; }
        }

        #endregion

        //---------------------------------------------------------
        #region ** object parsing

        // get a token that can be a value, dictionary, array, or list
        internal string GetToken(BinaryReader br)
        {
            // skip white space
            for (; ; )
            {
                // Returns null only when the input ends before any non-whitespace character is
                // found.
                int ch = PeekChar(br);
                if (ch < 0)
                {
                    return null;
                }
                if (!char.IsWhiteSpace((char)ch))
                {
                    break;
                }
                ReadChar(br);
            }

            // skip comments
            if (PeekChar(br) == 0x25) // '%'
            {
                // A comment runs up to the first CR or LF, which is also consumed; the method then
                // calls itself to return the next real token.
                for (; ; )
                {
                    if (PeekChar(br) == -1)
                    {
                        break;
                    }
                    char ch = ReadChar(br);
                    if (ch == '\n' || ch == '\r')
                    {
                        break;
                    }
                }
                return GetToken(br);
            }

            // return token up to next change
            StringBuilder sb = new StringBuilder();
            // Builds the token byte by byte. "[", "]", "(" and ")" are always one-character
            // tokens, "<<" and ">>" are two-character tokens, and a single "<" is returned alone
            // so GetObject can start a hex string.
            for (; ; )
            {
                int ch = PeekChar(br);
                if (ch < 0)
                    break;

                // single character stuff
                if (ch == 0x5B || ch == 0x5D || ch == 0x28 || ch == 0x29)  // [ ] ( )
                {
                    // token ends at single character 
                    if (sb.Length > 0)
                    {
                        break;
                    }

                    // token is only this character
                    return ReadChar(br).ToString();
                }

                // dictionary
                if (ch == 0x3C || ch == 0x3E) //<>
                {
                    // token ends at <> transition
                    if (sb.Length > 0)
                    {
                        // A '<' or '>' ends a token that started with a different character. For
                        // example, "/Name<<" gives "/Name", then "<<" on the next call.
                        char tch = sb.ToString()[0];
                        if (tch != ch)
                            return sb.ToString();

                        // token is only these characters
                        if (sb.Length == 1)
                        {
                            // Reaching here means the token so far is one '<' or '>' and the next
                            // byte is the same character, so the pair becomes "<<" or ">>".
                            sb.Append(ReadChar(br));
                            return sb.ToString();
                        }
                    }
                }

                // token ends at '/'
                if (ch == 0x2F)
                {
                    // A '/' starts a new name, so "/A/B" is read as "/A" and then "/B".
                    if (sb.Length > 0)
                    {
                        break;
                    }
                }

                // regular token
                char ch2 = ReadChar(br);
                // The whitespace byte that ends a token is consumed rather than left in place;
                // GetStream relies on this when it steps back one byte after "stream".
                if (char.IsWhiteSpace(ch2))
                    break;
                sb.Append(ch2);

                // check for dictionary terminators
                if (sb.Length == 1)
                {
                    // After a first '<' or '>', the token ends unless the next byte repeats it. So
                    // "<48>" yields "<", and the hex digits stay for GetHexString.
                    if (ch2 == '<' || ch2 == '>')
                    {
                        ch = PeekChar(br);
                        if (ch != ch2)
                        {
                            break;
                        }
                    }
                }
            }
            return sb.ToString();
        }

        // reads a PDF string (between parentheses) 
        // escape sequences are processed from the PDF Reference Guide 1.6
        internal byte[] GetString(BinaryReader br)
        {
            // process escape sequences (PDF Reference Guide 1.6, page 53)
            // ignore linefeed inside strings
            List<byte> bytes = new List<byte>();
            // Called after GetToken has consumed the opening "(", so nesting starts at 1. Balanced
            // inner parentheses are kept: "(a(b)c)" yields the bytes of "a(b)c", and only the
            // closing ")" that brings the level to 0 is left out.
            int nestLevel = 1;
            while (nestLevel > 0 && PeekChar(br) > -1)
            {
                char ch = ReadChar(br);
                switch (ch)
                {
                    case '(':
                        nestLevel++;
                        break;
                    case ')':
                        nestLevel--;
                        break;
                    case '\\':
                        ch = ReadChar(br);
                        // Each break here leaves the switch with ch replaced, so an escaped "(" or
                        // ")" is added as a byte without changing the nesting level.
                        if (ch == 't') { ch = '\t'; break; }
                        if (ch == 'n') { ch = '\n'; break; }
                        if (ch == 'r') { ch = '\r'; break; }
                        if (ch == 'b') { ch = '\b'; break; }
                        if (ch == 'f') { ch = '\f'; break; }
                        if (ch == '(') { ch = '('; break; }
                        if (ch == ')') { ch = ')'; break; }
                        if (ch == '\\') { ch = '\\'; break; }
                        // A backslash followed by CR or LF is a line continuation: the end-of-line
                        // character is dropped and nothing is added for the escape.
                        if (ch == '\r' || ch == '\n') { continue; } // ignore linefeeds in strings
                        // Up to three octal digits are taken. "\101" gives 65 and "\0053" gives 5
                        // followed by the character '3'. "\777" gives 511, which the byte cast
                        // below turns into 255.
                        if (ch >= '0' && ch <= '7')
                        {
                            int v = ch - '0';
                            for (int i = 0; i < 2; i++)
                            {
                                int d = PeekChar(br);
                                if (d < '0' || d > '7')
                                    break;
                                ch = ReadChar(br);
                                v = v * 8 + (ch - '0');
                            }
                            ch = (char)v;
                        }
                        // Any other escaped character is kept without its backslash: "\q" adds
                        // 'q'.
                        break;
                }

                // add character value to char list
                if (nestLevel > 0 && ch >= 0)
                {
                    bytes.Add((byte)ch);
                }
            }

            // done
            return bytes.ToArray();
        }

        // reads a Hex string (between <>)
        internal byte[] GetHexString(BinaryReader br)
        {
            // Called after the "<" token. Digits are read in pairs, and whitespace is allowed
            // between the two digits of a pair. An odd last digit is padded with '0', so "<ABC>"
            // yields 0xAB, 0xC0. A pair that does not parse as hex is dropped.
            List<byte> bytes = new List<byte>();
            int ch = -1;
            ch = PeekChar(br);
            // Reading also stops at a zero byte or at end of input, because PeekChar returns 0 or
            // -1 there.
            while (ch > 0 && ch != '>')
            {
                char c = ReadChar(br);
                if (!char.IsWhiteSpace(c))
                {
                    string s = c.ToString();
                    while (PeekChar(br) > 0 && char.IsWhiteSpace((char)PeekChar(br))) ReadChar(br);
                    ch = PeekChar(br);
                    s += (ch > 0 && ch != '>') ? ReadChar(br).ToString() : "0";
                    int v;
                    if (s != System.Environment.NewLine && int.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v))
                    {
                        bytes.Add((byte)v);
                    }
                }
                ch = PeekChar(br);
            }
            // The closing '>' is consumed so that the next GetToken call starts after the string.
            if (ch == '>')
            {
                ReadChar(br);
            }
            return bytes.ToArray();
        }

        // get an object (any of the types defined below)
        internal object GetObject(BinaryReader br)
        {
            // get token, see what we have
            string s = GetToken(br);
            // Dispatches on the first token. Dictionaries, lists, literal strings and hex strings
            // are returned as Dictionary, List<object> and byte[]. Anything else is returned as
            // its raw token string, for example "/Type", "true", "12" or the closing "]" and ">>".
            if (s == "<<")
            {
                return GetDictionary(br);
            }
            if (s == "[")
            {
                // Any exception from GetList, including the end-of-input error, becomes a null
                // result here.
                try
                {
                    return GetList(br);
                }
                catch
                {
                    return null;
                }
            }
            if (s == "(")
            {
                return GetString(br);
            }
            if (s == "<")
            {
                return GetHexString(br);
            }
            int id;
            // A number may start a reference such as "5 0 R", so the next two tokens are read
            // ahead. For "[1 2 3]", reading "1" looks ahead to "2" and "3", finds no "R", rewinds,
            // and returns "1".
            if (s != null && int.TryParse(s, out id))
            {
                // could be an object reference, see if this is the case
                long pos = br.BaseStream.Position;
                string s2 = GetToken(br);
                string s3 = GetToken(br);
                int generation;
                if (int.TryParse(s2, out generation) && s3 == "R")
                {
                    // this is an object reference
                    PdfObject item;
                    // Every reference to the same object number gets the same PdfObject instance,
                    // whatever generation the reference names. An unknown number gets an entry
                    // created with generation 0.
                    if (!_objects.TryGetValue(id, out item))
                    {
                        // create an empty pdf object for this object
                        // we'll lock it when we have to...
                        item = new PdfObject(this, id, 0);
                        _objects[id] = item;
                    }
                    return item;
                }

                // move back to after the reference ID
                br.BaseStream.Seek(pos, SeekOrigin.Begin);
            }

            // if we are still here, return whatever we got
            return s;
        }

        // get a PDF dictionary
        internal Dictionary<string, object> GetDictionary(BinaryReader br)
        {
            // Called after the "<<" token. A repeated key keeps the last value read, and a key
            // that does not start with '/' is an error.
            Dictionary<string, object> dct = new Dictionary<string, object>();
            for (; ; )
            {
                // get key
                string key = GetToken(br);
                if (key == null)
                {
                    Throw("can't find dictionary end");
                }

                // check for end
                if (key == ">>")
                {
                    break;
                }

                if (!key.StartsWith("/"))
                {
                    Throw("invalid dictionary key");
                }

                // get value
                object value = GetObject(br);

                // add to dictionary
                dct[key] = value;
            }

            // done
            return dct;
        }

        // get a PDF list
        internal List<object> GetList(BinaryReader br)
        {
            // Nested lists are handled through the recursion in GetObject. A null from GetObject
            // means the input ended before "]", which throws.
            List<object> l = new List<object>();
            for (; ; )
            {
                // get token
                object o = GetObject(br);
                if (o == null)
                {
                    Throw("can't find list end");
                }

                // done when we find the closing ']'
                if (o.ToString() == "]")
                {
                    break;
                }

                // add to list
                l.Add(o);
            }

            // done
            return l;
        }

        // get bytes after a stream command
        internal byte[] GetStream(BinaryReader br, Dictionary<string, object> dct)
        {
            // GetToken has read "stream" and the CR or LF after it: skip the LF of a CR LF
            br.BaseStream.Position--;
            // Steps back over the end-of-line byte that GetToken consumed after "stream". If that
            // byte is CR and is followed by LF, the LF is also skipped, so the data starts right
            // after the line end.
            if (ReadChar(br) == 13 && PeekChar(br) == 10)
            {
                ReadChar(br);
            }

            // find the length of the stream
            int len = -1;
            object lenObj;
            // /Length can be a plain number or a reference; for a reference, its Content is parsed
            // instead. int.Parse throws FormatException if the value is not an integer.
            if (dct != null && dct.TryGetValue("/Length", out lenObj))
            {
                PdfObject lenRef = lenObj as PdfObject;
                if (lenRef != null)
                {
                    lenObj = lenRef.Content;
                }
                len = int.Parse(lenObj.ToString());
            }

            // if we know the length, maybe we don't need to parse the token...
            byte[] bytes = len > -1 ? br.ReadBytes(len) : null;

            // correct position
            GetToken(br);

            // done
            return bytes;
        }

        #endregion

        //---------------------------------------------------------
        #region ** binary reading utilities

        internal static int PeekChar(BinaryReader br)
        {
            return GetChar(br, true);
        }
        internal static char ReadChar(BinaryReader br)
        {
            return (char)GetChar(br, false);
        }
        private static int GetChar(BinaryReader br, bool keepPosition)
        {
            long pos = br.BaseStream.Position;
            if (pos >= br.BaseStream.Length)
            {
                return -1;
            }
            int ch = br.ReadByte();
            if (keepPosition)
            {
                br.BaseStream.Position = pos;
            }
            return ch;
        }

        #endregion

        //---------------------------------------------------------
        #region ** misc utilities

        internal static string UnquoteString(string s)
        {
            // Strips matching outer parentheses repeatedly while more than two characters remain:
            // "((a))" becomes "(a)" and then "a", while "()" is returned unchanged.
            while (s != null && s.Length > 2 && s[0] == '(' && s[s.Length - 1] == ')')
            {
                s = s.Substring(1, s.Length - 2);
            }
            return s;
        }
        /// <summary>
        /// Turns every parse failure raised in this class into a PdfParserException carrying the
        /// given message.
        /// </summary>
        internal static void Throw(string msg)
        {
            throw new PdfParserException(msg);
        }
        public string DecodeString(byte[] bytes, PdfObject font)
        {
            // Fonts are the cache keys, so each font object builds its PdfEncoding only once.
            // Without a font, the static PdfEncoding.GetString is used.
            if (font != null)
            {
                PdfEncoding enc;
                if (!_eMap.TryGetValue(font, out enc))
                {
                    enc = new PdfEncoding(font);
                    _eMap.Add(font, enc);
                }
                return enc.ToString(bytes);
            }
            return PdfEncoding.GetString(bytes);
        }
        #endregion

        //--------------------------------------------------------
        #region ** operators

        private static Dictionary<string, bool> _ops;
        /// <summary>
        /// Built on the first access and shared by all parsers. Every value is true, so only
        /// membership of a content-stream operator name matters.
        /// </summary>
        public static Dictionary<string, bool> Operators
        {
            get
            {
                if (_ops == null)
                {
                    _ops = new Dictionary<string, bool>();
                    _ops.Add("b", true);
                    _ops.Add("B", true);
                    _ops.Add("b*", true);
                    _ops.Add("B*", true);
                    _ops.Add("BDC", true);
                    _ops.Add("BI", true);
                    _ops.Add("BMC", true);
                    _ops.Add("BT", true);
                    _ops.Add("BX", true);
                    _ops.Add("c", true);
                    _ops.Add("cm", true);
                    _ops.Add("CS", true);
                    _ops.Add("cs", true);
                    _ops.Add("d", true);
                    _ops.Add("d0", true);
                    _ops.Add("d1", true);
                    _ops.Add("Do", true);
                    _ops.Add("DP", true);
                    _ops.Add("EI", true);
                    _ops.Add("EMC", true);
                    _ops.Add("ET", true);
                    _ops.Add("EX", true);
                    _ops.Add("f", true);
                    _ops.Add("F", true);
                    _ops.Add("f*", true);
                    _ops.Add("G", true);
                    _ops.Add("g", true);
                    _ops.Add("gs", true);
                    _ops.Add("h", true);
                    _ops.Add("i", true);
                    _ops.Add("ID", true);
                    _ops.Add("j", true);
                    _ops.Add("J", true);
                    _ops.Add("K", true);
                    _ops.Add("k", true);
                    _ops.Add("l", true);
                    _ops.Add("m", true);
                    _ops.Add("M", true);
                    _ops.Add("MP", true);
                    _ops.Add("n", true);
                    _ops.Add("q", true);
                    _ops.Add("Q", true);
                    _ops.Add("re", true);
                    _ops.Add("RG", true);
                    _ops.Add("rg", true);
                    _ops.Add("ri", true);
                    _ops.Add("s", true);
                    _ops.Add("S", true);
                    _ops.Add("SC", true);
                    _ops.Add("sc", true);
                    _ops.Add("SCN", true);
                    _ops.Add("scn", true);
                    _ops.Add("sh", true);
                    _ops.Add("T*", true);
                    _ops.Add("Tc", true);
                    _ops.Add("Td", true);
                    _ops.Add("TD", true);
                    _ops.Add("Tf", true);
                    _ops.Add("Tj", true);
                    _ops.Add("TJ", true);
                    _ops.Add("TL", true);
                    _ops.Add("Tm", true);
                    _ops.Add("Tr", true);
                    _ops.Add("Ts", true);
                    _ops.Add("Tw", true);
                    _ops.Add("Tz", true);
                    _ops.Add("v", true);
                    _ops.Add("w", true);
                    _ops.Add("W", true);
                    _ops.Add("W*", true);
                    _ops.Add("y", true);
                    _ops.Add("'", true);
                    _ops.Add("\"", true);
                }
                return _ops;
            }
        }

        #endregion

        //--------------------------------------------------------
        #region ** implementation

        // parse cross-reference section
        private void ReadXRef(BinaryReader br)
        {
            // look for xref pointer: read a little from the end of the stream
            long tailLength = Math.Min(2000, this._stream.Length);
            // Reads the last 2000 bytes, or the whole stream if it is shorter, and decodes them
            // with Encoding.Default for text searching.
            this._stream.Seek(this._stream.Length - tailLength, SeekOrigin.Begin);
            byte[] data = br.ReadBytes((int)tailLength);
            string s = Encoding.Default.GetString(data, 0, data.Length).Trim();

            // look for the eof marker  (%%EOF)
            // search forward from here, invalid xref will cause exception
            int i = s.LastIndexOf("%%EOF");
            if (i == -1)
            {
                Throw("invalid file format (missing PDF eof marker, is this an encrypted pdf?)");
            }

            // find start xref 
            i = s.LastIndexOf("startxref", i);
            if (i < 0)
            {
                Throw("invalid file format (cannot find startxref info)");
            }

            // jump back to the xref
            s = s.Substring(i + 9).Trim();
            int startxref = 0;
            // Parses the digits after the 9-character "startxref" keyword. For a tail such as
            // "startxref\n1234\n%%EOF", this gives 1234. With no digits, the result is 0: the seek
            // lands on the "%PDF-" header, which is neither "xref" nor a number, so the object
            // scan runs.
            for (i = 0; i < s.Length && char.IsDigit(s, i); i++)
            {
                char ch = s[i];
                startxref = startxref * 10 + (ch - '0');
            }
            _xrefOffsets.Clear();
            _stream.Seek(startxref, SeekOrigin.Begin);

            // get section type
            string t = GetToken(br);
            // A number here is the object number of a cross-reference stream, written as "N 0
            // obj". If that stream cannot be loaded, the whole file is scanned for objects
            // instead.
            if (t != "xref")
            {
                int xrefStreamID;
                if (int.TryParse(t, out xrefStreamID) && LoadXRefObject(startxref, xrefStreamID))
                    return;

                // invalid cross reference section found
                if (this.ScanObjects(br))
                    return;
                Throw("invalid file format (cannot find xref section)");
            }
            _xrefOffsets[startxref] = true;

            // read xref data
            for (; ; )
            {
                // trailer? (not really the right way to read headers, but should work)
                int count;
                // Each pass reads either a subsection header "first count" or the "trailer"
                // keyword. The loop ends at the first token that is not an integer, which includes
                // the keyword that follows the last trailer.
                t = GetToken(br);
                if (t == "trailer")
                {
                    // get dictionary
                    Dictionary<string, object> dct = GetObject(br) as Dictionary<string, object>;
                    // Each trailer that has /Root, /Encrypt or /ID overwrites the field with that
                    // value, or with null if the value is not of the expected type.
                    if (dct != null)
                    {
                        object o;
                        if (dct.TryGetValue("/Root", out o))
                        {
                            _catalog = o as PdfObject;
                        }
                        if (dct.TryGetValue("/Encrypt", out o))
                        {
                            _encrypt = o as PdfObject;
                        }
                        if (dct.TryGetValue("/ID", out o))
                        {
                            _ID = o as List<object>;
                        }

                        // jump to new offset, continue processing from there
                        if (dct.TryGetValue("/Prev", out o) && int.TryParse(o.ToString(), out startxref) && !_xrefOffsets.ContainsKey(startxref))
                        {
                            _xrefOffsets[startxref] = true;
                            _stream.Seek(startxref, SeekOrigin.Begin);
                            t = GetToken(br);
                            if (t != "xref")
                            {
                                Throw("invalid file format (broken xref chain)");
                            }
                            // This is the first subsection number of the older section, and it
                            // feeds the integer check below.
                            t = GetToken(br);
                        }
                    }
                }

                // get array start object ID
                int objID;
                if (!int.TryParse(t, out objID))
                    break;

                // number of table entries
                count = int.Parse(GetToken(br));

                // read table entries
                for (int n = 0; n < count; n++)
                {
                    int offset = int.Parse(GetToken(br));
                    int gen = int.Parse(GetToken(br));
                    string inuse = GetToken(br);
                    // Entries marked "f" are free and are skipped. An offset that is already set
                    // is kept, so the section startxref points to, which is read first, wins over
                    // older sections reached through /Prev.
                    if (inuse != "f")
                    {
                        PdfObject item;
                        if (!this.Objects.TryGetValue(objID + n, out item))
                        {
                            item = new PdfObject(this, objID + n, gen);
                            _objects.Add(objID + n, item);
                        }
                        if (item.Offset < 0)
                        {
                            item.Offset = offset;
                        }
                    }
                }
            }
        }
        // load an XRefObject
        private bool LoadXRefObject(int startxref, int xrefStreamID)
        {
            // Returns false for an offset already visited. The stream object is built outside
            // _objects and loaded directly from its offset.
            if (_xrefOffsets.ContainsKey(startxref))
                return false;
            _xrefOffsets[startxref] = true;

            PdfObject xrefObject = new PdfObject(this, xrefStreamID, 0);
            xrefObject.Offset = startxref;
            xrefObject.Load();
            if (xrefObject.GetString("/Type") != "/XRef")
                return false;

            // parse xref object
            List<object> index = xrefObject.GetList("/Index");
            // Without /Index, the single range [0, /Size] is used.
            if (index == null)
            {
                index = new List<object>();
                index.Add(0);
                index.Add(xrefObject.GetString("/Size"));
            }
            List<object> ws = xrefObject.GetList("/W");
            if (ws == null)
            {
                return false;
            }
            int[] arW = new int[ws.Count];
            for (int i = 0; i < arW.Length; i++)
                arW[i] = int.Parse(ws[i].ToString());

            List<int> objStreamIDs = new List<int>();
            // the encryption dictionary and the file ID, which the object streams' data need
            _encrypt = xrefObject.GetValue("/Encrypt") as PdfObject ?? _encrypt;
            _ID = xrefObject.GetList("/ID") ?? _ID;
            using (BinaryReader r = new BinaryReader(new MemoryStream(xrefObject.GetStreamData())))
            {
                // /Index holds pairs of first object number and count; a trailing odd element is
                // ignored.
                for (int i = 0; i < index.Count / 2; i++)
                {
                    int objID = int.Parse(index[i * 2].ToString());
                    int count = int.Parse(index[i * 2 + 1].ToString());

                    for (int j = 0; j < count; j++)
                    {
                        int[] data = new int[arW.Length];
                        // Each entry has one field per /W width, read as big-endian bytes. With W
                        // = [1 2 1], the bytes 01 00 1F 00 give type 1, offset 31 and generation
                        // 0.
                        for (int c = 0; c < arW.Length; c++)
                        {
                            for (int d = 0; d < arW[c]; d++)
                            {
                                data[c] = (data[c] << 8) + r.ReadByte();
                            }
                        }
                        // A first field of width 0 means every entry has type 1.
                        int type = arW[0] > 0 ? data[0] : 1;
                        switch (type)
                        {
                            case 0: // skip entry
                                break;

                            case 1: // data in file
                                {
                                    int offset = data[1];
                                    int generation = data[2];
                                    PdfObject item;
                                    if (!this.Objects.TryGetValue(objID + j, out item))
                                    {
                                        item = new PdfObject(this, objID + j, generation);
                                        this.Objects.Add(objID + j, item);
                                    }
                                    // As with xref tables, an offset already set is kept, so the
                                    // newest cross-reference stream takes precedence.
                                    if (item.Offset < 0)
                                    {
                                        item.Offset = offset;
                                    }
                                }
                                break;

                            case 2: // data in ObjStm
                                int stream = data[1];
                                // Type 2 entries only record which object stream holds them; each
                                // stream number is listed once and loaded after all entries are
                                // read.
                                if (!objStreamIDs.Contains(stream))
                                {
                                    objStreamIDs.Add(stream);
                                }
                                break;

                            default:
                                break;
                        }
                    }
                }
            }
            foreach (int stream in objStreamIDs)
            {
                if (!this.Objects.ContainsKey(stream))
                {
                    // An object stream that is not in the table stops the load with false; objects
                    // and streams handled before that point stay in place.
                    return false;
                }
                this.LoadObjStm(this.Objects[stream]);
            }

            string prevOffsetString = xrefObject.GetString("/Prev");
            if (prevOffsetString != null)
            {
                int offset = int.Parse(prevOffsetString);
                // Older cross-reference streams are followed recursively; their result is ignored.
                LoadXRefObject(offset, -1);
            }

            // get the catalog, if any
            PdfObject catalog = xrefObject.GetValue("/Root") as PdfObject;
            // This runs after the recursive /Prev call, so the newest stream's /Root is assigned
            // last and wins.
            if (catalog != null && catalog.GetString("/Type") == "/Catalog")
                _catalog = catalog;

            return true;
        }

        private void LoadObjStm(PdfObject objStm)
        {
            // /N is the number of objects in the stream, and /First is where the first object's
            // data starts, relative to the stream data.
            int first = objStm.GetInt("/First");
            int count = objStm.GetInt("/N");
            int offset = objStm.Offset;
            int gen = objStm.Generation;

            using (BinaryReader r = new BinaryReader(new MemoryStream(objStm.GetStreamData())))
            {
                int i = 0;
                List<int[]> list = new List<int[]>();
                // The header holds /N pairs of "object number, relative offset". A new number
                // opens a pair and the next token completes it, so "10 0 11 25" becomes [10, 0]
                // and [11, 25].
                while (i < count)
                {
                    int objId;
                    if (!int.TryParse(this.GetToken(r), out objId))
                    {
                        Throw("Error reading ObjStm.");
                    }
                    if (i < list.Count)
                    {
                        list[i][1] = objId;
                        i++;
                    }
                    else
                    {
                        list.Add(new int[] { objId, -1 });
                    }
                }
                for (i = 0; i < list.Count; i++)
                {
                    PdfObject item;
                    if (!this.Objects.TryGetValue(list[i][0], out item))
                    {
                        item = new PdfObject(this, list[i][0], gen);
                        this.Objects.Add(list[i][0], item);
                    }
                    if (item.Offset < 0)
                    {
                        // The offset is relative to the stream data, not the file: an object at 25
                        // with /First 40 gets 65.
                        item.Offset = list[i][1] + first;
                    }
                    item.Load(r, false);
                }
            }
            // The container stream is removed from the table once its objects have been loaded.
            this.Objects.Remove(objStm.ID);
        }
        private bool ScanObjects(BinaryReader br)
        {
            //To find all objects
            _stream.Position = 0;
            // Scans every byte for the letters "obj". The last three bytes are skipped because a
            // match needs three bytes.
            while (_stream.Position < _stream.Length - 3)
            {
                if (PdfParser.ReadChar(br) == 'o' && PdfParser.ReadChar(br) == 'b' && PdfParser.ReadChar(br) == 'j')
                {
                    long oldPosition = _stream.Position;

                    // Walks back from the 'o' while bytes are printable (32 or more). For "\n12 0
                    // obj", it stops on the '\n', and GetToken then skips it and reads "12" and
                    // "0".
                    for (_stream.Position -= 3; _stream.Position > 0 && PdfParser.PeekChar(br) >= 32; _stream.Position--) ;

                    int pos = (int)_stream.Position;

                    string tokenValue = GetToken(br);

                     // "endobj" also contains "obj". Its token is consumed, so scanning resumes
                     // just after it.
                     if(tokenValue == "endobj")
                        continue;

                    string tokenGen = GetToken(br);
                    int id;
                    int gen;
                    if (int.TryParse(tokenValue, out id) && int.TryParse(tokenGen, out gen))
                    {
                        PdfObject item = new PdfObject(this, id, gen);
                        item.Offset = pos;
                        // A later definition of the same number replaces the earlier one, so the
                        // last occurrence in the file wins.
                        this.Objects[id] = item;
                    }
                    _stream.Position = oldPosition; // take up the parsing
                }

            }

            // Find all objects in stream and add to list
            List<PdfObject> objs = new List<PdfObject>();
            // Takes a snapshot because loading object streams below adds entries, and adding to a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (PdfObject po in this.Objects.Values)
            {
                objs.Add(po);
            }

            // load object streams            
            foreach (PdfObject po in objs)
            {
                if (po.GetString("/Type") == "/ObjStm")
                {
                    int count = po.GetInt("/N");
                    int first = po.GetInt("/First");
                    byte[] data = po.GetStreamData();
                    MemoryStream ms = new MemoryStream(data);
                    BinaryReader tbr = new BinaryReader(ms);

                    for (int i = 0; i < count; i++)
                    {
                        // Reads each "object number, offset" pair of the header in turn, loading
                        // each object before reading the next pair. Objects first seen here get
                        // generation 0.
                        int objID = int.Parse(GetToken(tbr));                        
                        int offset = int.Parse(GetToken(tbr));

                        PdfObject item;
                        if (!this.Objects.TryGetValue(objID, out item))
                        {
                            item = new PdfObject(this, objID, 0);
                            this.Objects[objID] = item;
                        }
                        if (item.Offset < 0)
                            item.Offset = first + offset;
                        item.Load(tbr, false);
                    }
                }
            }

            //find catalog
            foreach (PdfObject po in this.Objects.Values)
            {
                // The first object found in dictionary order whose /Type is /Catalog becomes the
                // catalog.
                if (po.GetString("/Type") == "/Catalog")
                {
                    this._catalog = po;
                    break;
                }
            }
            return true;
        }

        // parse the pages collection
        // also get MediaBox (needed for page size), starting at the top (they are inherited)
        private void GetPages(PdfObject pages, List<object> mediaBox)
        {
            // Starts each walk with an empty visited set, keyed by object number.
            GetPages(pages, mediaBox, new Dictionary<int, bool>());
        }
        private void GetPages(PdfObject pages, List<object> mediaBox, Dictionary<int, bool> visited)
        {
            // A node that was already visited is skipped, so cyclic or repeated /Kids entries
            // neither loop nor add duplicate pages.
            if (visited.ContainsKey(pages.ID))
                return;
            visited[pages.ID] = true;

            // /Type values other than /Page and /Pages are ignored.
            switch (pages.GetValue("/Type").ToString())
            {
                case "/Page":
                    // The page gets the nearest inherited MediaBox and its zero-based index, which
                    // equals the list count before it is added.
                    _pages.Add(new PdfPage(pages, mediaBox, _pages.Count));
                    break;

                case "/Pages":
                    var mb = pages.GetList("/MediaBox");
                    // A node's own /MediaBox replaces the inherited one only for its subtree,
                    // because mediaBox is a local parameter. With [0 0 612 792] on the root and
                    // none below, every page gets the root's box.
                    if (mb != null)
                        mediaBox = mb;
                    var kids = pages.GetList("/Kids");
                    if (kids != null)
                    {
                        // Each kid is cast to PdfObject, so a kid that is not a reference throws
                        // InvalidCastException.
                        foreach (PdfObject child in kids)
                        {
                            GetPages(child, mediaBox, visited);
                        }
                    }
                    break;
            }
        }

        #endregion
    }

    //----------------------------------------------------------------
    internal class PdfParserException : Exception
    {
        /// <summary>
        /// Carries only a message; Throw is where this file raises it.
        /// </summary>
        public PdfParserException(string message)
            : base(message)
        {
        }
    }
}
