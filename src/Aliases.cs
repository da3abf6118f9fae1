// Names the iTextSharp (iTextSharp.LGPLv2.Core package) decoders by the names PdfObject uses.
global using LZWDecoder = iTextSharp.text.pdf.LzwDecoder;
global using TIFFFaxDecoder = iTextSharp.text.pdf.codec.TiffFaxDecoder;
