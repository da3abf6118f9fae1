/*
 * Stands in for System.Text.Encoding inside this namespace, where Silverlight offered no ANSI or
 * Mac encodings: Default is Windows-1252 and Macintosh is Mac Roman, both from the code pages
 * provider; the Unicode encodings hand on to System.Text.Encoding.
 */
namespace C1.Silverlight.PdfViewer
{
    internal static class Encoding
    {
        static Encoding()
        {
            // Property initialisers would run before this body, so the code pages are fetched here.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Default = System.Text.Encoding.GetEncoding(1252);
            Macintosh = System.Text.Encoding.GetEncoding(10000);
        }

        /// <summary>Windows-1252, one byte per character.</summary>
        public static System.Text.Encoding Default { get; }

        /// <summary>Mac Roman (code page 10000).</summary>
        public static System.Text.Encoding Macintosh { get; }

        public static System.Text.Encoding BigEndianUnicode => System.Text.Encoding.BigEndianUnicode;
    }
}
