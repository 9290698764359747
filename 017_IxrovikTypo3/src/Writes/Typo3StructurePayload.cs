using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Writes;

/// <summary>
/// What a structural edit saves beside a <c>WriteUndo</c> so the inverse does not have to
/// reconstruct it: restoring needs the soft-delete <em>mutation</em>, uncopying needs the
/// <em>source</em> of the copy, copying again needs to know the record is inside such a copy.
/// <para>
/// The <see cref="Version"/>/<see cref="Kind"/> guard is what lets <see cref="TryRead"/>
/// recognise an inverse that arrives as raw text.
/// </para>
/// </summary>
internal sealed record Typo3StructurePayload(int Version, string Kind, string Undo, string Table, long Uid,
    string? Mutation = null, string? ParentToken = null, long? Parent = null, long? After = null,
    string? Name = null, int? Language = null, Typo3StructurePayload.Copied? Copy = null)
{
    public const int CurrentVersion = 1;

    public const string StructureKind = "typo3-structure";

    public const string RestoreUndo = "restore";

    public const string DeleteUndo = "delete";

    public const string UncopyUndo = "uncopy";

    public const string CopyAgainUndo = "copy-again";

    public const string MoveBackUndo = "move-back";

    public static Typo3StructurePayload Restoring(RecordAddress record, Guid mutation, string parentToken) => new(
        CurrentVersion, StructureKind, RestoreUndo, record.Table, record.Uid,
        Mutation: mutation.ToString("D"), ParentToken: parentToken);

    public static Typo3StructurePayload Deleting(RecordAddress record) =>
        new(CurrentVersion, StructureKind, DeleteUndo, record.Table, record.Uid);

    public static Typo3StructurePayload Uncopying(RecordAddress record, Copied copy) =>
        new(CurrentVersion, StructureKind, UncopyUndo, record.Table, record.Uid, Copy: copy);

    public static Typo3StructurePayload CopyingAgain(RecordAddress record, Copied copy) =>
        new(CurrentVersion, StructureKind, CopyAgainUndo, record.Table, record.Uid, Copy: copy);

    /// <summary>
    /// Where, exactly, a record stood before it moved — <paramref name="parent"/> and
    /// <paramref name="after"/> describe <em>its</em> destination, so that the inverse of a move
    /// is another move.
    /// </summary>
    public static Typo3StructurePayload MovingBack(RecordAddress record, long parent, long? after,
        string parentToken, string? name = null, int? language = null) =>
        new(CurrentVersion, StructureKind, MoveBackUndo, record.Table, record.Uid,
            ParentToken: parentToken, Parent: parent, After: after, Name: name, Language: language);

    /// <summary>
    /// Rebuilt from Table and Uid on every read; it is not stored in the JSON.
    /// </summary>
    public RecordAddress Record => RecordAddress.Of(Table, Uid);

    public string Format() => JsonSerializer.Serialize(this, ConnectorClient.Json);

    /// <summary>The header on an <em>inverse's</em> body, or <see langword="null"/> for anything else.</summary>
    public static Typo3StructurePayload? TryRead(string? text)
    {
        // Empty or whitespace-only text can never hold a payload, so it is rejected before
        // parsing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // The deserializer and Format share ConnectorClient.Json, so text written by Format
            // reads back under the same naming and converter rules.
            var payload = JsonSerializer.Deserialize<Typo3StructurePayload>(text, ConnectorClient.Json);
            // Version and Kind are compared before anything else, so JSON of another shape that
            // happens to deserialize is treated as "not a structure payload" rather than as a
            // broken one.
            if (payload is null || payload.Version != CurrentVersion || payload.Kind != StructureKind
                || !RecordAddress.IsTable(payload.Table) || !RecordAddress.IsUid(payload.Uid))
            {
                return null;
            }

            // Each undo kind is accepted only with the field its inverse needs: a "D"-format
            // mutation Guid for restore, a Copy for uncopy and copy-again, and a positive Parent
            // or a non-empty Name for move-back. Any other undo value yields null.
            return payload.Undo switch
            {
                RestoreUndo when Guid.TryParseExact(payload.Mutation, "D", out _) => payload,
                DeleteUndo => payload,
                UncopyUndo or CopyAgainUndo when payload.Copy is not null => payload,
                MoveBackUndo when payload.Parent is > 0 || payload.Name is { Length: > 0 } => payload,
                _ => null
            };
        }
        catch (JsonException)
        {
            // Malformed JSON counts as foreign text, so callers test only for null and never
            // catch.
            return null;
        }
    }

    /// <summary>
    /// The copy a record belongs to: its source, the parent it was copied under, its name and
    /// its position.
    /// </summary>
    public sealed record Copied(Guid Source, Guid Parent, string Name, int? Position);
}
