/*
 * Wraps one PDF page object: the constructor settles the page size and rotation, and the rest
 * turns the page's content stream into plain text or decoded inline images. The constructor takes
 * the page's own /MediaBox, or the inherited default, and swaps its axes when the page is turned a
 * quarter or three quarters. The first read of PageText tokenizes the content through the shared
 * Parser and caches the result. While scanning, it tracks the current font across q/Q and Tf so
 * that string operands can be decoded with the right font. /Contents may be one stream or several;
 * several streams are joined with spaces before parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Text;

namespace C1.Silverlight.PdfViewer
{
    internal class PdfPage : PdfObjectWrapper
    {
        /// <summary>
        /// Page size in user units; width and height are swapped when the rotation is an odd
        /// multiple of 90.
        /// </summary>
        private Rect _mediaBox;
        /// <summary>
        /// Lazy cache for PageText; null means the text has not been extracted yet.
        /// </summary>
        private string _pageText;
        /// <summary>
        /// Stays 0 unless /Rotate is a string that parses as a number.
        /// </summary>
        private double _rotate;
        private int _pageIndex;

        /// <summary>
        /// The fallback box is used only when the page has no /MediaBox, and whichever list is used
        /// needs at least four entries.
        /// </summary>
        internal PdfPage(PdfObject page, List<object> defaultMediaBox, int index)
        {
            PdfObject = page;
            _pageIndex = index;

            var tmp = page.GetList("/MediaBox");
            if (tmp == null)
            {
                tmp = defaultMediaBox;
            }

            // The third and fourth entries go into the Rect's width and height slots as they are.
            _mediaBox = new Rect(Util.ParseDouble(tmp[0]),
                                 Util.ParseDouble(tmp[1]),
                                 Util.ParseDouble(tmp[2]),
                                 Util.ParseDouble(tmp[3]));

            object rotateTmp = page.GetValue("/Rotate");
            // TryParse writes 0 into _rotate when it fails, so an unparsable value leaves the page
            // unrotated.
            if (rotateTmp is string && double.TryParse((string)rotateTmp, out _rotate))
            {
                // Make sure the angle is in range and positive
                while (_rotate < 0)
                {
                    _rotate += 360;
                }
                // Because the test is strict, 360 itself is kept; -90 becomes 270 and 450 becomes
                // 90.
                while (_rotate > 360)
                {
                    _rotate -= 360;
                }
                // For 90, 90/90 % 2 is 1 and the box is swapped; 270 gives 3 % 2 = 1 and is also
                // swapped; 180 gives 0, and 45 gives 0.5, so neither is swapped.
                if ((_rotate / 90) % 2 == 1)
                {
                    // Swaps both the origin and the size, so PageRectangle describes the page as
                    // it is displayed.
                    _mediaBox = new Rect(_mediaBox.Y, _mediaBox.X, _mediaBox.Height, _mediaBox.Width);
                }
            }
        }

        public int PageIndex
        {
            get
            {
                return _pageIndex;
            }
        }

        public Rect PageRectangle
        {
            get
            {
                return _mediaBox;
            }
        }

        public double Rotate
        {
            get
            {
                return _rotate;
            }
        }

        public string PageText
        {
            get
            {
                // Extraction runs once; an empty result is cached as well, since only null
                // triggers a rerun.
                if (_pageText == null)
                {
                    _pageText = GetPageText();
                }
                return _pageText;
            }
        }

        internal BinaryReader GetContent()
        {
            // If decompression fails with a zlib error, the page reads as empty content, and text
            // extraction then yields an empty string instead of an exception.
            object contents = PdfObject.GetValue("/Contents");
            byte[] b;
            try
            {
                b = GetContentData(contents);
            }
            catch (C1.C1Zip.ZLib.ZStreamException)
            {
                b = new byte[0];
            }

            MemoryStream stream = new MemoryStream(b);
            // The caller owns the reader; GetPageText disposes of it through a using block.
            return new BinaryReader(stream, Encoding.Default);
        }

        internal PdfObject GetFont(string fontKey)
        {
            // Returns null when the page has no /Font resource, when the key is missing, or when
            // the entry is not a PdfObject.
            Dictionary<string, object> resource = this.PdfObject.GetResource("/Font");
            if (resource == null)
            {
                return null;
            }
            object font;
            resource.TryGetValue(fontKey, out font);
            return (font as PdfObject);
        }

        private string GetPageText()
        {
            // Content operators follow their operands, so the last two parsed objects are kept as
            // the operands of whatever operator comes next.
            StringBuilder builder = new StringBuilder();
            using (BinaryReader br = this.GetContent())
            {
                object last = null;
                object secondLast = null;
                Stack<PdfObject> stack = new Stack<PdfObject>();
                PdfObject fontObject = null;

                while (true)
                {
                    object obj = this.Parser.GetObject(br);
                    if (obj == null)
                    {
                        break;
                    }
                    string command = obj as string;

                    if (command != null && PdfParser.Operators.ContainsKey(command))
                    {
                        switch (command)
                        {
                            case "q":
                                {
                                    // Only a non-null font is saved, so Q restores the most
                                    // recently saved font if there is one and otherwise keeps the
                                    // current font.
                                    if (fontObject != null)
                                    {
                                        stack.Push(fontObject);
                                    }
                                    break;
                                }
                            case "Q":
                                {
                                    if (stack.Count > 0)
                                    {
                                        fontObject = stack.Pop();
                                    }
                                    break;
                                }
                            case "Tf":
                                {
                                    // In "/F1 12 Tf" the operand before the size is "/F1", which
                                    // is the key looked up in the /Font resource.
                                    if (secondLast != null)
                                    {
                                        fontObject = this.GetFont(secondLast.ToString());
                                    }
                                    break;
                                }
                            case "ET":
                                {
                                    // A space is added at the end of each text object so that
                                    // words from separate BT/ET blocks don't run together.
                                    builder.Append(' ');
                                    break;
                                }
                            case "Tj":
                            case "TJ":
                            case "'":
                            case "\"":
                                {
                                    // For all four operators the string or array is the final
                                    // operand; for the " operator the two spacing numbers come
                                    // earlier and are ignored.
                                    this.HandleStringToken(builder, fontObject, last);
                                    break;
                                }
                            case "BI":
                                // The binary image data has to be consumed here, or the tokenizer
                                // would read it as operators; the returned image is discarded.
                                this.ReadInlineImage(br);
                                break;
                        }
                    }
                    // Runs for every object, operators included, so an operator's operands never
                    // carry over to the next operator.
                    secondLast = last;
                    last = obj;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// This function reads an inline image from the stream. Stream should be positioned after an 
        /// inline image's BI operation.
        /// </summary>
        public PdfObject ReadInlineImage(BinaryReader br)
        {
            var dict = new Dictionary<string, object>();

            // We are now reading the key/value pairs of the inline image's dictionary
            for (; ; )
            {
                // Reading stops at the first token that is not a name, normally ID, and that token
                // is consumed.
                string token = Parser.GetToken(br);
                if (!token.StartsWith("/"))
                {
                    break;
                }
                object value = Parser.GetObject(br);
                dict[token] = value;
            }

            Byte[] data = null;
            PdfObject ret;
            object filters;
            // With no filter, the samples are raw, so their length must be worked out from the
            // image's dimensions; both full and abbreviated keys are accepted.
            if (!dict.TryGetValue("/Filter", out filters) && !dict.TryGetValue("/F", out filters))
            {
                object value;
                if (!dict.TryGetValue("/Width", out value))
                    dict.TryGetValue("/W", out value);
                int w = int.Parse((string)value);
                if (!dict.TryGetValue("/Height", out value))
                    dict.TryGetValue("/H", out value);
                int h = int.Parse((string)value);
                int bpc = 8;
                if (dict.TryGetValue("/BitsPerComponent", out value) || dict.TryGetValue("/BPC", out value))
                {
                    bpc = int.Parse((string)value);
                }

                if (w < 0 || h < 0 || bpc < 0)
                {
                    return null;
                }
                // Rows are padded to whole bytes: width 10 at 1 bit gives (10 + 7) / 8 = 2 bytes
                // per row, and height 5 gives 10 bytes.
                long rowBytes = ((long)w * bpc + 7) / 8;
                // Rejects sizes whose product would not fit in an int before the array is
                // allocated.
                if (h > 0 && rowBytes > int.MaxValue / h)
                {
                    return null;
                }
                long size = rowBytes * h;
                // On a seekable stream, an image larger than the bytes left is rejected instead of
                // being read short.
                if (br.BaseStream.CanSeek && size > br.BaseStream.Length - br.BaseStream.Position)
                {
                    return null;
                }

                data = new Byte[size];
                br.BaseStream.Read(data, 0, data.Length);
            }
            else
            {
                IEnumerable<object> filterList;
                if (!(filters is List<object>))
                {
                    // A single filter name is wrapped so that one loop handles both forms; filters
                    // are applied in array order.
                    filterList = new[] { filters as string };
                }
                else
                {
                    filterList = (List<object>)filters;
                }
                Stream filterStream = br.BaseStream;
                foreach (string filter in filterList)
                {
                    switch (filter)
                    {
                        case "/LZW":
                        case "/LZWDecode":
                            // Currently we do not support LZW, but we should not throw
                            // an error but rather silently ignore this image: its data is skipped up to the EI operator
                            int beforeLast = -1, last = -1, next;
                            // Scans for 'E', 'I' and then whitespace, so the whole image, EI
                            // included, is consumed before null is returned.
                            while ((next = br.BaseStream.ReadByte()) >= 0 && !(beforeLast == 'E' && last == 'I' && char.IsWhiteSpace((char)next)))
                            {
                                beforeLast = last;
                                last = next;
                            }
                            return null;
                        case "/FlateDecode":
                        case "/Fl":
                            using (var zip = new C1.C1Zip.C1ZStreamReader(filterStream))
                            using (var tmp = new MemoryStream())
                            {
                                Util.CopyTo(zip, tmp);
                                data = tmp.ToArray();
                            }

                            // Check if we also need to run the predictor
                            if ((dict.TryGetValue("/DecodeParms", out filters) || dict.TryGetValue("/DP", out filters)) && 
                                (filters is Dictionary<string, object>))
                            {
                                data = PdfObject.DecodePredictor(data, (Dictionary<string, object>)filters);
                            }
                            break;
                        case "/ASCII85Decode":
                        case "/A85":
                            data = PdfObject.ASCII85Decode(filterStream);
                            break;
                        default:
                            // Any other filter is reported through PdfParser.Throw.
                            PdfParser.Throw("Unsupported filter in inline image");
                            break;
                    }
                    // Each filter's output becomes the input of the next filter in the list.
                    filterStream = new MemoryStream(data);
                }
            }

            // Data is still null if, for example, the /Filter array was empty.
            if (data == null)
            {
                return null;
            }

            // Skip ahead to the EI operator

            Parser.GetToken(br);
            {
                // Object number and generation -1 mark an object built from inline data instead of
                // one read from the cross-reference table.
                ret = new PdfObject(Parser, -1, -1);
                dict.Remove("/Filter");  // We've already decoded this; don't apply these decoders by accident later
                ret.Content = dict;
                // Holds the fully decoded bytes, so consumers get the samples directly.
                ret._streamData = data;
                return ret;
            }
        }

        /// <summary>
        /// Text from byte strings goes through the font's decoding, while parenthesized literals
        /// are only unquoted.
        /// </summary>
        private void HandleStringToken(StringBuilder sb, PdfObject fontObject, object args)
        {
            if ((args is string) && args.ToString().Equals(")"))
            {
                return;
            }
            byte[] itemBytes = args as byte[];
            if (itemBytes != null)
            {
                sb.Append(Parser.DecodeString(itemBytes, fontObject));
            }
            else
            {
                // A single operand is wrapped so that it and TJ arrays go through the same loop;
                // numbers in the array are spacing values and add no text.
                List<object> itemList = args as List<object> ?? new List<object> { args };
                foreach (object item in itemList)
                {
                    itemBytes = item as byte[];
                    if (itemBytes != null)
                    {
                        sb.Append(Parser.DecodeString(itemBytes, fontObject));
                    }
                    else if (item is string)
                    {
                        string itemStr = item as string;
                        // Other string items, such as kerning numbers in a TJ array, are skipped.
                        if (itemStr.StartsWith("("))
                        {
                            sb.Append(PdfParser.UnquoteString(itemStr));
                        }
                    }
                }
            }
        }

        internal static byte[] GetContentData(object obj)
        {
            // /Contents may be an array of streams, a single stream, or an object whose value is
            // that array.
            var refs = obj as List<object>;
            if (refs != null)
            {
                return GetContentDataFromList(refs);
            }

            var pdfObj = obj as PdfObject;
            if (pdfObj != null)
            {
                byte[] contentData = pdfObj.GetStreamData();
                // An empty stream falls through to the array check instead of being returned.
                if (contentData != null && contentData.Length > 0)
                {
                    return contentData;
                }

                // Sometimes the "references" object has the actual list as its value
                refs = pdfObj.Content as List<object>;
                if (refs != null)
                {
                    return GetContentDataFromList(refs);
                }
            }
            // Anything else, including null, gives empty content.
            return new byte[0];
        }

        private static byte[] GetContentDataFromList(List<object> refs)
        {
            // Get all the streams making up the content
            var spaceBytes = new byte[] { 32 };
            // Streams are joined into one buffer so that an operator split across stream
            // boundaries still parses.
            MemoryStream data = new MemoryStream();
            foreach (PdfObject r in refs)
            {
                // There can be cases where the content stream is corrupt; 
                // in this case just proceed with empty content.
                byte[] contentData = r.GetStreamData();
                if (contentData != null)
                {
                    // A space goes between streams, and only after some data has been written, so
                    // that a token at the end of one stream can't merge with the first token of
                    // the next.
                    if (data.Position > 0)
                    {
                        data.Write(spaceBytes, 0, spaceBytes.Length);
                    }
                    data.Write(contentData, 0, contentData.Length);
                }
            }
            return data.ToArray();
        }
    }
}
