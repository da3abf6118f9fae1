using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace C1.Silverlight.PdfViewer
{
    /// <summary>
    /// Pixels per PDF point.
    /// </summary>
    internal static class PlatformIndependent
    {
        public const double DPI = 96.0 / 72.0;
    }

    internal enum ColorSpace
    {
        Gray,
        RGB,
        CMYK,
        Separation,
        Unsupported
    }

    /// <summary>
    /// The PDF graphics state of a page being rendered: where new elements go, the current
    /// transformation matrix, the path under construction (subpaths split by NaN points), and
    /// the fill and stroke settings.
    /// </summary>
    internal class GraphicsState
    {
        public GraphicsState()
        {
            Matrix = new Matrix();
            Path = new List<Point>();
            Fill = Stroke = PdfPageElement._brBlack;
            StrokeThickness = 1;
            StrokeDashArray = new DoubleCollection();
            StrokeMiterLimit = 10;
        }

        public Canvas Canvas { get; set; }
        public Matrix Matrix { get; set; }
        public List<Point> Path { get; private set; }
        public SolidColorBrush Fill { get; set; }
        public SolidColorBrush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public double StrokeDashOffset { get; set; }
        public PenLineCap StrokeLineCap { get; set; }
        public PenLineJoin StrokeLineJoin { get; set; }
        public double StrokeMiterLimit { get; set; }
        public ColorSpace FillColorSpace { get; set; }
        public ColorSpace StrokeColorSpace { get; set; }

        /// <summary>
        /// A copy that later changes to this state don't reach.
        /// </summary>
        public GraphicsState Clone()
        {
            var gs = (GraphicsState)MemberwiseClone();
            gs.Path = new List<Point>(Path);
            gs.StrokeDashArray = new DoubleCollection();
            foreach (var d in StrokeDashArray)
            {
                gs.StrokeDashArray.Add(d);
            }
            return gs;
        }

        public Path BuildXamlPath(FillRule rule)
        {
            return new Path { Data = BuildGeometry(rule, new Matrix()) };
        }

        /// <summary>
        /// Makes the element's RenderTransform its own matrix (if any) followed by the CTM.
        /// </summary>
        public void ApplyTransforms(UIElement element)
        {
            var own = element.RenderTransform as MatrixTransform;
            var m = own != null ? Util.AppendMatrix(own.Matrix, Matrix) : Matrix;
            element.RenderTransform = new MatrixTransform { Matrix = m };
        }

        /// <summary>
        /// Puts a new canvas clipped by the current path (in page space) into Canvas; what follows is drawn into it.
        /// </summary>
        public void SetClippingPath(FillRule rule)
        {
            var clipped = new Canvas { Clip = BuildGeometry(rule, Matrix) };
            Canvas.Children.Add(clipped);
            Canvas = clipped;
        }

        PathGeometry BuildGeometry(FillRule rule, Matrix transform)
        {
            var geometry = new PathGeometry { FillRule = rule };
            PathFigure figure = null;
            foreach (var p in Path)
            {
                if (double.IsNaN(p.X))
                {
                    figure = null;
                }
                else if (figure == null)
                {
                    figure = new PathFigure { StartPoint = transform.Transform(p), IsFilled = true };
                    figure.Segments.Add(new PolyLineSegment());
                    geometry.Figures.Add(figure);
                }
                else
                {
                    ((PolyLineSegment)figure.Segments[0]).Points.Add(transform.Transform(p));
                }
            }
            return geometry;
        }
    }
}
