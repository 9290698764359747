using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// The answer to <c>coordinate.read</c> or
/// <c>coordinate.get-request-token</c>.
/// </summary>
/// <param name="ReadOnly">
/// Why the coordinate cannot be edited. A present value overrides the
/// access mode for an open that lands here. <see langword="null"/> means
/// open to editing.
/// </param>
/// <param name="Composition">
/// For a content-containing page — the answer IS the composition. Carries
/// no block bodies: an attach resolves from these same facts.
/// </param>
/// <param name="HasChildren">
/// A parent-coordinate answer: whether this node has children, as a live
/// fact. <see langword="null"/> when not asked, or when the record is
/// absent in the queried language.
/// </param>
/// <param name="File">
/// For a file — the facts an attach checks (mime, category allowance,
/// storage), read once.
/// </param>
public sealed record CoordinateAnswer(
    string Table,
    long Uid,
    int Language,
    string Guid,
    string Token,
    CoordinateState State,
    CoordinateAccess Access,
    string Type,
    IReadOnlyList<int> Languages,
    CoordinateLocation Location,
    IReadOnlyDictionary<string, JsonElement> Fields,
    IReadOnlyDictionary<string, string>? ReadOnlyFields = null,
    IReadOnlyDictionary<string, JsonElement>? Shared = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? Relations = null,
    IReadOnlyDictionary<string, IReadOnlyList<FileReference>>? Files = null,
    IReadOnlyDictionary<string, IReadOnlyList<OwnedRecord>>? Owned = null,
    CoordinateReadOnly? ReadOnly = null,
    CoordinateComposition? Composition = null,
    bool? HasChildren = null,
    FileFacts? File = null,
    FileUsage? Usage = null);
