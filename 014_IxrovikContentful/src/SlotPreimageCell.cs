using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// One slot cell a layout write altered, as recorded for its undo: the slot and the locale the
/// cell is keyed on, whether the cell existed and what it held before, the digest it was left
/// with, where its shown value came from, the entries it showed before and after, and the other
/// locales whose cells the shown value depended on before and after.
/// </summary>
internal sealed record SlotPreimageCell(
    string Field,
    bool Localized,
    bool HoldsOne,
    string Locale,
    bool BeforePresent,
    JsonNode? Before,
    string AfterDigest,
    FieldValueOrigin Origin,
    string? OriginLocale,
    IReadOnlyList<string>? Shown,
    IReadOnlyList<SlotPreimageDependency>? Dependencies,
    IReadOnlyList<SlotPreimageDependency>? AfterDependencies,
    IReadOnlyList<string>? AfterShown);
