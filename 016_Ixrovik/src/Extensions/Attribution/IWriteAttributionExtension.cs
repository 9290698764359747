using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// Whether a person may write a projection store, decided by the backend the store projects
/// (turn-extensibility §7.4).
///
/// Publish-gated projections derive the answer from the store named at their
/// <see cref="IProjectionWritesExtension"/> — the workflow decides what a write is worth, so the
/// projection never repeats that answer (§7.11). A repository projection sits at its
/// <see cref="IContainerScopedExtension"/> container and decides here: its roster over that
/// container's subtree, read from that same store, is the question, and the backend behind it
/// has no such roster to answer with (§6.2).
/// </summary>
public interface IWriteAttributionExtension : IContentExtension
{
    /// <summary>
    /// What refuses a write by <paramref name="subject"/>; <c>null</c> admits it. The words
    /// belong to the store, like <see cref="IReadAttributionExtension.ReadRefusalFor"/>.
    /// </summary>
    string? WriteRefusalFor(ActingSubject subject);
}
