using System.Net.Http.Headers;
using System.Text.Json;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Http;

/// <summary>
/// The outcome one Umbraco CALL rode: the status, the content type, the body and the
/// response headers. Internal: the endpoint contracts above the channel speak in their
/// own records, never HTTP.
/// </summary>
internal sealed record UmbracoRelayAnswer(
    int Status,
    string? ContentType,
    byte[] Body,
    IReadOnlyDictionary<string, string> Headers)
{
    /// <summary>One response header by name; null when absent.</summary>
    public string? Header(string name) =>
        Headers.TryGetValue(name, out var value) ? value : null;
}

/// <summary>
/// The Management API's answer to a write CALL, above the channel's triage: the
/// notification header is returned raw for its owners to interpret, while the Ixrovik
/// revision header is parsed. A malformed committed header is STATED
/// (<see cref="RevisionHeaderMalformed"/>) and the answer still rides through whatever
/// the status says.
/// </summary>
public sealed record UmbracoWriteAck(
    int Status,
    IReadOnlyDictionary<Guid, string> RevisionIds,
    string? Notifications,
    bool RevisionHeaderMalformed = false,
    Guid? CreatedId = null,
    IReadOnlyDictionary<Guid, long>? RevisionBases = null)
{
    /// <summary>
    /// The revisions as integer ordinals: the Ixrovik revision header carries
    /// <c>Ixrovik.Umbraco.Protocol.IxrovikRevisionIds</c>'s opaque token; a token that
    /// does not read as an ordinal counts as zero.
    /// </summary>
    public IReadOnlyDictionary<Guid, long> Revisions { get; } =
        RevisionIds.ToDictionary(kv => kv.Key, kv =>
            IxrovikRevisionIds.TryRead(kv.Value, out var ordinal, out _) ? ordinal : 0L);

    /// <summary>The integer ordinal the Ixrovik revision header named for an entity.</summary>
    public long? RevisionOf(Guid entityKey) =>
        Revisions.TryGetValue(entityKey, out var rev) ? rev : null;

    /// <summary>
    /// The principal's recorded BASE for an entity, as integer ordinals, from the Ixrovik
    /// revision-base header. Null where the relay recorded none for the entity (or the
    /// base header was malformed): the handler then reads an absence, not a zero.
    /// </summary>
    public long? BaseOf(Guid entityKey) =>
        RevisionBases is not null && RevisionBases.TryGetValue(entityKey, out var b) ? b : null;

    /// <summary>The opaque token the Ixrovik revision header named for an entity.</summary>
    public string? RevisionIdOf(Guid entityKey) =>
        RevisionIds.TryGetValue(entityKey, out var rev) ? rev : null;

    /// <summary>
    /// Builds the acknowledgement from a raw answer without throwing on bad revision headers; the
    /// status rides through as received, whatever the headers hold.
    /// </summary>
    internal static UmbracoWriteAck From(UmbracoAnswer answer)
    {
        // A malformed committed revision header sets RevisionHeaderMalformed instead of failing
        // the call; the out dictionary is still passed to the record as returned.
        var valid = IxrovikRevisionHeaders.TryParseCommitted(
            answer.Header("Ixrovik-Revision"), out var revisions);
        // The base header is optional: when it is missing or does not parse, the bases stay null,
        // so BaseOf answers null (an absence) rather than a zero the handler could mistake for a
        // real base.
        var bases = IxrovikRevisionHeaders.TryParse(
            answer.Header("Ixrovik-Revision-Base"), out var recorded)
            ? recorded
            : null;

        // Notifications pass through unparsed; their owners interpret them.
        return new UmbracoWriteAck(
            (int)answer.Status,
            revisions,
            answer.Header("umb-notifications"),
            RevisionHeaderMalformed: !valid,
            CreatedId: answer.CreatedId,
            RevisionBases: bases);
    }
}
