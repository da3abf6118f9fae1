/*
 * Base for a loaded document shown as a control. It holds a ScrollPresenter that scrolls and
 * scales a C1PagesPanel of page presenters, and it leaves text, selection, saving, printing and
 * page size to derived classes. GoToPage only records a pending page, which ShowPendingPage
 * applies after the scroll presenter's next layout pass, when page positions are known.
 * CurrentPage and GetClip read the laid-out pages against the viewport. ScrollPresenter measures
 * its single child at unlimited size, scales it with a render transform, and shifts it by offsets
 * clamped to the scaled extent less the viewport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.Silverlight.PdfViewer.Common
{
    /// <summary>
    /// Base of a loaded document: shows its pages, one presenter a page made from PageTemplate, in a
    /// C1PagesPanel that a ScrollPresenter scrolls and scales by Zoom.
    /// </summary>
    internal abstract class DocumentSource : UserControl
    {
        DataTemplate _pageTemplate;
        /// <summary>
        /// 1-based page waiting to be scrolled to, or 0 for none. GoToPage sets it and
        /// ShowPendingPage clears it.
        /// </summary>
        int _pendingPage;

        protected DocumentSource()
        {
            ScrollPresenter = new ScrollPresenter();
            PagesPanel = new C1PagesPanel();
            // Semi-transparent blue, so the selected text still shows through.
            SelectionBackground = new SolidColorBrush(Color.FromArgb(0x60, 0x33, 0x99, 0xFF));
            // Every layout pass of the scroll presenter gets a chance to apply a pending GoToPage.
            ScrollPresenter.LayoutUpdated += delegate { ShowPendingPage(); };
        }

        public event EventHandler<RequestNavigateEventArgs> RequestNavigate;
        public event EventHandler<TextBlockAddedEventArgs> TextBlockAdded;

        internal ScrollPresenter ScrollPresenter { get; private set; }
        internal C1PagesPanel PagesPanel { get; private set; }
        /// <summary>
        /// Set by the derived class. GoToPage clamps against it.
        /// </summary>
        internal int PageCount { get; set; }
        internal Brush SelectionBackground { get; set; }

        /// <summary>
        /// Stored only in the ScrollPresenter, which rescales its child when the value is set.
        /// </summary>
        internal double Zoom
        {
            get { return ScrollPresenter.Zoom; }
            set { ScrollPresenter.Zoom = value; }
        }

        internal DataTemplate PageTemplate
        {
            get { return _pageTemplate; }
            set
            {
                // The previous template is passed on so the derived class can compare. The hook
                // runs even when the same template is set again.
                var old = _pageTemplate;
                _pageTemplate = value;
                OnPageTemplateChanged(old);
            }
        }

        /// <summary>
        /// Brings the top of the page (1-based, kept within the document) to the top of the viewport
        /// after the next layout pass, when the pages' places are known.
        /// </summary>
        internal void GoToPage(int pageNumber)
        {
            // Clamped into 1..PageCount, so with 10 pages 0 becomes 1 and 15 becomes 10.
            _pendingPage = Math.Max(1, Math.Min(pageNumber, PageCount));
            // Forces a layout pass, so LayoutUpdated fires and ShowPendingPage runs even if
            // nothing else changed.
            ScrollPresenter.InvalidateArrange();
        }

        void ShowPendingPage()
        {
            // A page whose presenter doesn't exist yet stays pending and is tried again on a later
            // pass.
            if (_pendingPage < 1 || _pendingPage > PagesPanel.Children.Count || !PagesPanel.IsInVisualTree())
                return;
            var page = PagesPanel.Children[_pendingPage - 1];
            // Cleared before scrolling. The layout that the offset change causes then doesn't
            // scroll back to this page.
            _pendingPage = 0;
            var top = page.TransformToVisual(PagesPanel).Transform(new Point());
            // The page's top is in the panel's unscaled units, so it is multiplied by Zoom. A top
            // at 1100 with zoom 0.5 scrolls to 550, clamped by VerticalOffset.
            ScrollPresenter.VerticalOffset = top.Y * Zoom;
        }

        /// <summary>
        /// The 1-based number of the page at the top of the viewport.
        /// </summary>
        internal int CurrentPage
        {
            get
            {
                // Finds the first page whose bottom edge lies more than half a pixel below the
                // viewport's top. A page scrolled off except for a rounding sliver doesn't count.
                var children = PagesPanel.Children;
                for (int i = 0; i < children.Count; i++)
                {
                    var bottom = children[i].TransformToVisual(ScrollPresenter).Transform(new Point(0, children[i].RenderSize.Height));
                    if (bottom.Y > 0.5)
                        return i + 1;
                }
                // Every page is above the viewport: the last page. With no pages: 1.
                return Math.Max(children.Count, 1);
            }
        }

        /// <summary>
        /// The visible part of page i in the page's own coordinates, Rect.Empty if none.
        /// </summary>
        internal Rect GetClip(int i)
        {
            // Empty until the page has been laid out with a non-zero size.
            var page = PagesPanel.Children[i] as FrameworkElement;
            if (page == null || page.RenderSize.Width <= 0 || page.RenderSize.Height <= 0)
                return Rect.Empty;
            // The viewport is mapped into the page's own units, so zoom and scrolling are undone.
            // Intersecting it with the page bounds keeps only the visible part.
            var viewport = ScrollPresenter.TransformToVisual(page).TransformBounds(new Rect(0, 0, ScrollPresenter.RenderSize.Width, ScrollPresenter.RenderSize.Height));
            viewport.Intersect(new Rect(0, 0, page.RenderSize.Width, page.RenderSize.Height));
            return viewport.IsEmpty || viewport.Width <= 0 || viewport.Height <= 0 ? Rect.Empty : viewport;
        }

        internal void OnRequestNavigate(RequestNavigateEventArgs e)
        {
            if (RequestNavigate != null)
                RequestNavigate(this, e);
        }

        internal void OnTextBlockAdded(TextBlockAddedEventArgs e)
        {
            if (TextBlockAdded != null)
                TextBlockAdded(this, e);
        }

        /// <summary>
        /// SuspendLayout and ContinueLayout do nothing here. C1PdfViewer calls them around each
        /// zoom change for derived classes that override them.
        /// </summary>
        internal virtual void SuspendLayout()
        {
        }

        internal virtual void ContinueLayout()
        {
        }

        internal abstract void OnPageTemplateChanged(DataTemplate old);
        /// <summary>
        /// The document's text; SelectionStart, ViewportStart and Select are indices into it, and
        /// find relies on that.
        /// </summary>
        internal abstract string Text { get; }
        internal abstract int SelectionStart { get; }
        internal abstract int SelectionLength { get; }
        internal abstract void Select(int start, int length);
        internal abstract int ViewportStart { get; }
        internal abstract string FileExtension { get; }
        internal abstract void SaveDocument(Stream stream);
        internal abstract void PrintDocument(string documentName);
        internal abstract Size ActualPageSize { get; }
        internal abstract string GetSelectedText();
        internal abstract void ClipboardCopy();
        internal abstract IList<FrameworkElement> GetPages();
    }

    /// <summary>
    /// The data context of the page template: the document and the page's presenter.
    /// </summary>
    internal class PageContext
    {
        /// <summary>
        /// Source is the document the page belongs to; Content is the page's presenter.
        /// </summary>
        public DocumentSource Source { get; set; }
        public object Content { get; set; }
    }
}

namespace C1.Silverlight.PdfViewer
{
    /// <summary>
    /// A panel that scrolls its one child (the pages panel), scaled by Zoom; offsets stay within
    /// the extent less the viewport. The mouse wheel scrolls it.
    /// </summary>
    internal class ScrollPresenter : Panel
    {
        /// <summary>
        /// _zoom starts at 1. The offsets are in scaled pixels, always between 0 and the extent
        /// less the viewport.
        /// </summary>
        double _zoom = 1, _horizontalOffset, _verticalOffset;
        Size _viewport;

        public ScrollPresenter()
        {
            // Scrolls by the raw wheel delta in pixels. A positive delta, from rolling away from
            // the user, moves the content up toward the start.
            MouseWheel += (s, e) =>
            {
                VerticalOffset -= e.Delta;
                e.Handled = true;
            };
        }

        UIElement Child
        {
            // Only the first child is scrolled and scaled.
            get { return Children.Count > 0 ? Children[0] : null; }
        }

        public double Zoom
        {
            get { return _zoom; }
            set
            {
                // The child's measure is invalidated together with this panel's, so the new scale
                // reaches layout.
                _zoom = value;
                if (Child != null)
                    Child.InvalidateMeasure();
                InvalidateMeasure();
            }
        }

        public double HorizontalOffset
        {
            get { return _horizontalOffset; }
            // Setting an offset clamps it to 0..extent−viewport. With an extent of 2000 and a
            // height of 700 the largest is 1300. Content smaller than the viewport always gets 0.
            set { _horizontalOffset = Clamp(value, ExtentWidth - RenderSize.Width); InvalidateArrange(); }
        }

        public double VerticalOffset
        {
            get { return _verticalOffset; }
            set { _verticalOffset = Clamp(value, ExtentHeight - RenderSize.Height); InvalidateArrange(); }
        }

        public double ExtentWidth
        {
            // Scaled size: a child 800 wide at zoom 1.5 gives an extent of 1200.
            get { return Child == null ? 0 : Child.DesiredSize.Width * Zoom; }
        }

        public double ExtentHeight
        {
            get { return Child == null ? 0 : Child.DesiredSize.Height * Zoom; }
        }

        /// <summary>
        /// The viewport width in the child's own units.
        /// </summary>
        public double AvailableWidth
        {
            // A viewport 1000 wide at zoom 2 gives 500 child units.
            get { return _viewport.Width / Zoom; }
        }

        static double Clamp(double value, double max)
        {
            return Math.Max(0, Math.Min(value, max));
        }

        /// <summary>
        /// Scrolls the least that brings the rectangle (in the child's units) into the viewport.
        /// </summary>
        public void ScrollIntoView(Rect rect)
        {
            // The bottom edge is checked before the top. For a rectangle taller than the viewport
            // the top check wins, so its top ends up visible.
            if (rect.IsEmpty)
                return;
            if (rect.Bottom * Zoom > VerticalOffset + RenderSize.Height)
                VerticalOffset = rect.Bottom * Zoom - RenderSize.Height;
            if (rect.Top * Zoom < VerticalOffset)
                VerticalOffset = rect.Top * Zoom;
            if (rect.Right * Zoom > HorizontalOffset + RenderSize.Width)
                HorizontalOffset = rect.Right * Zoom - RenderSize.Width;
            if (rect.Left * Zoom < HorizontalOffset)
                HorizontalOffset = rect.Left * Zoom;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (Child != null)
            {
                // The child is always measured at infinite size, so a viewport change alone
                // wouldn't measure it again. The explicit invalidation makes it measure again.
                if (_viewport != availableSize)
                    Child.InvalidateMeasure();
                _viewport = availableSize;
                Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            // Takes all the space offered, whatever the child's size.
            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var child = Child;
            if (child != null)
            {
                // The child's scale is reapplied on each arrange.
                child.RenderTransform = new ScaleTransform { ScaleX = Zoom, ScaleY = Zoom };
                // Clamped again here, because zoom or content changes since the setter ran can
                // have shrunk the extent.
                _horizontalOffset = Clamp(_horizontalOffset, child.DesiredSize.Width * Zoom - finalSize.Width);
                _verticalOffset = Clamp(_verticalOffset, child.DesiredSize.Height * Zoom - finalSize.Height);
                // The child keeps its unscaled desired size and is placed at minus the offsets.
                // The render transform then scales it about its top-left corner.
                child.Arrange(new Rect(new Point(-_horizontalOffset, -_verticalOffset), child.DesiredSize));
            }
            return finalSize;
        }
    }
}
