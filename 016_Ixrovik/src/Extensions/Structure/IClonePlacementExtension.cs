using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Structure;

/// <summary>Places a requested clone among its siblings.</summary>
public interface IClonePlacementExtension : IContentExtension
{
    /// <summary>Executes one clone and assigns its position.</summary>
    Task<MutationOutcome> CloneToPositionAsync(ClonePlacement request, CancellationToken cancellationToken = default);

    /// <summary>The clone roots made by a mutation, or empty when none were made.</summary>
    IReadOnlyList<ContentRef> ClonesMadeBy(MutationReceipt receipt);

    /// <summary>Executes one clone without a position.</summary>
    Task<MutationOutcome> CloneAsync(CloneRequest request, CancellationToken cancellationToken = default);
}
