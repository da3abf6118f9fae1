/*
 * Drives a loaded viewer the way a user would. Host puts a C1PdfViewer in the root, and Load
 * passes the document bytes and calls PluginHost.Run to let queued work finish. Tests then send
 * mouse and key input through PluginHost and inspect the visual tree. Highlights are the
 * rectangles filled with the document source's selection brush, and At maps a character index on
 * the first text line to a page point. Cases cover find, selection, clipboard, links, bookmarks,
 * saving, printing, page listing and the TextBlockAdded event.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Xunit;

namespace C1.Silverlight.PdfViewer.Tests
{
    public class InteractionTests
    {
        /// <summary>
        /// Three pages with "apple" once each, in different case: "Apple one" on page 1, "two
        /// apple" on page 2 low on the page at y 72, and "three APPLE" on page 3.
        /// </summary>
        static readonly byte[] Apples = Docs.Pages(new[] { Docs.Text("Apple one"), Docs.Text("two apple", 72, 72), Docs.Text("three APPLE") });

        static PdfDocumentSource Source(Host host)
        {
            // The viewer's tree holds exactly one PdfDocumentSource, whose Text and selection
            // offsets the tests check.
            return PluginHost.Descendants(host.Viewer).OfType<PdfDocumentSource>().Single();
        }

        static Rectangle[] Highlights(Host host)
        {
            // Rectangles match by reference to the selection brush, so link rectangles and other
            // fills are left out.
            var brush = Source(host).SelectionBackground;
            return PluginHost.Descendants(host.Viewer).OfType<Rectangle>().Where(r => r.Fill == brush).ToArray();
        }

        // A point on the first line (12 pt, 6 pt a character) before the given character.
        static Point At(int chars, int y = 724)
        {
            // Text starts at x 72 on baseline y 720, and y 724 lies inside the glyphs. For
            // example, At(9) is (126, 724), just before the tenth character.
            return new Point(72 + 6 * chars, y);
        }

        static void Click(UIElement page, Point p, ModifierKeys modifiers = ModifierKeys.None)
        {
            // A click is a mouse down and up at the same point with no Run in between; two clicks
            // in a row count as a double click below.
            PluginHost.MouseDown(page, p, modifiers);
            PluginHost.MouseUp(page, p);
        }

        [Fact]
        public void FindCountsIgnoringCaseAndFindNextSelectsScrollsAndWraps()
        {
            var host = new Host().Load(Apples);
            var v = host.Viewer;
            // Text changes add 1, count changes 10 and number changes 100, so the total shows how
            // often each event fired. Setting FindText gives 11 (the count goes from 0 to 3 and
            // the number stays 0), and each of the four FindNext calls adds 100, for 411.
            int events = 0;
            v.FindTextChanged += (s, e) => events++;
            v.FindCountChanged += (s, e) => events += 10;
            v.FindNumberChanged += (s, e) => events += 100;
            v.FindText = "apple";
            Assert.Equal(3, v.FindCount);
            Assert.Equal(11, events);
            var src = Source(host);
            // Offsets are into the document text, where each page's text is followed by one
            // separator. Page 2 starts at 10 and page 3 at 20, so the matches sit at 0, 14 and 26,
            // and the fourth call wraps back to the first match.
            foreach (var (start, number, page) in new[] { (0, 1, 1), (14, 2, 2), (26, 3, 2), (0, 1, 1) })
            {
                v.FindNext();
                PluginHost.Run();
                // PageNumber is the viewer's current page after scrolling to the match, which for
                // the third match is still reported as 2.
                Assert.Equal((start, 5, number, page), (src.SelectionStart, src.SelectionLength, v.FindNumber, v.PageNumber));
                Assert.Equal(src.Text.Substring(start, 5), v.SelectedText);
            }
            // The scrolling has loaded all three pages by now.
            Assert.Equal(3, host.LoadedPages.Length);
            Assert.Equal(411, events);
        }

        [Theory]
        [InlineData("pear")]
        [InlineData("")]
        public void FindWithoutMatchCountsNoneAndFindNextKeepsSelection(string find)
        {
            // An empty search and one with no match both leave the count and number at 0 and the
            // selection empty.
            var host = new Host().Load(Apples);
            host.Viewer.FindText = find;
            host.Viewer.FindNext();
            Assert.Equal(0, host.Viewer.FindCount);
            Assert.Equal(0, host.Viewer.FindNumber);
            Assert.Equal("", host.Viewer.SelectedText);
        }

        [Fact]
        public void FindNextStartsAtTheViewport()
        {
            var host = new Host().Load(Apples);
            host.Viewer.FindText = "apple";
            // The viewport is moved to page 3 first, so the search begins there and the first
            // match found is number 3 rather than 1.
            host.Viewer.GoToPage(3);
            PluginHost.Run();
            host.Viewer.FindNext();
            Assert.Equal(3, host.Viewer.FindNumber);
        }

        [Fact]
        public void ClickShiftClickAndDoubleClickSelectAndHighlight()
        {
            var host = new Host().Load(Docs.Pages(new[] { Docs.Text("Hello big world") }));
            var page = host.LoadedPages[0];
            // A plain click only places the anchor, so nothing is selected yet.
            Click(page, At(9));
            Assert.Equal("", host.Viewer.SelectedText);
            // Shift-click extends from the earlier click at character 9 to character 3, selecting
            // indices 3 to 8 of "Hello big world". At 6 pt per character the six characters give a
            // 36-wide highlight, placed directly in the page element.
            Click(page, At(3), ModifierKeys.Shift);
            Assert.Equal("lo big", host.Viewer.SelectedText);
            var first = Highlights(host);
            Assert.Single(first);
            Assert.Equal(36, first[0].Width);
            Assert.Same(page, first[0].Parent);
            // Two clicks at character 12 select the whole word around it, "world": 5 characters,
            // 30 wide.
            Click(page, At(12));
            Click(page, At(12));
            Assert.Equal("world", host.Viewer.SelectedText);
            Assert.Equal(30, Assert.Single(Highlights(host)).Width);
        }

        [Fact]
        public void DragSelectsAcrossLinesAndPages()
        {
            // A 1500-high window loads both pages at once, so the drag can cross from one to the
            // other.
            var host = new Host(800, 1500).Load(Docs.Pages(new[] { Docs.Text("Hello big world") + Docs.Text("next line", 72, 700), Docs.Text("Second page") }));
            var pages = host.LoadedPages;
            // The drag runs from character 13 of "Hello big world" down to line two at y 704 and
            // on to character 3 of page 2. Lines join with CR LF, and each line touched gets its
            // own highlight, one of them on the second page.
            PluginHost.MouseDown(pages[0], At(13));
            PluginHost.MouseMove(pages[0], At(4, 704));
            PluginHost.MouseMove(pages[1], At(3));
            PluginHost.MouseUp(pages[1], At(3));
            Assert.Equal("ld\r\nnext line\r\nSec", host.Viewer.SelectedText);
            Assert.Equal(3, Highlights(host).Length);
            Assert.Single(Highlights(host), r => r.Parent == pages[1]);
        }

        [Theory]
        [InlineData(false, ModifierKeys.None, "apple")]
        [InlineData(true, ModifierKeys.Control, "apple")]
        [InlineData(true, ModifierKeys.None, "")]
        public void CopyPutsSelectedTextOnTheClipboard(bool key, ModifierKeys modifiers, string expected)
        {
            var host = new Host().Load(Apples);
            // The clipboard is cleared first, so the check cannot pass on text left by an earlier
            // test.
            Clipboard.SetText("");
            host.Viewer.FindText = "APPLE";
            // Two FindNext calls select the second match, the "apple" on page 2.
            host.Viewer.FindNext();
            host.Viewer.FindNext();
            if (key)
                PluginHost.KeyDown(host.LoadedPages[0], Key.C, modifiers);
            else
                host.Viewer.Copy();
            Assert.Equal(expected, Clipboard.GetText());
        }

        [Theory]
        [InlineData("/A << /S /URI /URI (http://example.com/a) >>", 1)]
        [InlineData("/Dest [9 0 R /XYZ 0 792 0]", 3)]
        [InlineData("/A << /S /GoTo /D [7 0 R /Fit] >>", 2)]
        [InlineData("/Dest (far)", 3)]
        [InlineData("/A << /S /GoTo /D (near) >>", 2)]
        public void PressingALinkNavigates(string action, int page)
        {
            // With a fresh writer the page objects are 5, 7 and 9, so targets on 7 reach page 2
            // and targets on 9 reach page 3. The named destinations far and near point there
            // directly or through a /D dictionary.
            var host = new Host().Load(Docs.Pages(new[] { Docs.Text("Link"), Docs.Text("B"), Docs.Text("C") },
                new[] { "/Annots [<< /Type /Annot /Subtype /Link /Rect [72 600 172 620] " + action + " >>]", "", "" },
                "/Names << /Dests << /Names [(far) [9 0 R /XYZ 0 792 0] (near) << /D [7 0 R /Fit] >>] >> >>"));
            Uri uri = null;
            host.Viewer.RequestNavigate += (s, e) => uri = e.Uri;
            // The link annotation is the only rectangle among the page's children.
            var link = host.LoadedPages[0].Children.OfType<Rectangle>().Single();
            // A point inside the link rectangle, whose Rect spans 100 by 20.
            PluginHost.MouseDown(link, new Point(50, 10));
            PluginHost.Run();
            Assert.Equal(page, host.Viewer.PageNumber);
            // Only the URI action raises RequestNavigate, and it leaves the viewer on page 1.
            Assert.Equal(page == 1 ? new Uri("http://example.com/a") : null, uri);
        }

        [Fact]
        public void ClicksDragAndFindAddAPagesLinksAndWidgetsOnce()
        {
            var w = new PdfWriter();
            // The form is object 1, so the catalog, page tree and font of Docs.Pages become
            // objects 2, 3 and 4; the 4 0 R in its resources is that font.
            w.AddStream("<< /Subtype /Form /BBox [0 0 100 50] /Resources << /Font << /F1 4 0 R >> >> >>", "BT /F1 12 Tf 2 20 Td (Field value) Tj ET");
            var host = new Host();
            int added = 0;
            // Subscribed before Load so the first load is seen; only the widget's text is counted.
            host.Viewer.TextBlockAdded += (s, e) => added += e.TextBlock.Text == "Field value" ? 1 : 0;
            host.Load(Docs.Pages(new[] { Docs.Text("Apple one") }, new[] { "/Annots [<< /Subtype /Link /Rect [72 600 172 620] /A << /S /URI /URI (http://x.org/) >> >> "
                + "<< /Subtype /Widget /Rect [300 100 400 150] /AP << /N 1 0 R >> >>]" }, w: w));
            var page = host.LoadedPages[0];
            // Each of these actions changes the selection. The checks below require that the page
            // still has one link rectangle and one widget text block, and that TextBlockAdded
            // fired once for that block.
            Click(page, At(2));
            Click(page, At(5));
            PluginHost.MouseDown(page, At(1));
            PluginHost.MouseMove(page, At(6));
            PluginHost.MouseUp(page, At(6));
            host.Viewer.FindText = "apple";
            host.Viewer.FindNext();
            Assert.Single(page.Children.OfType<Rectangle>(), r => r.Fill != Source(host).SelectionBackground);
            Assert.Single(PluginHost.Descendants(page).OfType<TextBlock>(), t => t.Text == "Field value");
            Assert.Equal(1, added);
        }

        [Fact]
        public void BookmarksGiveTheOutlineAndGoToPageFollowsThem()
        {
            var w = new PdfWriter();
            // Objects 1 to 7 come first, so the catalog is 8 and the pages are objects 12, 14 and
            // 16. Intro's /Dest therefore reaches page 3, Detail's action object 5 reaches page 2,
            // and End's name (end) reaches page 1 through object 7.
            w.Add("<< /Type /Outlines /First 2 0 R /Last 4 0 R /Count 3 >>");
            w.Add("<< /Title (Intro) /Parent 1 0 R /Next 4 0 R /First 3 0 R /Last 3 0 R /Dest [16 0 R /XYZ 0 792 0] >>");
            w.Add("<< /Title (Detail) /Parent 2 0 R /A 5 0 R >>");
            w.Add("<< /Title (End) /Parent 1 0 R /Prev 2 0 R /Dest (end) >>");
            w.Add("<< /S /GoTo /D [14 0 R /Fit] >>");
            w.Add("<< /Names [(end) 7 0 R] >>");
            w.Add("<< /D [12 0 R /Fit] >>");
            var host = new Host().Load(Docs.Pages(new[] { Docs.Text("A"), Docs.Text("B"), Docs.Text("C") }, null, "/Outlines 1 0 R /Names << /Dests 6 0 R >>", w));
            var marks = host.Viewer.Bookmarks;
            Assert.Equal(new[] { "Intro 3", "End 1" }, marks.Select(b => b.Title + " " + b.Page));
            Assert.Equal("Detail 2", marks[0].Children.Select(b => b.Title + " " + b.Page).Single());
            // GoToPage takes a bookmark's one-based Page, and the scroll takes effect once Run has
            // processed it.
            host.Viewer.GoToPage(marks[0].Page);
            PluginHost.Run();
            Assert.Equal(3, host.Viewer.PageNumber);
        }

        [Fact]
        public void SaveDocumentWritesTheLoadedBytes()
        {
            var host = new Host().Load(Apples);
            var saved = new MemoryStream();
            host.Viewer.SaveDocument(saved);
            // SaveDocument must write the bytes given to Load unchanged.
            Assert.Equal(Apples, saved.ToArray());
        }

        [Fact]
        public void PrintGivesOnePageVisualAPageScaledToFit()
        {
            // The first page is 306 by 396 pt and the second a landscape 792 by 612.
            var host = new Host().Load(Docs.Pages(new[] { Docs.Text("Small", 10, 10), Docs.Text("Wide", 10, 10) },
                new[] { "/MediaBox [0 0 306 396]", "/MediaBox [0 0 792 612]" }));
            host.Viewer.Print("doc");
            Assert.Equal("doc", PluginHost.PrintedDocumentName);
            var printed = PluginHost.PrintedPages;
            Assert.Equal(new[] { "Small", "Wide" }, printed.Select(Host.TextOf));
            var pages = printed.Select(p => PluginHost.Descendants(p).OfType<PdfPageElement>().Single()).ToArray();
            // The small page has the same proportions as the 816 by 1056 printed visual, so
            // scaling by 816 / 306 fills it exactly. The wide page is scaled to a width of 816,
            // compared to 6 decimal places.
            Assert.Equal(new Rect(0, 0, 816, 1056), pages[0].TransformToVisual(printed[0]).TransformBounds(new Rect(0, 0, 306, 396)));
            Assert.Equal(816, pages[1].TransformToVisual(printed[1]).TransformBounds(new Rect(0, 0, 792, 612)).Width, 6);
        }

        [Fact]
        public void GetPagesGivesEveryPageLoaded()
        {
            var host = new Host().Load(Docs.Numbered(3));
            // GetPages returns an element for every page, in order, each holding "Page N" from
            // Docs.Numbered.
            Assert.Equal(new[] { "Page 1", "Page 2", "Page 3" }, host.Viewer.GetPages().Select(Host.TextOf));
        }

        [Fact]
        public void TextBlockAddedChangesStay()
        {
            var host = new Host();
            var red = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
            // Subscribed before Load, the handler recolors each text block as it is added; the
            // check is that every block still holds that same brush instance afterwards.
            host.Viewer.TextBlockAdded += (s, e) => e.TextBlock.Foreground = red;
            host.Load(Docs.Pages(new[] { Docs.Text("One") + Docs.Text("Two", 72, 700) }));
            var blocks = PluginHost.Descendants(host.LoadedPages[0]).OfType<TextBlock>().ToArray();
            Assert.Equal(2, blocks.Length);
            Assert.All(blocks, b => Assert.Same(red, b.Foreground));
        }
    }
}
