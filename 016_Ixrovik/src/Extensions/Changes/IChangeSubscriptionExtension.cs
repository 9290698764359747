using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// NotFound covers an id the remote does not know.
/// </summary>
public enum ChangeSubscriptionStatus
{
    Done,
    NotFound,
    Refused,
    NotLinked,
    Failed
}

/// <summary>
/// Creating the kind of subscription this store serves to, and reading what creating one means:
/// the callback address to hand over and the prompt to display (design/turn-extensibility.md
/// §8.13). What the two paths refuse carries no extension of its own — §3.13's prechecks apply
/// regardless — and the prov interface reads its own serving config.
/// </summary>
public interface IChangeSubscriptionExtension : IContentExtension
{
    /// <summary>
    /// Returns the callback address to hand over and the prompt to display, without creating
    /// anything.
    /// </summary>
    ChangeSubscriptionInstructions Instructions(ChangeSubscriptionTarget target);

    /// <summary>
    /// Create, find and delete all act for an administrator subject.
    /// </summary>
    Task<ChangeSubscriptionOutcome> CreateAsync(
        ChangeSubscriptionTarget target,
        ActingSubject administrator,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a subscription id to its full record (design/turn-extensibility.md §10) — a
    /// remote profile answer carries only the id.
    /// <see cref="ChangeSubscriptionStatus.NotFound"/> when the remote does not know the id.
    /// </summary>
    Task<ChangeSubscriptionOutcome> FindAsync(
        string subscriptionId,
        ActingSubject administrator,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the remote definition with the given id (design/turn-extensibility.md §10.4) —
    /// what the dialog's Delete button asks, and what a consumer's own unsubscribe path (§8.14)
    /// journals under the receiving store's scope.
    /// </summary>
    Task<ChangeSubscriptionOutcome> DeleteAsync(
        string remoteDefinitionId,
        ActingSubject administrator,
        CancellationToken cancellationToken = default);
}
