using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// A file property's change spelled into the part's log: the file's type, its before value (an address), and the file written
/// after, if any.
/// </summary>
internal sealed record MagnoliaFileChange(
    string Type,
    string? Before,
    FileWrite? After
)
{
    /// <summary>This change, read the other way: <paramref name="now"/> becomes the before, and the old before address, when it parses, becomes the file written after.</summary>
    public MagnoliaFileChange Reversed(string now) => new(Type, now, Before is not null && NodeAddress.TryParse(Before, out var address) ? new FileWrite(Type, address.Workspace, address.Uuid) : null);
}
