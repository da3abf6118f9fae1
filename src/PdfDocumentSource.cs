using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using C1.Silverlight.PdfViewer.Common;
using System.IO;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Security;
using System.Windows.Printing;
using System.Windows.Threading;
#if SILVERLIGHT
using Colors = System.Windows.Media.Colors;
#endif

namespace C1.Silverlight.PdfViewer
{
    internal class PdfDocumentSource : DocumentSource
    {
        PdfPageLoader _loader = new PdfPageLoader() { IsSuspended = false, Source = null };
        List<PdfPageElementWrapper> _pagesWrappers = new List<PdfPageElementWrapper>();
        List<FrameworkElement> _selectionHighlights = new List<FrameworkElement>();
        private string _text = null;
        private int _selectionStart;
        private int _selectionLength;
        private LogicalDirection _selectionExtend;
        internal PdfParser _pdfParser = new PdfParser();

        public PdfDocumentSource(Stream stream)
        {
            _loader.Source = this;
            _text = null;//Text value must be recalculated from the new document

            _pdfParser.Parse(stream);
            PageCount = _pdfParser.Pages.Count;
            foreach (var page in _pdfParser.Pages)
            {
                var rect = page.PageRectangle;
                var size = new Size(rect.Width * PlatformIndependent.DPI, rect.Height * PlatformIndependent.DPI);
                _pagesWrappers.Add(
                    new PdfPageElementWrapper
                    {
                        Page = page,
                        PageElement = new PdfPageElement(page),
                        Width = size.Width,
                        Height = size.Height,
                        Loader = _loader,
                        IsFullyLoaded = false,
                        RemoveFromVisualTree = Application.Current.Host.Settings.EnableGPUAcceleration
                    });
            }
            ScrollPresenter.Children.Add(PagesPanel);
            Content = ScrollPresenter;

            ScrollPresenter.LayoutUpdated += delegate
            {
                if (!_loader.IsSuspended)
                {
                    if (PagesPanel.Children.Count == 0 || !PagesPanel.IsInVisualTree())
                        return;//Not initialized yet
                    for (int i = 0; i < _pagesWrappers.Count; i++)
                        _pagesWrappers[i].LayoutClip = GetClip(i);
                }
            };
            {
                var h = new C1MouseHelper(Content);
                Content.MouseLeftButtonDown += OnMouseLeftButtonDown;

                h.MouseDragMove += OnMouseDragMove;
                h.MouseDoubleClick += OnMouseDoubleClick;
                _pdfParser.NavigateLink += delegate(object s, NavigateLinkEventArgs e)
                {
                    try
                    {
                        if (_loader.IsSuspended)
                            return;
                        if (!string.IsNullOrEmpty(e.Uri))
                            OnRequestNavigate(new RequestNavigateEventArgs(string.Empty, new Uri(e.Uri)));
                        else if (e.PageIndex > -1)
                        {
                            // GoToPage relies on LayoutUpdated event, which is not generated when navigation is in progress right now
                            Dispatcher.BeginInvoke(delegate
                                {
                                    GoToPage(e.PageIndex + 1);
                                });
                        }
                    }
                    catch { }
                };
                _pdfParser.TextBlockAdded += delegate(object s, TextBlockAddedEventArgs e)
                {
                    OnTextBlockAdded(e);
                };
            }
        }

        internal override void SuspendLayout()
        {
            base.SuspendLayout();
            _loader.IsSuspended = true;
            foreach (var page in _pagesWrappers)
            {
                if (!page.LayoutClip.IsEmpty)
                    page.UpdateBitmapCache(Zoom);
            }
        }

        internal override void ContinueLayout()
        {
            base.ContinueLayout();
            _loader.IsSuspended = false;
            _loader.Continue();
            foreach (var page in _pagesWrappers)
            {
                if (page.IsFullyLoaded)
                    page.UpdateBitmapCache(Zoom);
                else
                    page.RemoveBitmapCache();
            }
        }

