/*
 * Shared helpers: stream copying, affine Matrix composition and inversion, lenient number parsing,
 * bitmap creation from a stream and PointCollection copying.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Globalization;

namespace C1.Silverlight.PdfViewer
{
  internal static class Util
  {

    #region Some general methods
    /// <summary>
    /// Copies in 4096-byte chunks until Read returns 0; neither stream is rewound or flushed.
    /// </summary>
    public static void CopyTo(Stream source, Stream destination)
    {
      int bytesRead;
      byte[] buffer = new byte[4096];
      while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
      {
        destination.Write(buffer, 0, bytesRead);
      }
    }

    /// <summary>
    /// The result maps a point through matrix1 then matrix2: a scale by 2 followed by a translation
    /// of 5 sends (1,0) to (7,0).
    /// </summary>
    public static Matrix AppendMatrix(Matrix matrix1, Matrix matrix2)
    {
      return new Matrix(matrix1.M11 * matrix2.M11 + matrix1.M12 * matrix2.M21,
                        matrix1.M11 * matrix2.M12 + matrix1.M12 * matrix2.M22,
                        matrix1.M21 * matrix2.M11 + matrix1.M22 * matrix2.M21,
                        matrix1.M21 * matrix2.M12 + matrix1.M22 * matrix2.M22,
                        matrix1.OffsetX * matrix2.M11 + matrix1.OffsetY * matrix2.M21 + matrix2.OffsetX,
                        matrix1.OffsetX * matrix2.M12 + matrix1.OffsetY * matrix2.M22 + matrix2.OffsetY);
    }

    /// <summary>
    /// Uses the 2×2 determinant; a zero determinant yields infinite or NaN entries rather than an
    /// exception. Scale 2 with OffsetX 4 inverts to scale 0.5 with OffsetX -2.
    /// </summary>
    public static Matrix GetInverse(this Matrix m)
    {
      double det = m.M11 * m.M22 - m.M12 * m.M21;
      double idet = 1 / det;
      return new Matrix(m.M22 * idet, -m.M12 * idet, -m.M21 * idet, m.M11 * idet,
        (m.M21 * m.OffsetY - m.OffsetX * m.M22) * idet,
        (m.OffsetX * m.M12 - m.M11 * m.OffsetY) * idet);
    }

    public static double ParseDouble(object obj)
    {
      double d;
      if (TryParseDouble(obj, out d)) return d;
      // Thrown as a plain Exception when TryParseDouble fails.
      throw new Exception("Cannot parse double.");
    }

    public static bool TryParseDouble(object obj, out double d)
    {
      // Boxed float, int and double convert directly; other types, such as long or string, go
      // through ToString and invariant-culture parsing, so "1.5" parses the same under any locale.
      if (obj is float || obj is int)
      {
        d = Convert.ToDouble(obj);
        return true;
      }
      if (obj is double)
      {
        d = (double)obj;
        return true;
      }
      return Double.TryParse(obj.ToString(),
        NumberStyles.Any,
        CultureInfo.InvariantCulture, out d);
    }

    public static ImageSource CreateImageSource(Stream stream)
    {
      var result = new BitmapImage();
      result.SetSource(stream);
      return result;
    }

    public static PointCollection Clone(this PointCollection pc)
    {
      // Point is a struct, so the new collection holds copies of the points.
      var result = new PointCollection();
      foreach (var p in pc)
      {
        result.Add(p);
      }
      return result;
    }

    #endregion
  }
}
