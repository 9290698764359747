/*
 * The result of a structural copy: the copied item, whether its history was confirmed, an optional
 * warning, and whether undo is offered.
 */
using System;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    public sealed class StructuralCopyCompletion
    {
        public StructuralCopyCompletion(ContentItemDescriptor item, bool historyConfirmed, string warning, bool undoAvailable = false)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            HistoryConfirmed = historyConfirmed;
            Warning = warning;
            // Undo is offered only when history is also confirmed; undoAvailable true with
            // historyConfirmed false gives false.
            UndoAvailable = undoAvailable && historyConfirmed;
        }

        public ContentItemDescriptor Item { get; }

        public bool HistoryConfirmed { get; }

        public string Warning { get; }

        public bool UndoAvailable { get; }
    }
}