        internal override void OnPageTemplateChanged(DataTemplate old)
        {
            PageCount = _pdfParser.Pages.Count;
            PagesPanel.Children.Clear();
            if (PageTemplate == null)
                return;
            for (int i = 0; i < _pdfParser.Pages.Count; i++)
            {
                var content = (FrameworkElement)PageTemplate.LoadContent();
                content.DataContext = new PageContext() { Source = this, Content = _pagesWrappers[i] };


                PagesPanel.Children.Add(content);
            }
        }

        internal override string Text
        {
            get
            {
                if (_text == null)
                {
                    var sb = new StringBuilder();
                    foreach (var page in _pdfParser.Pages)
                        sb.Append(page.PageText);
                    _text = sb.ToString();
                }
                return _text;
            }
        }

        internal override int SelectionStart { get { return _selectionStart; } }

        internal override int SelectionLength { get { return _selectionLength; } }

        internal override void Select(int start, int length)
        {
            if (start != _selectionStart || length != _selectionLength)
            {
                _selectionStart = start;
                _selectionLength = length;
                UpdateSelection();

                ScrollIntoView(start);
            }
        }

        internal override int ViewportStart
        {
            get
            {
                int startIndex = 0;
                foreach (var pageWrapper in _pagesWrappers)
                {
                    if (pageWrapper.Content != null)
                    {
                        foreach (var textBlockEntry in pageWrapper.PageElement.TextBlockIndex)
                        {
                            if (textBlockEntry.Key.TransformToVisual(ScrollPresenter).Transform(new Point()).Y >= 0)
                                return startIndex + textBlockEntry.Value;
                        }
                    }
                    startIndex += pageWrapper.Page.PageText.Length;
                }
                return 0;
            }
        }

        internal override string FileExtension
        {
            get { return "pdf"; }
        }

        internal override void SaveDocument(Stream stream)
        {
            var memoryStream = _pdfParser.DocumentStream;
            memoryStream.Position = 0;
            memoryStream.CopyTo(stream);
        }

        internal override void PrintDocument(string documentName)
        {
            if (_pdfParser.Pages.Count == 0)
                return;
            var doc = new PrintDocument();
            int page = 0;

            doc.PrintPage += (s, e) =>
            {
                var pageElement = new PdfPageElement(_pdfParser.Pages[page]);
                pageElement.LoadHeader();
                pageElement.ContinueLoadingCommands(TimeSpan.Zero);
                pageElement.LoadAnnotations();

                e.PageVisual = new PrintPageVisual(pageElement, e.PrintableArea);
                e.HasMorePages = ++page < _pdfParser.Pages.Count;
            };
            doc.Print(documentName);
        }

        internal override Size ActualPageSize
        {
            get
            {
                var rect = _pdfParser.Pages[0].PageRectangle;
                return new Size(rect.Width * PlatformIndependent.DPI, rect.Height * PlatformIndependent.DPI);
            }
        }

        void UpdateSelection()
        {
            ClearHighlights();
            int start = SelectionStart;
            int length = SelectionLength;
            for (int i = 0; i < _pdfParser.Pages.Count && length > 0; i++)
            {
                int pageLength = _pdfParser.Pages[i].PageText.Length;
                if (start < pageLength)
                {
                    var pageElement = _pagesWrappers[i].PageElement;
                    PaintHighlights(pageElement, start, length);
                    length -= pageLength - start;
                }
                start = Math.Max(start - pageLength, 0);
            }
        }

        void MoveSelection(int tail, bool extend)
        {
            if (!extend)
                Select(tail, 0);
            else
            {
                int head = SelectionStart + (_selectionExtend == LogicalDirection.Forward ? 0 : SelectionLength);
                if (tail > head)
                {
                    Select(head, tail - head);
                    _selectionExtend = LogicalDirection.Forward;
                }
                else
                {
                    Select(tail, head - tail);
                    _selectionExtend = LogicalDirection.Backward;
                }
            }
            ScrollIntoView(tail);
        }

