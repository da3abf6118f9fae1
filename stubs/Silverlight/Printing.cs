// Stand-in for the Silverlight 5 runtime: printing (System.Windows.Printing). Print raises PrintPage
// until HasMorePages is false, with a fixed printable area (Letter at 96 dpi), and hands each page
// visual to PluginHost.PrintedPages.
namespace System.Windows.Printing
{
    public sealed class PrintPageEventArgs : EventArgs
    {
        public Size PrintableArea { get; internal set; }
        public UIElement PageVisual { get; set; }
        public bool HasMorePages { get; set; }
    }

    public class PrintDocument
    {
        public event EventHandler<PrintPageEventArgs> PrintPage;

        public void Print(string documentName)
        {
            PluginHost.PrintedDocumentName = documentName;
            PluginHost.PrintedPages.Clear();
            PrintPageEventArgs e;
            do
            {
                e = new PrintPageEventArgs { PrintableArea = new Size(816, 1056) };
                if (PrintPage != null) PrintPage(this, e);
                PluginHost.PrintedPages.Add(e.PageVisual);
            } while (e.HasMorePages);
        }
    }
}
