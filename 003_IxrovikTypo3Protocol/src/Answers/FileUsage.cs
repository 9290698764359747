using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Answers;

// Where a file is used: the pages that reference it, and how many other
// references it has. A file with no pages may still be in use through those.
public sealed record FileUsage(
    [property: JsonPropertyName("pages")] IReadOnlyList<long> Pages,
    [property: JsonPropertyName("other_references")] int OtherReferences)
{
    /// <summary>
    /// A null Pages list counts as no pages, so only OtherReferences can then mark the file in use.
    /// </summary>
    public bool IsInUse() => Pages is { Count: > 0 } || OtherReferences > 0;
}