        private void ScrollIntoView(int index)
        {
            foreach (var pageWrapper in _pagesWrappers)
            {
                if (index < pageWrapper.Page.PageText.Length)
                {
                    foreach (var textBlockEntry in pageWrapper.PageElement.TextBlockIndex)
                    {
                        if (textBlockEntry.Value <= index && index <= textBlockEntry.Value + textBlockEntry.Key.Text.Length)
                        {
                            ScrollIntoView(pageWrapper, textBlockEntry.Key);
                            break;
                        }
                    }
                    break;
                }
                else index -= pageWrapper.Page.PageText.Length;
            }
        }

        private void ScrollIntoView(PdfPageElementWrapper pageWrapper, TextBlock textBlock)
        {
            Point a = new Point();
            a = textBlock.RenderTransform.Transform(a);
            a = pageWrapper.PageElement.RenderTransform.Transform(a);
            var size = GetSize(textBlock);
            Point b = new Point(size.Width, size.Height);
            b = textBlock.RenderTransform.Transform(b);
            b = pageWrapper.PageElement.RenderTransform.Transform(b);
            Rect r = new Rect(a, b);

            var transform = pageWrapper.C1TransformToVisual(PagesPanel); 
            Rect visibleRect = transform.TransformBounds(r);
            ScrollPresenter.ScrollIntoView(visibleRect);
        }

        internal override string GetSelectedText()
        {
            var sb = new StringBuilder();

            int start = SelectionStart;
            int length = SelectionLength;
            for (int p = 0; p < _pdfParser.Pages.Count && length > 0; p++)
            {
                int pageLength = _pdfParser.Pages[p].PageText.Length;
                if (start < pageLength)
                {
                    if (sb.Length > 0) 
                        sb.Append("\r\n"); 
                    var pageElement = _pagesWrappers[p].PageElement;
                    sb.Append(GetText(pageElement, start, length));
                    length -= pageLength - start;
                }
                start = Math.Max(start - pageLength, 0);
            }
            return sb.ToString();
        }

        internal override void ClipboardCopy()
        {
            try
            {
                Clipboard.SetText(GetSelectedText());
            }
            catch (SecurityException) { }
        }

        internal override IList<FrameworkElement> GetPages()
        {
            return new PdfPagesList(_pdfParser);
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(ScrollPresenter);
            MoveSelection(GetIndexFromPoint(p), KeyboardUtil.Shift);
        }

        private void OnMouseDragMove(object sender, MouseDragEventArgs e)
        {
            var p = e.MouseEventArgs.GetPosition(ScrollPresenter);
            MoveSelection(GetIndexFromPoint(p), true);
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var p = e.GetPosition(ScrollPresenter);
            var pageWrapper = GetPageFromPoint(p);
            p = ScrollPresenter.C1TransformToVisual(pageWrapper).Transform(p);

            int index = GetIndexInPage(pageWrapper.PageElement, p);
            string textAfter = GetText(pageWrapper.PageElement, index, 100);
            int wordEnd;
            for (var i = 0; ; i++)
            {
                wordEnd = index + i;
                if (i == textAfter.Length || char.IsWhiteSpace(textAfter[i]))
                    break;
            }
            string textBefore = GetText(pageWrapper.PageElement, 0, index);
            int wordStart;
            for (var i = 0; ; i++)
            {
                wordStart = index - i;
                if (i == textBefore.Length || char.IsWhiteSpace(textBefore[textBefore.Length - 1 - i]))
                    break;
            }
            int documentStart = wordStart;
            for (int i = 0; i < _pagesWrappers.Count && _pagesWrappers[i] != pageWrapper; i++)
                documentStart += _pagesWrappers[i].Page.PageText.Length;

            Select(documentStart, wordEnd - wordStart);
        }

