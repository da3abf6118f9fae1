/*
 * Tests drive a PDF viewer inside a test plugin host: each test builds a Host, loads generated
 * documents from Docs, changes the viewer through its API, mouse wheel or viewport size, and calls
 * PluginHost.Run before asserting so pending layout and page loading complete. The assertions
 * check page count, scroll position, zoom, column layout and which pages have loaded. The expected
 * numbers assume pages 816 wide and 1056 tall at zoom 1, and a default viewport of 800 by 600, as
 * the fit-mode zooms imply.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Xunit;

namespace C1.Silverlight.PdfViewer.Tests
{
    public class ViewerTests
    {
        /// <summary>
        /// Single makes any test that calls this fail unless the viewer holds exactly one pages
        /// panel.
        /// </summary>
        static C1PagesPanel Panel(Host host)
        {
            return PluginHost.Descendants(host.Viewer).OfType<C1PagesPanel>().Single();
        }

        static string[] LoadedTexts(Host host)
        {
            return host.LoadedPages.Select(p => Host.TextOf(p)).ToArray();
        }

        [Fact]
        public void LoadDocumentShowsPagesAndLoadsThoseInView()
        {
            var host = new Host();
            int changes = 0;
            host.Viewer.PageCountChanged += (s, e) => changes++;
            host.Load(Docs.Numbered(5));
            Assert.Equal(5, host.Viewer.PageCount);
            Assert.Equal(1, changes);
            Assert.Equal(5, Panel(host).Children.Count);
            // The panel has a child for all five pages, but only the first page fills the 600-high
            // viewport, so only one page loads.
            var loaded = host.LoadedPages;
            Assert.Single(loaded);
            Assert.Equal("Page 1", Host.TextOf(loaded[0]));
        }

        [Fact]
        public void BlankPageLoadsAndTheHostGoesIdle()
        {
            var host = new Host();
            host.Viewer.LoadDocument(new MemoryStream(Docs.Pages(new[] { "" })));
            // The test requires Run to return less than the 300 it was given, so loading a blank
            // page must finish before that limit.
            Assert.True(PluginHost.Run(300) < 300);
            Assert.Single(host.LoadedPages);
        }

        [Fact]
        public void LoadDocumentOfNonPdfThrowsAndViewerStaysUsable()
        {
            var host = new Host().Load(Docs.Numbered(2));
            // The failed load must leave the previous two-page document in place, and a later load
            // must still work.
            Assert.Throws<PdfParserException>(() => host.Load(System.Text.Encoding.ASCII.GetBytes("not a pdf")));
            Assert.Equal(2, host.Viewer.PageCount);
            host.Load(Docs.Numbered(3, " of 3"));
            Assert.Equal(3, Panel(host).Children.Count);
            Assert.Equal(new[] { "Page 1 of 3" }, LoadedTexts(host));
        }

        /// <summary>The wheel over a page scrolls (down to the end at most); PageNumber follows and the page in view loads.</summary>
        [Theory]
        [InlineData(-1200, 2)]
        [InlineData(-100000, 5)]
        public void MouseWheelScrollsAndLoadsWhatComesIntoView(int delta, int page)
        {
            var host = new Host().Load(Docs.Numbered(5));
            // A delta of -1200 moves down to page 2, while -100000 stops at the last page. Page 1
            // stays loaded after it scrolls out of view.
            PluginHost.MouseWheel(host.LoadedPages[0], new Point(10, 10), delta);
            PluginHost.Run();
            Assert.Equal(page, host.Viewer.PageNumber);
            Assert.Equal(new[] { "Page 1", "Page " + page }, LoadedTexts(host));
            // Wheeling up by 1000 over the second loaded page moves back by exactly one page.
            PluginHost.MouseWheel(host.LoadedPages[1], new Point(10, 10), 1000);
            PluginHost.Run();
            Assert.Equal(page - 1, host.Viewer.PageNumber);
        }

        [Theory]
        [InlineData(4, 4)]
        [InlineData(0, 1)]
        [InlineData(9, 5)]
        public void GoToPageBringsPageToTopAndLoadsIt(int page, int expected)
        {
            var host = new Host().Load(Docs.Numbered(5));
            // Starting from page 3 makes the second GoToPage move either backward or forward. The
            // inline cases show that 0 clamps to 1 and 9 clamps to 5.
            host.Viewer.GoToPage(3);
            PluginHost.Run();
            host.Viewer.GoToPage(page);
            PluginHost.Run();
            Assert.Equal(expected, host.Viewer.PageNumber);
            Assert.Contains("Page " + expected, LoadedTexts(host));
        }

        [Fact]
        public void GoToPageRightAfterLoadingAnotherDocument()
        {
            var host = new Host().Load(Docs.Numbered(2));
            host.Viewer.LoadDocument(new MemoryStream(Docs.Numbered(5)));
            // There is no Run between the load and GoToPage, and page 3 exists only in the new
            // five-page document.
            host.Viewer.GoToPage(3);
            PluginHost.Run();
            Assert.Equal(3, host.Viewer.PageNumber);
        }

        /// <summary>A zoom change scales the extent, rewraps the rows, and resumes loading with bitmap caches at the new scale.</summary>
        [Fact]
        public void ZoomScalesPagesAndLoadsThoseNowInView()
        {
            var host = new Host().Load(Docs.Numbered(5));
            var zooms = new List<double>();
            // The old and new zoom are packed into one number. From 1 to 0.25 this gives 1 * 10 +
            // 0.25 = 10.25.
            host.Viewer.ZoomChanged += (s, e) => zooms.Add(e.OldValue * 10 + e.NewValue);
            host.Viewer.Zoom = 0.25;
            PluginHost.Run();
            Assert.Equal(new[] { 10.25 }, zooms);
            var scroll = PluginHost.Descendants(host.Viewer).OfType<ScrollPresenter>().Single();
            // At 0.25, three 204-wide pages fit in each 800-wide row. Five pages therefore make
            // two rows, for an extent height of 2 * 264 = 528.
            Assert.Equal(2 * 1056 * 0.25, scroll.ExtentHeight, 6);
            Assert.Equal(3, Panel(host).ActualColumns);
            Assert.Equal(5, host.LoadedPages.Length);
            Assert.All(host.LoadedPages, p => Assert.Equal(0.25, ((BitmapCache)p.CacheMode).RenderAtScale));
        }

        [Theory]
        [InlineData(ViewMode.FitWidth, 800 / 816.0, 1)]
        [InlineData(ViewMode.OnePage, 600 / 1056.0, 1)]
        [InlineData(ViewMode.TwoPages, 800 / 1632.0, 2)]
        public void FitModeSetsZoomAndColumnsAndFollowsResize(ViewMode mode, double zoom, int columns)
        {
            var host = new Host().Load(Docs.Numbered(5));
            var modes = new List<ViewMode>();
            host.Viewer.ViewModeChanged += (s, e) => modes.Add(e.NewValue);
            host.Viewer.ViewMode = mode;
            PluginHost.Run();
            Assert.Equal(new[] { mode }, modes);
            Assert.Equal(zoom, host.Viewer.Zoom, 6);
            Assert.Equal(columns, Panel(host).ActualColumns);
            PluginHost.Resize(400, 300);
            PluginHost.Run();
            // Halving both sides of the viewport halves the fitted zoom in every mode.
            Assert.Equal(zoom / 2, host.Viewer.Zoom, 6);
        }

        [Fact]
        public void NormalModeKeepsZoomAndFillsRowsToViewportWidth()
        {
            var host = new Host(1700, 600).Load(Docs.Numbered(5));
            host.Viewer.ViewMode = ViewMode.TwoPages;
            PluginHost.Run();
            host.Viewer.ViewMode = ViewMode.Normal;
            PluginHost.Run();
            // In a 1700 by 600 host, TwoPages picks the smaller fit, which is 600/1056 ≈ 0.568.
            // Normal keeps that zoom, and 1700 divided by 816 * 0.568 ≈ 464 gives 3 columns.
            Assert.Equal(600 / 1056.0, host.Viewer.Zoom, 6);
            Assert.Equal(3, Panel(host).ActualColumns);
        }

        /// <summary>Fixed columns wrap after that many pages; 0 wraps at the width; ActualColumns counts a single row too.</summary>
        [Theory]
        [InlineData(2, 5, 2, 3)]
        [InlineData(3, 2, 2, 1)]
        [InlineData(0, 1, 1, 1)]
        public void PagesPanelColumns(int columns, int pages, int actual, int rows)
        {
            var host = new Host().Load(Docs.Numbered(pages));
            var panel = Panel(host);
            panel.Columns = columns;
            PluginHost.Run();
            Assert.Equal(actual, panel.ActualColumns);
            // The desired size is the exact multiple of a page in each direction, with no spacing
            // between pages. For example, 2 columns and 3 rows give 1632 by 3168.
            Assert.Equal(new Size(actual * 816, rows * 1056), panel.DesiredSize);
        }
    }
}
