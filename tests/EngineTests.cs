/*
 * Checks the parser and page rendering without the viewer control. Each test builds a document
 * with Docs and PdfWriter and reads it with Parse, then either inspects Pages, Objects and Outline
 * or turns a page into a PdfPageElement with Render and looks at its children. Page builds
 * one-page documents whose extra streams and objects come before the catalog, so tests can name
 * them as objects 1, 2 and so on. The cases cover file layouts, comments, page geometry, stream
 * filters and predictors, fax images, encryption, font encodings and outlines.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xunit;
using static C1.Silverlight.PdfViewer.Tests.PdfWriter;

namespace C1.Silverlight.PdfViewer.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// A fresh parser on each call, so nothing carries over between documents; callers read
        /// Pages, Objects or Outline from the returned parser.
        /// </summary>
        internal static PdfParser Parse(byte[] pdf)
        {
            var p = new PdfParser();
            p.Parse(new MemoryStream(pdf));
            return p;
        }

        internal static PdfPageElement Render(PdfPage page)
        {
            // Runs the element's loading steps in order: the header first, which sets page size
            // and transform, then the drawing commands, then the annotations.
            var e = new PdfPageElement(page);
            e.LoadHeader();
            e.ContinueLoadingCommands(TimeSpan.Zero);
            e.LoadAnnotations();
            return e;
        }

        /// <summary>One page whose streams are objects 1, 2, ... (then the given objects), with page resources and entries.</summary>
        internal static PdfPage Page(string content, string res = "", string extra = "", string[] objects = null, params (string dict, byte[] data)[] streams)
        {
            // Streams are added first and plain objects next, all before Docs.Pages reserves the
            // catalog. The i-th stream is therefore object i and the objects follow it: one stream
            // and two objects, as in TextDecodesThroughFontEncoding, become 1, 2 and 3.
            var w = new PdfWriter();
            foreach (var s in streams) w.AddStream(s.dict, s.data);
            foreach (var o in objects ?? new string[0]) w.Add(o);
            // The page gets its own /Resources dictionary from res, which takes the place of the
            // /F1 font inherited from the page tree, so callers that show text list /F1
            // themselves.
            return Parse(Docs.Pages(new[] { content }, new[] { "/Resources << " + res + " >> " + extra }, w: w)).Pages[0];
        }

        // objects: catalog 1, pages 2, font 3, content 4, page 5, content 6, page 7
        [Theory]
        [InlineData("table")]
        [InlineData("xrefstream")]
        [InlineData("brokenstartxref")]
        [InlineData("update")]
        public void ReadsEachFileStructure(string kind)
        {
            var w = new PdfWriter();
            // The same writer is saved again below, so the xref-stream and broken-startxref
            // variants hold exactly the objects Docs.Pages produced, only in another layout.
            byte[] pdf = Docs.Pages(new[] { Docs.Text("Old"), Docs.Text("Two") }, w: w);
            string s = Docs.Text("New");
            // The update case appends a new body for object 4, the first page's content stream, so
            // only the first page's text changes.
            pdf = kind == "xrefstream" ? w.SaveWithXrefStream(1) : kind == "brokenstartxref" ? w.SaveWithBrokenStartXref(1)
                : kind == "update" ? AppendUpdate(pdf, 1, (4, "<< /Length " + s.Length + " >>\nstream\n" + s + "\nendstream")) : pdf;
            Assert.Equal(new[] { kind == "update" ? "New " : "Old ", "Two " }, Parse(pdf).Pages.Select(p => p.PageText));
        }

        [Fact]
        public void CommentsFollowedByWhiteSpaceAreSkipped()
        {
            // The info dictionary is added before Docs.Pages runs, so it is object 1 and the
            // trailer's /Info 1 0 R points at it; the trailer text opens with a comment line and a
            // blank line.
            var w = new PdfWriter { Trailer = "% generated document -- digest (1)\n\n/Info 1 0 R" };
            w.Add("<< /Title (Commented) >>");
            // Both pages' extra entries hold comments that run to a line end, the second
            // consisting only of comments and spaces, so the page dictionaries parse only if each
            // comment is skipped up to its line end.
            var pdf = Docs.Pages(new[] { Docs.Text("One"), Docs.Text("Two") }, new[] { "% 1\n   /Rotate 0", "% 2\n   % 3\n " }, w: w);
            Assert.Equal(new[] { "One ", "Two " }, Parse(pdf).Pages.Select(p => p.PageText));
        }

        /// <summary>
        /// Each row gives the page entries, the expected PageRectangle size and where the render
        /// transform puts the PDF origin, in points before scaling by PlatformIndependent.DPI.
        /// Unrotated, the origin lands at the bottom left (y 792); with /Rotate 90 the size swaps
        /// and it lands at the top left; with /Rotate -180 it lands at (612, 0).
        /// </summary>
        [Theory]
        [InlineData("", 612, 792, 0, 792)]
        [InlineData("/MediaBox [0 0 200 100]", 200, 100, 0, 100)]
        [InlineData("/Rotate 90", 792, 612, 0, 0)]
        [InlineData("/Rotate -180", 612, 792, 612, 0)]
        public void PageSizeInheritsMediaBoxAndFollowsRotate(string extra, double w, double h, double x, double y)
        {
            var page = Parse(Docs.Pages(new[] { "" }, new[] { extra })).Pages[0];
            Assert.Equal(new Rect(0, 0, w, h), page.PageRectangle);
            var e = new PdfPageElement(page);
            e.LoadHeader();
            var origin = e.RenderTransform.Transform(new Point(0, 0));
            Assert.Equal(x * PlatformIndependent.DPI, origin.X, 9);
            Assert.Equal(y * PlatformIndependent.DPI, origin.Y, 9);
        }

        [Fact]
        public void NonPdfStreamFailsWithMissingHeader()
        {
            // The bytes start with "<html", so the parser rejects them at the header check with
            // this exact message.
            var ex = Assert.Throws<PdfParserException>(() => Parse(Latin1("<html>no pdf</html>")));
            Assert.Equal("invalid file format (missing pdf header)", ex.Message);
        }

        /// <summary>
        /// 36 bytes in all: six fixed ones, then 30 computed as i * 37 mod 251 for i from 0 to 29.
        /// </summary>
        static readonly byte[] Raw = new byte[] { 0, 0, 0, 0, 9, 200 }.Concat(Enumerable.Range(0, 30).Select(i => (byte)(i * 37 % 251))).ToArray();

        // Raw is 3 rows of 4 RGB pixels; predictor 1x is PNG with row filter x-10, 2 is TIFF.
        [Theory]
        [InlineData("/FlateDecode", 0)]
        [InlineData("/LZWDecode", 0)]
        [InlineData("/ASCII85Decode", 0)]
        [InlineData("[/ASCII85Decode /FlateDecode]", 0)]
        [InlineData("/FlateDecode", 10)]
        [InlineData("/FlateDecode", 11)]
        [InlineData("/FlateDecode", 12)]
        [InlineData("/FlateDecode", 13)]
        [InlineData("/FlateDecode", 14)]
        [InlineData("/FlateDecode", 2)]
        [InlineData("/LZWDecode", 12)]
        [InlineData("/FlateDecode", 11, 1)]
        public void StreamFiltersDecode(string filter, int predictor, int bpc = 8)
        {
            // Both bit depths give 12-byte rows, so Raw splits into the same 3 rows: with 8 bits
            // there are 3 colors and 96 / 24 = 4 columns, and with 1 bit there is 1 color and 96
            // columns.
            int colors = bpc == 8 ? 3 : 1, columns = 96 / (colors * bpc);
            // Predictors 10 to 14 pass PNG filters 0 to 4 (None, Sub, Up, Average, Paeth) to
            // PngPredict, which prefixes each row with its filter byte; predictor 2 applies TIFF
            // differencing over 4 pixels of 3 colors.
            byte[] d = predictor >= 10 ? PngPredict(Raw, columns, colors, bpc, predictor - 10) : predictor == 2 ? TiffPredict(Raw, 4, 3) : Raw;
            // The array case deflates first and then encodes ASCII85, so applying /ASCII85Decode
            // and then /FlateDecode, in array order, gives back the predicted bytes.
            d = filter == "/FlateDecode" ? Flate(d) : filter == "/LZWDecode" ? Lzw(d) : filter == "/ASCII85Decode" ? Ascii85(d) : Ascii85(Flate(d));
            string parms = predictor == 0 ? "" : "/DecodeParms << /Predictor " + predictor + " /Colors " + colors + " /Columns " + columns + " /BitsPerComponent " + bpc + " >>";
            var w = new PdfWriter();
            int id = w.AddStream("<< /Filter " + filter + " " + parms + " >>", d);
            // The stream is added before Docs.Pages, so id is 1; decoding must undo both the
            // filter and the predictor to give Raw.
            Assert.Equal(Raw, Parse(Docs.Pages(new[] { "" }, w: w)).Objects[id].GetStreamData());
        }

        // a stream's data start right after the LF or CR LF that follows "stream", whatever their first byte
        [Theory]
        [InlineData("\n", "\r\nAB")]
        [InlineData("\r\n", "\nAB")]
        public void StreamDataStartAfterTheEndOfLine(string eol, string data)
        {
            // Object 9 is a new id beyond the five objects of Docs.Numbered(1), and /Length counts
            // only the data. In the first case the data itself begins with CR LF and in the second
            // with LF, and those bytes must stay part of the stream.
            byte[] pdf = AppendUpdate(Docs.Numbered(1), 1, (9, "<< /Length " + data.Length + " >>\nstream" + eol + data + "\nendstream"));
            Assert.Equal(Latin1(data), Parse(pdf).Objects[9].GetStreamData());
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(0)]
        public void CcittFaxImageDecodesToPixels(int k)
        {
            string[] rows = { "##....#..#", "....######", "#########.", ".........." };
            var black = new bool[4, 10];
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 10; x++)
                    black[y, x] = rows[y][x] == '#';
            // K -1 selects Group 4 and K 0 one-dimensional Group 3, matching the encoder that
            // fills the stream; the cm operator scales the unit image square to 10 by 4.
            var page = Page("q 10 0 0 4 0 0 cm /Im1 Do Q", "/XObject << /Im1 1 0 R >>", "", null,
                ("<< /Subtype /Image /Width 10 /Height 4 /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /CCITTFaxDecode /DecodeParms << /K "
                 + k + " /Columns 10 /Rows 4 >> >>", k < 0 ? CcittG4(black) : CcittG3(black)));
            var bmp = (WriteableBitmap)Render(page).Children.OfType<Image>().Single().Source;
            // Pixels are compared in row order, one per '#' or '.', so the bitmap must be exactly
            // 10 by 4 with its rows in the same order as rows.
            Assert.Equal(string.Concat(rows).Select(c => c == '#' ? -16777216 : -1), bmp.Pixels);
        }

        [Theory]
        [InlineData(EncryptionKind.Rc4_40)]
        [InlineData(EncryptionKind.Rc4_128)]
        [InlineData(EncryptionKind.Aes128)]
        [InlineData(EncryptionKind.Rc4_128, true)]
        public void EncryptedContentDecrypts(EncryptionKind kind, bool xrefStream = false)
        {
            // Each kind uses the standard security handler with empty passwords, so the document
            // opens without a password.
            var w = new PdfWriter { Encrypt = new Encryption { Kind = kind } };
            var pdf = Docs.Pages(new[] { Docs.Text("Secret text") }, w: w);
            // The xref-stream variant re-saves the same writer, so the same encrypted objects are
            // read from an object stream and a cross-reference stream.
            var parser = Parse(xrefStream ? w.SaveWithXrefStream(1) : pdf);
            var page = parser.Pages[0];
            Assert.Equal("Secret text ", page.PageText);
            // TextOf joins the rendered text blocks without the trailing space that PageText
            // carries.
            Assert.Equal("Secret text", Host.TextOf(Render(page)));
            // the same parser reads a plain document next
            parser.Parse(new MemoryStream(Docs.Numbered(1)));
            // This passes only if the encryption settings of the previous document do not carry
            // over.
            Assert.Equal("Page 1 ", parser.Pages[0].PageText);
        }

        /// <summary>
        /// The codespace is one byte wide. Codes 01 to 05 map to H, i, j, ! and ☺, and 06 maps to
        /// A; the two-byte code 0107 maps to é for the Identity-H row.
        /// </summary>
        const string CMap = "/CIDInit /ProcSet findresource begin\nbegincmap\n1 begincodespacerange\n<00> <FF>\nendcodespacerange\n"
            + "2 beginbfchar\n<01> <0048>\n<0107> <00E9>\nendbfchar\n2 beginbfrange\n<02> <03> <0069>\n<04> <06> [<0021> <263A> <0041>]\nendbfrange\nendcmap\nend\n";

        // Objects: 1 the CMap, 2 an encoding with /Differences over WinAnsi, 3 the font /F1.
        [Theory]
        [InlineData("/Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding", "(Caf\\351 na\\357ve) Tj", "Café naïve")]
        [InlineData("/Subtype /Type1 /BaseFont /Times-Roman /Encoding /MacRomanEncoding", "(Caf\\216 \\247) Tj", "Café ß")]
        [InlineData("/Subtype /Type1 /BaseFont /Helvetica /Encoding 2 0 R", "(ABC) Tj", "éCА")]
        [InlineData("/Subtype /Type1 /BaseFont /Helvetica /Encoding << /Differences [66 /eacute] >>", "(AB) Tj", "Aé")]
        [InlineData("/Subtype /TrueType /BaseFont /Arial /ToUnicode 1 0 R", "<0102030405> Tj", "Hij!☺")]
        [InlineData("/Subtype /Type0 /BaseFont /Arial /Encoding /Identity-H /ToUnicode 1 0 R", "[<0006> -250 <0107>] TJ", "Aé")]
        [InlineData("/Subtype /Type0 /BaseFont /MSMincho /Encoding /UniJIS-UTF16-H", "<65E5 672C> Tj", "日本")]
        [InlineData("/Subtype /Type1 /BaseFont /Helvetica /Encoding << /BaseEncoding /WinAnsiEncoding >>", "<43 61 66 E9> Tj", "Café")]
        [InlineData("/Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding", "(A) Tj 5 Tj (B) Tj", "AB")]
        public void TextDecodesThroughFontEncoding(string font, string show, string expected)
        {
            // Object 2's /Differences starts at code 65, so in "(ABC)" A takes /eacute, B /C67 and
            // C /afii10017, giving "éCА". The last row shows that a number operand to Tj adds no
            // text.
            var page = Page("BT /F1 12 Tf 72 720 Td " + show + " ET", "/Font << /F1 3 0 R >>", "",
                new[] { "<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [65 /eacute /C67 /afii10017] >>", "<< /Type /Font " + font + " >>" },
                ("<<>>", Latin1(CMap)));
            Assert.Equal(expected + " ", page.PageText);
            Assert.Equal(expected, Host.TextOf(Render(page)));
        }

        [Fact]
        public void OutlineGivesTitlesChildrenAndTargetPages()
        {
            // objects 1-9 below; then catalog 10, pages 11, font 12, content 13, page 14, content 15, page 16
            var w = new PdfWriter();
            // Object 1 is the outline root. Its entries form the list Intro, Named, Array, Number
            // through /Next, and Intro has the single child Detail.
            w.Add("<< /Type /Outlines /First 2 0 R /Last 9 0 R >>");
            w.Add("<< /Title (Intro) /Parent 1 0 R /Next 4 0 R /First 3 0 R /Last 3 0 R /Dest [14 0 R /Fit] >>");
            w.Add("<< /Title (Detail) /Parent 2 0 R /A << /S /GoTo /D [16 0 R /XYZ 0 0 0] >> >>");
            w.Add("<< /Title (Named) /Parent 1 0 R /Prev 2 0 R /Next 8 0 R /Dest (two) >>");
            w.Add("<< /S /GoTo /D [1 /Fit] >>");
            w.Add("<< /Names [(one) 7 0 R (two) 7 0 R (three) [14 0 R /Fit]] >>");
            w.Add("<< /D [16 0 R /Fit] >>");
            w.Add("<< /Title (Array) /Parent 1 0 R /Prev 4 0 R /Next 9 0 R /Dest (three) >>");
            w.Add("<< /Title (Number) /Parent 1 0 R /Prev 8 0 R /A 5 0 R >>");
            // The catalog links the outline and a name tree whose /Dests is object 6. The catalog
            // itself is object 10, so page objects 14 and 16 are the first and second pages.
            var p = Parse(Docs.Pages(new[] { "", "" }, null, "/Outlines 1 0 R /Names << /Dests 6 0 R >>", w));
            var marks = p.Outline.Select(n => new Bookmark { Node = n }).ToList();
            Assert.Equal(new[] { "Intro", "Named", "Array", "Number" }, marks.Select(b => b.Title));
            // Intro goes straight to object 14 (page 1). Named resolves the name (two) to object
            // 7, whose /D targets object 16 (page 2). Array's name maps to a direct array on
            // object 14 (page 1). Number's action gives a page number instead of a reference,
            // which comes out as 0.
            Assert.Equal(new[] { 1, 2, 1, 0 }, marks.Select(b => b.Page));
            var child = Assert.Single(marks[0].Children);
            Assert.Equal("Detail", child.Title);
            // Detail's GoTo action targets object 16, the second page.
            Assert.Equal(2, child.Page);
            Assert.Empty(marks[1].Children);
        }
    }
}
