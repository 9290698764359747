namespace Ixrovik.Umbraco.Contracts;

/// <summary>A name fitted to the longest name the store keeps.</summary>
internal static class ContentNameLength
{
    /// <summary>
    /// <paramref name="name"/> cut to <paramref name="max"/> characters, never between the two
    /// halves of a surrogate pair, with trailing spaces dropped.
    /// </summary>
    public static string Fit(string name, int max)
    {
        if (name.Length <= max) return name;
        var cut = char.IsHighSurrogate(name[max - 1]) ? max - 1 : max;
        return name[..cut].TrimEnd();
    }
}
