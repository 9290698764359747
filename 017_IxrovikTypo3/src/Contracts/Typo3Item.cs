using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// The internal record a language-free TYPO3 address resolved into: one item with a coordinate per
/// answered language row.
/// </summary>
internal sealed class Typo3Item
{
    private readonly IReadOnlyDictionary<int, CoordinateAnswer> _coordinates;

    public Typo3Item(
        Guid id,
        RecordAddress address,
        Typo3ItemKind kind,
        IReadOnlyList<int> languages,
        IReadOnlyDictionary<int, CoordinateAnswer> coordinates)
    {
        Id = id;
        Address = address ?? throw new ArgumentNullException(nameof(address));
        Kind = kind;
        Languages = languages ?? throw new ArgumentNullException(nameof(languages));
        // Any and Pid call First over these values, so an item built with an empty map throws on
        // them unless a language-0 coordinate exists.
        _coordinates = coordinates ?? throw new ArgumentNullException(nameof(coordinates));
    }

    public Guid Id { get; }
    public RecordAddress Address { get; }
    public Typo3ItemKind Kind { get; }

    /// <summary>The language ids the coordinates speak for (-1 = "All languages").</summary>
    public IReadOnlyList<int> Languages { get; }

    /// <summary>True when the item is language-neutral (TYPO3's "All languages") - one item serves every locale.</summary>
    public bool AllLanguages => Languages.Contains(-1);

    /// <summary>Whether the item has a coordinate for the language (an All-languages item or a file has every language).</summary>
    public bool Has(int language) => AllLanguages || Kind == Typo3ItemKind.File || Languages.Contains(language);

    /// <summary>The coordinate for a language, or null when the item has none for it.</summary>
    public CoordinateAnswer? Coordinate(int language) => _coordinates.GetValueOrDefault(
        // A file's one row is kept under language 0, whatever language was asked about.
        Kind == Typo3ItemKind.File ? 0 : language);

    /// <summary>A file's facts, or null for a record.</summary>
    public FileFacts? File => Kind == Typo3ItemKind.File ? Coordinate(0)?.File : null;

    /// <summary>The default-language coordinate, else the one with the lowest language id.</summary>
    public CoordinateAnswer Any => Coordinate(0) ?? _coordinates.Values.OrderBy(c => c.Language).First();

    public IEnumerable<CoordinateAnswer> Coordinates => _coordinates.Values;

    /// <summary>
    /// A coordinate without a location gives pid 0.
    /// </summary>
    public long Pid => Any.Location?.Pid ?? 0;

    /// <summary>
    /// Whether the backend answered that the item has any child, or <c>null</c> if no coordinate
    /// gave an answer on that fact.
    /// </summary>
    public bool? HasChildren => Coordinates.Select(c => c.HasChildren).FirstOrDefault(said => said is not null);

    /// <summary>A copy carrying <paramref name="coordinate"/> (replacing any for its language) and its language set.</summary>
    public Typo3Item With(CoordinateAnswer coordinate)
    {
        // The coordinate may omit its hasChildren fact; fall back to another coordinate's.
        if (coordinate.HasChildren is null)
        {
            // The first coordinate that gave an answer wins; when none did, the new coordinate
            // keeps its null.
            var said = Coordinates.FirstOrDefault(c => c.HasChildren is not null);

            if (said is not null)
            {
                coordinate = coordinate with { HasChildren = said.HasChildren };
            }
        }

        // The copy is built from the current map with the new coordinate written last, so a second
        // coordinate for the same language replaces the earlier one rather than adding a
        // duplicate.
        var coordinates = new Dictionary<int, CoordinateAnswer>(_coordinates) { [coordinate.Language] = coordinate };
        // A coordinate that names no language set keeps the item's current set, so adding a row
        // never empties Languages.
        return new Typo3Item(Id, Address, Kind, coordinate.Languages ?? Languages, coordinates);
    }
}
