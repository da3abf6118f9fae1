using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.Silverlight.PdfViewer
{
    /// <summary>
    /// The pages of a document as a read-only list of fully loaded page elements, each made on first access.
    /// </summary>
    internal class PdfPagesList : IList<FrameworkElement>
    {
        readonly PdfParser _parser;
        readonly FrameworkElement[] _pages;

        public PdfPagesList(PdfParser parser)
        {
            _parser = parser;
            _pages = new FrameworkElement[parser.Pages.Count];
        }

        public FrameworkElement this[int index]
        {
            get
            {
                if (_pages[index] == null)
                {
                    var page = new PdfPageElement(_parser.Pages[index]);
                    page.LoadHeader();
                    page.ContinueLoadingCommands(TimeSpan.Zero);
                    page.LoadAnnotations();
                    _pages[index] = page;
                }
                return _pages[index];
            }
            set { throw new NotSupportedException(); }
        }

        public int Count
        {
            get { return _pages.Length; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public int IndexOf(FrameworkElement item)
        {
            return Array.IndexOf(_pages, item);
        }

        public bool Contains(FrameworkElement item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(FrameworkElement[] array, int arrayIndex)
        {
            for (int i = 0; i < Count; i++)
                array[arrayIndex + i] = this[i];
        }

        public IEnumerator<FrameworkElement> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Insert(int index, FrameworkElement item) { throw new NotSupportedException(); }
        public void RemoveAt(int index) { throw new NotSupportedException(); }
        public void Add(FrameworkElement item) { throw new NotSupportedException(); }
        public void Clear() { throw new NotSupportedException(); }
        public bool Remove(FrameworkElement item) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A printed page: the page element scaled uniformly to fit the printable area.
    /// </summary>
    internal class PrintPageVisual : Canvas
    {
        public PrintPageVisual(PdfPageElement pageElement, Size printableArea)
        {
            Width = printableArea.Width;
            Height = printableArea.Height;
            var scale = Math.Min(printableArea.Width / pageElement.Width, printableArea.Height / pageElement.Height);
            Children.Add(new Canvas
            {
                RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale },
                Children = { pageElement }
            });
        }
    }
}
