using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

// A field write carries the fingerprint of the value its writer read. The judgement
// compares it with the field as it stands now and says whether the write may land,
// with the refusals a reader can act on. Pure: no store is asked here.
public static class ConcurrentFieldEdit
{
    /// <summary>
    /// Judges the field's current value against the writer's base: unchanged when it still
    /// fingerprints as the base, already written when it holds the value being written,
    /// otherwise changed by others.
    /// </summary>
    public static ConcurrentFieldVerdict Judge(FieldValue current, string baseHash, string writes)
    {
        if (current == null) throw new ArgumentNullException(nameof(current));
        var value = current.CanonicalValue;
        if (string.Equals(FieldValueHash.Of(value), baseHash, StringComparison.OrdinalIgnoreCase))
            return ConcurrentFieldVerdict.Unchanged;
        if (string.Equals(value ?? string.Empty, writes ?? string.Empty, StringComparison.Ordinal))
            return ConcurrentFieldVerdict.AlreadyWritten;
        return ConcurrentFieldVerdict.ChangedByOthers;
    }

    public static string FieldGoneRefusal(string field, string item)
        => "The field '" + field + "' of '" + item + "' is no longer there, so nothing was saved. Read the item again.";

    public static string ChangedByOthersRefusal(string field, string item)
        => "The field '" + field + "' of '" + item + "' was changed by someone else after you read it, and saving would overwrite that change, so nothing was saved. Read the field again to see the change.";

    public static string ChangedByOwnEditRefusal(string field, string item)
        => "The field '" + field + "' of '" + item + "' was changed by an earlier edit of yours after this one was read, so nothing was saved. Read the field again to see its current value.";

    public static string KeptChangingRefusal(string field, string item)
        => "The field '" + field + "' of '" + item + "' kept changing while your change was being saved, so it was not saved. Try again in a moment.";
}
