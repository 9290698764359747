using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Revisions;

/// <summary>Proves a draft revision was issued for the coordinate and revision.</summary>
public interface IRevisionIssuanceExtension : IContentExtension
{
    /// <summary>
    /// True only when a draft revision was issued for this exact coordinate and revision string.
    /// </summary>
    bool IssuedFor(ContentEditCoordinate coordinate, string revision);
}
