namespace Ixrovik.Agents;

/// <summary>
/// The image formats an agent's document may refer to, recognised by their
/// leading bytes.
/// </summary>
internal static class AgentDocumentRasterImages
{
    /// <summary>The largest single image a document may refer to.</summary>
    public const long MaxImageBytes = 5 * 1024 * 1024;

    /// <summary>PNG, JPEG, GIF or WebP, decided by the bytes; or null.</summary>
    public static string Sniff(byte[] bytes)
    {
        // 12 bytes is what the WebP check reads; shorter content is never an image.
        if (bytes == null || bytes.Length < 12) return null;
        if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
            && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
            return "image/png";
        if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "image/jpeg";
        if (bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8'
            && (bytes[4] == '7' || bytes[4] == '9') && bytes[5] == 'a') return "image/gif";
        // RIFF header with the WebP form at bytes 8 to 11; bytes 4 to 7, the size, are not
        // checked.
        if (bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
            && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
            return "image/webp";
        return null;
    }
}
