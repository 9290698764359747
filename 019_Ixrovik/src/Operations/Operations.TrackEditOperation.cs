using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sitecore.Common;
using Sitecore.Diagnostics;
using Sitecore.Text;
using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Constructing this pushes true onto the Sitecore switcher stack, and it stays current until
    /// disposal. Use it in a using block so the value is popped when the block ends.
    /// </summary>
    public class TrackEditOperationDisabler : Switcher<bool>
    {
        public TrackEditOperationDisabler() : base(true) { }
    }

    /// <summary>
    /// Shared undo-support computation. Marks whether an operation can be
    /// undone and, when it cannot, records the reason.
    /// </summary>
    internal static class UndoSupportHelper
    {
        /// <summary>
        /// This changes op in place, and a null op is ignored. Both fields are reset first, so
        /// running it again on the same operation drops a stale reason.
        /// </summary>
        public static void PopulateUndoSupport(EditOperation op)
        {
            if (op == null)
                return;

            // Optimistic default - per-type checks below may downgrade.
            op.UndoSupported = true;
            op.UndoNotSupportedReason = null;

            // No session -> the user can't undo.
            if (op.SessionId == Guid.Empty)
            {
                op.UndoSupported = false;
                op.UndoNotSupportedReason = "Not undoable: operation is not tied to an edit session.";
                return;
            }

            switch (op)
            {
                // Publishing pushes items to target databases and has no
                // clean inverse.
                case PublishItemOperation _:
                    op.UndoSupported = false;
                    op.UndoNotSupportedReason = "Not undoable: publish operations cannot be reversed.";
                    return;

                // Delete family: restore relies on a serialized snapshot taken
                // at execution time. If the snapshot is empty there is nothing
                // left to inject back into the tree.
                case DeleteItemsOperation delete:
                    // IsNullOrEmpty treats a whitespace-only snapshot as captured.
                    if (string.IsNullOrEmpty(delete.SerializedItems))
                    {
                        op.UndoSupported = false;
                        op.UndoNotSupportedReason = "Not undoable: item snapshot was not captured at delete time.";
                    }
                    return;

                case RemoveVersionOperation removeVersion:
                    if (string.IsNullOrEmpty(removeVersion.SerializedVersionData))
                    {
                        op.UndoSupported = false;
                        op.UndoNotSupportedReason = "Not undoable: version snapshot was not captured at delete time.";
                    }
                    return;

                // Move: undo puts items back at their original parent, so
                // without the pre-move parent ids there is no destination.
                case MoveItemsOperation move:
                    if (move.OriginalParentIds == null || move.OriginalParentIds.Count == 0)
                    {
                        op.UndoSupported = false;
                        op.UndoNotSupportedReason = "Not undoable: original parent information was not captured.";
                    }
                    return;

                // Copy: undo deletes the newly-created copies, which depends
                // on knowing which ids were created during execution.
                case CopyItemsOperation copy:
                    if (copy.CreatedItemIds == null || copy.CreatedItemIds.Count == 0)
                    {
                        op.UndoSupported = false;
                        op.UndoNotSupportedReason = "Not undoable: created item IDs were not captured.";
                    }
                    return;

                // Create Item: undo deletes the new item, which we need the id for.
                case CreateItemOperation create:
                    // Either CreatedItemId or a non-empty ItemId is enough. Undo is refused only
                    // when both are missing.
                    if (string.IsNullOrEmpty(create.CreatedItemId) && create.ItemId == Guid.Empty)
                    {
                        op.UndoSupported = false;
                        op.UndoNotSupportedReason = "Not undoable: created item ID was not captured.";
                    }
                    return;

                // Add Version: undo removes the freshly-added version.
                case AddVersionOperation addVersion:
                    // A NewVersion of zero or less counts as not captured.
                    if (addVersion.ItemId == Guid.Empty || addVersion.NewVersion <= 0)
                    {
                        op.UndoSupported = false;
                        op.UndoNotSupportedReason = "Not undoable: created version information was not captured.";
                    }
                    return;

                // Everything else defaults to supported.
                default:
                    // Unlisted types, such as rename and rendering-parameter updates, stay
                    // undoable with no further check.
                    return;
            }
        }
    }
}
