/*
 * Decodes CCITT fax data with iTextSharp's TiffFaxDecoder and, unlike it, never throws: rows that
 * could not be decoded are counted in fails and left white (0). Compression 2 is modified Huffman
 * with each row starting on a byte and no EOLs, 3 is T.4 (EOL before each row; t4Options bit 0 =
 * 2-D coding, bit 2 = fill bits so each EOL ends on a byte), 4 is T.6. Rows are (width + 7) / 8
 * bytes with 1 bits for black.
 */
using System;

namespace C1.Silverlight.PdfViewer
{
    internal class TIFFFaxDecompressor
    {
        /// <summary>Rows the last DecodeRaw could not decode: 0 when all of them decoded.</summary>
        public int fails;

        private int _fillOrder = 1;
        private int _compression = 2;
        private int _t4Options;
        private int _t6Options;

        public void SetOptions(int fillOrder, int compression, int t4Options, int t6Options)
        {
            _fillOrder = fillOrder;
            _compression = compression;
            _t4Options = t4Options;
            _t6Options = t6Options;
        }

        public void DecodeRaw(byte[] buffer, byte[] data, int width, int height)
        {
            fails = 0;
            if (height <= 0 || TryDecode(buffer, data, width, height))
            {
                return;
            }

            // The decoder reads rows in order and stops at the first it cannot decode, so the
            // largest row count that decodes whole is found by halving: good decodes, bad throws.
            int good = 0, bad = height;
            while (bad - good > 1)
            {
                int mid = (good + bad) / 2;
                if (TryDecode(buffer, data, width, mid))
                {
                    good = mid;
                }
                else
                {
                    bad = mid;
                }
            }
            if (good == 0 || !TryDecode(buffer, data, width, good))
            {
                Array.Clear(buffer, 0, buffer.Length);
                good = 0;
            }
            fails = height - good;
        }

        // Decodes the first rows into a cleared buffer; false when the decoder threw.
        private bool TryDecode(byte[] buffer, byte[] data, int width, int rows)
        {
            Array.Clear(buffer, 0, buffer.Length);
            try
            {
                var decoder = new TIFFFaxDecoder(_fillOrder, width, rows);
                switch (_compression)
                {
                    case 2:
                        decoder.Decode1D(buffer, data, 0, rows);
                        break;
                    case 3:
                        decoder.Decode2D(buffer, data, 0, rows, _t4Options);
                        break;
                    case 4:
                        decoder.DecodeT6(buffer, data, 0, rows, _t6Options);
                        break;
                    default:
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
