/*
 * Represents one indirect PDF object that sits at a byte offset in the parser's document stream
 * and is parsed on first access to Content or GetStreamData. Load seeks to Offset, reads the
 * optional header, the body and an optional stream section, then puts the stream position back.
 * GetStreamData decrypts the raw stream bytes with a per-object RC4 or AES key built from the
 * parser's /Encrypt dictionary and file ID. It then runs the /Filter chain through Decode, which
 * can pass flate and LZW output on to DecodePredictor. The typed getters read the dictionary and
 * follow one level of indirect reference through Dereference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Media;
using C1.C1Zip;

#pragma warning disable 618

namespace C1.Silverlight.PdfViewer
{
    internal class PdfObject
    {
        private PdfParser _parser;
        /// <summary>
        /// Holds whatever Parser.GetObject returned for the body; while it is null, each access
        /// calls Load again, so a read that failed is retried on the next access.
        /// </summary>
        private object _content;
        /// <summary>
        /// Raw bytes after the stream keyword, still encrypted and filtered; GetStreamData leaves
        /// this array unchanged, but with no encryption and no filter it returns this same array.
        /// </summary>
        internal byte[] _streamData;

        internal ImageSource ImageSource;
        /// <summary>
        /// GetResource uses this as the next level to search when the object has no /Parent, so a
        /// lookup can carry on into a page's resources.
        /// </summary>
        internal PdfObject PageParentForXObject;

        #region ** initialization

        /// <summary>
        /// Offset starts at -1, which makes Load do nothing until the parser assigns a real file
        /// position; until then Content is only what the setter stored.
        /// </summary>
        internal PdfObject(PdfParser parser, int id, int generation)
        {
            _parser = parser;
            this.ID = id;
            this.Generation = generation;
            this.Offset = -1;
        }

        #endregion

        #region ** object model

        public int ID
        {
            get;
            set;
        }
        public int Generation
        {
            get;
            set;
        }
        public int Offset
        {
            get;
            set;
        }
        /// <summary>
        /// Reading calls Load, which returns at once when _content is already set; a value assigned
        /// here first therefore means the file is never parsed for this object.
        /// </summary>
        public object Content
        {
            get
            {
                Load();
                return _content;
            }
            set
            {
                _content = value;
            }
        }
        /// <summary>
        /// Null when the content is not a dictionary, including when loading failed and left the
        /// content null.
        /// </summary>
        public Dictionary<string, object> Dictionary 
        { 
            get
            {
                return this.Content as Dictionary<string, object>;
            }
        }

        /// <summary>
        /// Returns null when there is no dictionary or the key is absent; the value is returned as
        /// stored, so it may still be an indirect PdfObject reference.
        /// </summary>
        public object GetValue(string key)
        {
            object value = null;
            var d = this.Dictionary;
            if (d != null)
            {
                d.TryGetValue(key, out value);
            }
            return value;
        }
        public PdfObject GetPdfObject(string key)
        {
            return GetValue(key) as PdfObject;
        }
        public Dictionary<string, object> GetDictionary(string key)
        {
            var obj = GetValue(key);
            return AsDict(obj);
        }
        /// <summary>
        /// Walks upward: looks for the key in this object's /Resources, and if it is not there
        /// moves to /Parent, or to PageParentForXObject when /Parent is absent. The first level
        /// whose /Resources contains the key decides the result, and if that value is not a
        /// dictionary the result is null. For example, a resource category missing on a page but
        /// present on its parent node is found one step up.
        /// </summary>
        public Dictionary<string, object> GetResource(string key)
        {
            var o = this;
            while (true)
            {
                var res = o.GetDictionary("/Resources");
                object value;
                if (res != null && res.TryGetValue(key, out value))
                {
                    return AsDict(value);
                }
                var parent = o.GetPdfObject("/Parent") ?? o.PageParentForXObject;
                if (parent == null) break;
                o = parent;
            }
            return null;
        }

        public List<object> GetList(string key)
        {
            var obj = GetValue(key);
            return AsList(obj);
        }

        internal static List<object> AsList(object obj)
        {
            return Dereference(obj) as List<object>;
        }
        /// <summary>
        /// Resolves only one level: a PdfObject is replaced by its Content, loading it if needed;
        /// any other value, null included, passes through unchanged.
        /// </summary>
        internal static object Dereference(object obj)
        {
            var pd = obj as PdfObject;
            if (pd == null) return obj;
            return pd.Content;
        }
        internal static Dictionary<string, object> AsDict(object obj)
        {
            return Dereference(obj) as Dictionary<string, object>;
        }

        /// <summary>
        /// Byte strings are turned into text through PdfEncoding and plain strings are taken as
        /// they are; any other type reaches UnquoteString as null.
        /// </summary>
        public string GetString(string key)
        {
            var result = Dereference( GetValue(key));
            string s = (result is byte[])
                ? PdfEncoding.GetString((byte[])result)
                : result as string; 
            
            return PdfParser.UnquoteString(s);
        }
        /// <summary>
        /// int.Parse throws for text that is not an integer, so there is no fallback value for
        /// absent or non-numeric entries.
        /// </summary>
        public int GetInt(string key)
        {
            var s = GetString(key);
            return int.Parse(s);
        }

        #endregion

        #region ** RC4 and AES decoding

        /// <summary>
        /// RC4 applied in place. The first loop fills the state with 0..255 and repeats the key
        /// cyclically to 256 bytes, and the second permutes the state with that key. The third
        /// produces one keystream byte per input byte and XORs it in. Since XOR undoes itself, the
        /// same call encrypts and decrypts; the key must be non-empty because its length is used as
        /// a modulus.
        /// </summary>
        private void RC4(ref byte[] bytes, byte[] key)
        {
            byte[] S = new byte[256];
            byte[] k = new byte[256];
            byte temp;
            int i, j;

            for (i = 0; i < 256; i++)
            {
                S[i] = (byte)i;
                k[i] = key[i % key.GetLength(0)];
            }

            j = 0;
            for (i = 0; i < 256; i++)
            {
                j = (j + S[i] + k[i]) % 256;
                temp = S[i];
                S[i] = S[j];
                S[j] = temp;
            }

            i = j = 0;
            for (int x = 0; x < bytes.GetLength(0); x++)
            {
                i = (i + 1) % 256;
                j = (j + S[i]) % 256;
                temp = S[i];
                S[i] = S[j];
                S[j] = temp;
                int t = (S[i] + S[j]) % 256;
                bytes[x] = (byte)(bytes[x] ^ S[t]);
            }
        }

        /// <summary>
        /// Returns the stream bytes decrypted and with filters undone; missing or empty stream data
        /// gives an empty array.
        /// </summary>
        public byte[] GetStreamData()
        {
            Load();

            var bytes = _streamData;
            if (bytes == null || bytes.Length == 0)
            {
                return new byte[0];
            }

            // Cross-reference streams are read without decryption; every other stream goes through
            // key derivation when the parser has an /Encrypt dictionary.
            if (_parser._encrypt != null && GetString("/Type") != "/XRef")
            {
                var md5 = new MD5Managed();

                // Collects the input of the first MD5: the 32-byte padding table, the /O entry, /P
                // as four bytes with the low byte first, and the first file ID string when there
                // is one.
                List<byte> data = new List<byte>();

                int V = _parser._encrypt.GetInt("/V");
                int P = _parser._encrypt.GetInt("/P");
                var O = (byte[])_parser._encrypt.GetValue("/O");

                // Key length in bits: 40 for /V 1 or when /Length is absent, otherwise /Length;
                // /Length 128 gives n = 16 key bytes below, and 40 gives n = 5.
                int Length = (V == 1 || _parser._encrypt.GetValue("/Length") == null) ? 40 : _parser._encrypt.GetInt("/Length");

                var padding = new byte[] { 0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08, 0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A };

                foreach (var b in padding) { data.Add(b); }
                foreach (var b in O) { data.Add(b); }
                // P is written low byte first; for example P = -4 (0xFFFFFFFC) adds FC FF FF FF.
                data.Add((byte)P);
                data.Add((byte)(P >> 8));
                data.Add((byte)(P >> 16));
                data.Add((byte)(P >> 24));

                if (_parser._ID != null && _parser._ID.Count > 0)
                {
                    foreach (var b in (byte[])_parser._ID[0]) { data.Add(b); }
                }

                md5.ComputeHash(data.ToArray());

                var hash = md5.Hash;

                // For /R 3 and above the digest is hashed again 50 times, each pass hashing only
                // the first n bytes of the previous digest, at most all 16.
                if (_parser._encrypt.GetInt("/R") >= 3)
                {
                    for (int i = 0; i < 50; i++)
                    {
                        md5.Initialize();
                        hash = md5.ComputeHash(hash, 0, Math.Min(Length / 8, hash.Length));
                    }
                }

                var n = Length / 8;

                md5.Initialize();

                md5.TransformBlock(hash, 0, n, null, 0);

                // The restarted digest receives the first n file-key bytes, then this object's
                // number as three bytes and its generation as two bytes, low byte first; object 12
                // with generation 0 adds 0C 00 00 00 00.
                var m = new byte[] { (byte)ID, (byte)(ID >> 8), (byte)(ID >> 16), (byte)Generation, (byte)(Generation >> 8) };

                md5.TransformBlock(m, 0, m.Length, null, 0);


                // /V 4 selects AES: four fixed bytes are appended before the digest is finished,
                // and the whole 16-byte MD5 result becomes the 128-bit AES key.
                if (V == 4)
                {
                    var s = new byte[] { 0x73, 0x41, 0x6C, 0x54 };

                    md5.TransformFinalBlock(s, 0, s.Length);

                    var aes = new AesManaged();

                    aes.Key = md5.Hash;
                    // The first block of the stream, 16 bytes for AES's 128-bit block size, is the
                    // IV, and only the bytes after it are decrypted; TransformFinalBlock also
                    // strips the padding under AesManaged's default PKCS7 mode.
                    aes.IV = bytes.Take(aes.BlockSize / 8).ToArray();

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        bytes = decryptor.TransformFinalBlock(
                            bytes,
                            aes.BlockSize / 8,
                            bytes.Length - aes.BlockSize / 8
                            );
                    }
                }
                else
                {
                    // Finishing with an empty block closes the digest without adding input, so the
                    // RC4 key depends only on the bytes fed above.
                    md5.TransformFinalBlock(m, 0, 0);

                    hash = md5.Hash;

                    // RC4 key length is n + 5 capped at 16: a 40-bit file key gives 10 bytes, and
                    // a 128-bit one gives 16.
                    var key = new byte[Math.Min(n + 5, 16)];

                    Array.Copy(hash, 0, key, 0, key.Length);

                    // RC4 works in place, so cloning keeps _streamData encrypted and lets every
                    // later call start from the original bytes.
                    bytes = (byte[])bytes.Clone();
                    RC4(ref bytes, key);
                }
            }

            // /DP is used when /DecodeParms is absent.
            object decodeParms = GetValue("/DecodeParms") ?? GetValue("/DP");
            string filter = GetString("/Filter");

            // A single filter name is applied with the parameter dictionary. Otherwise /Filter is
            // read as an array and each filter runs in order, using the parameter entry at the
            // same index when /DecodeParms is an array.
            if (filter != null)
            {
                bytes = Decode(filter, Dereference(decodeParms) as Dictionary<string, object>, bytes);
            }
            else
            {
                var filters = GetList("/Filter");
                if (filters != null)
                {
                    var parms = AsList(decodeParms);
                    if (parms == null)
                    {
                        for (int i = 0; i < filters.Count; i++)
                        {
                            bytes = Decode(filters[i] as string, null, bytes);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < filters.Count; i++)
                        {
                            bytes = Decode(filters[i] as string, Dereference(parms[i]) as Dictionary<string, object>, bytes);
                        }
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// Filter names not handled here leave the data unchanged. Flate and LZW output goes
        /// through DecodePredictor when parameters are given, while ASCII85 and CCITT output does
        /// not.
        /// </summary>
        private byte[] Decode(string filter, Dictionary<string, object> decodeParms, byte[] data)
        {
            if (filter == "/FlateDecode")
            {
                // The first two bytes, the zlib header in front of the deflate data, are skipped;
                // input shorter than two bytes makes the MemoryStream constructor throw.
                using (var ms = new MemoryStream(data, 2, data.Length - 2))
                using (var stream = new C1ZStreamReader(ms, false, false))
                using (var ms2 = new MemoryStream())
                {
                    Util.CopyTo(stream, ms2);
                    data = ms2.ToArray();
                }
                if (decodeParms != null)
                {
                    data = DecodePredictor(data, decodeParms);
                }
            }
            // A separate if rather than else-if; the filter names differ, so at most one branch
            // runs per call.
            if (filter == "/LZWDecode")
            {
                var ms = new MemoryStream();
                var codec = new LZWDecoder();
                codec.Decode(data, ms);
                data = ms.ToArray();
                if (decodeParms != null)
                {
                    data = DecodePredictor(data, decodeParms);
                }
            }
            else if (filter == "/ASCII85Decode")
            {
                data = ASCII85Decode(new MemoryStream(data));
            }
            else if (filter == "/CCITTFaxDecode")
            {
                // Image size comes from this object's own /Width and /Height, not from the decode
                // parameters.
                int width = GetInt("/Width");
                int height = GetInt("/Height");

                // K defaults to 0 and both flags to false; an entry that fails to parse also
                // yields 0 or false.
                int K = 0;
                bool blackIs1 = false;
                bool EncodedByteAlign = false;

                object o;
                if (decodeParms != null)
                {
                    if (decodeParms.TryGetValue("/K", out o))
                    {
                        int.TryParse(o.ToString(), out K);
                    }
                    if (decodeParms.TryGetValue("/BlackIs1", out o))
                    {
                        bool.TryParse(o.ToString(), out blackIs1);

                    }
                    if (decodeParms.TryGetValue("/EncodedByteAlign", out o))
                    {
                        bool.TryParse(o.ToString(), out EncodedByteAlign);
                    }
                }

                // One bit per pixel with each row padded to whole bytes: width 10 and height 3
                // give 2 × 3 = 6 bytes; checked arithmetic throws on overflow instead of
                // allocating a wrong size.
                byte[] img = new byte[checked(((width + 7) / 8) * height)];

                TIFFFaxDecompressor decoder = new TIFFFaxDecompressor();
                // K >= 0 uses TIFFFaxDecompressor, with option bit 1 when K > 0 and bit 4 for
                // byte-aligned rows. If the first pass reports failures, a second pass runs into a
                // fresh buffer with the second SetOptions argument changed from 3 to 2. Its result
                // is kept only when it reports fewer failures.
                if (K >= 0)
                {
                    int options = K > 0 ? 1 : 0;
                    options |= EncodedByteAlign ? 4 : 0;

                    decoder.SetOptions(1, 3, options, 0);
                    decoder.DecodeRaw(img, data, width, height);
                    if (decoder.fails > 0)
                    {
                        var img2 = new byte[checked(((width + 7) / 8) * height)];
                        int fails = decoder.fails;
                        decoder.SetOptions(1, 2, options, 0);
                        decoder.DecodeRaw(img2, data, width, height);
                        if (decoder.fails < fails)
                        {
                            img = img2;
                        }
                    }
                }
                else
                {
                    // Negative K decodes all rows through TIFFFaxDecoder.DecodeT6 instead.
                    var dec = new TIFFFaxDecoder(1, width, height);
                    dec.DecodeT6(img, data, 0, height, 0L);
                }

                // Unless /BlackIs1 parsed as true, every bit of the image is inverted, for example
                // 0x0F becomes 0xF0.
                if (!blackIs1)
                {
                    var len = img.Length;
                    for (int i = 0; i < len; i++)
                    {
                        img[i] ^= 0xFF;
                    }
                }

                data = img;
            }
            return data;
        }
        #endregion

        #region ** ASCII85

        /// <summary>
        /// Reads base-85 digits from '!' to 'u' in groups of five, and each full group gives four
        /// bytes, high byte first. Reading stops at end of input or at the first '~', and NUL and
        /// whitespace bytes are skipped. A 'z' at a group boundary stands for four zero bytes; any
        /// other character outside the digit range throws ArgumentException.
        /// </summary>
        public static byte[] ASCII85Decode(Stream inp)
        {
            var outp = new MemoryStream();

            var pos = 0;
            var t = new int[5];

            while (true)
            {
                var c = inp.ReadByte();
                if (c == -1 || c == '~') break;
                if (c == 0) continue;
                if (char.IsWhiteSpace((char)c)) continue;

                if (c == 'z' && pos == 0)
                {
                    outp.WriteByte(0);
                    outp.WriteByte(0);
                    outp.WriteByte(0);
                    outp.WriteByte(0);
                    continue;
                }

                if (c < '!' || c > 'u') throw new ArgumentException("Illegal character in ASCII85decode");

                // t holds the digit values 0..84 of the group being read, and pos counts them.
                t[pos] = c - '!';
                pos++;

                if (pos == 5)
                {
                    pos = 0;
                    // r can exceed int.MaxValue; in the default unchecked context it wraps, and
                    // the four shifted bytes still carry the full 32-bit value. For example
                    // "!!!!#" gives r = 2 and writes 00 00 00 02.
                    int r = 0;

                    for (int s = 0; s < 5; s++)
                    {
                        r = r * 85 + t[s];
                    }

                    outp.WriteByte((byte)(r >> 24));
                    outp.WriteByte((byte)(r >> 16));
                    outp.WriteByte((byte)(r >> 8));
                    outp.WriteByte((byte)r);
                }
            }

            // A final partial group of pos digits yields pos - 1 bytes, with fixed terms added
            // below in place of the missing digits; a single leftover digit (pos == 1) writes
            // nothing.
            int x = 0;

            if (pos == 2)
            {
                x = t[0] * 85 * 85 * 85 * 85 + t[1] * 85 * 85 * 85 + 85 * 85 * 85 + 85 * 85 + 85;
                outp.WriteByte((byte)(x >> 24));
            }
            else if (pos == 3)
            {
                x = t[0] * 85 * 85 * 85 * 85 + t[1] * 85 * 85 * 85 + t[2] * 85 * 85 + 85 * 85 + 85;
                outp.WriteByte((byte)(x >> 24));
                outp.WriteByte((byte)(x >> 16));
            }
            else if (pos == 4)
            {
                x = t[0] * 85 * 85 * 85 * 85 + t[1] * 85 * 85 * 85 + t[2] * 85 * 85 + t[3] * 85 + 85;
                outp.WriteByte((byte)(x >> 24));
                outp.WriteByte((byte)(x >> 16));
                outp.WriteByte((byte)(x >> 8));
            }

            return outp.ToArray();
        }
        #endregion

        #region ** loader

        internal PdfParser Parser 
        { 
            get
            {
                return _parser;
            } 
        }

        /// <summary>
        /// Reads through the parser's shared document stream; the overload below puts the position
        /// back afterwards, so a reader in the middle of that stream is not disturbed.
        /// </summary>
        internal void Load()
        {
            var br = new BinaryReader(Parser.DocumentStream);
            Load(br, true);
        }

        /// <summary>
        /// readHeader means Offset points at an "id gen obj" header, which is checked here and must
        /// be closed by "endobj"; without it, parsing starts straight at the body.
        /// </summary>
        internal void Load(BinaryReader br, bool readHeader)
        {
            // Already parsed, or no file position known: there is nothing to read.
            if (_content != null) return;
            if (Offset < 0) return;

            var stream = br.BaseStream;
            long offset = stream.Position;
            stream.Seek(Offset, SeekOrigin.Begin);
            try
            {
                int id, generation;
                string token;
                if (readHeader)
                {
                    id = int.Parse(Parser.GetToken(br));
                    generation = int.Parse(Parser.GetToken(br));

                    token = Parser.GetToken(br);
                    // A stored ID or Generation of -1 accepts whatever the header says; otherwise
                    // a mismatch or a missing "obj" keyword is reported through PdfParser.Throw.
                    if ((ID > -1 && id != ID)
                        || (Generation > -1 && generation != Generation)
                        || token != "obj")
                    {
                        PdfParser.Throw("inconsistent object id/generation info");
                    }

                    this.ID = id;
                    this.Generation = generation;
                }

                // The body is parsed before the stream check because GetStream is given the
                // dictionary produced here.
                _content = Parser.GetObject(br);

                // stream content
                token = Parser.GetToken(br);
                if (token == "stream")
                {
                    // stream Length info is set to Dictionary
                    var dict = Dictionary;
                    _streamData = Parser.GetStream(br, dict);
                    token = Parser.GetToken(br);
                }

                if (readHeader && token != "endobj")
                {
                    PdfParser.Throw("missing 'endobj' token");
                }
            }
            catch (PdfParserException)
            {
            }
            catch (ArgumentNullException)
            {
            }
            finally
            {
                // Runs after success and after the caught parser and null-argument errors alike;
                // in the error cases _content may still be null, so the next access tries again.
                stream.Seek(offset, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// A stateful RC4 cipher: Prepare4Key resets the state from a key, and each Encrypt4 call
        /// continues the keystream where the previous call stopped. Data must therefore be
        /// processed in order, and a fresh Prepare4Key call is needed to start over. Decrypt4 is
        /// the same operation returning a new array.
        /// </summary>
        internal class RC4Encryption
        {
            private int _x;
            private int _y;
            byte[] _state = new byte[256];

            public RC4Encryption()
            {
            }

            public void Prepare4Key(byte[] key)
            {
                Prepare4Key(key, 0, key.Length);
            }

            /// <summary>
            /// The key bytes from off to off + len - 1 repeat cyclically during the permutation, so
            /// len must be positive; masking with byte.MaxValue keeps j in 0..255, as % 256 would
            /// for these non-negative sums.
            /// </summary>
            public void Prepare4Key(byte[] key, int off, int len)
            {
                int keyIndex = 0;
                int j = 0;
                for (int i = 0; i < 256; ++i)
                {
                    this._state[i] = (byte)i;
                }
                this._x = this._y = 0;
                {
                    for (int i = 0; i < 256; ++i)
                    {
                        j = (key[keyIndex + off] + this._state[i] + j) & byte.MaxValue;
                        byte swap = this._state[i];
                        this._state[i] = this._state[j];
                        this._state[j] = swap;
                        keyIndex = (keyIndex + 1) % len;
                    }
                }
            }

            /// <summary>
            /// XORs dataIn from off to off + len - 1 with keystream bytes into dataOut starting at
            /// offOut; input and output may be one array at one offset, as the overloads below use
            /// it.
            /// </summary>
            public void Encrypt4(byte[] dataIn, int off, int len, byte[] dataOut, int offOut)
            {
                int end = len + off;
                for (int index = off; index < end; ++index)
                {
                    // + binds tighter than &, so this is (_x + 1) & 255, and the same holds for _y
                    // on the next line.
                    this._x = this._x + 1 & byte.MaxValue;
                    this._y = this._state[this._x] + this._y & byte.MaxValue;
                    byte swap = this._state[this._x];
                    this._state[this._x] = this._state[this._y];
                    this._state[this._y] = swap;
                    dataOut[index - off + offOut] = (byte)(dataIn[index] ^ this._state[this._state[this._x] + this._state[this._y] & byte.MaxValue]);
                }
            }

            public void Encrypt4(byte[] data, int off, int len)
            {
                this.Encrypt4(data, off, len, data, off);
            }

            public void Encrypt4(byte[] dataIn, byte[] dataOut)
            {
                this.Encrypt4(dataIn, 0, dataIn.Length, dataOut, 0);
            }

            public void Encrypt4(byte[] data)
            {
                this.Encrypt4(data, 0, data.Length, data, 0);
            }

            /// <summary>
            /// Returns a new array and leaves data unchanged.
            /// </summary>
            public byte[] Decrypt4(byte[] data)
            {
                using (var stream = new MemoryStream())
                {
                    byte[] outData = new byte[data.Length];
                    Encrypt4(data, 0, data.Length, outData, 0);
                    if (outData != null)
                    {
                        stream.Write(outData, 0, outData.Length);
                    }
                    return stream.ToArray();
                }
            }
        }

        #endregion

        #region ** predictor

        /// <summary>
        /// Undoes /Predictor encoding; without a parseable /Predictor the data comes back as is,
        /// and /Columns, /Colors and /BitsPerComponent default to 1, 1 and 8. Predictor 2 is undone
        /// in place and any value below 10 then returns. Values of 10 and above are read as rows of
        /// bytes, each preceded by a filter-type byte.
        /// </summary>
        internal static byte[] DecodePredictor(byte[] data, Dictionary<string, object> decodeParameters)
        {
            object tmp;
            if (!decodeParameters.TryGetValue("/Predictor", out tmp))
            {
                return data;
            }
            int pred;
            if (!int.TryParse(tmp.ToString(), out pred))
            {
                return data;
            }

            int columns = 1;
            if (decodeParameters.TryGetValue("/Columns", out tmp))
            {
                int.TryParse(tmp.ToString(), out columns);
            }

            int colors = 1;
            if (decodeParameters.TryGetValue("/Colors", out tmp))
            {
                int.TryParse(tmp.ToString(), out colors);
            }

            int bpc = 8;
            if (decodeParameters.TryGetValue("/BitsPerComponent", out tmp))
            {
                int.TryParse(tmp.ToString(), out bpc);
            }

            // PNG predictors: http://www.w3.org/TR/PNG-Filters.html

            if (pred == 2)
            {
                // TIFF Predictor 2 - RGB rows
                var rows = data.Length / (columns * colors);
                for (var i = 0; i < rows; i++)
                {
                    // Within each row of columns * colors bytes, every byte after the first pixel
                    // gets the byte one pixel to its left added, and k starts at the second pixel
                    // of row i. With colors 3 and columns 2, row 0 covers bytes 0..5 and bytes
                    // 3..5 get bytes 0..2 added; a trailing partial row is left untouched.
                    var k = colors * (i * columns + 1);
                    for (var j = colors; j < columns * colors; j++)
                    {
                        data[k] += data[k - colors];
                        k++;
                    }
                }
            }

            if (pred < 10)
            {
                return data;
            }

            // bpp is bytes per pixel rounded up and size is the row length in bytes: colors 3, bpc
            // 8 and columns 100 give bpp 3 and size 300.
            int bpp = (colors * bpc + 7) / 8;
            int size = checked((colors * columns * bpc + 7) / 8);

            byte[] currRow = new byte[size];
            // prevRow starts as zeros, which serves as the row above the first row for the Up,
            // Average and Paeth filters.
            byte[] prevRow = new byte[size];

            using (var stream = new MemoryStream(data))
            {
                using (var reader = new BinaryReader(stream))
                {
                    using (var ms = new MemoryStream())
                    {
                        for (; ; )
                        {

                            var filterMethod = 0;
                            try
                            {
                                // Decoding ends when input runs out before a filter byte or in the
                                // middle of a row; a partly read last row is dropped, and any read
                                // error also returns the rows finished so far.
                                if (reader.PeekChar() < 0)
                                {
                                    return ms.ToArray();
                                }

                                filterMethod = reader.ReadByte();

                                for (var i = 0; i < size; )
                                {

                                    var available = reader.Read(currRow, i, size - i);
                                    if (available <= 0)
                                    {
                                        return ms.ToArray();
                                    }
                                    i += available;
                                }
                            }
                            catch
                            {
                                return ms.ToArray();
                            }

                            switch (filterMethod)
                            {
                                case 0: // PNG_FILTER_NONE
                                    break;
                                // Each byte adds the byte one pixel to its left: with bpp 3, a row
                                // of 10 20 30 5 5 5 becomes 10 20 30 15 25 35.
                                case 1: // PNG_FILTER_SUB 
                                    for (var i = bpp; i < size; i++)
                                    {
                                        currRow[i] += currRow[i - bpp];
                                    }
                                    break;
                                case 2: // PNG_FILTER_UP
                                    for (var i = 0; i < size; i++)
                                    {
                                        currRow[i] += prevRow[i];
                                    }
                                    break;
                                case 3: // PNG_FILTER_AVERAGE
                                    // The first pixel has no left neighbour, so only half of the
                                    // byte above is added.
                                    for (var i = 0; i < bpp; i++)
                                    {
                                        currRow[i] += (byte)(prevRow[i] / 2);
                                    }
                                    for (var i = bpp; i < size; i++)
                                    {
                                        currRow[i] += (byte)(((currRow[i - bpp] & 0xff) + (prevRow[i] & 0xff)) / 2);
                                    }
                                    break;
                                case 4: // PNG_FILTER_PAETH
                                    // For the first pixel the left and upper-left values count as
                                    // 0, and Paeth then picks the byte above, so that byte is
                                    // added directly.
                                    for (var i = 0; i < bpp; i++)
                                    {
                                        currRow[i] += prevRow[i];
                                    }

                                    for (var i = bpp; i < size; i++)
                                    {
                                        int a = currRow[i - bpp] & 0xff;
                                        int b = prevRow[i] & 0xff;
                                        int c = prevRow[i - bpp] & 0xff;

                                        int p = a + b - c;
                                        int pA = Math.Abs(p - a);
                                        int pB = Math.Abs(p - b);
                                        int pC = Math.Abs(p - c);

                                        // Ties go to the left byte, then to the one above, then to
                                        // the upper-left. With a = 10, b = 20 and c = 15, p = 15
                                        // and the distances are 5, 5 and 0, so 15 is added.
                                        currRow[i] += (byte)((pA <= pB && pA <= pC) ? a : (pB <= pC) ? b : c);
                                    }
                                    break;
                                default:
                                    // An unknown filter type stops decoding and returns the whole
                                    // input unchanged, so rows already written are discarded.
                                    return data;
                            }

                            ms.Write(currRow, 0, currRow.Length);

                            // Swapping makes the row just written the previous row without
                            // copying, and the old previous buffer is overwritten by the next
                            // read.
                            var swap = prevRow; prevRow = currRow; currRow = swap;
                        }
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Base for types that present one PdfObject; Parser comes from that object and is null until
    /// PdfObject is set.
    /// </summary>
    internal abstract class PdfObjectWrapper
    {
        public PdfParser Parser
        {
            get
            {
                if (this.PdfObject != null)
                {
                    return this.PdfObject.Parser;
                }
                return null;
            }
        }

        internal PdfObject PdfObject
        {
            get;
            set;
        }
    }
}
