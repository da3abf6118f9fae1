/*
 * Renders one PDF page as a Silverlight Canvas by interpreting its content stream. The page's
 * parser returns one object at a time: operands are pushed onto an object stack, and each
 * recognised operator is passed to ExecuteCommand, which pops its operands. ExecuteCommand then
 * updates the graphics state, text state or current path, or adds Path, TextBlock, Image or
 * Rectangle children. LoadHeader sets the clip and the page-level transform,
 * ContinueLoadingCommands runs the operator loop in time slices, and LoadAnnotations adds link hit
 * areas and widget appearances once. q and Q push and pop clones of both states on parallel
 * stacks, and form XObjects re-enter the same loop with the page's PdfObject temporarily swapped
 * so resource lookups resolve against the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace C1.Silverlight.PdfViewer
{
    /// <summary>
    /// Each instance draws a single page, and the parsing state in its fields persists between
    /// time-sliced loading calls.
    /// </summary>
    internal class PdfPageElement : Canvas
    {
        /// <summary>
        /// Page being drawn; its PdfObject is replaced while a form XObject runs so resource
        /// lookups see the form.
        /// </summary>
        PdfPage _page;
        /// <summary>
        /// Content stream reader, fetched lazily and kept so a later ContinueLoadingCommands call
        /// resumes where the previous time slice stopped.
        /// </summary>
        BinaryReader _binReader;
        /// <summary>
        /// Operand stack filled in stream order, so operators pop their last operand first:
        /// PopPoint takes y before x, and PopMatrix takes f before a.
        /// </summary>
        Stack<object> _stack = new Stack<object>();
        /// <summary>
        /// Current graphics state: matrix, colours, stroke settings, current path and the target
        /// canvas. Q replaces this reference with a saved clone rather than undoing changes.
        /// </summary>
        GraphicsState _gState;
        TextState _tState = new TextState();
        /// <summary>
        /// Saved text states, pushed and popped together with _gsStack so q/Q also restore text
        /// parameters.
        /// </summary>
        Stack<TextState> _tsStack = new Stack<TextState>();
        Stack<GraphicsState> _gsStack = new Stack<GraphicsState>();
        /// <summary>
        /// Maps each emitted TextBlock to the running character position at which its text starts.
        /// </summary>
        Dictionary<TextBlock, int> _textBlockIndex = new Dictionary<TextBlock, int>();
        /// <summary>
        /// Forms currently executing, in nesting order; AddForm uses it to refuse re-entering a
        /// form already on the list.
        /// </summary>
        List<PdfObject> _activeForms = new List<PdfObject>();
        /// <summary>
        /// Most recently emitted TextBlock; its measured size advances the text offset before the
        /// next string. SetTextMatrix and ET set it to null so a new line or text object does not
        /// advance by the old block.
        /// </summary>
        TextBlock _textBlock;
        /// <summary>
        /// Running character count; ShowString adds the string length and ET adds one, so separate
        /// text objects stay one position apart.
        /// </summary>
        int _textIndex;
        bool _annotationsLoaded;
        /// <summary>
        /// Two-character sequences; when a string drawn with an embedded font contains any of them,
        /// it is drawn one character per TextBlock.
        /// </summary>
        static string[] _ligatures = new string[]
        {
            "ff","fi","fj","fl","fr","ft","fy","tf","ti","tj","tl","tr","tt","ty","Fi","Ff"
        };
        /// <summary>
        /// Shared opaque black brush, used as the colour after a colour-space change and as the
        /// fill of the invisible link rectangles.
        /// </summary>
        internal static SolidColorBrush _brBlack = new SolidColorBrush(Colors.Black);
        /// <summary>
        /// The element's size is the page rectangle scaled by the DPI factor; for example, a width
        /// of 600 with a factor of 2 gives Width 1200.
        /// </summary>
        internal PdfPageElement(PdfPage page)
		{
            
            _gState = new GraphicsState { Canvas = this };
            _page = page;

            Rect rect = page.PageRectangle;
            Width = rect.Width * PlatformIndependent.DPI;
            Height = rect.Height * PlatformIndependent.DPI;
        }

        /// <summary>
        /// Sets the clip and the page-level RenderTransform. Both are assigned fresh objects, so
        /// calling it again (as TextBlockIndex does) replaces them rather than stacking transforms.
        /// </summary>
        internal void LoadHeader()
        {
            // Rotation is truncated to int; values other than 0, 90, 180 and 270 leave Clip
            // unchanged.
            switch ((int)_page.Rotate)
            {
                case 0:
                case 180:
                    Clip = new RectangleGeometry { Rect = new Rect(0, 0, Width, Height) };
                    break;
                case 90:
                case 270:
                	// For quarter turns, the clip extents are swapped.
                	Clip = new RectangleGeometry { Rect = new Rect(0, 0, Height, Width)};
                	break;
            }		


            // Group children apply in order: scale and flip, shift down by Height, then, for
            // rotated pages, rotate and shift back into view.
            var tg = new TransformGroup();
            RenderTransform = tg;

            var scale = new ScaleTransform();
            scale.ScaleX = PlatformIndependent.DPI;
            // A negative Y scale turns PDF's upward y into screen-downward y. PDF y=0 scales to 0
            // and the following translate moves it to Height, the bottom edge; y=Height/DPI scales
            // to -Height and ends at 0, the top.
            scale.ScaleY = -PlatformIndependent.DPI;
            tg.Children.Add(scale);

            // mirror for flip y
            var translate = new TranslateTransform();
            translate.Y = Height;
            tg.Children.Add(translate);

            if (_page.Rotate != 0)
            {
                var rotate = new RotateTransform();
                rotate.Angle = _page.Rotate;
                tg.Children.Add(rotate);

                // Rotation about the origin moves content out of view. At 90 degrees a point (x,y)
                // becomes (-y,x), so x spans -Height..0, and shifting X by Height brings it back.
                translate = new TranslateTransform();
                switch ((int)_page.Rotate)
                {
                    case 90:
                        translate.X = Height;
                        break;
                    case 180:
                        translate.X = Width;
                        translate.Y = Height;
                        break;
                    case 270:
                        translate.X = Width - Height;
                        translate.Y = Height;
                        break;
                }
                tg.Children.Add(translate);
            }
        }

        /// <summary>
        /// True until the content reader has been obtained, or if the page returned none.
        /// </summary>
        public bool IsEmpty
        {
            get { return _binReader == null || _binReader.BaseStream == null; }
        }

        /// <summary>
        /// 解析页面中的内容命令
        /// </summary>
        /// <param name="timeOut">设置超时的时长。</param>
        /// <returns>是否已处理完全部内容命令。</returns>
        public bool ContinueLoadingCommands(TimeSpan timeOut)
        {
            // The first call obtains the content reader; later calls reuse it, so each call
            // continues from the stream position the previous one reached. TimeSpan.Zero removes
            // the time limit.
            if (IsEmpty)
            {
                _binReader = _page.GetContent();
            }
            return RunLoop(_binReader, timeOut);
        }

        /// <summary>
        /// Adds link and widget annotations at most once; the flag is set before processing, so
        /// repeat calls return immediately.
        /// </summary>
        public void LoadAnnotations()
        {
            if (_annotationsLoaded)
            {
                return;
            }
            _annotationsLoaded = true;
            // /Annots may be an indirect reference, so it is dereferenced before being read as an
            // array.
            var annots = PdfObject.Dereference(_page.PdfObject.GetValue("/Annots")) as List<object>;
            if (annots != null)
            {
                // Array entries may be indirect objects or inline dictionaries; each form is
                // unwrapped to its dictionary before processing.
                foreach (object annot in annots)
                {
                    var pdfObject = annot as PdfObject;
                    if (pdfObject != null)
                    {
                        ProcessAnnotation(pdfObject.Dictionary);
                    }
                    var annotDic = annot as Dictionary<string, object>;
                    if (annotDic!=null)
                    {
                        ProcessAnnotation(annotDic);
                    }
                }
            }
        }

        /// <summary>
        /// Reads objects until the parser returns null, which means the stream is done and gives
        /// true. The elapsed time is checked after each object, so at least one object is handled
        /// per call; false means time ran out with content left. A zero timeout runs to the end.
        /// </summary>
        bool RunLoop(BinaryReader reader, TimeSpan timeOut)
        {
            var time = DateTime.Now;
            do
            {
                object obj = _page.Parser.GetObject(reader);
                if (obj == null)
                {
                    return true;
                }
                // Only strings listed in PdfParser.Operators are executed; every other string
                // (names, literal strings) and every non-string value becomes an operand.
                if (obj is string && PdfParser.Operators.ContainsKey((string)obj))
                {
                    ExecuteCommand((string)obj, reader);
                }
                else
                {
                    _stack.Push(obj);
                }
            } while (timeOut == TimeSpan.Zero || DateTime.Now - time <= timeOut);

            return false;
        }

        /// <summary>
        /// Reading this property forces a full synchronous load (header, all remaining commands
        /// with no time limit, annotations) before returning the index.
        /// </summary>
        internal Dictionary<TextBlock, int> TextBlockIndex
        {
            get 
            {
                LoadHeader();
                ContinueLoadingCommands(TimeSpan.Zero);
                LoadAnnotations();
                return _textBlockIndex; 
            }
        }

        /// <summary>
        /// Only /Link and /Widget subtypes are drawn; any other annotation, or one with no
        /// /Subtype, is ignored.
        /// </summary>
        private void ProcessAnnotation(Dictionary<string, object> annot)
        {
            object obj = null;
            annot.TryGetValue("/Subtype", out obj);
            switch (obj as string)
            {
                case "/Link":
                    AddLinks(annot);
                    break;
                case "/Widget":
                    AddWidget(annot);
                    break;
            }
        }

        /// <summary>
        /// Adds an invisible, clickable rectangle over a link. It requires a /Rect of at least four
        /// numbers and either /Dest or /A.
        /// </summary>
        private void AddLinks(Dictionary<string, object> annot)
        {
            object rectObj;
            annot.TryGetValue("/Rect", out rectObj);
            var rect = rectObj as List<object>;
            if (rect == null || rect.Count < 4)
            {
                return;
            }
            if (annot.ContainsKey("/Dest")==false && annot.ContainsKey("/A")==false)
            {
                return;
            }
            double llx = Util.ParseDouble(rect[0]);
            double lly = Util.ParseDouble(rect[1]);
            double urx = Util.ParseDouble(rect[2]);
            double ury = Util.ParseDouble(rect[3]);
            var r = new Rectangle();
            // Coordinates stay in PDF user space, because the page RenderTransform flips them.
            // Rect [100 700 200 720] gives Left 100, Top 700, Width 100, Height 20, whichever
            // corner order the file uses.
            r.SetValue(Canvas.LeftProperty, Math.Min(llx, urx));
            r.SetValue(Canvas.TopProperty, Math.Min(lly, ury));
            r.Width = Math.Abs(urx - llx);
            r.Height = Math.Abs(ury - lly);
            // An opaque fill at zero opacity still takes part in hit testing, so the area is
            // clickable yet invisible until hovered.
            r.Fill = _brBlack;
            r.Opacity = 0;
            r.Cursor = Cursors.Hand;
            // The annotation dictionary travels in Tag so the click handler can pass it on for
            // navigation.
            r.Tag = annot;
            r.MouseEnter += new MouseEventHandler(r_MouseEnter);
            r.MouseLeave += new MouseEventHandler(r_MouseLeave);
            r.MouseLeftButtonDown += new MouseButtonEventHandler(r_MouseLeftButtonDown);
            Children.Add(r);
        }

        private void r_MouseEnter(object sender, MouseEventArgs e)
        {
            var r = sender as Rectangle;
            // Hover shows a faint black highlight over the link area.
            r.Opacity = 0.1;
        }

        private void r_MouseLeave(object sender, MouseEventArgs e)
        {
            var r = sender as Rectangle;
            r.Opacity = 0;
        }

        private void r_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var r = sender as Rectangle;
            var annot = r.Tag as Dictionary<string, object>;
            // Navigation is delegated to the parser, which receives the annotation and the
            // document's page list.
            _page.Parser.OnNavigateLink(annot, _page.Parser.Pages);
        }

        /// <summary>
        /// Draws a form field's normal appearance (/AP /N) by running it as a form at the
        /// annotation's lower-left corner. Nothing is drawn when /N is not a stream object or when
        /// /Rect is missing or short.
        /// </summary>
        private void AddWidget(Dictionary<string, object> annot)
        {
            object rectObj;
            annot.TryGetValue("/Rect", out rectObj);
            var rect = rectObj as List<object>;
            if (rect == null || rect.Count < 4)
            {
                return;
            }
            double llx = Util.ParseDouble(rect[0]);
            double lly = Util.ParseDouble(rect[1]);
            double urx = Util.ParseDouble(rect[2]);
            double ury = Util.ParseDouble(rect[3]);
            annot.TryGetValue("/AP", out rectObj);
            var appearance = rectObj as Dictionary<string, object>;
            if (appearance == null)
            {
                return;
            }
            appearance.TryGetValue("/N", out rectObj);
            var xObject = rectObj as PdfObject;
            if (xObject == null)
            {
                return;
            }
            // execute the pdf in memory
            SaveGraphicsState();
            // Prepends a translation to the current matrix, combined the same way cm does in
            // ConcatenateTransform, so the form's origin lands at (llx, lly).
            _gState.Matrix = Util.AppendMatrix(new Matrix(1, 0, 0, 1, llx, lly), _gState.Matrix);
            AddForm(xObject);
            RestoreGraphicsState();
        }

        /// <summary>
        /// Each case pops its operands from _stack in reverse stream order; operators listed
        /// without action pop nothing.
        /// </summary>
        void ExecuteCommand(string command, BinaryReader br)
        {
            switch (command)
            {
                case "w":
                    _gState.StrokeThickness = PopDouble();
                    break;
                case "J":
                    SetPenCap(PopInt());
                    break;
                case "j":
                    SetPenJoin(PopInt());
                    break;
                case "M":
                    SetMiterLimit(PopDouble());
                    break;
                case "gs":
                    SetGraphicsState();
                    break;
                // Stream form is "[array] phase d": the phase is on top and is popped before the
                // dash array.
                case "d":
                    _gState.StrokeDashOffset = PopDouble();
                    _gState.StrokeDashArray = new DoubleCollection();
                    foreach (var x in ((List<Object>)_stack.Pop()))
                    {
                        _gState.StrokeDashArray.Add(Util.ParseDouble(x));
                    }
                    break;
                case "ri":
                case "i":
                    break;
                case "q":
                    SaveGraphicsState();
                    break;
                case "Q":
                    RestoreGraphicsState();
                    break;
                case "cm":
                    ConcatenateTransform();
                    break;
                // If the path already has points, a NaN separator is added before the moveto point
                // to start a new subpath.
                case "m":
                    AddSubPath();
                    AddPoints(1);
                    break;
                case "l":
                    AddPoints(1);
                    break;
                case "c":
                    {
                        var p3 = PopPoint();
                        var p2 = PopPoint();
                        var p1 = PopPoint();
                        AddBezier(p1, p2, p3);
                        break;
                    }
                // In the v form, the first control point is the current point, taken as the last
                // entry in the path.
                case "v":
                    {
                        var p3 = PopPoint();
                        var p2 = PopPoint();
                        var p1 = _gState.Path[_gState.Path.Count - 1];
                        AddBezier(p1, p2, p3);
                        break;
                    }
                // In the y form, the second control point coincides with the end point, so p3 is
                // passed twice.
                case "y":
                    {
                        var p3 = PopPoint();
                        var p1 = PopPoint();
                        AddBezier(p1, p3, p3);
                        break;
                    }
                case "h":
                    ClosePath();
                    break;
                case "re":
                    AddRectangle();
                    break;
                case "S":
                    FillStrokePath(false, true, FillRule.EvenOdd);
                    break;
                case "s":
                    ClosePath();
                    FillStrokePath(false, true, FillRule.EvenOdd);
                    break;
                // f and F are treated identically, both using the nonzero rule.
                case "f":
                case "F":
                    FillStrokePath(true, false, FillRule.Nonzero);
                    break;
                case "f*":
                    FillStrokePath(true, false, FillRule.EvenOdd);
                    break;
                case "B":
                    FillStrokePath(true, true, FillRule.Nonzero);
                    break;
                case "B*":
                    FillStrokePath(true, true, FillRule.EvenOdd);
                    break;
                case "b":
                    ClosePath();
                    FillStrokePath(true, true, FillRule.Nonzero);
                    break;
                case "b*":
                    ClosePath();
                    FillStrokePath(true, true, FillRule.EvenOdd);
                    break;
                // Discards the current path without painting it.
                case "n":
                    _gState.Path.Clear();
                    break;
                case "W":
                    _gState.SetClippingPath(FillRule.Nonzero);
                    break;
                case "W*":
                    _gState.SetClippingPath(FillRule.EvenOdd);
                    break;
                // Resets both text matrices to identity; SetTextMatrix also clears the last block
                // and the offset.
                case "BT":
                    SetTextMatrix(new Matrix());
                    break;
                // Adds one to the character index so adjacent text objects are not counted as a
                // continuous run.
                case "ET":
                    _textIndex++;
                    _textBlock = null;
                    break;
                case "Tc":
                    SetCharSpacing();
                    break;
                case "Tw":
                    SetWordSpacing();
                    break;
                case "Tz":
                    SetHorizontalTextScaling();
                    break;
                case "TL":
                    SetTextLeading();
                    break;
                case "Tf":
                    SetTextFontAndSize();
                    break;
                case "Tr":
                    SetTextRenderingMode();
                    break;
                case "Ts":
                    SetTextRise();
                    break;
                case "Td":
                    MoveTextPosition(false);
                    break;
                case "TD":
                    MoveTextPosition(true);
                    break;
                case "Tm":
                    SetTextMatrix();
                    break;
                case "T*":
                    MoveTextPositionToNextLine();
                    break;
                // Tj and TJ share ShowString, which accepts either a single string operand or an
                // array.
                case "Tj":
                    ShowString();
                    break;
                case "TJ":
                    ShowString();
                    break;
                case "'":
                    MoveTextPositionToNextLine();
                    ShowString();
                    break;
                // Operands are "aw ac string": the string is set aside, ac becomes character
                // spacing and aw word spacing, then the string is pushed back for ShowString.
                case "\"":
                    {
                        var t = _stack.Pop();
                        _tState.Tc = PopDouble();
                        _tState.Tw = PopDouble();
                        _stack.Push(t);
                        MoveTextPositionToNextLine();
                        ShowString();
                    }
                    break;
                case "d0":
                case "d1":
                    break;
                // Selecting a colour space resets the colour to opaque black, which also drops any
                // alpha set earlier by /CA.
                case "CS":
                    _gState.StrokeColorSpace = PopColorSpace();
                    _gState.Stroke = _brBlack;
                    break;
                case "cs":
                    _gState.FillColorSpace = PopColorSpace();
                    _gState.Fill = _brBlack;
                    break;
                // The existing alpha is passed through, so opacity from an ExtGState survives
                // later colour changes.
                case "SC":
                case "SCN":
                    _gState.Stroke = PopColor(_gState.Stroke.Color.A, _gState.StrokeColorSpace);
                    break;
                case "sc":
                case "scn":
                    _gState.Fill = PopColor(_gState.Fill.Color.A, _gState.FillColorSpace);
                    break;
                case "G":
                    _gState.StrokeColorSpace = ColorSpace.Gray;
                    _gState.Stroke = PopColor(_gState.Stroke.Color.A, ColorSpace.Gray);
                    break;
                case "g":
                    _gState.FillColorSpace = ColorSpace.Gray;
                    _gState.Fill = PopColor(_gState.Fill.Color.A, ColorSpace.Gray);
                    break;
                case "RG":
                    _gState.StrokeColorSpace = ColorSpace.RGB;
                    _gState.Stroke = PopColor(_gState.Stroke.Color.A, ColorSpace.RGB);
                    break;
                case "rg":
                    _gState.FillColorSpace = ColorSpace.RGB;
                    _gState.Fill = PopColor(_gState.Fill.Color.A, ColorSpace.RGB);
                    break;
                case "K":
                    _gState.StrokeColorSpace = ColorSpace.CMYK;
                    _gState.Stroke = PopColor(_gState.Stroke.Color.A, ColorSpace.CMYK);
                    break;
                case "k":
                    _gState.FillColorSpace = ColorSpace.CMYK;
                    _gState.Fill = PopColor(_gState.Fill.Color.A, ColorSpace.CMYK);
                    break;
                case "sh":
                    break;
                // The inline image is read straight from the content reader, which moves the
                // reader past the image data before the loop continues.
                case "BI":
                    {
                        var image = _page.ReadInlineImage(br);
                        if (image != null)
                        {
                            AddImage(image);
                        }
                    }
                    break;
                case "Do":
                    InvokeXObject();
                    break;
                case "MP":
                case "DP":
                case "BMC":
                case "BDC":
                case "EMC":
                case "BX":
                case "EX":
                    break;
            }
        }

        /// <summary>
        /// Codes other than 0, 1 and 2 keep the current line cap; the same holds for joins in
        /// SetPenJoin.
        /// </summary>
        private void SetPenCap(int value)
        {
            var lineCap = _gState.StrokeLineCap;
            switch (value)
            {
                case 0:
                    lineCap = PenLineCap.Flat;
                    break;
                case 1:
                    lineCap = PenLineCap.Round;
                    break;
                case 2:
                    lineCap = PenLineCap.Square;
                    break;
            }
            _gState.StrokeLineCap = lineCap;
        }

        private void SetPenJoin(int value)
        {
            var join = _gState.StrokeLineJoin;
            switch (value)
            {
                case 0:
                    join = PenLineJoin.Miter;
                    break;
                case 1:
                    join = PenLineJoin.Round;
                    break;
                case 2:
                    join = PenLineJoin.Bevel;
                    break;
            }
            _gState.StrokeLineJoin = join;
        }

        private void SetMiterLimit(double value)
        {
            _gState.StrokeMiterLimit = value;
        }

        /// <summary>
        /// Pops the ExtGState resource name and applies that dictionary's entries one by one.
        /// Resource keys that do not match the name are also passed, with their values, to the
        /// two-argument overload.
        /// </summary>
        private void SetGraphicsState()
        {
			if (_stack.Count > 0) 
			{
				string name = _stack.Pop() as string;

				var extGStates = _page.PdfObject.GetResource("/ExtGState");
                if (extGStates != null)
                {
                    foreach (string key in extGStates.Keys)
                    {
                        if (key.Equals(name))
                        {
                            // The entry may be an inline dictionary or an indirect object; in the
                            // latter case its dictionary is used.
                            var dict = extGStates[name] as Dictionary<string, object>;
                            if (dict == null)
                            {
                                var po = extGStates[name] as PdfObject;
                                dict = po.Dictionary;
                            }
                            if (dict != null)
                            {
                                foreach (var kvp in dict)
                                {
                                    SetGraphicsState(kvp.Key, kvp.Value);
                                }
                            }
                        }
                        else
                        {
                            SetGraphicsState(key, extGStates[key]);
                        }
                    }
                }
			}
        }

        /// <summary>
        /// Only six parameters are handled, and only when the value parses as an invariant-culture
        /// number; other keys or values have no effect.
        /// </summary>
        private void SetGraphicsState(string key, object value)
        {
            double d;
            bool valueIsParsed = double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
            
            switch (key)
            {
                case "/CA":
                    {
                        if (valueIsParsed)
                        {
                            // override brush opacity
                            var c = _gState.Stroke.Color;
                            // Opacity from 0..1 is scaled to a byte; 0.5 gives (byte)127.5 = 127.
                            // The brush is replaced with one keeping the same RGB.
                            byte opacity = (byte)(d * 255);
                            _gState.Stroke = new SolidColorBrush(Color.FromArgb(opacity, c.R, c.G, c.B));
                        }
                        break;
                    }
                case "/ca":
                    {
                        // Unlike /CA, fill opacity is applied only when a fill brush exists.
                        if (valueIsParsed && _gState.Fill != null)
                        {
                            // override brush opacity
                            var c = _gState.Fill.Color;
                            byte opacity = (byte)(d * 255);
                            _gState.Fill = new SolidColorBrush(Color.FromArgb(opacity, c.R, c.G, c.B));
                        }
                        break;
                    }
                case "/LW":
                    {
                        if (valueIsParsed)
                        {
                            _gState.StrokeThickness = d;
                        }
                        break;
                    }
                case "/LC":
                    {
                        if (valueIsParsed)
                        {
                            SetPenCap((int)d);
                        }
                        break;
                    }
                case "/LJ":
                    {
                        if (valueIsParsed)
                        {
                            SetPenJoin((int)d);
                        }
                        break;
                    }
                case "/ML":
                    {
                        if (valueIsParsed)
                        {
                            SetMiterLimit(d);
                        }
                        break;
                    }
            }
        }

        private void SaveGraphicsState()
        {
            //保存当前GraphicsState值，然后进行克隆一份变量是为了该变量在将来的值发生变化时
            //压入_gsStack中的值不发生变化。
            _gsStack.Push(_gState.Clone());
            // The text state is saved as well, so Q also restores font, spacing and text matrices.
            _tsStack.Push(_tState.Clone());
        }

        private void RestoreGraphicsState()
        {
            // An unmatched Q finds the stacks empty and leaves the current states as they are.
            if (_gsStack.Count > 0)
            {
                _gState = _gsStack.Pop();
            }
            if (_tsStack.Count > 0)
            {
                _tState = _tsStack.Pop();
            }
        }

        /// <summary>
        /// Applies cm: the six operands form a matrix that is combined with the current one through
        /// Util.AppendMatrix.
        /// </summary>
        private void ConcatenateTransform()
        {
            var m = PopMatrix();
            m = Util.AppendMatrix(m, _gState.Matrix);
            _gState.Matrix = m;
        }

        /// <summary>
        /// Closes the current subpath by repeating its start point when the last point differs,
        /// then adds a separator.
        /// </summary>
        private void ClosePath()
        {
            var points = _gState.Path;
            if (points.Count > 0)
            {
                var firstPoint = GetFirstPoint();
                if (firstPoint != points[points.Count - 1])
                {
                    AddPoints(firstPoint);
                }
                AddSubPath();
            }
        }

        /// <summary>
        /// Finds the start of the current subpath: the point after the last NaN separator. For
        /// [A,B,NaN,C,D], index 2 is NaN, so C is returned. The loop stops before the final entry,
        /// so a trailing separator is not taken as a start.
        /// </summary>
        private Point GetFirstPoint()
        {
            var points = _gState.Path;
            var result = points[0];
            for (int a = 1; a < points.Count - 1; a++)
            {
                if (double.IsNaN(points[a].X))
                {
                    result = points[a + 1];
                }
            }
            return result;
        }

        /// <summary>
        /// A NaN point marks a subpath boundary; none is added to an empty path, so a path never
        /// begins with one.
        /// </summary>
        private void AddSubPath()
        {
            if (_gState.Path.Count > 0)
            {
                _gState.Path.Add(new Point(double.NaN, double.NaN));
            }
        }

        private void AddPoints(params Point[] points)
        {
            foreach (var p in points)
            {
                _gState.Path.Add(p);
            }
        }

        /// <summary>
        /// Pops cnt points and inserts each at the same index, so they end up in stream order. With
        /// p1 below p2 on the stack, p2 is inserted first, then p1 goes in front of it.
        /// </summary>
        private void AddPoints(int cnt)
        {
            int i = _gState.Path.Count;
            for (int a = 0; a < cnt; a++)
            {
                var p = PopPoint();
                _gState.Path.Insert(i, p);
            }
        }

        /// <summary>
        /// Flattens a cubic Bezier into 10 line segments from the current point, at t = 0.1 to 1.0,
        /// so the last point is exactly p3. With an empty path nothing is added, though the
        /// operands were already popped.
        /// </summary>
        private void AddBezier(Point p1, Point p2, Point p3)
        {
            if (_gState.Path.Count > 0)
            {
                int n = 10;
                var p0 = _gState.Path[_gState.Path.Count - 1];
                for (int a = 1; a <= n; a++)
                {
                    double t = (double)a / n;
                    double t1 = 1 - t;
                    double x = t1 * t1 * t1 * p0.X + 3 * t * t1 * t1 * p1.X + 3 * t * t * t1 * p2.X + t * t * t * p3.X;
                    double y = t1 * t1 * t1 * p0.Y + 3 * t * t1 * t1 * p1.Y + 3 * t * t * t1 * p2.Y + t * t * t * p3.Y;
                    _gState.Path.Add(new Point(x, y));
                }
            }
        }

        /// <summary>
        /// Handles "x y w h re": operands are popped in reverse. For 10 20 30 40 re, the points are
        /// (10,20), (40,20), (40,60) and (10,60), and ClosePath returns to (10,20) and adds a
        /// separator.
        /// </summary>
        private void AddRectangle()
        {
            double height = PopDouble();
            double width = PopDouble();
            double y = PopDouble();
            double x = PopDouble();

            AddSubPath();
            _gState.Path.Add(new Point(x, y));
            _gState.Path.Add(new Point(x + width, y));
            _gState.Path.Add(new Point(x + width, y + height));
            _gState.Path.Add(new Point(x, y + height));
            ClosePath();
        }

        /// <summary>
        /// Paints the accumulated path and clears it. An empty path paints nothing, and stroking
        /// happens only for stroke operators.
        /// </summary>
        private void FillStrokePath(bool fill, bool stroke, FillRule rule)
        {
            if (_gState.Path.Count == 0)
            {
                return;
            }
            var path = _gState.BuildXamlPath(rule);
            _gState.Path.Clear();
            _gState.ApplyTransforms(path);
            if (fill)
            {
                path.Fill = _gState.Fill;
            }
            if (stroke)
            {
                path.Stroke = _gState.Stroke;
                foreach (double n in _gState.StrokeDashArray)
                {
                    path.StrokeDashArray.Add(n);
                }
                path.StrokeDashOffset = _gState.StrokeDashOffset;

                // Relies on ApplyTransforms having set a MatrixTransform. v is the length of the
                // matrix's x basis vector, its horizontal scale.
                var matrix = (path.RenderTransform as MatrixTransform).Matrix;
                double v = Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);

                // Keeps strokes at least one unit wide after the element's matrix. With M11 = 0.01
                // and M12 = 0, v is 0.01, so the minimum width is 100 user units.
                path.StrokeThickness = Math.Max(1 / v, _gState.StrokeThickness);

                // Use the same direction and the same type of end-points lines.
                path.StrokeStartLineCap = path.StrokeEndLineCap = _gState.StrokeLineCap;

                // Set the type of connection between lines of the shape.
                path.StrokeLineJoin = _gState.StrokeLineJoin;
                path.StrokeMiterLimit = _gState.StrokeMiterLimit;
            }
            // Added to the graphics state's canvas rather than directly to this element.
            _gState.Canvas.Children.Add(path);
        }

        private void SetCharSpacing()
        {
            _tState.Tc = PopDouble();
        }

        private void SetWordSpacing()
        {
            _tState.Tw = PopDouble();
        }

        private void SetHorizontalTextScaling()
        {
            _tState.Th = PopDouble();
        }

        private void SetTextLeading()
        {
            _tState.Tl = PopDouble();
        }

        /// <summary>
        /// Stream form is "/Font size Tf": size is on top; the name is resolved through the page's
        /// font lookup.
        /// </summary>
        private void SetTextFontAndSize()
        {
            _tState.Tfs = PopDouble();
            string fontName = _stack.Pop().ToString();
            _tState.FontObject = _page.GetFont(fontName);
        }

        private void SetTextRenderingMode()
        {
            _tState.Tr = (int)PopDouble();
        }

        private void SetTextRise()
        {
            _tState.Trise = PopDouble();
        }

        /// <summary>
        /// Td and TD translate the text line matrix by (tx, ty). TD also sets leading to -ty, so "0
        /// -14 TD" gives a leading of 14.
        /// </summary>
        private void MoveTextPosition(bool setLeading)
        {
            double ty = PopDouble();
            double tx = PopDouble();
            if (setLeading)
            {
                _tState.Tl = -ty;
            }
            Matrix m = new Matrix();
            m.OffsetX = tx;
            m.OffsetY = ty;
            m = Util.AppendMatrix(m, _tState.Tlm);

            SetTextMatrix(m);
        }

        /// <summary>
        /// T* is executed as "0 -Tl Td"; with leading 14 it moves the line start down 14 units.
        /// </summary>
        private void MoveTextPositionToNextLine()
        {
            _stack.Push(0);
            _stack.Push(-_tState.Tl);
            MoveTextPosition(false);
        }

        private void SetTextMatrix()
        {
            SetTextMatrix(PopMatrix());
        }

        /// <summary>
        /// Sets both the text and line matrices. Clearing the last block and offset stops the next
        /// string from being advanced by the previous line's width.
        /// </summary>
        private void SetTextMatrix(Matrix m)
        {
            _tState.Tlm = _tState.Tm = m;
            _textBlock = null;
            _tState.Offset = 0;
        }

        /// <summary>
        /// The operand is a byte string, a bare ")" token (ignored), or a TJ array. Byte strings
        /// are decoded by the text state; parenthesised strings are unquoted by the parser.
        /// </summary>
        private void ShowString()
        {
            var obj = _stack.Pop();
            if (obj is string && obj.ToString().Equals(")"))
            {
                return;
            }
            var bytes = obj as byte[];
            if (bytes != null)
            {
                ShowString(_tState.GetString(bytes));
            }
            else if (_page.Parser.FastMode)
            {
                // Fast mode joins all string pieces of the array into one parenthesised string and
                // draws it once, ignoring numeric kerning entries.
                var sb = new StringBuilder("(");
                var arr = obj as List<object> ?? new List<object> { obj };
                foreach (var x in arr)
                {
                    var barr = x as byte[];
                    if (barr != null)
                    {
                        sb.Append(_tState.GetString(barr));
                    }
                    else if (x is string)
                    {
                        var xs = x as string;
                        if (xs.StartsWith("("))
                            sb.Append(PdfParser.UnquoteString(xs));
                    }
                }
                sb.Append(")");
                ShowString(PdfParser.UnquoteString(sb.ToString()));
            }
            else
            {
                double n;
                var arr = obj as List<object> ?? new List<object> { obj };
                foreach (var x in arr)
                {
                    var barr = x as byte[];
                    if (barr != null)
                    {
                        ShowString(_tState.GetString(barr));
                    }
                    else if (x is string)
                    {
                        var xs = x as string;
                        if (xs.StartsWith("("))
                        {
                            string v = PdfParser.UnquoteString(xs);

                            ShowString(v);
                        }
                        else if (double.TryParse(xs, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                        {
                            // TJ numbers are thousandths of a text unit moved backwards: 250
                            // lowers the offset by 0.25, and -250 raises it.
                            _tState.Offset -= n / 1000;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws one string as a new TextBlock. The offset first advances by the previous block's
        /// measured width (height in vertical mode) divided by FontFactor, then GetTextBlock
        /// creates a block at the updated position.
        /// </summary>
        private void ShowString(string text)
        {
            if (_textBlock != null)
            {
                if (_tState.IsVerticalEncoding())
                {
                    _tState.Offset += _textBlock.ActualHeight / TextState.FontFactor;
                }
                else
                {
                    try
                    {
                        _tState.Offset += _textBlock.ActualWidth / TextState.FontFactor;
                    }catch
                    {
                		    // If measuring with the assigned font throws, the font source is
                		    // cleared and the width is measured again with the fallback font.
                		    _textBlock.FontSource = null;
                            _tState.Offset += _textBlock.ActualWidth / TextState.FontFactor;
                    }
                }
                _textBlock = null;
            }
            // A leading space also adds word spacing before the new block is placed.
            if (text.StartsWith(" "))
            {
                _tState.Offset += _tState.Tw;
            }
            _textBlock = _tState.GetTextBlock();

            // With an embedded font, a string containing any listed pair is drawn by recursing
            // once per character, so each character is placed by its own measured advance.
            if (text.Length > 1 && _textBlock.FontSource != null)
            {
                foreach (string c in _ligatures)
                {
                    if (text.IndexOf(c) > -1)
                    {
                        for (int i = 0; i < text.Length; i++)
                        {
                            ShowString(text[i].ToString());
                        }
                        return;
                    }
                }
            }

            // Vertical text stacks one character per line, with a fixed line height under
            // BlockLineHeight stacking.
            if (_tState.IsVerticalEncoding())
            {
                var sb = new StringBuilder();
                foreach (char c in text)
                {
                    if (sb.Length > 0)
                        sb.Append('\n');
                    sb.Append(c);
                }
                _textBlock.Text = sb.ToString();
                _textBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                _textBlock.LineHeight = 1.0;
            }
            else if (_tState.Tc <= 0.01)
            {
                _textBlock.Text = text;
            }
            else
            {
                _textBlock.Text = " ";
                double emCnt = _textBlock.ActualWidth / TextState.FontFactor;

                _textBlock.Inlines.Clear();
                double spacesCnt = _tState.Tc / emCnt;
                int cnt = 1 + (Double.IsInfinity(spacesCnt) ? 0 : (int)spacesCnt);
                string aLotOfSpaces = new string(' ', cnt);
                double fsz = Double.IsInfinity(spacesCnt) ? 0.05 : spacesCnt / cnt;
                foreach (char c in text)
                {
                    _textBlock.Inlines.Add(new Run { Text = c.ToString() });

                    _textBlock.Inlines.Add(new Run { Text = aLotOfSpaces, FontSize = fsz });
                }
            }

            // Rendering mode 3 (invisible text) still adds the block with no foreground, so the
            // text is indexed but not seen.
            if (_tState.Tr == 3)
            {
                _textBlock.Foreground = null;
            }
            else if (_gState.Fill != null)
            {
                _textBlock.Foreground = _gState.Fill;
            }
            _gState.ApplyTransforms(_textBlock);
            _page.Parser.OnTextBlockAdded(_textBlock);
            _gState.Canvas.Children.Add(_textBlock);
            // The block records the character position before its own text; the counter then
            // advances by the string's length.
            _textBlockIndex[_textBlock] = _textIndex;
            _textIndex += text.Length;

            // adjust offset for space Tw
            if (text.Length > 1 && text.EndsWith(" "))
            {
                _tState.Offset += _tState.Tw;
            }
        }

        /// <summary>
        /// Maps a colour-space operand to a supported family. Device names map directly; others are
        /// looked up in the /ColorSpace resource and mapped by array family, with ICCBased using
        /// its /N component count. Anything else yields Unsupported.
        /// </summary>
        private ColorSpace PopColorSpace()
        {
            var name = (string)_stack.Pop();
            switch (name)
            {
                case "/DeviceGray":
                    return ColorSpace.Gray;
                case "/DeviceRGB":
                    return ColorSpace.RGB;
                case "/DeviceCMYK":
                    return ColorSpace.CMYK;
            }
            var colorspaces = _page.PdfObject.GetResource("/ColorSpace");
            if (colorspaces == null)
            {
                return ColorSpace.Unsupported;
            }
            object colorspace;
            if (!colorspaces.TryGetValue(name, out colorspace))
            {
                return ColorSpace.Unsupported;
            }
            var arr = PdfObject.Dereference(colorspace) as List<object>;
            if (arr == null)
            {
                return ColorSpace.Unsupported;
            }
            switch ((string)arr[0])
            {
                case "/CalGray":
                    return ColorSpace.Gray;
                case "/CalRGB":
                case "/Lab":
                    return ColorSpace.RGB;
                case "/ICCBased":
                    {
                        var po = (PdfObject)arr[1];
                        switch (po.GetString("/N"))
                        {
                            case "1":
                                return ColorSpace.Gray;
                            case "3":
                                return ColorSpace.RGB;
                            case "4":
                                return ColorSpace.CMYK;
                        }
                        break;
                    }
                case "/Separation":
                    return ColorSpace.Separation;
            }
            return ColorSpace.Unsupported;
        }

        /// <summary>
        /// Builds a brush from operands popped last-first, keeping the given alpha. If a pop fails
        /// or the space is Unsupported, the channels stay 0, giving black. Gray 0.5 gives 127.
        /// </summary>
        private SolidColorBrush PopColor(byte alpha, ColorSpace colorSpace)
        {
            Color c = new Color();
            c.A = alpha;
            switch (colorSpace)
            {
                case ColorSpace.Gray:
                    {
                        double r;
                        if (TryPopDouble(out r))
                        {
                            c.R = c.G = c.B = (byte)(r * 255);
                        }
                        break;
                    }
                case ColorSpace.RGB:
                    {
                        double r, g, b;
                        if (TryPopDouble(out b) && TryPopDouble(out g) && TryPopDouble(out r))
                        {
                            c.R = (byte)(r * 255);
                            c.G = (byte)(g * 255);
                            c.B = (byte)(b * 255);
                        }
                        break;
                    }
                case ColorSpace.CMYK:
                    {
                        double c1, m, y, k;
                        if (TryPopDouble(out k) && TryPopDouble(out y) && TryPopDouble(out m) && TryPopDouble(out c1))
                        {
                            // Equals 255 * (1 - component) * (1 - k); for example, C=0 M=1 Y=1 K=0
                            // gives R=255, G=0, B=0.
                            c.R = (byte)((c1 * (k - 1) + (1 - k)) * 255);
                            c.G = (byte)((m * (k - 1) + (1 - k)) * 255);
                            c.B = (byte)((y * (k - 1) + (1 - k)) * 255);
                        }
                        break;
                    }
                case ColorSpace.Separation:
                    {
                        double tint;
                        if (TryPopDouble(out tint))
                        {
                            // A separation tint is shown as gray: tint 1 gives black and tint 0
                            // gives white.
                            c.R = c.G = c.B = (byte)((1 - tint) * 255);
                        }
                        break;
                    }
            }
            return new SolidColorBrush(c);
        }

        /// <summary>
        /// Runs "/Name Do" against the current object's /XObject resources, which are the form's
        /// own while inside a form. Subtypes other than /Image and /Form are ignored.
        /// </summary>
        private void InvokeXObject()
        {
            var xobjs = _page.PdfObject.GetResource("/XObject");
            if (xobjs == null)
            {
                return;
            }
            if (_stack.Count < 1)
            {
                return;
            }

            PdfObject xObject = null;
            var key = _stack.Pop() as string;
            object value = null;
            if (xobjs.TryGetValue(key, out value))
            {
                xObject = value as PdfObject;
            }
            if (xObject == null)
            {
                return;
            }
            if (Object.Equals(xObject.GetValue("/Subtype"), "/Image"))
            {
                AddImage(xObject);
            }
            else if (Object.Equals(xObject.GetValue("/Subtype"), "/Form"))
            {
                AddForm(xObject);
            }
        }

        private void AddImage(PdfObject xObject)
        {
            // Decoded images are cached on the object. The placeholder is not cached, so a failed
            // decode is retried the next time the image is drawn.
            var imageSrc = xObject.ImageSource;
            if (imageSrc == null)
            {
                imageSrc = PdfImageDecoder.GetImage(_page.PdfObject.GetResource("/ColorSpace"), xObject);
                if (imageSrc == null)
                {
                    imageSrc = PdfImageDecoder.ImageNotAvailable;
                }
                else
                {
                    xObject.ImageSource = imageSrc;
                }
            }
            // Stencil masks are detected by the string "true" under either the full or the
            // abbreviated key.
            var isImageMask = Object.Equals((xObject.GetValue("/ImageMask") ?? xObject.GetValue("/IM")), "true");

            var el = CreateImageElement(imageSrc, isImageMask);
            _gState.Canvas.Children.Add(el);

            PdfObject smask = xObject.GetPdfObject("/SMask");
            if (smask != null)
            {
                // A soft mask becomes an opacity mask over the drawn element when it decodes.
                ImageSource maskImageSource = GetBitmapImageMask(smask);
                if (maskImageSource != null)
                {
                    el.OpacityMask = new ImageBrush { ImageSource = maskImageSource };
                }
            }

        }

        /// <summary>
        /// Runs a form XObject synchronously inside the current drawing. The form's /Matrix is
        /// prepended to the current matrix and its /BBox becomes a clip. The page's PdfObject is
        /// swapped to the form for the duration, and the operand stack and text index stay shared
        /// with the outer stream.
        /// </summary>
        private void AddForm(PdfObject xObject)
        {
            // a form that is already being drawn cannot be drawn inside itself
            if (_activeForms.Exists(f => Object.ReferenceEquals(f, xObject)))
            {
                return;
            }
            _activeForms.Add(xObject);

            SaveGraphicsState();

            var mtx = xObject.GetValue("/Matrix") as List<object>;
            if (mtx != null)
            {
                _gState.Matrix = Util.AppendMatrix(new Matrix(Util.ParseDouble(mtx[0]), Util.ParseDouble(mtx[1]), Util.ParseDouble(mtx[2]), Util.ParseDouble(mtx[3]), Util.ParseDouble(mtx[4]), Util.ParseDouble(mtx[5])), _gState.Matrix);
            }

            var bbox = xObject.GetValue("/BBox") as List<object>;
            double x1 = Util.ParseDouble(bbox[0]);
            double y1 = Util.ParseDouble(bbox[1]);
            double x2 = Util.ParseDouble(bbox[2]);
            double y2 = Util.ParseDouble(bbox[3]);

            // Traces the bounding box as a closed rectangle so SetClippingPath can use it; the
            // path is then cleared so the box is not painted.
            _gState.Path.Add(new Point(x1, y1));
            _gState.Path.Add(new Point(x1, y2));
            _gState.Path.Add(new Point(x2, y2));
            _gState.Path.Add(new Point(x2, y1));
            _gState.Path.Add(new Point(x1, y1));
            _gState.Path.Add(new Point(x1, y1));
            _gState.SetClippingPath(FillRule.Nonzero);
            _gState.Path.Clear();

            // Saves both the page's object and the form's previous back-link, so nested or
            // repeated uses restore exactly what was there before.
            PdfObject oldPdfObject = _page.PdfObject;
            PdfObject oldform = xObject.PageParentForXObject;
            _page.PdfObject = xObject;
            xObject.PageParentForXObject = oldPdfObject;
            var data = PdfPage.GetContentData(xObject);
            var ms = new MemoryStream(data);

            // The form runs to completion regardless of the outer time slice, because a zero
            // timeout has no limit.
            RunLoop(new BinaryReader(ms, Encoding.Default), TimeSpan.Zero);

            _page.PdfObject = oldPdfObject;
            xObject.PageParentForXObject = oldform;
            RestoreGraphicsState();

            // Forms are added and removed in nesting order, so this form is always the last entry
            // here.
            _activeForms.RemoveAt(_activeForms.Count - 1);
        }

        /// <summary>
        /// Images occupy a 1 by 1 square. The flip matrix (1,0,0,-1,0,1) maps the image's top row
        /// to y=1, so after the page's own y flip the picture is upright. The current matrix then
        /// maps the unit square onto the image's placement.
        /// </summary>
        private FrameworkElement CreateImageElement(ImageSource src, bool isImageMask)
        {
            FrameworkElement el;
            if (isImageMask)
            {
                // A stencil mask paints the current fill colour through the image used as an
                // opacity mask.
                var path = new Rectangle();
                path.OpacityMask = new ImageBrush { ImageSource = src };
                path.Fill = _gState.Fill;
                el = path;
            }
            else
            {
                el = new Image
                {
                    Stretch = Stretch.Fill,
                    Source = src
                };
            }
            el.HorizontalAlignment = HorizontalAlignment.Left;
            el.VerticalAlignment = VerticalAlignment.Top;
            el.Width = el.Height = 1;

            var matrix = new Matrix(1, 0, 0, -1, 0, 1);
            var tm = new MatrixTransform { Matrix = matrix };
            el.RenderTransform = tm;

            _gState.ApplyTransforms(el);
            return el;
        }

        private int PopInt()
        {
            // Integers may arrive boxed or as text; text is parsed with int.Parse.
            object o = _stack.Pop();
            if (o is int)
            {
                return (int)o;
            }
            else
            {
                return int.Parse(o.ToString());
            }
        }

        private double PopDouble()
        {
            object o = _stack.Pop();
            return Util.ParseDouble(o);
        }

        /// <summary>
        /// Returns false on an empty stack instead of throwing. A value that fails to parse is
        /// still consumed.
        /// </summary>
        private bool TryPopDouble(out double d)
        {
            d = 0;
            if (_stack.Count <= 0)
            {
                return false;
            }
            return Util.TryParseDouble(_stack.Pop(), out d);
        }

        private Point PopPoint()
        {
            var y = PopDouble();
            var x = PopDouble();
            return new Point(x, y);
        }

        /// <summary>
        /// Operands appear as "a b c d e f" in the stream, so f is popped first and a last.
        /// </summary>
        private Matrix PopMatrix()
        {
            var f = PopDouble();
            var e = PopDouble();
            var d = PopDouble();
            var c = PopDouble();
            var b = PopDouble();
            var a = PopDouble();
            return new Matrix
            {
                M11 = a,
                M12 = b,
                M21 = c,
                M22 = d,
                OffsetX = e,
                OffsetY = f
            };
        }

        /// <summary>
        /// Only masks whose subtype is /Image are decoded; otherwise the result is null and no
        /// opacity mask is set.
        /// </summary>
        private ImageSource GetBitmapImageMask(PdfObject maskObject)
        {
            if (maskObject != null && Object.Equals(maskObject.GetValue("/Subtype"), "/Image"))
            {
                var ims = PdfImageDecoder.GetImageMask(maskObject);
                if (ims != null)
                {
                    return ims;
                }
            }

            return null;
        }
    }
}
