/*
 * Data shapes for choosing PDF images: criteria holding selectors, a page-and-index pair, and a
 * record tying an image to its pairs.
 */
using static Ixrovik.Utils.PdfParser;

namespace Ixrovik.Ai.Functions;

public sealed class PdfImageSelectionCriteria
{
    public List<string> ObjectReferences { get; set; } = new();
    public List<string> ResourceNames { get; set; } = new();
    public List<PdfImagePageSelection> PageSelections { get; set; } = new();
}

public sealed class PdfImagePageSelection
{
    public int PageNumber { get; set; }
    /// <summary>
    /// 1-based position among the images on that page, as numbered by BuildDiscoveryRecords.
    /// </summary>
    public int ImageIndex { get; set; }
}

public sealed class PdfImageDiscoveryRecord
{
    public PdfEmbeddedImage? Image { get; set; }
    public List<PdfImagePageSelection> PageSelections { get; set; } = new();
}
