// Does the host's part for a C1PdfViewer: a window-sized root with a toolbar and a viewer, the PDF
// named on the command line loaded, pages laid out and loaded, and what the viewer shows printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using C1.Silverlight.PdfViewer;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: example FILE.pdf");
            return 2;
        }
        PluginHost.Start(1024, 768);
        var viewer = new C1PdfViewer { Width = 1024, Height = 720 };
        var root = new StackPanel();
        root.Children.Add(new C1PdfViewerToolbar { Viewer = viewer });
        root.Children.Add(viewer);
        Application.Current.RootVisual = root;
        try
        {
            using (var file = File.OpenRead(args[0]))
                viewer.LoadDocument(file);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Cannot open {0}: {1}", args[0], e.Message);
            return 1;
        }
        PluginHost.Run();

        Console.WriteLine("Pages: {0}", viewer.PageCount);
        Console.WriteLine("Current page: {0}", viewer.PageNumber);
        Console.WriteLine("Outline:");
        PrintOutline(viewer.Bookmarks, "  ");
        if (viewer.PageCount > 0)
        {
            Console.WriteLine("Text of page {0}:", viewer.PageNumber);
            Console.WriteLine(TextOf(viewer.GetPages()[viewer.PageNumber - 1]));
        }
        return 0;
    }

    static void PrintOutline(IEnumerable<Bookmark> bookmarks, string indent)
    {
        foreach (var b in bookmarks)
        {
            Console.WriteLine("{0}{1} (page {2})", indent, b.Title, b.Page);
            PrintOutline(b.Children, indent + "  ");
        }
    }

    // The page's text blocks top to bottom, a line for each distinct baseline.
    static string TextOf(UIElement page)
    {
        var lines = PluginHost.Descendants(page).OfType<TextBlock>()
            .Select(t => new { t.Text, t.TransformToVisual(null).Transform(new Point()).Y })
            .GroupBy(t => Math.Round(t.Y)).OrderBy(g => g.Key)
            .Select(g => string.Concat(g.Select(t => t.Text)));
        return string.Join(Environment.NewLine, lines);
    }
}
