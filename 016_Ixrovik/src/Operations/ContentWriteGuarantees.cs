using Ixrovik.Content;

namespace Ixrovik.Operations;

/// <summary>
/// Checks on the write guarantee a store states for a completed write.
/// </summary>
public static class ContentWriteGuarantees
{
    /// <summary>
    /// Returns the guarantee when it is one of the named ones; the default 0, or a number cast into the
    /// enum that names none of its members, is refused.
    /// </summary>
    public static ContentWriteGuarantee RequireKnown(ContentWriteGuarantee guarantee)
    {
        if (!Enum.IsDefined(typeof(ContentWriteGuarantee), guarantee))
            throw new ArgumentOutOfRangeException(nameof(guarantee), guarantee, "A write states a known guarantee.");
        return guarantee;
    }
}
