/*
 * Builds PDF files for tests from object text. Callers reserve or add objects, whose ids are
 * 1-based positions in _objs, and then pick a layout: Save writes a classic cross-reference table,
 * SaveWithBrokenStartXref the same with a wrong startxref, and SaveWithXrefStream packs plain
 * objects into a compressed object stream indexed by a cross-reference stream. AppendUpdate adds
 * an incremental update to bytes already saved. When Encrypt is set, MakeEncryption derives the
 * standard security handler's /O, /U and file key, and EncryptData encrypts each stream's data
 * with a per-object key, while object bodies are written as given. The static encoders produce
 * filter input for tests: Flate, PNG and TIFF predictors, LZW, ASCII85 and CCITT fax codes, the
 * bit-level ones writing through BitWriter.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace C1.Silverlight.PdfViewer.Tests;

/// <summary>Encryption algorithm used by the standard security handler.</summary>
public enum EncryptionKind { Rc4_40, Rc4_128, Aes128 }

/// <summary>Standard security handler settings (empty user and owner passwords).</summary>
public class Encryption
{
    /// <summary>
    /// Rc4_40 gives revision 2 with a 5-byte key; the other two give revisions 3 and 4 with 16-byte
    /// keys.
    /// </summary>
    public EncryptionKind Kind;
    /// <summary>
    /// Written as /P and mixed into the file key as four little-endian bytes.
    /// </summary>
    public int P = -4;
}

/// <summary>Minimal PDF writer that builds test documents from object text.</summary>
public class PdfWriter
{
    /// <summary>
    /// A stream when Data is set, in which case Dict holds its dictionary without /Length;
    /// otherwise Body is the whole object text.
    /// </summary>
    private sealed class Obj
    {
        public string? Body;
        public string? Dict;
        public byte[]? Data;
        public bool IsStream => Data != null;
    }

    /// <summary>
    /// Index id - 1 holds object id; null marks a reserved id not yet set, which Get rejects at
    /// save time.
    /// </summary>
    private readonly List<Obj?> _objs = new();

    /// <summary>Extra trailer entries, e.g. "/Info 5 0 R".</summary>
    public string Trailer = "";

    /// <summary>Encryption settings; null = none.</summary>
    public Encryption? Encrypt;

    /// <summary>
    /// MakeEncryption uses these bytes as the padded empty password and as input to the /O and /U
    /// values.
    /// </summary>
    private static readonly byte[] Pad =
    {
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    };

    /// <summary>Adds a non-stream object and returns its id.</summary>
    public int Add(string body) { int id = Reserve(); Set(id, body); return id; }

    /// <summary>Adds a stream object (dict without /Length) and returns its id.</summary>
    public int AddStream(string dict, byte[] data) { int id = Reserve(); SetStream(id, dict, data); return id; }

    /// <summary>Adds a stream object whose data is given as Latin-1 text.</summary>
    public int AddStream(string dict, string data) => AddStream(dict, Latin1(data));

    /// <summary>Reserves an object id to be filled later.</summary>
    public int Reserve() { _objs.Add(null); return _objs.Count; }

    /// <summary>Sets the body of a (reserved) non-stream object.</summary>
    public void Set(int id, string body) => _objs[id - 1] = new Obj { Body = body };

    /// <summary>Sets the dictionary and data of a (reserved) stream object.</summary>
    public void SetStream(int id, string dict, byte[] data) => _objs[id - 1] = new Obj { Dict = dict, Data = data };

    /// <summary>Saves with a classic xref table and trailer.</summary>
    public byte[] Save(int rootId) => SaveClassic(rootId, false);

    /// <summary>Saves like Save but with a wrong startxref offset.</summary>
    public byte[] SaveWithBrokenStartXref(int rootId) => SaveClassic(rootId, true);

    /// <summary>Saves non-stream objects in an object stream with a cross-reference stream.</summary>
    public byte[] SaveWithXrefStream(int rootId)
    {
        var o = NewOutput();
        byte[] id = FileId();
        // Three new ids follow the n objects: the object stream, the cross-reference stream and,
        // when encrypting, the encryption dictionary. Size also counts entry 0, so 7 plain objects
        // without encryption give ids 8 and 9 and a size of 10.
        int n = _objs.Count, osId = n + 1, xrId = n + 2, encId = n + 3, size = Encrypt == null ? n + 3 : n + 4;
        var (encDict, key) = Encrypt == null ? ("", null) : MakeEncryption(Encrypt, id);
        // Enc runs only with a key, and a key exists only when Encrypt is set.
        byte[] Enc(int i, byte[] d) => key == null ? d : EncryptData(Encrypt!.Kind, key, i, d);
        // Per-id row fields: type (0 free, 1 at a file offset, 2 inside an object stream), then
        // the offset or container id, then the index in the container or 0.
        var type = new int[size];
        var f2 = new long[size];
        var f3 = new int[size];
        // hdr collects "id offset" pairs and body the object texts; offsets are relative to body,
        // so they count from /First.
        var hdr = new StringBuilder();
        var body = new StringBuilder();
        int count = 0;
        for (int i = 1; i <= n; i++)
        {
            var ob = Get(i);
            // Streams are written at top level with their file offset, since an object stream
            // holds only the plain objects.
            if (ob.IsStream)
            {
                type[i] = 1;
                f2[i] = o.Position;
                WriteStream(o, i, ob.Dict!, Enc(i, ob.Data!));
            }
            else
            {
                // Plain objects are referenced by container id and by their index within it,
                // numbered in the order they were added.
                type[i] = 2;
                f2[i] = osId;
                f3[i] = count++;
                hdr.Append(i).Append(' ').Append(body.Length).Append(' ');
                body.Append(ob.Body).Append('\n');
            }
        }
        string h = hdr.ToString();
        type[osId] = 1;
        f2[osId] = o.Position;
        // /First is the header length, so each object is found at /First plus its offset. The
        // whole object stream is compressed and then encrypted under its own id.
        WriteStream(o, osId, $"<< /Type /ObjStm /N {count} /First {h.Length} /Filter /FlateDecode >>", Enc(osId, Flate(Latin1(h + body))));
        if (key != null)
        {
            // The encryption dictionary is written as a top-level object, outside the object
            // stream.
            type[encId] = 1;
            f2[encId] = o.Position;
            Write(o, $"{encId} 0 obj\n{encDict}\nendobj\n");
        }
        type[xrId] = 1;
        f2[xrId] = o.Position;
        // Entry 0 is the free head with generation 65535. The xref stream's own offset is recorded
        // before it is written, because its row is part of its data.
        f3[0] = 65535;
        // Each row is 7 bytes, matching /W [1 4 2]: the type, a 4-byte big-endian offset or
        // container id, and a 2-byte index. Offsets must therefore fit in 32 bits.
        var rows = new byte[size * 7];
        for (int i = 0; i < size; i++)
        {
            rows[i * 7] = (byte)type[i];
            for (int k = 0; k < 4; k++) rows[i * 7 + 1 + k] = (byte)(f2[i] >> (24 - 8 * k));
            rows[i * 7 + 5] = (byte)(f3[i] >> 8);
            rows[i * 7 + 6] = (byte)f3[i];
        }
        // The rows go through PNG Up prediction, matching /Predictor 12 with 7 columns, and then
        // Flate. This stream is written unencrypted and carries the trailer entries.
        WriteStream(o, xrId, $"<< /Type /XRef /Size {size} /Index [0 {size}] /W [1 4 2] /Root {rootId} 0 R /ID [{Hex(id)}{Hex(id)}]{(key == null ? "" : $" /Encrypt {encId} 0 R")} " +
            $"{Trailer} /Filter /FlateDecode /DecodeParms << /Predictor 12 /Columns 7 >> >>", Flate(PngPredict(rows, 7, 1, 8, 2)));
        // startxref points at the cross-reference stream object.
        Write(o, $"startxref\n{f2[xrId]}\n%%EOF\n");
        return o.ToArray();
    }

    /// <summary>Appends an incremental update with the given objects to an existing PDF.</summary>
    public static byte[] AppendUpdate(byte[] original, int rootId, params (int id, string body)[] objects)
    {
        // Latin-1 maps each byte to one char, so regex positions in this text equal byte offsets.
        string text = System.Text.Encoding.Latin1.GetString(original);
        // The last startxref, /Size and /ID in the file belong to the newest section, so the new
        // trailer chains to it through /Prev and keeps the same file identifier.
        long prev = long.Parse(LastMatch(text, @"startxref\s+(\d+)"), CultureInfo.InvariantCulture);
        int size = int.Parse(LastMatch(text, @"/Size\s+(\d+)"), CultureInfo.InvariantCulture);
        string ids = LastMatch(text, @"/ID\s*(\[[^\]]*\])");
        // The last /Encrypt and /Info references, when present, are copied into the new trailer so
        // encryption and document info still apply; an absent one adds nothing.
        string extra = string.Concat(new[] { @"/Encrypt\s+\d+\s+\d+\s+R", @"/Info\s+\d+\s+\d+\s+R" }
            .Select(p => Regex.Matches(text, p).LastOrDefault()?.Value is string v ? " " + v : ""));
        // No header is written, since the update continues the original bytes.
        var o = NewOutput(false);
        o.Write(original);
        // Ensures each new "id 0 obj" starts on its own line.
        if (original.Length > 0 && original[^1] != '\n') Write(o, "\n");
        var offs = new SortedDictionary<int, long>();
        foreach (var (id, body) in objects)
        {
            // A repeated id keeps only the offset of its last body, though every body is written.
            offs[id] = o.Position;
            Write(o, $"{id} 0 obj\n{body}\nendobj\n");
            // /Size must exceed the highest id, so it grows whenever an id reaches the old size.
            size = Math.Max(size, id + 1);
        }
        long xref = o.Position;
        var sb = new StringBuilder("xref\n");
        var keys = offs.Keys.ToList();
        // Consecutive ids share one subsection: ids 4, 5 and 9 give "4 2" with two entries, then
        // "9 1".
        for (int i = 0; i < keys.Count;)
        {
            int j = i;
            while (j + 1 < keys.Count && keys[j + 1] == keys[j] + 1) j++;
            sb.Append($"{keys[i]} {j - i + 1}\n");
            // Each entry is a 10-digit offset, generation 00000 and n, with a space before the
            // newline for 20 bytes.
            for (int k = i; k <= j; k++) sb.Append($"{offs[keys[k]]:D10} 00000 n \n");
            i = j + 1;
        }
        // The trailer is classic even when the original used a cross-reference stream, and /Prev
        // links back to the previous section.
        sb.Append($"trailer\n<< /Size {size} /Root {rootId} 0 R /Prev {prev} /ID {ids}{extra} >>\nstartxref\n{xref}\n%%EOF\n");
        Write(o, sb.ToString());
        return o.ToArray();
    }

    private byte[] SaveClassic(int rootId, bool broken)
    {
        var o = NewOutput();
        byte[] id = FileId();
        // Entries run from 0 to n, so size is n + 1; with encryption the dictionary becomes object
        // n + 1 and size becomes n + 2.
        int n = _objs.Count, size = n + 1;
        var offs = new List<long>();
        byte[]? key = null;
        string encEntry = "";
        if (Encrypt != null)
        {
            var (encDict, k) = MakeEncryption(Encrypt, id);
            key = k;
            size = n + 2;
            encEntry = $" /Encrypt {n + 1} 0 R";
            // The encryption dictionary is appended for now so the loop writes it like any other
            // object.
            _objs.Add(new Obj { Body = encDict });
        }
        try
        {
            // Plain objects are written as given; stream data is encrypted under the object's own
            // id.
            for (int i = 1; i < size; i++)
            {
                var ob = Get(i);
                offs.Add(o.Position);
                if (!ob.IsStream) Write(o, $"{i} 0 obj\n{ob.Body}\nendobj\n");
                else WriteStream(o, i, ob.Dict!, key == null ? ob.Data! : EncryptData(Encrypt!.Kind, key, i, ob.Data!));
            }
        }
        finally
        {
            // Removing the dictionary again leaves the writer unchanged, so the same writer can be
            // saved more than once, as the tests do in other layouts.
            if (Encrypt != null) _objs.RemoveAt(_objs.Count - 1);
        }
        long xref = o.Position;
        // Entry 0 is the free-list head, and the other entries follow in id order, matching offs.
        var sb = new StringBuilder($"xref\n0 {size}\n0000000000 65535 f \n");
        foreach (long off in offs) sb.Append($"{off:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {size} /Root {rootId} 0 R /ID [{Hex(id)}{Hex(id)}]{encEntry} {Trailer} >>\n");
        // The broken variant points startxref at offset 10, which lies inside the header lines.
        sb.Append($"startxref\n{(broken ? 10 : xref)}\n%%EOF\n");
        Write(o, sb.ToString());
        return o.ToArray();
    }

    /// <summary>
    /// Ids are 1-based, and a reserved id left unset fails the save here.
    /// </summary>
    private Obj Get(int id) => _objs[id - 1] ?? throw new InvalidOperationException($"Object {id} was reserved but never set.");

    private byte[] FileId()
    {
        var sb = new StringBuilder();
        // Each object's body, dictionary and data length go into the hash, so the same objects
        // give the same /ID on every save and layout; stream contents count only by length.
        foreach (var ob in _objs) sb.Append(ob?.Body).Append(ob?.Dict).Append(ob?.Data?.Length).Append('|');
        return MD5.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
    }

    private static MemoryStream NewOutput(bool header = true)
    {
        var o = new MemoryStream();
        // The second line is a comment of bytes above 127, each char written as one Latin-1 byte.
        if (header) Write(o, "%PDF-1.5\n%\xE2\xE3\xCF\xD3\n");
        return o;
    }

    /// <summary>
    /// Strings are written one byte per char, so character counts match the offsets and /Length
    /// values computed from them.
    /// </summary>
    private static void Write(Stream o, string s) => o.Write(Latin1(s));

    private static void WriteStream(Stream o, int id, string dict, byte[] data)
    {
        // /Length is inserted before the closing >>: "<<>>" with 3 data bytes becomes "<< /Length
        // 3 >>", and "<< /Filter /FlateDecode >>" gets " /Length n" before its ">>".
        string d = dict.TrimEnd();
        if (!d.EndsWith(">>", StringComparison.Ordinal)) throw new ArgumentException("Stream dictionary must end with >>.");
        // /Length counts only the data; the newline written before endstream falls outside it.
        Write(o, $"{id} 0 obj\n{d[..^2].TrimEnd()} /Length {data.Length} >>\nstream\n");
        o.Write(data);
        Write(o, "\nendstream\nendobj\n");
    }

    /// <summary>
    /// The last match wins, so after an update the newest trailer values are used; no match throws
    /// FormatException naming the pattern.
    /// </summary>
    private static string LastMatch(string text, string pattern) =>
        Regex.Matches(text, pattern).LastOrDefault()?.Groups[1].Value ?? throw new FormatException("Not found: " + pattern);

    // ---------- Encryption (standard security handler, empty passwords) ----------

    private static (string dict, byte[] key) MakeEncryption(Encryption e, byte[] id0)
    {
        // Revision 2 is 40-bit RC4, 3 is 128-bit RC4 and 4 is AES; n is the key length in bytes, 5
        // or 16.
        int r = e.Kind == EncryptionKind.Rc4_40 ? 2 : e.Kind == EncryptionKind.Rc4_128 ? 3 : 4;
        int n = r == 2 ? 5 : 16;
        // Algorithm 3: /O from empty owner password (falls back to padding) encrypting the padded user password.
        byte[] h = MD5.HashData(Pad);
        // Revisions 3 and up hash the digest 50 more times.
        if (r >= 3) for (int i = 0; i < 50; i++) h = MD5.HashData(h);
        byte[] oKey = h[..n];
        // The first n bytes of that hash key the RC4 of the padded user password; later passes XOR
        // each key byte with the pass number 1 to 19.
        byte[] O = Rc4(oKey, Pad);
        if (r >= 3) for (int i = 1; i <= 19; i++) O = Rc4(oKey.Select(b => (byte)(b ^ i)).ToArray(), O);
        // Algorithm 2: file key.
        byte[] p = BitConverter.GetBytes(e.P);
        if (!BitConverter.IsLittleEndian) Array.Reverse(p);
        // The file key hashes the padded password, /O, /P and the first file ID, in that order.
        h = MD5.HashData(Pad.Concat(O).Concat(p).Concat(id0).ToArray());
        // For revision 3 and up, each of 50 further rounds hashes only the first n bytes.
        if (r >= 3) for (int i = 0; i < 50; i++) h = MD5.HashData(h[..n]);
        byte[] key = h[..n];
        // Algorithms 4/5: /U.
        byte[] U;
        // Revision 2 stores the RC4 of the pad under the file key. Later revisions encrypt an MD5
        // of the pad and ID through 20 RC4 passes, then fill /U to 32 bytes with zeros.
        if (r == 2) U = Rc4(key, Pad);
        else
        {
            U = Rc4(key, MD5.HashData(Pad.Concat(id0).ToArray()));
            for (int i = 1; i <= 19; i++) U = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), U);
            U = U.Concat(new byte[16]).ToArray();
        }
        string common = $"/O {Hex(O)} /U {Hex(U)} /P {e.P}";
        // Revision 4 routes both streams and strings through the AESV2 crypt filter StdCF with a
        // 16-byte key.
        string dict = e.Kind switch
        {
            EncryptionKind.Rc4_40 => $"<< /Filter /Standard /V 1 /R 2 /Length 40 {common} >>",
            EncryptionKind.Rc4_128 => $"<< /Filter /Standard /V 2 /R 3 /Length 128 {common} >>",
            _ => $"<< /Filter /Standard /V 4 /R 4 /Length 128 /CF << /StdCF << /CFM /AESV2 /AuthEvent /DocOpen /Length 16 >> >> " +
                 $"/StmF /StdCF /StrF /StdCF {common} >>",
        };
        return (dict, key);
    }

    private static byte[] EncryptData(EncryptionKind kind, byte[] key, int id, byte[] data)
    {
        // The per-object key input is the file key, the low three bytes of the id and two zero
        // bytes for generation 0, which every written object has.
        var m = key.Concat(new[] { (byte)id, (byte)(id >> 8), (byte)(id >> 16), (byte)0, (byte)0 });
        bool aes = kind == EncryptionKind.Aes128;
        // AES appends the four salt bytes "sAlT" before hashing.
        if (aes) m = m.Concat("sAlT"u8.ToArray());
        // The digest is cut to the key length plus 5, capped at 16: 10 bytes for 40-bit RC4, 16
        // otherwise.
        byte[] k = MD5.HashData(m.ToArray())[..Math.Min(key.Length + 5, 16)];
        if (!aes) return Rc4(k, data);
        using var a = Aes.Create();
        a.Key = k;
        // A random IV is prefixed to the CBC output, so AES output differs on every save yet
        // decrypts to the same data.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        return iv.Concat(a.EncryptCbc(data, iv, PaddingMode.PKCS7)).ToArray();
    }

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        // Key scheduling permutes 0 to 255 driven by the key bytes, so the key must not be empty.
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var res = new byte[data.Length];
        // Each data byte is XORed with the next keystream byte, so the same call both encrypts and
        // decrypts.
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            res[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
        }
        return res;
    }

    // ---------- Encoders ----------

    /// <summary>zlib (RFC 1950) compression.</summary>
    public static byte[] Flate(byte[] data)
    {
        var ms = new MemoryStream();
        // Disposing the ZLibStream flushes the final block and checksum; MemoryStream.ToArray
        // still works after the stream is closed.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(data);
        return ms.ToArray();
    }

    /// <summary>Applies PNG filter pngFilter (0..4) to every row, prefixing the filter byte.</summary>
    public static byte[] PngPredict(byte[] data, int columns, int colors, int bpc, int pngFilter)
    {
        // rowLen is bytes per row and bpp the byte distance to the left neighbour, at least 1.
        // Four columns of 3 colors at 8 bits give 12 and 3; 96 columns of 1 bit give 12 and 1.
        int rowLen = (columns * colors * bpc + 7) / 8, bpp = Math.Max(1, colors * bpc / 8);
        // A short last row is padded, because at reads 0 past the data, just as it does left of a
        // row and above the first row.
        int rows = (data.Length + rowLen - 1) / rowLen;
        var res = new byte[rows * (rowLen + 1)];
        int at(int y, int x) => y < 0 || x < 0 || y * rowLen + x >= data.Length ? 0 : data[y * rowLen + x];
        for (int y = 0; y < rows; y++)
        {
            int o = y * (rowLen + 1);
            res[o] = (byte)pngFilter;
            for (int x = 0; x < rowLen; x++)
            {
                // a is the byte to the left, b the one above and c the one above-left, as PNG
                // defines them.
                int v = at(y, x), a = at(y, x - bpp), b = at(y - 1, x), c = at(y - 1, x - bpp);
                int pred = pngFilter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new ArgumentOutOfRangeException(nameof(pngFilter)),
                };
                // The cast keeps the difference mod 256, so 5 - 10 stores 251.
                res[o + 1 + x] = (byte)(v - pred);
            }
        }
        return res;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Picks whichever of a, b and c is nearest to a + b - c, preferring a and then b on ties.
        // For example, a 10, b 20 and c 15 give p 15 and return c.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>TIFF predictor 2 (8 bits per component).</summary>
    public static byte[] TiffPredict(byte[] data, int columns, int colors)
    {
        // Each byte becomes its difference from the same component of the pixel to its left, and
        // each row's first pixel stays as is. With 3 colors, byte 3 becomes data[3] - data[0].
        int rowLen = columns * colors;
        var res = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
            res[i] = (byte)(i % rowLen >= colors ? data[i] - data[i - colors] : data[i]);
        return res;
    }

    /// <summary>LZWDecode encoding with EarlyChange 1.</summary>
    public static byte[] Lzw(byte[] data)
    {
        var bw = new BitWriter();
        var dict = new Dictionary<int, int>();
        // Codes 256 and 257 are clear and end of data, so new entries start at 258 with 9-bit
        // codes. w holds the code of the current prefix, or -1 before the first byte.
        int next = 258, width = 9, w = -1;
        bw.Put(256, 9);
        void Emit(int code)
        {
            bw.Put(code, width);
            // After each emitted code, next advances and the width grows as soon as next reaches
            // the next power of two: at 512 later codes use 10 bits, up to 12.
            if (++next == 1 << width && width < 12) width++;
        }
        foreach (byte c in data)
        {
            if (w < 0) { w = c; continue; }
            // Keys pack the prefix code and the byte; codes stay below 4096, so no two keys
            // collide.
            if (dict.TryGetValue(w << 8 | c, out int code)) { w = code; continue; }
            // The extended string gets the next code and its prefix is emitted; the current byte
            // then starts a new prefix.
            dict[w << 8 | c] = next;
            Emit(w);
            w = c;
            // At 4094 entries a clear code is written at the current width, and the table restarts
            // empty with 9-bit codes.
            if (next >= 4094)
            {
                bw.Put(256, width);
                dict.Clear();
                next = 258;
                width = 9;
            }
        }
        // The last prefix is flushed and then the end code; empty input writes only the clear and
        // end codes.
        if (w >= 0) Emit(w);
        bw.Put(257, width);
        return bw.ToArray();
    }

    /// <summary>ASCII85 encoding with "~>" end marker.</summary>
    public static byte[] Ascii85(byte[] data)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < data.Length; i += 4)
        {
            // n is the number of real bytes in the group, which is 4 except possibly at the end.
            int n = Math.Min(4, data.Length - i);
            uint v = 0;
            // The group is read big-endian, and a short group is padded with zero bytes.
            for (int k = 0; k < 4; k++) v = v << 8 | (k < n ? data[i + k] : 0u);
            // Only a full all-zero group shortens to 'z'; a short zero group is still written as
            // digits.
            if (n == 4 && v == 0) { sb.Append('z'); continue; }
            var ch = new char[5];
            // Base-85 digits start at '!' and run most significant first. A group of n bytes keeps
            // its first n + 1 digits, so one trailing byte gives two characters.
            for (int k = 4; k >= 0; k--) { ch[k] = (char)('!' + v % 85); v /= 85; }
            sb.Append(ch, 0, n + 1);
        }
        return Latin1(sb.Append("~>").ToString());
    }

    // T.4 code tables: terminating codes 0..63, then make-up codes 64..1728.
    private static readonly string[] WhiteCodes = (
        "00110101 000111 0111 1000 1011 1100 1110 1111 10011 10100 00111 01000 001000 000011 110100 110101 " +
        "101010 101011 0100111 0001100 0001000 0010111 0000011 0000100 0101000 0101011 0010011 0100100 0011000 " +
        "00000010 00000011 00011010 00011011 00010010 00010011 00010100 00010101 00010110 00010111 00101000 " +
        "00101001 00101010 00101011 00101100 00101101 00000100 00000101 00001010 00001011 01010010 01010011 " +
        "01010100 01010101 00100100 00100101 01011000 01011001 01011010 01011011 01001010 01001011 00110010 " +
        "00110011 00110100 " +
        "11011 10010 010111 0110111 00110110 00110111 01100100 01100101 01101000 01100111 011001100 011001101 " +
        "011010010 011010011 011010100 011010101 011010110 011010111 011011000 011011001 011011010 011011011 " +
        "010011000 010011001 010011010 011000 010011011").Split(' ');

    /// <summary>
    /// Laid out like WhiteCodes: index r holds the terminating code for a run r below 64, and index
    /// 63 + k the make-up code for a run of 64 k.
    /// </summary>
    private static readonly string[] BlackCodes = (
        "0000110111 010 11 10 011 0011 0010 00011 000101 000100 0000100 0000101 0000111 00000100 00000111 " +
        "000011000 0000010111 0000011000 0000001000 00001100111 00001101000 00001101100 00000110111 00000101000 " +
        "00000010111 00000011000 000011001010 000011001011 000011001100 000011001101 000001101000 000001101001 " +
        "000001101010 000001101011 000011010010 000011010011 000011010100 000011010101 000011010110 000011010111 " +
        "000001101100 000001101101 000011011010 000011011011 000001010100 000001010101 000001010110 000001010111 " +
        "000001100100 000001100101 000001010010 000001010011 000000100100 000000110111 000000111000 000000100111 " +
        "000000101000 000001011000 000001011001 000000101011 000000101100 000001011010 000001100110 000001100111 " +
        "0000001111 000011001000 000011001001 000001011011 000000110011 000000110100 000000110101 0000001101100 " +
        "0000001101101 0000001001010 0000001001011 0000001001100 0000001001101 0000001110010 0000001110011 " +
        "0000001110100 0000001110101 0000001110110 0000001110111 0000001010010 0000001010011 0000001010100 " +
        "0000001010101 0000001011010 0000001011011 0000001100100 0000001100101").Split(' ');

    private static void PutRun(BitWriter bw, bool black, int run)
    {
        var t = black ? BlackCodes : WhiteCodes;
        // Long runs take make-up codes of at most 27 * 64 = 1728 until fewer than 64 remain, then
        // a terminating code. For example, a white run of 150 gives the code for 128 and then the
        // one for 22.
        for (; run >= 64; run -= Math.Min(run / 64, 27) * 64) bw.Put(t[63 + Math.Min(run / 64, 27)]);
        // A zero run still writes a code, which lets a row that starts black begin with an empty
        // white run.
        bw.Put(t[run]);
    }

    private static bool[] Row(bool[,] img, int y)
    {
        var r = new bool[img.GetLength(1)];
        for (int x = 0; x < r.Length; x++) r[x] = img[y, x];
        return r;
    }

    // Position of the first changing element at or after 'from' (pixel before 0 is white), or width if none.
    private static int NextChange(bool[] l, int from)
    {
        // A start of -1 is clamped to 0, so a black first pixel counts as a change at 0.
        for (int i = Math.Max(from, 0); i < l.Length; i++)
            if (l[i] != (i > 0 && l[i - 1])) return i;
        return l.Length;
    }

    /// <summary>CCITT Group 4 (T.6) encoding of black[y,x] (true = black), with EOFB.</summary>
    public static byte[] CcittG4(bool[,] black)
    {
        int w = black.GetLength(1);
        var bw = new BitWriter();
        // The first reference line is all white.
        var refLine = new bool[w];
        string[] vert = { "0000010", "000010", "010", "1", "011", "000011", "0000011" };
        for (int y = 0; y < black.GetLength(0); y++)
        {
            var cur = Row(black, y);
            // a0 starts just before the row, and color is the color of the run at a0.
            int a0 = -1;
            bool color = false;
            while (a0 < w)
            {
                int a1 = NextChange(cur, a0 + 1);
                // b1 must be a change on the reference line to the color opposite to color;
                // changes to the same color are skipped.
                int b1 = NextChange(refLine, a0 + 1);
                while (b1 < w && refLine[b1] == color) b1 = NextChange(refLine, b1 + 1);
                int b2 = NextChange(refLine, b1 + 1);
                // Pass mode: the reference run ends before a1, so a0 jumps to b2 and the color
                // stays.
                if (b2 < a1)
                {
                    bw.Put("0001");
                    a0 = b2;
                }
                else if (Math.Abs(a1 - b1) <= 3)
                {
                    // Vertical mode codes a1 relative to b1 from -3 to +3, index 3 being the
                    // one-bit code for a1 = b1; a0 moves to a1 and the color flips.
                    bw.Put(vert[a1 - b1 + 3]);
                    a0 = a1;
                    color = !color;
                }
                else
                {
                    // Horizontal mode writes the runs a0 to a1 and a1 to a2 in full, the first run
                    // counting from 0 at the row start. For "##....#..#" under a white line, it
                    // writes white 0 and black 2, then white 4 and black 1; a1 9 against b1 10
                    // then gives "010", and a1 = b1 = 10 gives "1", ending the row.
                    int a2 = NextChange(cur, a1 + 1);
                    bw.Put("001");
                    PutRun(bw, color, a1 - Math.Max(a0, 0));
                    PutRun(bw, !color, a2 - a1);
                    a0 = a2;
                }
            }
            // The finished row becomes the reference for the next.
            refLine = cur;
        }
        // EOFB is two 12-bit EOL codes.
        bw.Put("000000000001000000000001");
        return bw.ToArray();
    }

    /// <summary>CCITT Group 3 1-D (Modified Huffman) encoding, each row preceded by EOL.</summary>
    public static byte[] CcittG3(bool[,] black)
    {
        int w = black.GetLength(1);
        var bw = new BitWriter();
        for (int y = 0; y < black.GetLength(0); y++)
        {
            var cur = Row(black, y);
            // Each row starts with a 12-bit EOL; EOLs are not byte-aligned, and the data ends
            // after the last row's runs.
            bw.Put("000000000001");
            // Runs alternate starting from white, so "##....#..#" writes white 0, black 2, white
            // 4, black 1, white 2 and black 1.
            bool color = false;
            for (int x = 0; x < w;)
            {
                int end = x;
                while (end < w && cur[end] == color) end++;
                PutRun(bw, color, end - x);
                x = end;
                color = !color;
            }
        }
        return bw.ToArray();
    }

    /// <summary>Hex string "&lt;0A1B...&gt;".</summary>
    public static string Hex(byte[] b) => "<" + Convert.ToHexString(b) + ">";

    /// <summary>Latin-1 bytes of s.</summary>
    public static byte[] Latin1(string s) => System.Text.Encoding.Latin1.GetBytes(s);

    /// <summary>
    /// Packs bits into bytes, most significant bit first.
    /// </summary>
    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new();
        /// <summary>
        /// _acc holds the bits of the byte in progress and _n how many there are (0 to 7).
        /// </summary>
        private int _acc, _n;

        public void Put(int value, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                // >> binds before &, so this takes bit i of value.
                _acc = _acc << 1 | (value >> i & 1);
                if (++_n == 8) { _bytes.Add((byte)_acc); _acc = _n = 0; }
            }
        }

        /// <summary>
        /// Each '0' or '1' character writes one bit.
        /// </summary>
        public void Put(string bits) { foreach (char c in bits) Put(c - '0', 1); }

        /// <summary>
        /// A partial last byte is shifted left and padded with zero bits, so Put(5, 3) alone yields
        /// 0xA0.
        /// </summary>
        public byte[] ToArray() => _n == 0 ? _bytes.ToArray() : _bytes.Append((byte)(_acc << (8 - _n))).ToArray();
    }
}
