using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Extensions.Saving;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Helpers that let the agent editing tools honour a store's declared unfenced-save
    /// capability instead of presuming a content write always needs a pinned draft version.
    /// </summary>
    internal static class UnfencedAgentSave
    {
        /// <summary>
        /// The revision marker surfaced for editing items of a store that saves unfenced.
        /// </summary>
        internal const string Revision = "unfenced-save";

        /// <summary>
        /// Whether a content store declares the IUnfencedSaveExtension capability.
        ///
        /// This is a question about the declared store capability, deliberately not a
        /// name heuristic.
        /// </summary>
        internal static bool StoreSavesUnfenced(IContentExtensions extensions, string store)
        {
            // A null registry or a blank store name reports no unfenced capability.
            if (extensions == null || string.IsNullOrWhiteSpace(store))
            {
                return false;
            }

            // Swallowing a failed lookup is the safe direction: the store simply keeps
            // the strict, version-fenced path.
            try
            {
                // Any lookup failure counts as no capability, so the store stays on the
                // version-fenced path.
                return extensions.Of<IUnfencedSaveExtension>(store) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Surfaces the unfenced-save marker on an editing-item entry.
        ///
        /// An entry that already carries a revision or a read-only reason is
        /// authoritative and is left untouched.
        /// </summary>
        internal static void MarkEditable(EditorItemModel model, string store, IContentExtensions extensions)
        {
            // A null model is ignored, and so is a model with an existing revision or read-only
            // reason, so a real revision is never overwritten.
            if (model == null || model.Revision != null || model.ReadOnlyReason != null)
            {
                return;
            }

            if (StoreSavesUnfenced(extensions, store))
            {
                model.Revision = Revision;
            }
        }

        /// <summary>
        /// Turns a field edit into an unfenced editor save that records the target item.
        /// </summary>
        /// <param name="target">
        /// The coordinate of the item being edited.
        /// </param>
        internal static void AsEditorSave(EditFieldOperation operation, ContentEditCoordinate target, string executionUserName)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            // Unfenced is the property this request is here to carry; clear the fences
            // a loaded operation may already hold rather than shipping a contradiction.
            operation.ExpectedCoordinate = null;
            // Both fences are cleared on every call, whatever the operation held before.
            operation.ExpectedRevision = null;

            // A null target throws, but only after the fences have already been cleared.
            operation.RecordedTargetCoordinate = target ?? throw new ArgumentNullException("target");

            // Honour a caller that named an explicit executor.
            if (!string.IsNullOrWhiteSpace(executionUserName))
            {
                operation.ExecutionUserName = executionUserName;
            }
        }

        /// <summary>
        /// Clears the fences of an editor layout write, but only when the layout
        /// revision is the unfenced-save marker.
        /// </summary>
        /// <returns>
        /// Whether the write was switched to unfenced. False means the revision is
        /// something else and the operation is left unchanged.
        /// </returns>
        internal static bool AsEditorLayoutWrite(EditOperation operation, string layoutRevision)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            // The comparison is exact and ordinal, so only the marker written by MarkEditable
            // switches a layout write.
            if (!string.Equals(layoutRevision, Revision, StringComparison.Ordinal))
            {
                return false;
            }

            operation.ExpectedCoordinate = null;
            operation.ExpectedRevision = null;

            // The expected layout kind is also cleared, so the layout write carries no fence at
            // all.
            operation.ExpectedLayoutKind = null;
            return true;
        }
    }
}