        private string GetText(PdfPageElement pageElement, int selectionStart, int selectionLength)
        {
            var sb = new StringBuilder();
            double previousLower = 0, previousUpper = 0;
            int previousIndex = -1;
            bool previousEndedWithSpace = true;
            foreach (var blockEntry in pageElement.TextBlockIndex)
            {
                var block = blockEntry.Key;
                var blockIndex = blockEntry.Value;
                var text = block.Text;
                if (blockIndex < selectionStart + selectionLength && selectionStart < blockIndex + text.Length)
                {
                    int startIndex = Math.Max(selectionStart - blockIndex, 0);
                    int endIndex = Math.Min(selectionStart + selectionLength - blockIndex, text.Length);
                    double thisPointY = block.RenderTransform.Transform(new Point()).Y;

                    double threshold = 0.25;
                    bool isAfterPrevious = thisPointY <= previousLower * (1 - threshold) + previousUpper * threshold;
                    if (previousIndex >= 0 && previousIndex < blockIndex)
                        sb.Append(isAfterPrevious ? "\r\n" : " ");
                    else if (!previousEndedWithSpace && text.Length > 0)
                    {
                        if (isAfterPrevious)
                            sb.Append("\r\n");
                    }
                    sb.Append(text.Substring(startIndex, endIndex - startIndex));

                    previousLower = block.RenderTransform.Transform(new Point(0, block.ActualHeight)).Y;
                    previousUpper = thisPointY;
                    previousIndex = blockIndex + text.Length;
                    if (text.Length > 0)
                        previousEndedWithSpace = text[text.Length - 1] == ' ';
                }
            }
            return sb.ToString();
        }

        void ClearHighlights()
        {
            foreach (var e in _selectionHighlights)
            {
                if (e.Parent is Panel)
                    ((Panel)e.Parent).Children.Remove(e);
            }
            _selectionHighlights.Clear();
        }

        void PaintHighlights(PdfPageElement pageElement, int selectionStart, int selectionLength)
        {
            var previousRect = Rect.Empty;
            foreach (var blockEntry in pageElement.TextBlockIndex)
            {
                var block = blockEntry.Key;
                var blockIndex = blockEntry.Value;
                var text = block.Text;
                if (blockIndex < selectionStart + selectionLength && selectionStart < blockIndex + text.Length)
                {
                    int startIndex = Math.Max(selectionStart - blockIndex, 0);
                    int endIndex = Math.Min(selectionStart + selectionLength - blockIndex, text.Length);
                    double x0 = 0, x1 = 0;
                    if (startIndex > 0)
                    {
                        block.Text = text.Substring(0, startIndex);
                        x0 = GetSize(block).Width;
                    }
                    if (endIndex < text.Length)
                    {
                        block.Text = text.Substring(endIndex, text.Length - endIndex);
                        x1 = GetSize(block).Width;
                    }
                    block.Text = text;
                    var size = GetSize(block);
                    previousRect = PaintHighlight(pageElement, block.RenderTransform, previousRect, new Rect(x0, 0, Math.Max(size.Width - x0 - x1, 0), size.Height));
                }
            }
        }

        private Rect PaintHighlight(PdfPageElement pageElement, Transform transform, Rect previousRect, Rect rect)
        {
            var mt = transform as MatrixTransform;
            if (mt != null && IsScaleTranslate(mt.Matrix))
            {
                Rect newRect = transform.TransformBounds(rect);

                double newLeft = Math.Floor(newRect.Left);
                if (Math.Abs(newLeft - previousRect.Right) <= 1)
                    newLeft = previousRect.Right;
                newRect = new Rect(new Point(Math.Floor(newLeft), Math.Floor(newRect.Top)),
                                   new Point(Math.Floor(newRect.Right), Math.Floor(newRect.Bottom)));

                var highlight = new Rectangle
                {
                    Fill = SelectionBackground,
                    RenderTransform = new TranslateTransform { X = newRect.X, Y = newRect.Y },
                    Width = newRect.Width,
                    Height = newRect.Height,
                };
                pageElement.Children.Add(highlight);
                _selectionHighlights.Add(highlight);
                return newRect;
            }
            else
            {
                var highlight = new Rectangle
                {
                    Fill = SelectionBackground,
                    RenderTransform = new TransformGroup
                    {
                        Children = {
                            new TranslateTransform { X = rect.X, Y = rect.Y },
                            transform
                        }
                    },
                    Width = rect.Width,
                    Height = rect.Height,
                };
                pageElement.Children.Add(highlight);
                _selectionHighlights.Add(highlight);
                return Rect.Empty;
            }
        }

