using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Structure;

/// <summary>Detaches one clone from its source version.</summary>
public interface ICloneDetachExtension : IContentExtension
{
    /// <summary>
    /// The detach is conditional on the expected revision token of the clone version.
    /// </summary>
    Task<MutationOutcome> DetachFromSourceAsync(ContentRef version, RevisionToken expected, CancellationToken cancellationToken = default);
}
