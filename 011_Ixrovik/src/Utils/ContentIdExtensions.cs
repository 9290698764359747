using System;

namespace Ixrovik.Utils;

/// <summary>
/// The braced upper-case text form of an item id, as <see cref="ContentIdFormat.Braced"/> writes it.
/// </summary>
public static class ContentIdExtensions
{
    public static string Braced(this Guid id)
    {
        return ContentIdFormat.Braced(id);
    }
}
