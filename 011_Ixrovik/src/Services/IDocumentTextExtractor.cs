namespace Ixrovik.Services;

/// <summary>
/// Extracts text from uploaded documents.
/// </summary>
public interface IDocumentTextExtractor
{
    /// <summary>
    /// The content type and file name together pick the extraction format.
    /// </summary>
    Task<string> ExtractTextAsync(byte[] fileContent, string contentType, string fileName);

    List<DocxContentBlock> ExtractStructuredContentFromDocx(byte[] fileContent);
}

/// <summary>
/// The element kind of one extracted document block.
/// </summary>
public enum DocxContentType
{
    /// <summary>
    /// Spacing marks blank gaps between blocks, so layout survives without text.
    /// </summary>
    Paragraph,
    List,
    Table,
    Spacing
}
