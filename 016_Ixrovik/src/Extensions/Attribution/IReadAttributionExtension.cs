using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// Who may read a projection store through a person, where the owner's grant is not the whole of
/// it (turn-extensibility.md §7.4).
///
/// A grant admits its named account at any of the item's language variants when the read names
/// none (§7.2); a repository's own share also applies its share-wide authors roster
/// (design/repository-scoped-sharing.md §6.4), so a share reads only as a person the repository
/// itself lets in. The two are one admission rule and read the same: the projection's connection
/// admits its keys at any language variant (<see cref="PersonFacts.ReadsAsConnection"/>), and the
/// people in the roster are admitted here. Drafts stay out — a project ends not before it begins
/// and is not unpublished, so neither consequence existed (§3.8) — and a person the repository's
/// roster does not list is refused like any other stranger (E-3748).
/// </summary>
public interface IReadAttributionExtension : IContentExtension
{
    /// <summary>The projection is addressed as a person rather than as the author (§7.8).</summary>
    bool ReadsAsPerson { get; }

    /// <summary>
    /// What refuses a person outside the roster; <c>null</c> admits them. The words belong to the
    /// store, which knows what is being read and what a reader may be told about it.
    /// </summary>
    string? ReadRefusalFor(ActingSubject subject);
}
