using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Typo3.Writes;

/// <summary>
/// A version's typo3-composition payload.
/// It is deliberately typo3-specific: Ixrovik's shared payload vocabulary is left untouched.
/// One shape carries every composition mutation it undoes. Taking colposed content carries
/// <see cref="Elements"/>; moving a container carries the <see cref="Collection"/> it sits in and
/// the <see cref="Children"/> the move left behind; undoing a version's own change instead
/// names it by <see cref="Mutation"/> and carries the <see cref="Removed"/> placements that
/// change put in their place; moving an element back carries the <see cref="Moved"/> place.
/// </summary>
internal sealed record Typo3CompositionPayload(
    int Version,
    string Kind,
    string Undo,
    long Page,
    int Language,
    IReadOnlyList<long>? Elements = null,
    Typo3CompositionPayload.Owner? Collection = null,
    IReadOnlyList<long>? Children = null,
    string? Mutation = null,
    IReadOnlyList<Typo3CompositionPayload.Place>? Removed = null,
    Typo3CompositionPayload.Place? Moved = null)
{
    public const int CurrentVersion = 1;
    public const string CompositionKind = "typo3-composition";
    public const string TakeUndo = "take";
    public const string ReturnUndo = "return";

    public static Typo3CompositionPayload Taking(long page, int language, IReadOnlyList<long> elements) =>
        new(CurrentVersion, CompositionKind, TakeUndo, page, language, Elements: elements);

    public static Typo3CompositionPayload TakingChildren(long page, int language, Owner? collection, IReadOnlyList<long> children) =>
        new(CurrentVersion, CompositionKind, TakeUndo, page, language, Collection: collection, Children: children);

    public static Typo3CompositionPayload Returning(long page, int language, Guid mutation, IReadOnlyList<Place> removed) =>
        new(CurrentVersion, CompositionKind, ReturnUndo, page, language,
            Mutation: mutation.ToString("D"), Removed: removed);

    /// <summary>
    /// A third undo kind that TryRead accepts only when Moved is present.
    /// </summary>
    public const string MoveBackUndo = "move-back";

    /// <summary>Undoing a move puts one element back where it was, as its own version.</summary>
    public static Typo3CompositionPayload MovingBack(long page, int language, Place place) =>
        new(CurrentVersion, CompositionKind, MoveBackUndo, page, language, Moved: place);

    /// <summary>The element and field that own a collection of children.</summary>
    public sealed record Owner(long Element, string Field);

    /// <summary>
    /// Serialises with the connector's shared options so that TryRead, using the same options,
    /// reads back what was written.
    /// </summary>
    public string Format() =>
        System.Text.Json.JsonSerializer.Serialize(this, ConnectorClient.Json);

    /// <summary>
    /// Reads a payload, and answers null for anything that is not one. A peer's version,
    /// kind, mutation or removed set that this task does not recognise is not a payload it
    /// undoes, so the host diagnoses the version instead of guessing.
    /// </summary>
    public static Typo3CompositionPayload? TryRead(string? text)
    {
        // Blank text counts as "not a payload" rather than an error.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        Typo3CompositionPayload? payload;
        try
        {
            payload = System.Text.Json.JsonSerializer.Deserialize<Typo3CompositionPayload>(text, ConnectorClient.Json);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON answers null like any other unrecognised payload, so callers need
            // only one check.
            return null;
        }
        // Page uids must be positive and languages non-negative; a version or kind other than this
        // one is refused, not interpreted.
        if (payload is null
            || payload.Version != CurrentVersion
            || payload.Kind != CompositionKind
            || payload.Page <= 0
            || payload.Language < 0)
        {
            return null;
        }
        // Each undo kind must carry its own data: take needs elements, or a collection plus
        // children; return needs a hyphenated mutation Guid and at least one removed placement;
        // move-back needs the moved place. An unknown undo or empty lists yield null.
        return payload.Undo switch
        {
            TakeUndo when (payload.Elements is { Count: > 0 })
                || (payload.Collection is not null && payload.Children is { Count: > 0 }) => payload,
            ReturnUndo when Guid.TryParseExact(payload.Mutation, "D", out _)
                && (payload.Removed is { Count: > 0 }) => payload,
            MoveBackUndo when payload.Moved is not null => payload,
            _ => null,
        };
    }

    /// <summary>One colpos placement: the element's uid, the slot it sits in, its index there and its type.</summary>
    public sealed record Place(long Uid, string Slot, int Index, string? Type = null);
}
