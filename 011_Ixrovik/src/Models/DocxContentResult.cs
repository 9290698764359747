#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Shape of <c>Generic/DocxContent</c>: the converted blocks of a
/// DOCX document.
/// </summary>
[PreserveNames]
public class DocxContentResult
{
    public List<DocxContentBlock> Content { get; set; }
}

/// <summary>One converted block of a DOCX document.</summary>
[PreserveNames]
public class DocxContentBlock
{
    /// <summary>
    /// Type tells whether Html or Rows applies to the block.
    /// </summary>
    public string Type { get; set; }
    public string Html { get; set; }

    /// <summary>Table cell text, one array per row.</summary>
    public string[][] Rows { get; set; }

    /// <summary>
    /// Line count of the block; zero when it is not set.
    /// </summary>
    public int Lines { get; set; }
}
