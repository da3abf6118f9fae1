/*
 * Builds a document outline tree when a node is constructed: each node takes its object from the
 * parser, follows /First to its first child and then each child's /Next to the next sibling,
 * recursing into every child. One set of visited object IDs is shared by the whole build, so an ID
 * already seen ends a sibling chain instead of looping. TargetPage resolves a node's destination
 * to one of the parser's pages, either through a direct page reference or through a name looked up
 * in /Names arrays.
 */
using System.Collections.Generic;

namespace C1.Silverlight.PdfViewer
{
    internal class PdfOutlineNode : PdfObjectWrapper
    {
        private List<PdfOutlineNode> _children;

        internal PdfOutlineNode(PdfParser parser, int id)
            : this(parser, id, new HashSet<int>())
        {
        }

        /// <summary>
        /// The ID is recorded before the children are read, so a node that names itself as /First
        /// is not built again.
        /// </summary>
        private PdfOutlineNode(PdfParser parser, int id, HashSet<int> visited)
        {
		    PdfObject = parser.Objects[id];

            visited.Add(id);
            _children = new List<PdfOutlineNode>();
            var o = PdfObject.GetPdfObject("/First");
            while (o != null && !visited.Contains(o.ID))
            {
                var child = new PdfOutlineNode(parser, o.ID, visited);
                _children.Add(child);
                // Each child sets Next at the end of its own constructor, after its subtree, so it
                // is ready here for moving to the following sibling.
                o = child.Next;
            }
            Next = PdfObject.GetPdfObject("/Next");
        }

        public PdfObject Next
        {
            get;
            private set;
        }
        public string Title
        {
            get
            {
                if (PdfObject != null)
                {
                    var o = PdfObject.Dereference(PdfObject.GetValue("/Title"));
                    var result = (o is byte[])
                        ? PdfEncoding.GetString((byte[])o)
                        : o as string;
                    return PdfParser.UnquoteString(result);
                }
                return null;
            }
        }

        /// <summary>
        /// Tries /Dest first, either as an array whose first element is a page object or as a
        /// byte-string name. It then tries the /D entry of the /A dictionary in the same two forms,
        /// and anything else gives null.
        /// </summary>
        public PdfPage TargetPage
        {
            get
            {
                var dest = PdfObject.GetValue("/Dest");

                var list = dest as List<object>;
                if (list != null && list.Count > 0 && list[0] is PdfObject)
                {
                    return GetPage((PdfObject)list[0]);
                }
                else if (dest is byte[])
                {
                    return GetPage(PdfEncoding.GetString((byte[])dest));
                }

                var act = PdfObject.AsDict(PdfObject.GetValue("/A"));
                if (act != null)
                {
                    act.TryGetValue("/D", out dest);
                    list = dest as List<object>;
                    if (list != null && list.Count > 0)
                    {
                        return GetPage(list[0] as PdfObject);
                    }
                    else if (dest is byte[])
                    {
                        return GetPage(PdfEncoding.GetString((byte[])dest));
                    }
                }

                return null;
            }
        }
        /// <summary>
        /// PdfObject does not override Equals, so this matches only the same instance the parser
        /// holds for the page.
        /// </summary>
        private PdfPage GetPage(PdfObject obj)
        {
            foreach (var page in Parser.Pages)
            {
                if (object.Equals(page.PdfObject, obj)) return page;
            }
            return null;
        }
        /// <summary>
        /// Scans every parser object whose dictionary has a /Names array of name/value pairs, and
        /// the first pair with a matching name decides. Its value is either an array used directly
        /// or an object whose /D array is used, and that array's first element is resolved through
        /// GetPage(PdfObject).
        /// </summary>
        private PdfPage GetPage(string name)
        {
            // find the Id of the target page
            foreach (var pdfObj in Parser.Objects.Values)
            {
                object dests;
                if (pdfObj.Dictionary != null 
                    && pdfObj.Dictionary.TryGetValue("/Names", out dests))
                {
                    var list = dests as List<object>;
                    if (list == null) continue;

                    for (int i = 0; i < list.Count; i += 2)
                    {
                        var s = PdfEncoding.GetString(list[i] as byte[]);
                        if (s.Equals(name))
                        {
                            var d = list[i + 1] as PdfObject;

                            var ds = d == null ? list[i + 1] as List<object> : d.GetValue("/D") as List<object>;
                            if (ds != null && ds.Count > 0)
                            {
                                return GetPage(ds[0] as PdfObject);
                            }

                            return null;
                        }
                    }
                }
            }
            return null;
        }
        public List<PdfOutlineNode> Children
        {
            get
            {
                return _children;
            }
        }
    }
}
