/*
 * Hosts a loaded PDF document and turns its state into bindable properties and events.
 * LoadDocument builds a PdfDocumentSource, hands it the viewer's current Zoom and PageTemplate and
 * places it in the template's DocumentPresenter, which may come before or after OnApplyTemplate.
 * After each layout pass OnLayoutUpdated copies the source's current page into PageNumber and
 * reapplies the view mode whenever the viewport size has changed. Find keeps FindCount and
 * FindNumber in step with case-insensitive searches of the source's Text. Most dependency property
 * callbacks forward the change to the source and raise the matching typed event through Raise.
 */
namespace C1.Silverlight.PdfViewer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using C1.Silverlight.PdfViewer.Common;

    /// <summary>
    /// How the viewer sizes and arranges the pages.
    /// </summary>
    public enum ViewMode
    {
        /// <summary>Zoom as set, pages in rows as wide as the viewport allows.</summary>
        Normal,
        /// <summary>One column, the page width fills the viewport.</summary>
        FitWidth,
        /// <summary>One column, a whole page fits in the viewport.</summary>
        OnePage,
        /// <summary>Two columns, two whole pages fit in the viewport.</summary>
        TwoPages
    }

    /// <summary>
    /// Shows a zoom as percent text and a view mode as its display text.
    /// </summary>
    internal class PdfZoomConverter : IValueConverter
    {
        /// <summary>
        /// A double zoom becomes rounded percent text, so 1.25 gives "125%" and 0.333 gives "33%".
        /// A ViewMode becomes the resource string stored under its enum name, in the given culture.
        /// Any other value gives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
                return string.Format(CultureInfo.InvariantCulture, "{0}%", Math.Round((double)value * 100));
            if (value is ViewMode)
                return Resources.C1_Silverlight_PdfViewer.ResourceManager.GetString(value.ToString(), culture);
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: the percent text is never parsed back into a zoom.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows a PDF document: its pages in a scrolling panel, loaded as they come into view, with
    /// zoom, view modes, find, text selection, links, outline, save and print.
    /// </summary>
    [TemplatePart(Name = DocumentPresenterElementName, Type = typeof(ContentPresenter))]
    public class C1PdfViewer : Control
    {
        internal const string DocumentPresenterElementName = "DocumentPresenter";

        /// <summary>
        /// Ascending zoom factors, where 1 means 100%.
        /// </summary>
        static readonly double[] _fixedZooms = { 0.1, 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4 };
        static readonly double[] _fixedZoomCacheValues = { 0.25, 0.5, 1, 2, 4 };

        /// <summary>
        /// Default 1.0. OnZoomChanged hands each new value to the loaded source.
        /// </summary>
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            "Zoom", typeof(double), typeof(C1PdfViewer), new PropertyMetadata(1.0, OnZoomChanged));
        public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register(
            "ViewMode", typeof(ViewMode), typeof(C1PdfViewer), new PropertyMetadata(ViewMode.Normal, OnViewModeChanged));
        /// <summary>
        /// Has no change callback or event. It is written only on load and after each layout pass.
        /// </summary>
        public static readonly DependencyProperty PageNumberProperty = DependencyProperty.Register(
            "PageNumber", typeof(int), typeof(C1PdfViewer), new PropertyMetadata(0));
        public static readonly DependencyProperty PageCountProperty = DependencyProperty.Register(
            "PageCount", typeof(int), typeof(C1PdfViewer), new PropertyMetadata(0, OnPageCountChanged));
        public static readonly DependencyProperty FindTextProperty = DependencyProperty.Register(
            "FindText", typeof(string), typeof(C1PdfViewer), new PropertyMetadata("", OnFindTextChanged));
        public static readonly DependencyProperty FindCountProperty = DependencyProperty.Register(
            "FindCount", typeof(int), typeof(C1PdfViewer), new PropertyMetadata(0, OnFindCountChanged));
        public static readonly DependencyProperty FindNumberProperty = DependencyProperty.Register(
            "FindNumber", typeof(int), typeof(C1PdfViewer), new PropertyMetadata(0, OnFindNumberChanged));
        public static readonly DependencyProperty PageTemplateProperty = DependencyProperty.Register(
            "PageTemplate", typeof(DataTemplate), typeof(C1PdfViewer), new PropertyMetadata(null, OnPageTemplateChanged));

        /// <summary>
        /// Null until the first successful LoadDocument. IsFlowing, Bookmarks, SelectedText and the
        /// other document members all test it first.
        /// </summary>
        PdfDocumentSource _source;
        /// <summary>
        /// The template's DocumentPresenter part, or null if the template has none or hasn't been
        /// applied yet.
        /// </summary>
        ContentPresenter _presenter;
        /// <summary>
        /// The ScrollPresenter size at which the view mode was last applied. OnLayoutUpdated
        /// compares against it.
        /// </summary>
        Size _viewport;

        public C1PdfViewer()
        {
            DefaultStyleKey = typeof(C1PdfViewer);
            LayoutUpdated += OnLayoutUpdated;
            KeyDown += (s, e) =>
            {
                // Any modifier set that includes Control counts, so Ctrl+Shift+C also copies.
                if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    Copy();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// These are raised by Raise from the property callbacks, with the old and new values.
        /// IsFlowingChanged is raised only by LoadDocument.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<double>> ZoomChanged;
        public event EventHandler<PropertyChangedEventArgs<ViewMode>> ViewModeChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> IsFlowingChanged;
        public event EventHandler<PropertyChangedEventArgs<int>> PageCountChanged;
        public event EventHandler<PropertyChangedEventArgs<string>> FindTextChanged;
        public event EventHandler<PropertyChangedEventArgs<int>> FindCountChanged;
        public event EventHandler<PropertyChangedEventArgs<int>> FindNumberChanged;
        public event EventHandler<RequestNavigateEventArgs> RequestNavigate;
        public event EventHandler<TextBlockAddedEventArgs> TextBlockAdded;

        /// <summary>The zooms the toolbar offers.</summary>
        public static double[] FixedZooms
        {
            get { return _fixedZooms; }
        }

        /// <summary>The scales, ascending, at which loaded pages are cached as bitmaps.</summary>
        public static double[] FixedZoomCacheValues
        {
            get { return _fixedZoomCacheValues; }
        }

        public double Zoom
        {
            get { return (double)GetValue(ZoomProperty); }
            set { SetValue(ZoomProperty, value); }
        }

        public ViewMode ViewMode
        {
            get { return (ViewMode)GetValue(ViewModeProperty); }
            set { SetValue(ViewModeProperty, value); }
        }

        /// <summary>PDF pages don't flow: false once a document is loaded, true while there is none.</summary>
        public bool IsFlowing
        {
            // Derived from _source rather than stored, so it changes only when LoadDocument
            // replaces a null source.
            get { return _source == null; }
        }

        /// <summary>The 1-based number of the page at the top of the viewport.</summary>
        public int PageNumber
        {
            get { return (int)GetValue(PageNumberProperty); }
            private set { SetValue(PageNumberProperty, value); }
        }

        public int PageCount
        {
            get { return (int)GetValue(PageCountProperty); }
            private set { SetValue(PageCountProperty, value); }
        }

        public string FindText
        {
            get { return (string)GetValue(FindTextProperty); }
            set { SetValue(FindTextProperty, value); }
        }

        /// <summary>The occurrences of FindText in the document's text, ignoring case.</summary>
        public int FindCount
        {
            get { return (int)GetValue(FindCountProperty); }
            private set { SetValue(FindCountProperty, value); }
        }

        /// <summary>The 1-based ordinal of the selected occurrence.</summary>
        public int FindNumber
        {
            get { return (int)GetValue(FindNumberProperty); }
            private set { SetValue(FindNumberProperty, value); }
        }

        public DataTemplate PageTemplate
        {
            get { return (DataTemplate)GetValue(PageTemplateProperty); }
            set { SetValue(PageTemplateProperty, value); }
        }

        /// <summary>The top-level entries of the document's outline.</summary>
        public IList<Bookmark> Bookmarks
        {
            get
            {
                // Wraps the outline nodes in new Bookmark objects on every call. It gives an empty
                // list when no document is loaded.
                return _source == null
                    ? new List<Bookmark>()
                    : _source._pdfParser.Outline.Select(node => new Bookmark { Node = node }).ToList();
            }
        }

        public string SelectedText
        {
            get { return _source == null ? string.Empty : _source.GetSelectedText(); }
        }

        /// <summary>
        /// Loads a PDF document; a stream that isn't one throws and leaves the current document shown.
        /// </summary>
        public void LoadDocument(Stream stream)
        {
            // The source is built before any field changes. If the stream isn't a PDF the
            // constructor throws, and the old source stays subscribed and shown.
            var source = new PdfDocumentSource(stream);
            // Read before _source is replaced, because IsFlowing is computed from _source.
            bool wasFlowing = IsFlowing;
            if (_source != null)
            {
                // Unhooks the old source, so its navigation and text-block events stop reaching
                // this viewer's handlers.
                _source.RequestNavigate -= OnSourceRequestNavigate;
                _source.TextBlockAdded -= OnSourceTextBlockAdded;
            }
            _source = source;
            _source.RequestNavigate += OnSourceRequestNavigate;
            _source.TextBlockAdded += OnSourceTextBlockAdded;
            // Zoom and PageTemplate are set on the viewer, so a new source must be given the
            // current values.
            _source.Zoom = Zoom;
            _source.PageTemplate = PageTemplate;
            // Before the template is applied, OnApplyTemplate places the source later.
            if (_presenter != null)
                _presenter.Content = _source;
            // An empty size never equals a real viewport. The next layout pass therefore reapplies
            // the view mode to the new source once it has a size.
            _viewport = new Size();
            PageCount = _source.PageCount;
            // 0 for a document with no pages, otherwise the first page until layout reports the
            // real current page.
            PageNumber = PageCount > 0 ? 1 : 0;
            FindNumber = 0;
            // The old search text is counted again against the new document's text.
            FindCount = CountOccurrences(FindText);
            // Sets the column count now. The zoom may wait until a layout pass gives the scroll
            // presenter a size.
            ApplyViewMode();
            // Raised only on the first load, the single true-to-false change, and never when one
            // document replaces another.
            if (wasFlowing && IsFlowingChanged != null)
                IsFlowingChanged(this, new PropertyChangedEventArgs<bool> { OldValue = true, NewValue = false });
        }

        /// <summary>
        /// Does nothing when no document is loaded. The same holds for Print, GoToPage and Copy.
        /// </summary>
        public void SaveDocument(Stream stream)
        {
            if (_source != null)
                _source.SaveDocument(stream);
        }

        public void Print(string documentName)
        {
            if (_source != null)
                _source.PrintDocument(documentName);
        }

        /// <summary>One fully loaded visual a page.</summary>
        public IList<FrameworkElement> GetPages()
        {
            return _source == null ? new List<FrameworkElement>() : _source.GetPages();
        }

        public void GoToPage(int pageNumber)
        {
            if (_source != null)
                _source.GoToPage(pageNumber);
        }

        /// <summary>
        /// Selects the next occurrence of FindText after the selection, or from the start of the
        /// viewport, wrapping at the end, and scrolls it into view.
        /// </summary>
        public void FindNext()
        {
            // FindCount is 0 for a null or empty FindText and for no document, so the searches
            // below always run with real text.
            if (_source == null || FindCount == 0)
                return;
            var text = _source.Text;
            // With a selection, the search starts one character past its start, which steps over
            // the selected occurrence. Without one it starts at the viewport's first character, so
            // the search begins from what is on screen.
            int start = _source.SelectionLength > 0 ? _source.SelectionStart + 1 : _source.ViewportStart;
            // A start at or past the end of the text finds nothing and falls through to the wrap.
            int index = start < text.Length ? text.IndexOf(FindText, start, StringComparison.OrdinalIgnoreCase) : -1;
            if (index < 0)
                index = text.IndexOf(FindText, StringComparison.OrdinalIgnoreCase);
            _source.Select(index, FindText.Length);
            // Ordinal of the chosen match: with occurrences at 3, 20 and 40 and index 20, one
            // starts before it, so FindNumber is 2.
            FindNumber = CountOccurrences(FindText, index) + 1;
        }

        public void Copy()
        {
            if (_source != null)
                _source.ClipboardCopy();
        }

        /// <summary>
        /// Runs whenever the template is applied. A document loaded earlier is placed in the new
        /// presenter.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _presenter = GetTemplateChild(DocumentPresenterElementName) as ContentPresenter;
            if (_presenter != null)
                _presenter.Content = _source;
        }

        // Occurrences of the text, ignoring case, that start before the given index.
        int CountOccurrences(string find, int before = int.MaxValue)
        {
            // Matches don't overlap, because each search resumes past the end of the previous
            // match. In "aaaa", "aa" counts 2 (at 0 and 2). The default bound counts every
            // occurrence.
            if (_source == null || string.IsNullOrEmpty(find))
                return 0;
            var text = _source.Text;
            int count = 0;
            for (int i = text.IndexOf(find, StringComparison.OrdinalIgnoreCase); i >= 0 && i < before; i = text.IndexOf(find, i + find.Length, StringComparison.OrdinalIgnoreCase))
                count++;
            return count;
        }

        void ApplyViewMode()
        {
            if (_source == null)
                return;
            // Columns is 0 in Normal mode, 2 in TwoPages and 1 otherwise.
            _source.PagesPanel.Columns = ViewMode == ViewMode.Normal ? 0 : ViewMode == ViewMode.TwoPages ? 2 : 1;
            var viewport = _source.ScrollPresenter.RenderSize;
            var page = _source.ActualPageSize;
            // Normal keeps whatever zoom is set. Before layout the sizes are zero, and the
            // viewport-size check in OnLayoutUpdated brings the call back later.
            if (ViewMode == ViewMode.Normal || viewport.Width <= 0 || page.Width <= 0)
                return;
            // Example with a 1000×700 viewport and a 500×800 page: FitWidth gives 2. OnePage gives
            // min(2, 700/800) = 0.875. TwoPages gives min(1000/1000, 0.875) = 0.875.
            double zoom = viewport.Width / page.Width;
            if (ViewMode == ViewMode.OnePage)
                zoom = Math.Min(zoom, viewport.Height / page.Height);
            else if (ViewMode == ViewMode.TwoPages)
                zoom = Math.Min(viewport.Width / (2 * page.Width), viewport.Height / page.Height);
            // Goes through the dependency property, so the source is rescaled and ZoomChanged is
            // raised only if the value differs.
            Zoom = zoom;
        }

        void OnLayoutUpdated(object sender, EventArgs e)
        {
            // Waits until the pages panel is in the visual tree, because the source's positions
            // are meaningless before that.
            if (_source == null || !_source.PagesPanel.IsInVisualTree())
                return;
            // Reapplies only when the viewport size changes. Setting Zoom starts another layout
            // pass, and without this check each pass would apply the view mode again.
            if (_source.ScrollPresenter.RenderSize != _viewport)
            {
                _viewport = _source.ScrollPresenter.RenderSize;
                ApplyViewMode();
            }
            // Keeps PageNumber following scrolling on every pass.
            PageNumber = _source.CurrentPage;
        }

        void OnSourceRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (RequestNavigate != null)
                RequestNavigate(this, e);
        }

        void OnSourceTextBlockAdded(object sender, TextBlockAddedEventArgs e)
        {
            if (TextBlockAdded != null)
                TextBlockAdded(this, e);
        }

        static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (C1PdfViewer)d;
            // Without a document only the event is raised. LoadDocument passes the stored Zoom on
            // later.
            if (viewer._source != null)
            {
                // The new zoom is set between the source's SuspendLayout and ContinueLayout hooks.
                viewer._source.SuspendLayout();
                viewer._source.Zoom = (double)e.NewValue;
                viewer._source.ContinueLayout();
            }
            Raise(viewer, viewer.ZoomChanged, e);
        }

        static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (C1PdfViewer)d;
            viewer.ApplyViewMode();
            Raise(viewer, viewer.ViewModeChanged, e);
        }

        static void OnPageCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Raise(d, ((C1PdfViewer)d).PageCountChanged, e);
        }

        static void OnFindTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (C1PdfViewer)d;
            // Reset before counting, so no ordinal from the previous search text stays shown.
            viewer.FindNumber = 0;
            viewer.FindCount = viewer.CountOccurrences((string)e.NewValue);
            Raise(viewer, viewer.FindTextChanged, e);
        }

        static void OnFindCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Raise(d, ((C1PdfViewer)d).FindCountChanged, e);
        }

        static void OnFindNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Raise(d, ((C1PdfViewer)d).FindNumberChanged, e);
        }

        static void OnPageTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (C1PdfViewer)d;
            // Before a document is loaded, LoadDocument passes the template on instead.
            if (viewer._source != null)
                viewer._source.PageTemplate = (DataTemplate)e.NewValue;
        }

        /// <summary>
        /// Converts the untyped dependency property arguments into typed ones. T must be the
        /// registered type of the property, or the casts throw.
        /// </summary>
        static void Raise<T>(object sender, EventHandler<PropertyChangedEventArgs<T>> handler, DependencyPropertyChangedEventArgs e)
        {
            if (handler != null)
                handler(sender, new PropertyChangedEventArgs<T> { OldValue = (T)e.OldValue, NewValue = (T)e.NewValue });
        }
    }
}
