/*
 * Drives a C1PdfViewerToolbar bound to a C1PdfViewer under PluginHost and checks that each toolbar
 * control both changes the viewer and follows changes made on the viewer. Start hosts both in a
 * StackPanel and loads a generated numbered document. Enter types text, presses Enter and then
 * runs the host so queued work completes before the asserts. Zoom, view-mode toggles, page number
 * and find box are covered, plus template part type checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Xunit;

namespace C1.Silverlight.PdfViewer.Tests
{
    public class ToolbarTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so this initializer gives each test a fresh
        /// toolbar. The template test uses it directly without Start.
        /// </summary>
        C1PdfViewerToolbar bar = new C1PdfViewerToolbar();
        C1PdfViewer viewer;

        /// <summary>
        /// With loadAfter the host runs before any document loads, so the toolbar first sees a
        /// viewer with no document. The pages argument is 0 for no document.
        /// </summary>
        void Start(int pages, bool loadAfter = false, string words = "")
        {
            PluginHost.Start(800, 650);
            viewer = new C1PdfViewer { Width = 800, Height = 600 };
            bar = new C1PdfViewerToolbar { Viewer = viewer };
            Application.Current.RootVisual = new StackPanel { Children = { bar, viewer } };
            if (loadAfter) PluginHost.Run();
            if (pages > 0) Load(pages, words);
        }

        void Load(int pages, string words = "")
        {
            // LoadDocument alone is not enough; Run processes the pending load before the caller
            // asserts.
            viewer.LoadDocument(new MemoryStream(Docs.Numbered(pages, words)));
            PluginHost.Run();
        }

        void Enter(Control c, string text)
        {
            PluginHost.Type(c, text);
            PluginHost.KeyDown(c, Key.Enter);
            PluginHost.Run();
        }

        [Fact]
        public void PageNumberBoxGoesToTypedPageAndShowsCurrentPageOnLostFocus()
        {
            Start(5);
            var box = bar._elementPageNumber;
            Assert.Equal("1", box.Text);
            // Typed digits move the viewer only when Enter is pressed.
            Enter(box, "3");
            Assert.Equal(3, viewer.PageNumber);
            Enter(box, "x");
            Assert.Equal(3, viewer.PageNumber);
            // Text that isn't a page number leaves the page unchanged and keeps the typed text
            // until focus leaves.
            Assert.Equal("3x", box.Text);
            PluginHost.Focus(bar._elementFind);
            Assert.Equal("3", box.Text);
            // Navigation from the viewer side also updates the box, once the host has run.
            viewer.GoToPage(5);
            PluginHost.Run();
            Assert.Equal("5", box.Text);
        }

        /// <summary>
        /// The fixed zoom texts always end the list; mode entries, when present, come first.
        /// </summary>
        const string Zooms = "10%|25%|50%|75%|100%|125%|150%|200%|300%|400%";

        /// <summary>Without a document the list holds the zooms alone; each document's page count decides "Two pages".</summary>
        [Theory]
        [InlineData(0, 1, false, "Fit width|One page|")]
        [InlineData(0, 3, false, "Fit width|One page|Two pages|")]
        [InlineData(0, 3, true, "Fit width|One page|Two pages|")]
        [InlineData(1, 3, false, "Fit width|One page|Two pages|")]
        [InlineData(3, 1, false, "Fit width|One page|")]
        public void ZoomListOffersModesThenFixedZooms(int before, int pages, bool loadAfter, string modes)
        {
            Start(before, loadAfter);
            if (loadAfter) Assert.Equal(Zooms, string.Join("|", bar._elementZoom.ItemTexts));
            Load(pages);
            Assert.Equal(modes + Zooms, string.Join("|", bar._elementZoom.ItemTexts));
            // The "Two pages" toggle is enabled only when the loaded document has more than one
            // page.
            Assert.Equal(pages > 1, bar._elementTwoPages.IsEnabled);
        }

        [Fact]
        public void ZoomListSetsAndFollowsZoomAndViewMode()
        {
            Start(3);
            var zoom = bar._elementZoom;
            viewer.ViewMode = ViewMode.OnePage;
            Assert.Equal(ViewMode.OnePage, zoom.SelectedItem);
            // Zoom items are either ViewMode values or double factors. Picking 2.0 switches back
            // to Normal mode and sets Zoom to 2.
            zoom.SelectedItem = zoom.Items.First(i => i is double && (double)i == 2.0);
            Assert.Equal(ViewMode.Normal, viewer.ViewMode);
            Assert.Equal(2.0, viewer.Zoom);
            zoom.SelectedItem = ViewMode.TwoPages;
            Assert.Equal(ViewMode.TwoPages, viewer.ViewMode);
            viewer.ViewMode = ViewMode.Normal;
            viewer.Zoom = 0.5;
            // The list follows the viewer: zoom 0.5 selects the 0.5 item and shows "50%".
            Assert.Equal(0.5, zoom.SelectedItem);
            Assert.Equal("50%", zoom.Text);
        }

        /// <summary>
        /// A percent sign and surrounding spaces are optional. "abc" ends at 1.0, not at the prior
        /// zoom of 2. Mode text switches the view mode instead.
        /// </summary>
        [Theory]
        [InlineData("150%", ViewMode.Normal, 1.5)]
        [InlineData(" 75 ", ViewMode.Normal, 0.75)]
        [InlineData("abc", ViewMode.Normal, 1.0)]
        [InlineData("One page", ViewMode.OnePage, 0)]
        public void TypedZoomIsReadAsPercentOrModeText(string text, ViewMode mode, double expected)
        {
            Start(3);
            viewer.Zoom = 2;
            bar._elementZoom.ItemTexts.ToList();
            Enter(bar._elementZoom, text);
            Assert.Equal(mode, viewer.ViewMode);
            if (mode == ViewMode.Normal) Assert.Equal(expected, viewer.Zoom);
        }

        [Theory]
        [InlineData(ViewMode.FitWidth)]
        [InlineData(ViewMode.OnePage)]
        [InlineData(ViewMode.TwoPages)]
        public void ModeTogglesSetAndFollowViewMode(ViewMode mode)
        {
            Start(3);
            var toggles = new[] { bar._elementFitWidth, bar._elementOnePage, bar._elementTwoPages };
            // FitWidth, OnePage and TwoPages have values 1, 2 and 3, so subtracting 1 indexes this
            // array.
            var toggle = toggles[(int)mode - 1];
            PluginHost.Click(toggle);
            Assert.Equal(mode, viewer.ViewMode);
            // Clicking a checked toggle again returns the viewer to Normal.
            PluginHost.Click(toggle);
            Assert.Equal(ViewMode.Normal, viewer.ViewMode);
            viewer.ViewMode = mode;
            // Setting the mode on the viewer checks only the matching toggle.
            Assert.Equal(new[] { 1, 2, 3 }.Select(m => m == (int)mode), toggles.Select(t => t.IsChecked == true));
            viewer.ViewMode = ViewMode.Normal;
            Assert.DoesNotContain(toggles, t => t.IsChecked == true);
        }

        [Fact]
        public void FindBoxFindsAndReportsResults()
        {
            Start(3, words: " apple");
            var find = bar._elementFind;
            var shown = PluginHost.Descendants(bar).OfType<TextBlock>().Single();
            PluginHost.Type(find, "APPLE");
            Assert.Equal("APPLE", viewer.FindText);
            // Matching ignores case, and "0 of 3" means three matches with none selected yet.
            Assert.Equal("0 of 3", bar.FindResults);
            PluginHost.KeyDown(find, Key.Enter);
            PluginHost.KeyDown(find, Key.Enter);
            // Each Enter steps to the next match, and the toolbar's only TextBlock mirrors
            // FindResults.
            Assert.Equal("2 of 3", bar.FindResults);
            Assert.Equal("2 of 3", shown.Text);
            PluginHost.Type(find, "s");
            // "APPLES" has no matches, so the display shows a bare "0". Empty text clears it.
            Assert.Equal("0", shown.Text);
            find.Text = "";
            Assert.Equal("", shown.Text);
        }

        [Theory]
        [InlineData("<ToggleButton x:Name='PageNumber' />", true)]
        [InlineData("<TextBox x:Name='PageNumber' />", false)]
        public void TemplatePartOfWrongTypeThrows(string part, bool throws)
        {
            bar.Template = (ControlTemplate)XamlReader.Load("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><StackPanel>" + part + "</StackPanel></ControlTemplate>");
            var e = Record.Exception(() => bar.ApplyTemplate());
            // A part named PageNumber that isn't a TextBox makes ApplyTemplate throw an
            // InvalidOperationException naming the toolbar class. The toolbar then stays unloaded.
            Assert.Equal(throws, e is InvalidOperationException && e.Message.Contains("C1PdfViewerToolbar"));
            Assert.Equal(!throws, bar._isLoaded);
        }
    }
}
