using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C1.Silverlight.PdfViewer.Tests
{
    /// <summary>Test documents and a host with a viewer in a window-sized root.</summary>
    internal static class Docs
    {
        /// <summary>A document with one Letter-size page (612 x 792 pt) for each content stream,
        /// using the Helvetica font /F1 (WinAnsi), with optional extra page entries and catalog entries.</summary>
        public static byte[] Pages(string[] contents, string[] pageExtras = null, string catalogExtra = "", PdfWriter w = null)
        {
            w = w ?? new PdfWriter();
            int catalog = w.Reserve(), pages = w.Reserve();
            int font = w.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            var kids = contents.Select((c, i) =>
            {
                int content = w.AddStream("<<>>", c);
                return w.Add("<< /Type /Page /Parent " + pages + " 0 R /Contents " + content + " 0 R " + (pageExtras == null ? "" : pageExtras[i]) + " >>");
            }).ToList();
            w.Set(pages, "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count
                + " /MediaBox [0 0 612 792] /Resources << /Font << /F1 " + font + " 0 R >> >> >>");
            w.Set(catalog, "<< /Type /Catalog /Pages " + pages + " 0 R " + catalogExtra + " >>");
            return w.Save(catalog);
        }

        /// <summary>A text line at (x, y) in 12 pt Helvetica.</summary>
        public static string Text(string text, int x = 72, int y = 720)
        {
            return "BT /F1 12 Tf " + x + " " + y + " Td (" + text + ") Tj ET\n";
        }

        /// <summary>Pages whose text is "Page N" followed by the given words.</summary>
        public static byte[] Numbered(int count, string words = "")
        {
            return Pages(Enumerable.Range(1, count).Select(i => Text("Page " + i + words)).ToArray());
        }
    }

    /// <summary>The stand-in plug-in with a viewer as its root visual.</summary>
    internal class Host
    {
        public readonly C1PdfViewer Viewer;

        public Host(double width = 800, double height = 600, UIElement root = null)
        {
            PluginHost.Start(width, height);
            Viewer = new C1PdfViewer();
            Application.Current.RootVisual = root ?? Viewer;
        }

        public Host Load(byte[] pdf)
        {
            Viewer.LoadDocument(new MemoryStream(pdf));
            PluginHost.Run();
            return this;
        }

        /// <summary>The page presenters' canvases that are loaded, by page index.</summary>
        public PdfPageElement[] LoadedPages
        {
            get
            {
                return PluginHost.Descendants(Viewer).OfType<PdfPageElement>().ToArray();
            }
        }

        public static string TextOf(UIElement page)
        {
            return string.Concat(PluginHost.Descendants(page).OfType<TextBlock>().Select(t => t.Text));
        }
    }
}