        static bool IsScaleTranslate(Matrix matrix)
        {
            return matrix.M12 == 0 && matrix.M21 == 0;
        }

        private int GetIndexFromPoint(Point point)
        {
            var pageWrapper = GetPageFromPoint(point);
            if (pageWrapper != null)
            {
                int startIndex = 0;
                for (int i = 0; i < _pagesWrappers.Count && _pagesWrappers[i] != pageWrapper; i++)
                    startIndex += _pagesWrappers[i].Page.PageText.Length;
                point = ScrollPresenter.C1TransformToVisual(pageWrapper).Transform(point);
                return startIndex + GetIndexInPage(pageWrapper.PageElement, point);
            }
            return 0;
        }

        private PdfPageElementWrapper GetPageFromPoint(Point point)
        {
            PdfPageElementWrapper result = null;
            double bestDistance = double.PositiveInfinity;
            foreach (var pageWrapper in _pagesWrappers)
            {
                var p = ScrollPresenter.C1TransformToVisual(pageWrapper).Transform(point);
                double distance = Distance(p, new Size(pageWrapper.ActualWidth, pageWrapper.ActualHeight));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = pageWrapper;
                }
            }
            return result;
        }

        private static int GetIndexInPage(PdfPageElement pageElement, Point point)
        {
            double bestDistance = double.PositiveInfinity;
            TextBlock bestBlock = null;
            int bestBlockIndex = 0;
            Point localPoint = new Point();

            point = pageElement.RenderTransform.Inverse.Transform(point);
            foreach (var blockEntry in pageElement.TextBlockIndex)
            {
                var block = blockEntry.Key;
                GeneralTransform inverseTransform;
                try
                { 
                    inverseTransform = block.RenderTransform.Inverse;
                }
                catch { continue; }

                var localP = inverseTransform.Transform(point);

                double distance = Distance(localP, GetSize(block));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestBlock = block;
                    bestBlockIndex = blockEntry.Value;
                    localPoint = localP;
                }
            }
            if (bestBlock == null)
                return 0;

