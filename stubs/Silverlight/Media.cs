// Stand-in for the Silverlight 5 runtime: matrices, transforms, brushes, geometry and images
// (System.Windows.Media*). Values are computed as in Silverlight; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media
{
    // Points are row vectors: p' = p * M. new Matrix() is the identity, as in Silverlight.
    public struct Matrix
    {
        public Matrix() { M11 = 1; M22 = 1; M12 = M21 = OffsetX = OffsetY = 0; }
        public Matrix(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
        {
            M11 = m11; M12 = m12; M21 = m21; M22 = m22; OffsetX = offsetX; OffsetY = offsetY;
        }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public static Matrix Identity { get { return new Matrix(); } }

        public Point Transform(Point p)
        {
            return new Point(p.X * M11 + p.Y * M21 + OffsetX, p.X * M12 + p.Y * M22 + OffsetY);
        }

        internal static Matrix Multiply(Matrix a, Matrix b)
        {
            return new Matrix(a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
                a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
                a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX, a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);
        }

        internal Matrix Invert()
        {
            double det = M11 * M22 - M12 * M21;
            if (det == 0 || double.IsNaN(det) || double.IsInfinity(det)) throw new InvalidOperationException("Transform is not invertible.");
            return new Matrix(M22 / det, -M12 / det, -M21 / det, M11 / det,
                (M21 * OffsetY - OffsetX * M22) / det, (OffsetX * M12 - M11 * OffsetY) / det);
        }

        public static bool operator ==(Matrix a, Matrix b)
        {
            return a.M11 == b.M11 && a.M12 == b.M12 && a.M21 == b.M21 && a.M22 == b.M22 && a.OffsetX == b.OffsetX && a.OffsetY == b.OffsetY;
        }
        public static bool operator !=(Matrix a, Matrix b) { return !(a == b); }
        public override bool Equals(object o) { return o is Matrix && (Matrix)o == this; }
        public override int GetHashCode() { return M11.GetHashCode() ^ M22.GetHashCode() ^ OffsetX.GetHashCode() ^ OffsetY.GetHashCode(); }
        public override string ToString() { return string.Join(",", M11, M12, M21, M22, OffsetX, OffsetY); }
    }

    public abstract class GeneralTransform : DependencyObject
    {
        internal abstract Matrix Value { get; }

        public Point Transform(Point point) { return Value.Transform(point); }

        public Rect TransformBounds(Rect rect)
        {
            if (rect.IsEmpty) return rect;
            var m = Value;
            var a = m.Transform(new Point(rect.Left, rect.Top));
            var b = m.Transform(new Point(rect.Right, rect.Top));
            var c = m.Transform(new Point(rect.Left, rect.Bottom));
            var d = m.Transform(new Point(rect.Right, rect.Bottom));
            double l = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), t = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
            double r = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), bt = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
            return new Rect(l, t, r - l, bt - t);
        }

        // Throws InvalidOperationException when the transform cannot be inverted.
        public GeneralTransform Inverse { get { return new MatrixTransform { Matrix = Value.Invert() }; } }
    }

    public abstract class Transform : GeneralTransform
    {
    }

    public sealed class MatrixTransform : Transform
    {
        public MatrixTransform() { Matrix = new Matrix(); }
        public Matrix Matrix { get; set; }
        internal override Matrix Value { get { return Matrix; } }
    }

    public sealed class ScaleTransform : Transform
    {
        public ScaleTransform() { ScaleX = ScaleY = 1; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        internal override Matrix Value
        {
            get { return new Matrix(ScaleX, 0, 0, ScaleY, CenterX - ScaleX * CenterX, CenterY - ScaleY * CenterY); }
        }
    }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
        internal override Matrix Value { get { return new Matrix(1, 0, 0, 1, X, Y); } }
    }

    public sealed class RotateTransform : Transform
    {
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        internal override Matrix Value
        {
            get
            {
                double r = Angle * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
                if (Angle % 90 == 0) { cos = Math.Round(cos); sin = Math.Round(sin); }
                var m = new Matrix(cos, sin, -sin, cos, 0, 0);
                return Matrix.Multiply(Matrix.Multiply(new Matrix(1, 0, 0, 1, -CenterX, -CenterY), m), new Matrix(1, 0, 0, 1, CenterX, CenterY));
            }
        }
    }

    public sealed class TransformCollection : Collection<Transform> { }

    // Applies its children in order.
    public sealed class TransformGroup : Transform
    {
        public TransformGroup() { Children = new TransformCollection(); }
        public TransformCollection Children { get; set; }
        internal override Matrix Value
        {
            get
            {
                var m = new Matrix();
                foreach (var t in Children) m = Matrix.Multiply(m, t.Value);
                return m;
            }
        }
    }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
        public static bool operator ==(Color x, Color y) { return x.A == y.A && x.R == y.R && x.G == y.G && x.B == y.B; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object o) { return o is Color && (Color)o == this; }
        public override int GetHashCode() { return (A << 24) | (R << 16) | (G << 8) | B; }
        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    /// <summary>
    /// Only three named colors here, while Silverlight's Colors also has Red, Blue, Gray, Yellow
    /// and others; ParseColor in XamlBuilder looks color names up in this class, so any other name
    /// fails there.
    /// </summary>
    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    /// <summary>
    /// Empty in this stub, whereas Silverlight's Brush carries Opacity, Transform and
    /// RelativeTransform.
    /// </summary>
    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public sealed class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
    }

    public abstract class ImageSource : DependencyObject { }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
        public override string ToString() { return Source; }
    }

    // Keeps the font file's bytes; IsValid tells whether they start like a TrueType/OpenType font.
    public class FontSource
    {
        public FontSource(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            var b = ms.ToArray();
            uint tag = b.Length >= 4 ? (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]) : 0;
            IsValid = tag == 0x00010000 || tag == 0x74727565 || tag == 0x4F54544F || tag == 0x74746366;
        }
        internal bool IsValid { get; private set; }
    }

    public sealed class PointCollection : Collection<Point> { }
    public sealed class DoubleCollection : Collection<double> { }

    public enum PenLineCap { Flat, Square, Round, Triangle }
    public enum PenLineJoin { Miter, Bevel, Round }
    public enum FillRule { EvenOdd, Nonzero }
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    /// <summary>
    /// Empty in this stub, whereas Silverlight's Geometry has Bounds and Transform.
    /// </summary>
    public abstract class Geometry : DependencyObject
    {
    }

    public sealed class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public sealed class PathGeometry : Geometry
    {
        public PathGeometry() { Figures = new PathFigureCollection(); }
        public PathFigureCollection Figures { get; set; }
        public FillRule FillRule { get; set; }
    }

    public sealed class PathFigureCollection : Collection<PathFigure> { }

    public sealed class PathFigure : DependencyObject
    {
        public PathFigure() { Segments = new PathSegmentCollection(); }
        public Point StartPoint { get; set; }
        public PathSegmentCollection Segments { get; set; }
        /// <summary>
        /// IsFilled starts false here, unlike Silverlight, where a new PathFigure is filled by
        /// default; IsClosed is also absent.
        /// </summary>
        public bool IsFilled { get; set; }
    }

    public sealed class PathSegmentCollection : Collection<PathSegment> { }
    public abstract class PathSegment : DependencyObject { }

    public sealed class PolyLineSegment : PathSegment
    {
        public PolyLineSegment() { Points = new PointCollection(); }
        public PointCollection Points { get; set; }
    }

    public abstract class CacheMode : DependencyObject { }

    public sealed class BitmapCache : CacheMode
    {
        public BitmapCache() { RenderAtScale = 1; }
        public double RenderAtScale { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }
        /// <summary>
        /// Keeps the raw bytes without decoding them, so PixelWidth and PixelHeight stay 0, unlike
        /// Silverlight, which decodes the image and sets its pixel size.
        /// </summary>
        public virtual void SetSource(Stream streamSource)
        {
            var ms = new MemoryStream();
            streamSource.CopyTo(ms);
            Bytes = ms.ToArray();
        }
        // The undecoded bytes given to SetSource.
        internal byte[] Bytes { get; private set; }
    }

    public sealed class BitmapImage : BitmapSource { }

    // Pixels are premultiplied ARGB, row by row.
    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[checked(pixelWidth * pixelHeight)];
        }
        public int[] Pixels { get; private set; }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Empty here, whereas Silverlight's Storyboard has Children, Begin, Stop and the other
    /// playback members.
    /// </summary>
    public sealed class Storyboard : DependencyObject
    {
    }
}
