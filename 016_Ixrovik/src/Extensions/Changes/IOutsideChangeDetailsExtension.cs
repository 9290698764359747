using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Users;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// AlreadyPresent means the history entry already existed; nothing was written again.
/// </summary>
public enum OutsideHistoryOutcome { Written, AlreadyPresent, Failed }

/// <summary>
/// How much <see cref="IOutsideChangeDetailsExtension.ChainAsync"/> could NOT
/// verify (turn-extensibility.md §6.2). An unstated actor or timestamp step
/// (a point) or a change the remote declared none at all (<see cref="Unchanged"/>)
/// is a finding of quality, not evidence of tampering: reconstruction completes
/// over it.
/// </summary>
public enum RevisionStepKind { Unstated, Unchanged }

public interface IOutsideChangeDetailsExtension : IContentExtension
{
    /// <summary>
    /// Name of the outside source.
    /// </summary>
    string SourceName { get; }

    OutsideItemFacts Describe(string resourceKind, string nativeId);

    Task<LinkedPeopleLookup> PeopleLinkedToAsync(
        string nativeActor,
        CancellationToken cancellationToken = default);

    Task<OutsideChangeDetails> ReadAsync(
        string resourceKind,
        string nativeId,
        ActingSubject credentialActor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Steps run from after, exclusive, up to upTo; per RevisionStepKind, unstated or unchanged
    /// steps do not stop reconstruction.
    /// </summary>
    Task<IReadOnlyList<RevisionStep>> ChainAsync(
        string resourceKind,
        string nativeId,
        RevisionIdentity after,
        RevisionIdentity upTo,
        ActingSubject credentialActor,
        CancellationToken cancellationToken = default);
}
