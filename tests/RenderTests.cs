/*
 * Renders one-page PDF content streams through the engine's Render and Page helpers and checks the
 * Silverlight element tree that comes back. Each test builds a content string, plus optional
 * resources, annotations and numbered objects, then inspects the children of the returned canvas.
 * The helpers below unwrap brushes, transforms, path geometry and bitmap pixels so the assertions
 * can compare plain numbers. Expected values follow PDF operator rules: text, paths, colour
 * spaces, clipping, form and image XObjects, inline images and annotations.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Xunit;
using static C1.Silverlight.PdfViewer.Tests.EngineTests;
using static C1.Silverlight.PdfViewer.Tests.PdfWriter;

namespace C1.Silverlight.PdfViewer.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// Packs a solid brush into 0xAARRGGBB so colours compare as one number; any brush that
        /// isn't a SolidColorBrush throws on the cast.
        /// </summary>
        static uint Argb(Brush b)
        {
            var c = ((SolidColorBrush)b).Color;
            return (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B);
        }

        /// <summary>
        /// Every element checked here is expected to carry a MatrixTransform; any other
        /// RenderTransform throws.
        /// </summary>
        static Matrix M(UIElement e) => ((MatrixTransform)e.RenderTransform).Matrix;

        /// <summary>
        /// Works only for a PathGeometry with exactly one figure whose first segment is a
        /// PolyLineSegment (Single throws otherwise). It returns the axis-aligned box of the start
        /// point and the polyline points.
        /// </summary>
        static Rect Bounds(Geometry g)
        {
            var f = ((PathGeometry)g).Figures.Single();
            var pts = new[] { f.StartPoint }.Concat(((PolyLineSegment)f.Segments[0]).Points).ToList();
            return new Rect(new Point(pts.Min(p => p.X), pts.Min(p => p.Y)), new Point(pts.Max(p => p.X), pts.Max(p => p.Y)));
        }

        /// <summary>
        /// WriteableBitmap pixels are ARGB ints, so opaque black reads as -16777216 (0xFF000000)
        /// and opaque white as -1.
        /// </summary>
        static int[] Pixels(ImageSource s) => ((WriteableBitmap)s).Pixels;

        [Fact]
        public void TextBlocksCarryTextTransformAndFill()
        {
            var e = Render(Page("BT /F1 12 Tf 1 0 0 rg 72 720 Td (Hello) Tj ( World) Tj 3 Tr (Hidden) Tj ET"));
            var t = e.Children.OfType<TextBlock>().ToList();
            Assert.Equal(new[] { "Hello", " World", "Hidden" }, t.Select(b => b.Text));
            // With 12 Tf the scale is 12/1000, and y is negated so glyphs stand upright. The
            // origin sits at 720 + 12 = 732.
            Assert.Equal(new Matrix(0.012, 0, 0, -0.012, 72, 732), M(t[0]));
            // The second run starts at 102 = 72 + 30, so this pins how far "Hello" advances the
            // pen.
            Assert.Equal(new Matrix(0.012, 0, 0, -0.012, 102, 732), M(t[1]));
            Assert.Equal(0xFFFF0000, Argb(t[0].Foreground));
            // Render mode 3 is invisible text: the block still exists but gets no Foreground.
            Assert.Null(t[2].Foreground);
        }

        [Fact]
        public void PathsCarryColoursStrokeAndRestoredState()
        {
            var e = Render(Page("0.5 g 10 10 100 50 re f\n1 0 0 RG 4 w [3 2] 1 d 1 J 2 j 10 200 m 100 200 l S\n"
                + "q 0 1 0 RG 9 w 0 J 0 j [] 0 d 2 0 0 2 0 0 cm 0 0 m 5 5 l S Q\n0 1 1 0 k 20 300 50 50 re f\n"
                + "/CS0 cs 0 0 1 scn 20 400 50 50 re f\n/CS1 cs 0.25 scn 20 500 50 50 re f\n10 600 m 50 600 l S",
                "/ColorSpace << /CS0 [/ICCBased 1 0 R] /CS1 [/Separation /Spot /DeviceCMYK << /FunctionType 2 /Domain [0 1] /C0 [0 0 0 0] /C1 [0 0 0 1] /N 1 >>] >>",
                "", null, ("<< /N 3 >>", new byte[16])));
            var p = e.Children.OfType<Path>().ToList();
            Assert.Equal(7, p.Count);
            // Children are fill, stroke, stroke inside q/Q, CMYK fill, ICC fill, separation fill,
            // last stroke. 0.5 g gives 127 (0x7F). CMYK 0 1 1 0 gives red. The three-component ICC
            // space is read as RGB, so 0 0 1 gives blue. A tint of 0.25 maps through the function
            // to K 0.25, which is gray 0.75, giving 191 (0xBF).
            Assert.Equal(new[] { 0xFF7F7F7F, 0xFFFF0000, 0xFF0000FF, 0xFFBFBFBF }, new[] { p[0], p[3], p[4], p[5] }.Select(x => Argb(x.Fill)));
            Assert.Null(p[0].Stroke);
            Assert.Equal(new Rect(10, 10, 100, 50), Bounds(p[0].Data));
            // The last stroke comes after Q, so it must match the first stroke: width, dash, cap,
            // join and the red colour restored from the saved state.
            foreach (var s in new[] { p[1], p[6] })
            {
                Assert.Null(s.Fill);
                Assert.Equal(0xFFFF0000, Argb(s.Stroke));
                Assert.Equal(4, s.StrokeThickness);
                Assert.Equal(new double[] { 3, 2 }, s.StrokeDashArray);
                Assert.Equal(1, s.StrokeDashOffset);
                // PDF cap 1 is round and join 2 is bevel.
                Assert.Equal(PenLineCap.Round, s.StrokeStartLineCap);
                Assert.Equal(PenLineJoin.Bevel, s.StrokeLineJoin);
                Assert.Equal(new Matrix(), M(s));
            }
            Assert.Equal(0xFF00FF00, Argb(p[2].Stroke));
            Assert.Equal(9, p[2].StrokeThickness);
            Assert.Empty(p[2].StrokeDashArray);
            // Cap 0 (butt) maps to Flat and join 0 to Miter, and the cm inside q stays on this
            // path only.
            Assert.Equal(PenLineCap.Flat, p[2].StrokeEndLineCap);
            Assert.Equal(PenLineJoin.Miter, p[2].StrokeLineJoin);
            Assert.Equal(new Matrix(2, 0, 0, 2, 0, 0), M(p[2]));
        }

        [Fact]
        public void ClipAndFormPutTheirElementsInClippedCanvases()
        {
            var e = Render(Page("q 2 0 0 2 0 0 cm 0 0 50 50 re W n 0 0 200 200 re f Q 0 0 5 5 re f /Fm1 Do",
                "/XObject << /Fm1 1 0 R >>", "", null,
                ("<< /Type /XObject /Subtype /Form /BBox [0 0 50 50] /Matrix [1 0 0 1 100 200] >>", Latin1("0 0 1 rg 0 0 10 10 re f BT /F1 10 Tf (Form) Tj ET"))));
            var kids = e.Children.ToList();
            // The three children are the clip canvas, the rectangle drawn after Q, and the form
            // canvas.
            Assert.Equal(3, kids.Count);
            var clip = Assert.IsType<Canvas>(kids[0]);
            // The 50×50 clip rectangle is scaled by the CTM of 2, so it covers 0..100 in page
            // space. The clipped path keeps its own matrix.
            Assert.Equal(new Rect(0, 0, 100, 100), Bounds(clip.Clip));
            Assert.Equal(new Matrix(2, 0, 0, 2, 0, 0), M(Assert.IsType<Path>(Assert.Single(clip.Children))));
            Assert.Equal(new Matrix(), M(Assert.IsType<Path>(kids[1])));
            var form = Assert.IsType<Canvas>(kids[2]);
            // The form's /Matrix shifts the BBox [0 0 50 50] to 100,200, and that box becomes the
            // canvas clip.
            Assert.Equal(new Rect(100, 200, 50, 50), Bounds(form.Clip));
            var path = Assert.IsType<Path>(form.Children[0]);
            Assert.Equal(new Matrix(1, 0, 0, 1, 100, 200), M(path));
            Assert.Equal(0xFF0000FF, Argb(path.Fill));
            var text = Assert.IsType<TextBlock>(form.Children[1]);
            Assert.Equal("Form", text.Text);
            // 10 Tf gives a 0.01 scale. The form translation plus the font size puts the origin at
            // 200 + 10 = 210.
            Assert.Equal(new Matrix(0.01, 0, 0, -0.01, 100, 210), M(text));
        }

        /// <summary>
        /// Each case is a 2×1 image. The indexed lookups hold entry 0 then entry 1, three bytes
        /// each. Decode [1 0] inverts bits, so 0x80 (bits 1,0) gives black then white. For 1-bit
        /// indexed data, 0x40 gives indices 0 then 1.
        /// </summary>
        [Theory]
        [InlineData("/ColorSpace /DeviceRGB /BitsPerComponent 8", "FF0000 0000FF", 0xFFFF0000, 0xFF0000FF)]
        [InlineData("/ColorSpace /DeviceGray /BitsPerComponent 8", "00 80", 0xFF000000, 0xFF808080)]
        [InlineData("/ColorSpace [/Indexed /DeviceRGB 1 <00FF00FF0000>] /BitsPerComponent 8", "01 00", 0xFFFF0000, 0xFF00FF00)]
        [InlineData("/ColorSpace /DeviceGray /BitsPerComponent 1 /Decode [1 0]", "80", 0xFF000000, 0xFFFFFFFF)]
        [InlineData("/ColorSpace [/Indexed /DeviceRGB 1 <FF000000FF00>] /BitsPerComponent 1", "40", 0xFFFF0000, 0xFF00FF00)]
        public void ImagesDecodeToPixels(string dict, string hex, uint first, uint second)
        {
            var e = Render(Page("q 20 0 0 10 100 100 cm /Im1 Do Q", "/XObject << /Im1 1 0 R >>", "", null,
                ("<< /Subtype /Image /Width 2 /Height 1 " + dict + " >>", Convert.FromHexString(hex.Replace(" ", "")))));
            var img = e.Children.OfType<Image>().Single();
            Assert.Equal(new[] { (int)first, (int)second }, Pixels(img.Source));
            // The unit image square is mapped by the CTM with y flipped: scale (20, -10) and
            // origin at 100 + 10 = 110, so row 0 is drawn at the top.
            Assert.Equal(new Matrix(20, 0, 0, -10, 100, 110), M(img));
        }

        [Fact]
        public void ImageMaskAndSoftMaskBecomeOpacityMasks()
        {
            var e = Render(Page("0 0 1 rg /Im1 Do /Im3 Do", "/XObject << /Im1 1 0 R /Im3 3 0 R >>", "", null,
                ("<< /Subtype /Image /Width 3 /Height 1 /ImageMask true /BitsPerComponent 1 >>", new byte[] { 0xA0 }),
                ("<< /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 4 >>", new byte[] { 0xF5 }),
                ("<< /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask 2 0 R >>", new byte[6])));
            // A stencil mask becomes a rectangle filled with the current fill colour (blue here).
            // Its opacity mask comes from the bits of 0xA0 (1,0,1): only the 0 sample is painted,
            // so it is opaque.
            var mask = e.Children.OfType<Rectangle>().Single();
            Assert.Equal(0xFF0000FF, Argb(mask.Fill));
            Assert.Equal(new[] { 0, -16777216, 0 }, Pixels(((ImageBrush)mask.OpacityMask).ImageSource));
            var img = e.Children.OfType<Image>().Single();
            // The 4-bit soft mask samples 15 and 5 scale to alpha 255 and 5/15×255 = 85 (0x55).
            Assert.Equal(new[] { -1, 0x55555555 }, Pixels(((ImageBrush)img.OpacityMask).ImageSource));
        }

        [Fact]
        public void JpegKeepsItsBytesAndBrokenImageShowsPlaceholder()
        {
            var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
            var e = Render(Page("/Im1 Do /Im2 Do /Im3 Do", "/XObject << /Im1 1 0 R /Im2 2 0 R /Im3 3 0 R >>", "", null,
                ("<< /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode >>", jpeg),
                ("<< /Subtype /Image /Width 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 >>", new byte[6]),
                ("<< /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode >>", new byte[] { 0x78, 0x9C, 0x07, 0, 0 })));
            var img = e.Children.OfType<Image>().ToList();
            // DCT data is handed to a BitmapImage unchanged.
            Assert.Equal(jpeg, PluginHost.GetSourceBytes(Assert.IsType<BitmapImage>(img[0].Source)));
            Assert.NotNull(PdfImageDecoder.ImageNotAvailable);
            // Im2 has no /Height and Im3's Flate data is too short to give 6 sample bytes. Both
            // show the shared placeholder image.
            Assert.Same(PdfImageDecoder.ImageNotAvailable, img[1].Source);
            Assert.Same(PdfImageDecoder.ImageNotAvailable, img[2].Source);
        }

        [Theory]
        [InlineData("")]
        [InlineData("/F /Fl")]
        public void InlineImageRendersAndLaterOperatorsRun(string filter)
        {
            var bits = new byte[] { 0xA0, 0x40 };
            // The raw bytes are put in the content string as Latin-1 so every byte value survives
            // into the stream between ID and EI.
            var e = Render(Page("q 10 0 0 10 0 0 cm BI /W 3 /H 2 /CS /G /BPC 1 " + filter + " ID "
                + System.Text.Encoding.Latin1.GetString(filter == "" ? bits : Flate(bits)) + " EI Q 0 1 0 rg 0 0 5 5 re f"));
            // Rows are padded to whole bytes: 0xA0 gives 1,0,1 (white, black, white) and 0x40
            // gives 0,1,0 (black, white, black).
            Assert.Equal(new[] { -1, -16777216, -1, -16777216, -1, -16777216 }, Pixels(e.Children.OfType<Image>().Single().Source));
            // The green rectangle being the last child shows parsing resumed correctly after EI.
            Assert.Equal(0xFF00FF00, Argb(Assert.IsType<Path>(e.Children.Last()).Fill));
        }

        [Fact]
        public void LinkBecomesTransparentRectangleAndWidgetShowsItsAppearance()
        {
            var e = Render(Page("", "", "/Annots [<< /Subtype /Link /Rect [72 700 200 720] /A << /S /URI /URI (http://x.org/) >> >> "
                + "<< /Subtype /Widget /Rect [300 100 400 150] /AP << /N 1 0 R >> >>]", null,
                ("<< /Subtype /Form /BBox [0 0 100 50] >>", Latin1("1 0 0 rg 0 0 100 50 re f"))));
            var link = Assert.IsType<Rectangle>(e.Children[0]);
            // The link /Rect [72 700 200 720] becomes left 72, top 700, width 200-72 = 128 and
            // height 720-700 = 20. Opacity 0 keeps it invisible.
            Assert.Equal(new Rect(72, 700, 128, 20), new Rect(Canvas.GetLeft(link), Canvas.GetTop(link), link.Width, link.Height));
            Assert.Equal(0, link.Opacity);
            var widget = Assert.IsType<Canvas>(e.Children[1]);
            Assert.Equal(new Rect(300, 100, 100, 50), Bounds(widget.Clip));
            var path = Assert.IsType<Path>(Assert.Single(widget.Children));
            Assert.Equal(0xFFFF0000, Argb(path.Fill));
            // The /N appearance form is placed at the widget rectangle's corner (300,100), and the
            // rectangle also clips it.
            Assert.Equal(new Matrix(1, 0, 0, 1, 300, 100), M(path));
        }
    }
}