            if (localPoint.X <= 0)
                return bestBlockIndex;
            var size = GetSize(bestBlock);
            if (localPoint.X >= size.Width)
                return bestBlockIndex + bestBlock.Text.Length;
            string text = bestBlock.Text;
            int localIndex;
            for (localIndex = 0; localIndex < text.Length; localIndex++)
            {
                bestBlock.Text = new string(text[localIndex], 1);
                size = GetSize(bestBlock);
                if (localPoint.X < size.Width / 2)
                {
                    bestBlock.Text = text;
                    return bestBlockIndex + localIndex;
                }
                localPoint.X -= size.Width;
            }
            bestBlock.Text = text;
            return bestBlockIndex + bestBlock.Text.Length;
        }

        private static double Distance(Point point, Size size)
        {
            return (point.X < 0 ? -point.X : Math.Max(point.X - size.Width, 0)) + (point.Y < 0 ? -point.Y : Math.Max(point.Y - size.Height, 0));
        }

        private static Size GetSize(TextBlock textBlock)
        {
            return new Size(textBlock.ActualWidth, textBlock.ActualHeight);
        }

        class PdfPageElementWrapper : ContentPresenter
        {
            public Rect LayoutClip
            {
                get { return _clip; }
                set
                {
                    if (_clip != value)
                    {
                        _clip = value;
                        if (Content == null & _clip != Rect.Empty)
                            InvalidateArrange();
                    }
                }
            }
            Rect _clip = Rect.Empty;
            public PdfPage Page { get; set; }
            public PdfPageElement PageElement { get; set; }
            bool _addedInThisLayoutPass = false;

            public bool RemoveFromVisualTree { get; set; }

            public bool IsFullyLoaded { get; set; }
            public PdfPageLoader Loader { get; set; }
            double _zoom;

            protected override Size ArrangeOverride(Size finalSize)
            {
                _addedInThisLayoutPass = false;
                if (LayoutClip.IsEmpty)
                {
                    if (RemoveFromVisualTree && Content != null)
                        Content = null;
                }
                else
                {
                    if (Content != null && PageElement != null && PageElement.IsEmpty)
                        Content = null;
                    if (Content == null && PageElement != null)
                    {
                        _addedInThisLayoutPass = true;
                        Loader.Add(this);
                    }
                    Loader.MakeFirst(this);
                }

                if (Content != null && !_addedInThisLayoutPass)
                    PageElement.Arrange(new Rect(new Point(), finalSize));
                return finalSize;
            }

            internal void UpdateBitmapCache(double newZoom)
            {
                if (RemoveFromVisualTree)
                    return;
                var values = C1PdfViewer.FixedZoomCacheValues;
                double newValue = values.Where(z => z >= newZoom).FirstOrDefault();
                if (newValue == 0)
                    newValue = values[values.Length - 1];
                if (newValue != _zoom)
                {
                    PageElement.CacheMode = new BitmapCache { RenderAtScale = newValue };
                    _zoom = newValue;
                }
            }

            internal void RemoveBitmapCache()
            {
                if (RemoveFromVisualTree)
                    return;
                _zoom = -1;
                PageElement.CacheMode = null;
            }
        }

        class PdfPageLoader
        {
            private enum PdfPageLoadingState
            {
                Header,
                Commands,
                Annotations,
                Done
            }
            private class ItemToLoad
            {
                public PdfPageElementWrapper PageWrapper { get; set; }
                public PdfPageLoadingState State { get; set; }
            }

            private const int MAX_MILLISECONDS_TO_RUN = 40;

            private List<ItemToLoad> _pending = new List<ItemToLoad>();
            private Dispatcher _uiDispatcher;

            public PdfDocumentSource Source { get; set; }

            public bool IsSuspended { get; set; }

            #region Methods

            public void Continue()
            {
                if (_pending.Count > 0)
                    _uiDispatcher.BeginInvoke(delegate
                    {
                        Load();
                    });
            }

            public void Add(PdfPageElementWrapper pageWrapper)
            {
                if (_uiDispatcher == null)
                    _uiDispatcher = pageWrapper.Dispatcher;

                _pending.Insert(0, new ItemToLoad { State = PdfPageLoadingState.Header, PageWrapper = pageWrapper });

                Continue();
            }

            public void Load()
            {
                if (IsSuspended)
                    return;
                var pageToLoad = _pending.Where(item => !item.PageWrapper.LayoutClip.IsEmpty).FirstOrDefault();
                if (pageToLoad != null)
                {
                    DateTime start = DateTime.Now;
                    while (true)
                    {
                        if (((DateTime.Now - start).TotalMilliseconds >= MAX_MILLISECONDS_TO_RUN))
                            break;

                        switch (pageToLoad.State)
                        {
                            case PdfPageLoadingState.Header:
                                pageToLoad.PageWrapper.PageElement.LoadHeader();
                                pageToLoad.State = PdfPageLoadingState.Commands;
                                break;
                            case PdfPageLoadingState.Commands:
                                if (pageToLoad.PageWrapper.PageElement.ContinueLoadingCommands(TimeSpan.FromMilliseconds(MAX_MILLISECONDS_TO_RUN)))
                                    pageToLoad.State = PdfPageLoadingState.Annotations;
                                break;
                            case PdfPageLoadingState.Annotations:
                                pageToLoad.PageWrapper.PageElement.LoadAnnotations();
                                pageToLoad.State = PdfPageLoadingState.Done;
                                _pending.Remove(pageToLoad);
                                pageToLoad.PageWrapper.UpdateBitmapCache(Source.Zoom);
                                pageToLoad.PageWrapper.IsFullyLoaded = true;
                                pageToLoad.PageWrapper.Content = pageToLoad.PageWrapper.PageElement;
                                break;
                        }
                    }
                    Continue();
                }
            }

            internal void MakeFirst(PdfPageElementWrapper wrapper)
            {
                if (wrapper.IsFullyLoaded)
                    return;
                var item = _pending.Where(i => i.PageWrapper == wrapper).FirstOrDefault();
                if (item != null)
                {
                    _pending.Remove(item);
                    _pending.Insert(0, item);
                }
            }

            #endregion
        }
    }
}
