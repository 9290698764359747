using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// What a structure write leaves in the change record. <c>entity</c> is the plan's audit trail;
/// the WireMock e2e suites assert against the same strings.
///
/// <para>
/// <c>structure.put</c> is an upsert (Magnolia's HTTP-PUT §6.4): the same verb creates a page,
/// relocates it, or overwrites its content. And at a fixed <c>parent+name</c> the target's own uuid
/// is unknown until it runs, so its undo cannot name an entity with data that does not exist yet.
/// The run's <c>parameters</c> column is fixed ("Nothing to do — it surfaces as preview
/// metadata"). So the whole undo rides in <c>entity.display</c> (428 chars observed — room under 512):
/// <c>{"Version":1,"Kind":"magnolia-structure","Undo":"move","Move":{…}}</c>.
/// <c>Kind</c> is how it recognises its own after a <see cref="ObdedorMagnoliaConnector.StructureSnapshot"/>
/// it did not take (§9.2). It carries the minimum to reverse the write: the parent path, the name, and the
/// position the node held — not a whole node export, which is arbitrarily large.
/// </para>
///
/// <para>
/// 1222's flat <c>{Kind,Undo,Workspace,Uuid}</c> could not reverse a move or a delete: its comment
/// said "a delete … not in metadata", and <c>display</c> — the only reachable surface — comes back
/// empty from Magnolia's pages API. A strict reader (<see cref="TryRead"/>) makes the difference explicit.
/// </para>
///
/// </summary>
internal sealed record MagnoliaStructurePayload(
    int Version,
    string Kind,
    string Workspace,
    string Uuid,
    string Undo,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    MagnoliaStructurePayload.MoveBack? Move,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    MagnoliaStructurePayload.Removed? Restore,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    MagnoliaStructurePayload.Copied? Copy = null
) {
    /// <summary>
    /// Changing this makes TryRead refuse every payload already stored with the old value. The
    /// refused rows fall back to the diff reader instead of being reversed.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// This is compared exactly and is case-sensitive, so text written under any other kind is
    /// never taken as a structure payload.
    /// </summary>
    public const string StructureKind = "magnolia-structure";

    /// <summary>
    /// These strings are stored inside the Undo field and matched exactly in TryRead. Renaming one
    /// leaves rows already written with the old value unreadable.
    /// </summary>
    public const string MoveUndo = "move";
    public const string RestoreUndo = "restore";
    public const string DeleteUndo = "delete";

    // What remains of a subtree a *copy* wrote. `move` / `delete` are documented for the endpoint;
    // these two are no endpoint's — the inverse of a copy is a delete of what the copy created.
    public const string UncopyUndo = "uncopy";
    /// <summary>
    /// This value, "copy", is an Undo value and is separate from the Copy property. It shares the
    /// Copied record with uncopy, and both are accepted only when Copy is present.
    /// </summary>
    public const string CopyAgainUndo = "copy";

    /// <summary>structure.put over an existing node, or a move: the place the node held before it was touched.</summary>
    public static MagnoliaStructurePayload MovingBack(string workspace, string uuid, MoveBack back)
        => new(CurrentVersion, StructureKind, workspace, uuid, MoveUndo, back, null);

    /// <summary>One removal off a subtree — structure.put's delete (§6.4), or any subtree removal.</summary>
    public static MagnoliaStructurePayload Restoring(string workspace, string uuid, Removed removed)
        => new(CurrentVersion, StructureKind, workspace, uuid, RestoreUndo, null, removed);

    /// <summary>A single uuid with nothing to hold: deleting a version range's content.</summary>
    public static MagnoliaStructurePayload Deleting(string workspace, string uuid)
        => new(CurrentVersion, StructureKind, workspace, uuid, DeleteUndo, null, null);

    /// <summary>
    /// A subtree a <i>copy</i> wrote at <paramref name="copy"/>.{Parent,Name} — the inverse of
    /// <c>nodes.copy</c> is a delete of what the copy created (detailed.md §8.1): every uuid, with the
    /// <i>copy's</i> row id beside it. <c>none</c> — a container the copy did not create is never among them.
    /// </summary>
    public static MagnoliaStructurePayload Uncopying(string workspace, string uuid, Copied copy)
        => new(CurrentVersion, StructureKind, workspace, uuid, UncopyUndo, null, null, copy);

    /// <summary>
    /// `nodes.restore` of a version family holds *several* bytes (detailed.md §8.1/§11.4): the main version
    /// (the uuid) and its `{uuid}-br{n}` branches, each with its own copy. One payload cannot hold them
    /// without inventing names, so the caller writes one metadata *row* per uuid and this names their
    /// inverse as a copy — `delete` is the inverse of a copy (§8.1), and the preview cannot share its one
    /// diff row across them. <c>nodes.restore</c> has no confirmed inverse; a copy does.
    /// </summary>
    public static MagnoliaStructurePayload CopyingAgain(string workspace, string uuid, Copied copy)
        => new(CurrentVersion, StructureKind, workspace, uuid, CopyAgainUndo, null, null, copy);

    /// <summary>
    /// Move, Restore and Copy are left out of the output when they are null. A move payload
    /// therefore carries only its Move object, which keeps the text short.
    /// </summary>
    public string Format() => JsonSerializer.Serialize(this, ConnectorClient.Json);

    /// <summary>
    /// Parses a snapshot — or <c>null</c> for anything else: a plain diff string (the pre-structure
    /// shape, still what <c>structure.get</c> reads back), a snapshot from a newer build, or noise.
    /// Deliberately strict about the fields it does hold: the connector invents none, so a value it
    /// cannot reproduce — an undo that is not one it knows, a uuid that is not a uuid — is a row it
    /// cannot reverse. Refusing it here is what lets the caller fall to the diff reader instead of
    /// quietly building a request Magnolia would refuse later, far from the write that broke.
    /// </summary>
    public static MagnoliaStructurePayload? TryRead(string? text)
    {
        // Null, empty and whitespace-only text are refused before the parser is called, so they
        // never reach the exception path.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            var p = JsonSerializer.Deserialize<MagnoliaStructurePayload>(text, ConnectorClient.Json);
            // Only version 1 with this exact kind string is accepted, so a newer version, another
            // kind or a plain diff string all come back as null instead of a half-read payload.
            // The uuid has to be in the hyphenated 36-character "D" form, for example
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301, so a braced or bare 32-digit form is refused
            // too.
            if (p is null || p.Version != CurrentVersion || p.Kind != StructureKind
                || !Guid.TryParseExact(p.Uuid, "D", out _))
            {
                return null;
            }

            // Each undo kind is accepted only with the record it needs: move needs Move, restore
            // needs Restore, and uncopy or copy need Copy. Delete needs none of them, so it passes
            // on the uuid alone. An unknown undo, or a known one without its record, falls to
            // null.
            return p.Undo switch
            {
                MoveUndo when p.Move is not null => p,
                RestoreUndo when p.Restore is not null => p,
                DeleteUndo => p,
                UncopyUndo or CopyAgainUndo when p.Copy is not null => p,
                _ => null,
            };
        }
        catch (JsonException)
        {
            // Malformed or truncated JSON is reported the same way as a payload that is
            // well-formed but unknown. Either way the caller gets null and no exception escapes.
            return null;
        }
    }

    /// <summary>Where a node was before the write moved it: its workspace parent and sibling order.</summary>
    public sealed record MoveBack(
        /// <summary>The container the node was in, as a path; <see cref="Copied"/> names its parent by uuid.</summary>
        string? Parent,

        string? Name,

        int? Position,

        /// <summary><c>nodes.move</c>'s reverse gap token (detailed.md §9.1): the part before the first
        /// <c>::</c> of the move's 1xx row — which is the parent that move *ran under*, given verbatim,
        /// because nobody has captured it as a uuid. Insertion <c><sub>n</sub></c> makes a move's row id
        /// unique, and <c>insertGap.move(TARGET={PARENT})</c> restores it. The informational
        /// <c>::undo</c> a reverse writes signs its token with "ignored", so parsing its infix proves nothing.</summary>
        string? ParentToken
    );

    /// <summary>
    /// Every node a <c>structure put</c> removed from the tree it replaced. Magnolia refuses a root
    /// delete (exception #3) and a page with languages still attached (exception #4), so resetting the
    /// subtree from an export is not symmetric — it can only *create* uuids, while a put re-PUTs an
    /// export <i>over its own uuid</i>. The ordered row list is the inverse.
    /// </summary>
    public sealed record Removed(string Parent, int Position, string Data);

    /// <summary>
    /// What remains of a subtree a <i>copy</i> wrote — the inverse of <c>nodes.copy</c> is a delete
    /// (detailed.md §8.1): the <c>0xx</c> set <see cref="SQueryMetadataRewriter.ProvenanceFilter"/>
    /// returns, because the token's 1xx demote rows touch nodes the copy never created.
    /// </summary>
    public sealed record Copied(
        /// <summary>The source the copy read — what makes its metadata reachable (structure.get §6.3.1b).</summary>
        Guid Source,

        Guid Parent,
        string? Name,
        int? Position,

        /// <summary>
        /// The 1xx event <i>beside</i> the 0xx set: having copied — rather than moved — the source also
        /// logged <c>nodes.remove</c>, and <i>no</i> entry of the set names it. Without this the in-session
        /// tracker still said <c>source is live → nodes.remove</c> after a copy, the hint survived; and 1222's
        /// preview advertised <c>nodes.remove</c> as the source write it was <i>reversing</i>.
        /// </summary>
        bool Descendants
    );
}
