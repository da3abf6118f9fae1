using System;
using System.Collections.Generic;

namespace C1.Silverlight.PdfViewer
{
    /// <summary>
    /// The target of a link annotation: the URI of a URI action, or the index of the page of an
    /// explicit or named destination (/Dest, or a GoTo action's /D); PageIndex is -1 if none.
    /// </summary>
    internal class NavigateLinkEventArgs : EventArgs
    {
        public NavigateLinkEventArgs(Dictionary<string, object> annot, List<PdfPage> pages)
        {
            PageIndex = -1;
            var dest = Get(annot, "/Dest");
            var action = PdfObject.AsDict(Get(annot, "/A"));
            if (action != null)
            {
                var uri = Get(action, "/URI");
                if (uri != null)
                {
                    Uri = PdfParser.UnquoteString(uri is byte[] ? PdfEncoding.GetString((byte[])uri) : uri as string);
                }
                dest = dest ?? Get(action, "/D");
            }
            if (dest is byte[] || dest is string)
            {
                dest = FindNamedDestination(pages, dest is byte[] ? PdfEncoding.GetString((byte[])dest) : PdfParser.UnquoteString((string)dest));
            }
            var list = PdfObject.AsList(dest);
            if (list != null && list.Count > 0)
            {
                PageIndex = pages.FindIndex(p => Equals(p.PdfObject, list[0]));
            }
        }

        public string Uri { get; private set; }

        public int PageIndex { get; private set; }

        // Looks the name up in the /Names arrays of the document's objects and of the catalog's /Dests.
        static object FindNamedDestination(List<PdfPage> pages, string name)
        {
            if (pages.Count == 0)
            {
                return null;
            }
            foreach (var obj in pages[0].Parser.Objects.Values)
            {
                var value = Get(obj.Dictionary, "/Names");
                if (value is Dictionary<string, object>)
                {
                    value = Get(Get(value, "/Dests"), "/Names");
                }
                var names = value as List<object>;
                for (int i = 0; names != null && i + 1 < names.Count; i += 2)
                {
                    var key = names[i] as byte[];
                    if (key != null && PdfEncoding.GetString(key) == name)
                    {
                        var d = PdfObject.Dereference(names[i + 1]);
                        var dict = d as Dictionary<string, object>;
                        return dict != null && dict.ContainsKey("/D") ? dict["/D"] : d;
                    }
                }
            }
            return null;
        }

        static object Get(object dict, string key)
        {
            var d = PdfObject.AsDict(dict);
            object value;
            return d != null && d.TryGetValue(key, out value) ? PdfObject.Dereference(value) : null;
        }
    }
}
