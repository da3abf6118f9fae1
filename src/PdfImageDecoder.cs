/*
 * Turns PDF image streams into Silverlight bitmaps. GetImage first checks that every declared
 * filter is in a fixed set and reads the size. It then tries the RGB, indexed, monochrome and gray
 * decoders in turn, and each one returns null when the byte count or color space does not fit,
 * which hands the image to the next. If the filters fail the check or no decoder matches, the raw
 * bytes go to Util.CreateImageSource as an encoded image. Every decoder writes pixels through
 * SetPixel, which premultiplies alpha. GetImageMask reuses the gray decoder to build an alpha-only
 * mask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace C1.Silverlight.PdfViewer
{
	internal static class PdfImageDecoder
    {
        /// <summary>
        /// Holds the placeholder image after the first successful load by ImageNotAvailable; it is
        /// shared by every caller of the class.
        /// </summary>
        static ImageSource _imgNotAvailable;

		public static ImageSource GetImage(Dictionary<string, object> colorSpaceDict, PdfObject obj)
        {
			// Any exception, including a failed int.Parse of the size or an out-of-range palette
			// lookup in a decoder, makes this method return null.
			try
			{
				byte[] data = obj.GetStreamData();
				var ms = new MemoryStream(data);
				// Exclude images encoded in non-standard way
				bool imgOk = true;
				// A single filter name is tested against the set; when GetString yields null,
				// /Filter is read again as an array below, and a missing /Filter leaves imgOk
				// true.
				string filter = obj.GetString("/Filter");
				if (filter != null)
				{
					imgOk = imgOk && filter is string && (filter == "/FlateDecode" || filter == "/LZWDecode" || filter == "/CCITTFaxDecode" || filter == "/ASCII85Decode");
				}
				else
				{
					// Every entry of a filter chain must be in the set; one unsupported entry
					// rules out the pixel decoders for the whole image.
					List<object> filters = obj.GetValue("/Filter") as List<object>;
                    if (filters != null)
                        foreach (object fltr in filters) 
                        { 
                            filter = fltr as string;
                            imgOk = imgOk && filter is string && (filter == "/FlateDecode" || filter == "/LZWDecode" || filter == "/CCITTFaxDecode" || filter == "/ASCII85Decode"); 
                        }
				}
				if (imgOk)
				{
					// Falls back to the short keys /W and /H; if both are absent, int.Parse throws
					// and the catch returns null.
					int width = int.Parse(obj.GetString("/Width") ?? obj.GetString("/W"));
					int height = int.Parse(obj.GetString("/Height") ?? obj.GetString("/H"));

					// Order matters because each test is loose. For example, a 10x2 image whose
					// data is exactly 60 bytes is taken as RGB before the other decoders are
					// tried.
					ImageSource res = GetImageRGB(obj, width, height, data);
					res = res ?? GetImageIndexed(colorSpaceDict, obj, width, height, data);
					res = res ?? GetImageMonochrome(obj, width, height, data);
					// Gets a fresh stream so reading starts at offset 0 and leaves ms unread for
					// the fallback below.
					res = res ?? GetImageDeviceGray(obj, width, height, new MemoryStream(data), false);
					if (res != null)
						return res;
				}
				// Reached when the filters fail the check or no decoder matched; ms is still at
				// position 0.
				return Util.CreateImageSource(ms);
			}
			catch
			{
				return null;
			}
        }

        /// <summary>
        /// Only Flate, CCITT or no filter are accepted, and the gray decoder additionally requires
        /// /ColorSpace /DeviceGray, so other masks give null. Exceptions also give null.
        /// </summary>
        public static ImageSource GetImageMask(PdfObject obj)
        {
			byte[] data = obj.GetStreamData();
            var ms = new MemoryStream(data);
            try
            {
                string filter = obj.GetString("/Filter");
                if (filter == "/FlateDecode" || filter == "/CCITTFaxDecode" || filter == null)
                {
                    int width = obj.GetInt("/Width");
                    int height = obj.GetInt("/Height");
					return GetImageDeviceGray(obj, width, height, new MemoryStream(data), true);
                }
            }
			catch { }
			return null;
        }

        #region Load image from resource

        /// <summary>
        /// Loads the first manifest resource whose name ends with ImageNotAvailable.png; if none
        /// exists the field stays null and the search repeats on every access.
        /// </summary>
        public static ImageSource ImageNotAvailable
        {
            get
            {
                if (_imgNotAvailable == null)
                {
                    var asm = typeof(PdfImageDecoder).Assembly;
                    foreach (var resName in asm.GetManifestResourceNames())
                    {
                        if (resName.EndsWith("ImageNotAvailable.png"))
                        {
                            var stream = asm.GetManifestResourceStream(resName);
                            _imgNotAvailable = Util.CreateImageSource(stream);
                            break;
                        }
                    }
                }
                return _imgNotAvailable;
            }
        }

        #endregion

        #region Color spaces

        /// <summary>
        /// Applies only when the data holds exactly three 8-bit samples per pixel with no row
        /// padding. A six-number /Mask array is read as min/max pairs for R, G and B.
        /// </summary>
        static ImageSource GetImageRGB(PdfObject obj, int width, int height, byte[] data)
        {
            if (data.Length == width * height * 3)
            {
                byte[] rgbMask = null;

                List<object> mask = obj.GetValue("/Mask") as List<object>;
                if (mask != null && mask.Count == 6)
                {
                    rgbMask = new byte[6];
                    for (int i = 0; i < 6; i++)
                        rgbMask[i] = byte.Parse(mask[i].ToString());
                }

                WriteableBitmap bmp = CreateBitmap(width, height);
                int j = 0;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        byte r, g, b, a;
                        r = data[j];
                        g = data[j + 1];
                        b = data[j + 2];
                        a = GetAlpha(r, g, b, rgbMask);
                        SetPixel(bmp, x, y, Color.FromArgb(a, r, g, b));
                        j += 3;
                    }
                return GetImageSource(bmp);
            }
            return null;
        }

        static byte GetAlpha(byte r, byte g, byte b, byte[] rgbMask)
        {
            // A pixel is transparent only if all three channels fall inside their ranges. For
            // example, with mask 250,255,250,255,250,255, pixel (252,251,255) gets alpha 0 and
            // (249,251,255) gets 255.
            bool isMasked = rgbMask != null && r >= rgbMask[0] && r <= rgbMask[1] && g >= rgbMask[2] && g <= rgbMask[3] && b >= rgbMask[4] && b <= rgbMask[5];
            return isMasked ? (byte)0 : (byte)255;
        }

        static ImageSource GetImageMonochrome(PdfObject obj, int width, int height, byte[] data)
        {
            // Get the number of padding bits at the end of each row
            int paddingBits = (8 - width % 8) % 8;
            // Requires an exact size match: width 10 and height 3 need exactly 6 bytes.
            if (data.Length * 8 == (width + paddingBits) * height)
            {
                WriteableBitmap bmp = CreateBitmap(width, height);
                int j = 0;

                // 1-bits indicate black, 0-bits indicate white
                Color color0 = Colors.Black;
                Color color1 = Colors.White;

                // Check if the image is a mask
                if (object.Equals(obj.GetValue("/ImageMask") ?? obj.GetValue("/IM"), "true"))
                {
                    color1 = Colors.Transparent;
                }

                List<object> decode = (obj.GetValue("/Decode") ?? obj.GetValue("/D")) as List<object>;
                // Only the first Decode entry is checked; "1" swaps the colors, so 1-bits take
                // color1's earlier value and 0-bits the new one.
                if (decode != null && object.Equals(decode[0], "1"))
                {
                    color0 = color1;
                    color1 = Colors.Black;
                }

                // The .pdf file may declare that all black is 1, and all white is 0, making the picture look inverted.
                // This fixes the colors, to avoid duplicate code, works only if the picture is not an imagemask
                List<object> colorSpace = (obj.GetValue("/ColorSpace") ?? obj.GetValue("/CS")) as List<object>;
                // A two-entry RGB palette whose first byte is 255 and last byte is 0 is treated as
                // white-then-black and swaps the colors the same way.
                if (colorSpace != null && colorSpace.Count == 4 && object.Equals(colorSpace[0], "/Indexed") && object.Equals(colorSpace[1], "/DeviceRGB") && object.Equals(colorSpace[2], "1"))
                {
                    byte[] colors = colorSpace[3] as byte[];

                    if (colors != null && colors.Length == 6 && colors[0] == 255 && colors[5] == 0)
                    {
                        color0 = color1;
                        color1 = Colors.Black;
                    }
                }
                
                // Each byte yields 8 pixels, most significant bit first. Bits past the width are
                // skipped, but their byte is still consumed, so j starts each row on a fresh byte.
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x += 8)
                    {
                        byte bits = data[j++];
                        for (int b = 0; b < 8; ++b)
                        {
                            if (x + b >= width)
                                continue;
                            int bit = (bits >> (7 - b)) & 1;
                            Color color = bit == 0 ? color0 : color1;
                            SetPixel(bmp, x + b, y, color);
                        }
                    }

                return GetImageSource(bmp);
            }
            return null;
        }

        static ImageSource GetImageIndexed(Dictionary<string, object> colorSpaceDict, PdfObject obj, int width, int height, byte[] data)
        {
            var tmp = obj.GetValue("/ColorSpace") ?? obj.GetValue("/CS");
            // A color space given by name is looked up in the resource dictionary; a name that is
            // not found sets tmp to null.
            if (tmp is string && colorSpaceDict != null) colorSpaceDict.TryGetValue(tmp as string, out tmp);
            var colorSpace = PdfObject.AsList(tmp);

            // Defaults to 8 bits per index when neither /BitsPerComponent nor /BPC is present.
            int bpc = 8;
            string strBpc = (obj.GetValue("/BitsPerComponent") ?? obj.GetValue("/BPC")) as string;
            if (strBpc != null) bpc = int.Parse(strBpc);
            if (colorSpace != null && colorSpace.Count >= 4 && colorSpace[0].ToString() == "/Indexed")
            {
                int maxIndex = int.Parse(colorSpace[2].ToString());
                byte[] pal;
                // The palette may be a stream or an inline byte string.
                PdfObject streamPal = colorSpace[3] as PdfObject;
                if (streamPal != null)
                    pal = streamPal.GetStreamData();
                else pal = colorSpace[3] as byte[];
                // The base color space is either a name or an ICCBased array, whose /Alternate
                // name is used instead. An unknown base makes GetPaletteColor return the default
                // Color.
                string baseCS = colorSpace[1] as string;
                if (baseCS == null)
                {
                    PdfObject pdfObj = colorSpace[1] as PdfObject;
                    if (pdfObj != null)
                    {
                        var icc = pdfObj.Content as List<object>;
                        if (icc != null && icc.Count == 2 && icc[0] is string && ((string)icc[0]).Equals("/ICCBased"))
                        {
                            var streamCS = icc[1] as PdfObject;
                            if (streamCS != null)
                                baseCS = streamCS.GetValue("/Alternate") as string;
                        }
                    }
                }

                // Checks that every byte-aligned row fits in the data before any pixel is read.
                if (!HasPixelData(data.Length, width, height, bpc))
                    return null;

                WriteableBitmap bmp = CreateBitmap(width, height);
                int i = 0;
                for (int y = 0; y < height; y++)
                {
                    // The bit reader is reset per row so each row starts on a byte boundary.
                    // Example with bpc 4 and byte 0xA7: the first pixel gets index 0xA and value
                    // becomes 0x07; the second gets index 7 without reading another byte.
                    int value = 0;
                    int valueBits = 0;
                    for (int x = 0; x < width; x++)
                    {
                        if (valueBits < bpc)
                        {
                            value <<= 8;
                            value |= data[i++];
                            valueBits += 8;
                        }
                        int index = value >> (valueBits - bpc);
                        value ^= index << (valueBits - bpc);
                        valueBits -= bpc;
                        Color clr = GetPaletteColor(pal, baseCS, index);
                        SetPixel(bmp, x, y, clr);
                    }
                }
                return GetImageSource(bmp);
            }
            return null;
        }

        /// <summary>
        /// Each palette entry is 1, 3 or 4 bytes for gray, RGB and CMYK.
        /// </summary>
        static Color GetPaletteColor(byte[] pal, string baseCS, int palIndex)
        { 
            switch (baseCS)
            {
                case "/DeviceGray":
                    return Color.FromArgb(255, pal[palIndex], pal[palIndex], pal[palIndex]);
                case "/DeviceRGB":
                    return Color.FromArgb(255, pal[palIndex * 3], pal[palIndex * 3 + 1], pal[palIndex * 3 + 2]);
                case "/DeviceCMYK":
                    var c = (double)pal[palIndex * 4] / 255;
                    var m = (double)pal[palIndex * 4 + 1] / 255;
                    var y = (double)pal[palIndex * 4 + 2] / 255;
                    var k = (double)pal[palIndex * 4 + 3] / 255;
                    // The formula equals (1-c)(1-k) scaled to 255, truncated. For example, c=0.5
                    // and k=0.5 give 0.25*255 = 63.75, which becomes 63.
                    return Color.FromArgb(255,
                        (byte)((c * (k - 1) + 1 - k)*255.0),
                        (byte)((m * (k - 1) + 1 - k) * 255.0),
                        (byte)((y * (k - 1) + 1 - k) * 255.0)
                        );
                default: break;
            }
            return new Color();
        }

        /// <summary>
        /// Packs ARGB into one int, the WriteableBitmap.Pixels layout, with color premultiplied by
        /// alpha. For example, a=128 and r=255 give r=128.
        /// </summary>
        static int GetColor(byte a, byte r, byte g, byte b)
        {
            if (a != 0xff)
            {
                r = (byte)(r * (a / 255.0));
                g = (byte)(g * (a / 255.0));
                b = (byte)(b * (a / 255.0));
            }
            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        static ImageSource GetImageDeviceGray(PdfObject obj, int width, int height, Stream data, bool mask)
        {
            string cs = (obj.GetValue("/ColorSpace") ?? obj.GetValue("/CS")) as string;
            int bpc = 8;
            string strBpc = (obj.GetValue("/BitsPerComponent") ?? obj.GetValue("/BPC")) as string;
            if (strBpc != null) bpc = int.Parse(strBpc);
            // Only the plain name /DeviceGray qualifies, since an array color space fails the
            // string cast and gives null.
            if (cs == "/DeviceGray" && HasPixelData(data.Length, width, height, bpc))
            {
                WriteableBitmap bmp = CreateBitmap(width, height);
                for (int y = 0; y < height; y++)
                {
                    int value = 0;
                    int valueBits = 0;
                    for (int x = 0; x < width; x++)
                    {
                        if (valueBits < bpc)
                        {
                            value <<= 8;
                            // The HasPixelData check above ensures the stream holds enough bytes
                            // for each row read here.
                            value |= data.ReadByte();
                            valueBits += 8;
                        }
                        byte gray = (byte)(value >> (valueBits - bpc));
                        value ^= gray << (valueBits - bpc);
                        valueBits -= bpc;
                        // Scales samples below 8 bits to 0..255. With bpc 1, a sample is 0 or 255;
                        // with bpc 4, 5 becomes 5*255/15 = 85.
                        if (bpc < 8) gray = (byte)(gray * 255 / ((1 << bpc) - 1));
                        // In mask mode the gray level becomes the alpha of white, so 0 is fully
                        // transparent.
                        Color clr = mask ?
                            Color.FromArgb(gray, 255, 255, 255)
                            : Color.FromArgb(255, gray, gray, gray);
                        SetPixel(bmp, x, y, clr);
                    }
                }
                return GetImageSource(bmp);
            }
            return null;
        }

        #endregion

        #region Create bitmap

		static bool HasPixelData(long available, int width, int height, int bpc)
		{
			if (width <= 0 || height <= 0 || bpc <= 0)
				return false;
			// Rounds each row up to whole bytes: width 10 at 1 bpc gives 17/8 = 2. Using long
			// keeps width*bpc from overflowing, and trailing extra bytes are allowed.
			long rowBytes = ((long)width * bpc + 7) / 8;
			return rowBytes <= available / height;
		}
		
		static WriteableBitmap CreateBitmap(int width, int height)
		{
			return new WriteableBitmap(width, height);
		}

		static void SetPixel(WriteableBitmap bmp, int x, int y, Color color)
		{
			// Pixels is a row-major array, so (x, y) maps to x + y*width.
			bmp.Pixels[x + y * bmp.PixelWidth] = GetColor(color.A, color.R, color.G, color.B);
		}

		static ImageSource GetImageSource(WriteableBitmap bmp)
		{
			// A WriteableBitmap is itself an ImageSource, so the bitmap is returned as is.
			return bmp;
		}

        #endregion
    }
}
