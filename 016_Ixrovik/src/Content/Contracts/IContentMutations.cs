/*
 * Contract for structural and lifecycle changes to content items, such as create, copy, branch,
 * move, rename, delete, restore, versions, type change, locking, import, thumbnail and type
 * defaults. Each change is asynchronous, takes one request record or a ContentRef, and returns a
 * MutationOutcome. CopiesMadeBy reads back from a MutationReceipt the copy identities a mutation
 * produced, and ProposeName is a synchronous name suggestion.
 */
using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    public interface IContentMutations
    {
        Task<MutationOutcome> CreateAsync(
            ContentCreation request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> CopyAsync(
            ContentCopy request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> CreateFromBranchAsync(
            ContentBranchCreation request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> MoveAsync(
            ContentMove request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> RenameAsync(
            ContentRename request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> DeleteAsync(
            ContentDeletion request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> RestoreAsync(
            ContentRestore request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> AddVersionAsync(
            ContentVersionCreation request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> MoveToPositionAsync(
            ContentPositionedMove request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> RemoveVersionAsync(
            ContentVersionRemoval request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> ChangeTypeAsync(
            ContentTypeChange request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// LockAsync and UnlockAsync act on one version reference and, unlike the other changes,
        /// take no request record.
        /// </summary>
        Task<MutationOutcome> LockAsync(
            ContentRef version,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> UnlockAsync(
            ContentRef version,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Synchronous. It reads from a receipt that has already been returned, so it can only be
        /// asked after a mutation has produced that receipt.
        /// </summary>
        IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt);

        // Create-if-missing + merge one versioned item by its cross-store natural-identity key (turn-extensibility §3). NOT part of the tenant-admin create surface.
        Task<MutationOutcome> ImportAsync(
            ContentImport request,
            CancellationToken cancellationToken = default);

        // The reserved Thumbnail reference (null clears); the presenter resolves the id to a rendered address.
        Task<MutationOutcome> SetThumbnailAsync(
            ContentThumbnailChange request,
            CancellationToken cancellationToken = default);

        // Declare a type's standard values ("__Standard values") and bind the
        // type descendant-scoped — the tenant-extension onboarding primitive
        // behind the admin bind action (design/research/type-defaults-binding.md).
        Task<MutationOutcome> LinkTypeDefaultsAsync(
            ContentTypeDefaultsLink request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes only the requested name and returns a string synchronously, with no parent, store
        /// or cancellation token.
        /// </summary>
        string ProposeName(string requestedName);
    }
}
