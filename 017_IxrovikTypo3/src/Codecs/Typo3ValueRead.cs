namespace Ixrovik.Typo3.Codecs;

// The result of reading one TYPO3 value: its canonical form, or the reason it is refused and shown read-only. A covered value has no refusal; a refusal holds no value.
internal readonly record struct Typo3ValueRead(string Canonical, string Refusal)
{
    /// <summary>
    /// A refusal marks the value uncovered; an empty read with neither value nor refusal still
    /// counts as covered.
    /// </summary>
    public bool IsCovered => Refusal is null;

    /// <summary>
    /// Empty is covered: the field is editable and holds nothing.
    /// </summary>
    public static Typo3ValueRead Empty => new(null, null);

    public static Typo3ValueRead Of(string canonical) => new(canonical, null);

    public static Typo3ValueRead Refused(string reason) => new(null, reason);
}
