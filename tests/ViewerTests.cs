using System.Linq;
using Xunit;

namespace C1.Silverlight.PdfViewer.Tests
{
    public class ViewerTests
    {
        [Fact]
        public void LoadDocumentShowsPagesAndLoadsThoseInView()
        {
            var host = new Host();
            int changes = 0;
            host.Viewer.PageCountChanged += (s, e) => changes++;
            host.Load(Docs.Numbered(5));
            Assert.Equal(5, host.Viewer.PageCount);
            Assert.Equal(1, changes);
            var loaded = host.LoadedPages;
            Assert.Single(loaded);
            Assert.Equal("Page 1", Host.TextOf(loaded[0]));
        }
    }
}
