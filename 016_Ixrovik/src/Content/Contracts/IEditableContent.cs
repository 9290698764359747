/*
 * Contract for editing a content item. It loads an EditingView, optionally with options, and saves
 * a FieldPatch against an expected RevisionToken.
 */
using System.Text.Json;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content.Contracts
{
    public interface IEditableContent
    {
        Task<EditingView> LoadForEditingAsync(ContentRef reference, CancellationToken cancellationToken = default);

        Task<EditingView> LoadForEditingAsync(
            ContentRef reference,
            EditingViewOptions options,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> SaveAsync(
            ContentRef reference,
            FieldPatch patch,
            RevisionToken expected,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// These two members convert in opposite directions between a persisted version int and a
        /// VersionSelector.
        /// </summary>
        VersionSelector SelectorForPersistedVersion(int persistedVersion);

        int PersistedVersionOf(VersionSelector selector);
    }
}
