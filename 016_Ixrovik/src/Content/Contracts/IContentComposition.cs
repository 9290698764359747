/*
 * Contract for reading and changing a content item's component composition. A load returns a
 * CompositionView for a ContentRef, and each change takes one request record and returns a
 * MutationOutcome. Every member is asynchronous and accepts an optional cancellation token.
 */
using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    public interface IContentComposition
    {
        Task<CompositionView> LoadCompositionAsync(
            ContentRef reference,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> AddComponentAsync(
            CompositionAdd request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> RemoveComponentsAsync(
            CompositionRemove request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> MoveComponentAsync(
            CompositionMove request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> RestoreCompositionAsync(
            CompositionRestore request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> CreateCompoundComponentAsync(
            CompositionCompoundCreate request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike the other members that take a request, this returns a CompositionContentPlan
        /// rather than a MutationOutcome.
        /// </summary>
        Task<CompositionContentPlan> PrepareCompoundContentAsync(
            CompositionContentPreparation request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> PasteComponentsAsync(
            CompositionPaste request,
            CancellationToken cancellationToken = default);
    }
}
