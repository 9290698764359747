using System.IO;

#nullable disable
namespace Ixrovik.Utils;

/// <summary>Shared PDF helpers for text extraction and PDF header detection.</summary>
public static class PdfUtils
{
    /// <summary>Extracts plain text from PDF bytes. Returns an empty string on parse failure.</summary>
    public static string ExtractTextFromPdf(byte[] data, ITraceLog traceLog = null)
    {
        // Null and empty input return the same empty string as a failed parse, so callers cannot
        // tell the cases apart.
        if (data == null || data.Length == 0)
            return string.Empty;

        // Every exception becomes an empty string. A PDF that will not parse looks the same as one
        // with no text.
        try
        {
            var parser = new PdfParser(data);
            return parser.ExtractText();
        }
        catch (System.Exception ex)
        {
            traceLog?.Warn("[PdfUtils] PDF text extraction failed: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>Extracts plain text from a PDF stream. Returns an empty string on parse failure.</summary>
    public static string ExtractTextFromPdf(Stream pdfStream, ITraceLog traceLog = null)
    {
        if (pdfStream == null)
            return string.Empty;

        try
        {
            // Rewinds a seekable stream that was already read, so parsing starts at the header. A
            // non-seekable stream is parsed from its current position.
            if (pdfStream.CanSeek)
                pdfStream.Position = 0;

            var parser = new PdfParser(pdfStream);
            return parser.ExtractText();
        }
        catch (System.Exception ex)
        {
            traceLog?.Warn("[PdfUtils] PDF text extraction failed: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>True when the bytes start with the PDF magic header ("%PDF-").</summary>
    public static bool IsPdfData(byte[] data)
    {
        // Checks only the first five bytes. Nothing past the header is checked.
        return data != null
            && data.Length >= 5
            && data[0] == (byte)'%' && data[1] == (byte)'P' && data[2] == (byte)'D'
            && data[3] == (byte)'F' && data[4] == (byte)'-';
    }
}
