namespace Ixrovik.Magnolia.Codecs;

/// <summary>
/// The result of reading one Magnolia value: its canonical form, or the reason it is refused and
/// shown read-only. A covered value has no refusal; a refusal holds no value.
/// </summary>
internal readonly record struct MagnoliaValueRead(string? Canonical, string? Refusal)
{
    /// <summary>Whether the value was read: it carries no refusal.</summary>
    public bool IsCovered => Refusal is null;

    /// <summary>A covered read holding nothing: the field is editable and empty.</summary>
    public static MagnoliaValueRead Empty => new(null, null);

    /// <summary>A read of <paramref name="canonical"/>.</summary>
    public static MagnoliaValueRead Of(string canonical) => new(canonical, null);

    /// <summary>A refused read, for <paramref name="reason"/>.</summary>
    public static MagnoliaValueRead Refused(string reason) => new(null, reason);
}
