using System;
using System.IO;

namespace Ixrovik.Utils
{
    /// <summary>
    /// Extracts text from PDF files stored in Sitecore media library.
    /// </summary>
    public static class PdfUtils
    {
        /// <summary>
        /// Extract all text from PDF binary data.
        /// </summary>
        public static string ExtractTextFromPdf(byte[] data, ITraceLog traceLog = null)
        {
            // Null or empty input returns an empty string without creating a parser.
            if (data == null || data.Length == 0)
                return string.Empty;

            // Any parser failure becomes an empty string, so callers never see an exception from
            // here. It is logged only when a trace log is passed.
            try
            {
                var parser = new PdfParser(data);
                return parser.ExtractText();
            }
            catch (Exception ex)
            {
                if (traceLog != null)
                    traceLog.Warn("[PdfUtils] PDF text extraction failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Extract all text from a PDF stream.
        /// </summary>
        public static string ExtractTextFromPdf(Stream pdfStream, ITraceLog traceLog = null)
        {
            if (pdfStream == null)
                return string.Empty;

            try
            {
                // Rewinding means a stream that was already read still parses from its start. A
                // non-seekable stream is parsed from wherever it currently is.
                if (pdfStream.CanSeek)
                    pdfStream.Position = 0;

                var parser = new PdfParser(pdfStream);
                return parser.ExtractText();
            }
            catch (Exception ex)
            {
                if (traceLog != null)
                    traceLog.Warn("[PdfUtils] PDF text extraction failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Extract text from a Sitecore MediaItem containing a PDF.
        /// Returns empty string if the media item is not a PDF or extraction fails.
        /// </summary>
        public static string ExtractTextFromMediaItem(Sitecore.Data.Items.MediaItem mediaItem,
            int maxChars = 0, ITraceLog traceLog = null)
        {
            if (mediaItem == null)
                return string.Empty;

            try
            {
                // The media stream is opened and disposed here; the caller never holds it.
                using (var stream = mediaItem.GetMediaStream())
                {
                    if (stream == null)
                        return string.Empty;

                    var text = ExtractTextFromPdf(stream, traceLog);

                    // A maxChars of zero or less means no limit. For example, maxChars 100 on 250
                    // characters of text returns the first 100.
                    if (maxChars > 0 && text.Length > maxChars)
                        return text.Substring(0, maxChars);

                    return text;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Check if bytes look like a PDF (starts with %PDF-).
        /// </summary>
        public static bool IsPdfData(byte[] data)
        {
            // Fewer than five bytes cannot hold the five-byte signature checked below.
            if (data == null || data.Length < 5)
                return false;

            return data[0] == 0x25 && data[1] == 0x50 && data[2] == 0x44
                && data[3] == 0x46 && data[4] == 0x2D;
        }
    }
}
