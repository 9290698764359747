using System;

namespace Ixrovik.Operations;

// A rename or move carries the name or parent its writer read, and an undo or redo the
// name, parent or field value its entry left. The judgements here say whether that
// still holds on the item as it stands now, with the refusals a reader can act on.
public static class ConcurrentItemEdit
{
    /// <summary>The item still has the name read, or already has the name written.</summary>
    public static bool NameHolds(string current, string read, string writes)
        => string.Equals(current, read, StringComparison.Ordinal)
           || (writes != null && string.Equals(current, writes, StringComparison.Ordinal));

    /// <summary>The item is still under the parent read, or already under the parent written.</summary>
    public static bool ParentHolds(Guid? current, Guid read, Guid writes)
        => current == read || current == writes;

    public static string RenamedByOthersRefusal(string read, string current)
        => "The item '" + read + "' was renamed to '" + current + "' by someone else after you read it, so it was not renamed. Read the item again.";

    public static string MovedByOthersRefusal(string item)
        => "The item '" + item + "' was moved by someone else after you read it, so it was not moved. Read the item again to see where it is now.";

    public static string KeptChangingRefusal(string item, string verb)
        => "The item '" + item + "' kept changing while it was being " + verb + ", so it was not " + verb + ". Try again in a moment.";

    public static string HistoryFieldChangedRefusal(string field, string item, bool undo)
        => "The field '" + field + "' of '" + item + "' was changed after this edit, and " + Direction(undo) + " it would overwrite that change, so nothing was " + Done(undo) + ".";

    public static string HistoryKeptChangingRefusal(string field, string item, bool undo)
        => "The field '" + field + "' of '" + item + "' kept changing while the edit was being " + Done(undo) + ", so it was not " + Done(undo) + ". Try again in a moment.";

    public static string HistoryRenamedRefusal(string left, string current, bool undo)
        => "The item '" + left + "' was renamed to '" + current + "' after this edit, so " + Direction(undo) + " the rename would overwrite that name, and nothing was " + Done(undo) + ".";

    public static string HistoryMovedRefusal(string item, bool undo)
        => "The item '" + item + "' was moved elsewhere after this edit, so the move was not " + Done(undo) + ". Read the item again to see where it is now.";

    public static string HistoryItemKeptChangingRefusal(string item, string noun, bool undo)
        => "The item '" + item + "' kept changing while the " + noun + " was being " + Done(undo) + ", so it was not " + Done(undo) + ". Try again in a moment.";

    private static string Direction(bool undo) => undo ? "undoing" : "redoing";

    private static string Done(bool undo) => undo ? "undone" : "redone";
}
