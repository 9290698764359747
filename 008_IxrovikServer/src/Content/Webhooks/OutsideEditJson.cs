using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// How many rows were pruned from each outside-edit ledger.
/// </summary>
internal sealed record OutsideEditPruned(
    int InboxRows,
    int JournalRows,
    int ObservedVersions,
    int Bursts,
    int OutboxRows)
{
    /// <summary>Gathering hit its limit for a ledger, so the window is partial.</summary>
    public bool Full =>
        Math.Max(Math.Max(InboxRows, JournalRows), Math.Max(Bursts, OutboxRows)) >= 5000;
}

/// <summary>Names the outside-edit outbox's recorded outcomes, and decodes burst ones.</summary>
/// <remarks>
/// <para>
/// A burst outcome carries its burst's identity after a colon, so outbox rows
/// and burst fragments correlate with no join and no index. Every other value
/// is a bare label, so reading what an old value meant needs no translation
/// and the column does not become a foreign-keyed one.
/// </para>
/// </remarks>
internal static class OutsideOutcomes
{
    /// <summary>The authoritative system recorded this version.</summary>
    public const string Local = "local";
    /// <summary>Somebody wrote on top of the recorded head; the capture reads that this way.</summary>
    public const string Stale = "stale";
    /// <summary>The authority recorded no version, so there was nothing to record against.</summary>
    public const string Unversioned = "unversioned";
    /// <summary>A configuration transition (mount, unmount, recovery) separates the versions.</summary>
    public const string NotMounted = "not-mounted";

    /// <summary>Prefix of an ignored row's outcome.</summary>
    public const string Ignored = "ignored:";

    /// <summary>Prefix of every burst's outcome.</summary>
    public const string BurstPrefix = "burst:";

    /// <summary>Outcome for every journalled row of this burst.</summary>
    public static string Burst(Guid burstId) => BurstPrefix + burstId.ToString("N");

    /// <summary>The burst an outcome belongs to, or <c>null</c> for any other outcome.</summary>
    public static Guid? BurstOf(string? outcome)
    {
        // The prefix test is ordinal and case-sensitive, which matches how Burst writes it.
        if (outcome is null || !outcome.StartsWith(BurstPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Anything after the prefix that is not a 32-digit hex GUID yields null, so a malformed
        // burst outcome reads like a non-burst one.
        return Guid.TryParseExact(outcome[BurstPrefix.Length..], "N", out Guid burstId) ? burstId : null;
    }
}

/// <summary>
/// Serializes the outside-edit rows' JSON columns: deltas, actors, edits and record results.
/// Enums are written by name.
/// </summary>
internal static class OutsideEditJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; null members are left out on
    /// write and come back as null on read.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Deltas are written through the private DeltaRow shape, so stored JSON keeps only locale,
    /// field id, before and after, whatever else LocalWriteDelta carries.
    /// </summary>
    public static string Deltas(IReadOnlyList<LocalWriteDelta> deltas) =>
        JsonSerializer.Serialize(deltas.Select(static delta =>
            new DeltaRow(delta.Locale, delta.FieldId, delta.Before, delta.After)), Options);

    public static IReadOnlyList<LocalWriteDelta> ReadDeltas(string? json)
    {
        // A null, empty or whitespace column reads as no deltas, never as a parse error; malformed
        // non-blank JSON still throws.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<LocalWriteDelta>();
        }

        // A stored literal null also comes back as an empty list.
        return JsonSerializer.Deserialize<List<DeltaRow>>(json, Options)?
            .Select(static row => new LocalWriteDelta(row.Locale, row.FieldId, row.Before, row.After))
            .ToList()
            ?? new List<LocalWriteDelta>();
    }

    public static string Actors(IReadOnlyList<string> actors) => JsonSerializer.Serialize(actors, Options);

    /// <summary>
    /// Same rule as ReadDeltas: blank or null JSON means no actors.
    /// </summary>
    public static IReadOnlyList<string> ReadActors(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new List<string>() : JsonSerializer.Deserialize<List<string>>(json, Options) ?? new List<string>();

    public static string Edit(OutsideEdit edit) => JsonSerializer.Serialize(edit, Options);

    /// <summary>
    /// Unlike the list readers, an edit column must hold an object, so a literal null is an error
    /// here.
    /// </summary>
    public static OutsideEdit ReadEdit(string json) =>
        JsonSerializer.Deserialize<OutsideEdit>(json, Options) ?? throw new InvalidOperationException("An empty outbox row.");

    public static string Result(OutsideEditRecordResult result) => JsonSerializer.Serialize(result, Options);

    private sealed record DeltaRow(string Locale, string FieldId, string? Before, string? After);
}

/// <summary>One version of one item in document order, with what became of its predecessor's deltas.</summary>
/// <param name="Revision">The version itself.</param>
/// <param name="Step">Local, outside, neutral, or a gap.</param>
/// <param name="Deltas">What stepped the state here; empty when <paramref name="Step"/> says why not.</param>
/// <param name="GapReason">Why no delta could be read for this version, when it could not.</param>
internal sealed record ChainVersion(
    RevisionIdentity Revision,
    ChainStep Step,
    IReadOnlyList<LocalWriteDelta> Deltas,
    string? GapReason = null)
{
    /// <summary>
    /// Outside and neutral steps carry no deltas, because no local write describes what moved the
    /// state.
    /// </summary>
    public static ChainVersion Outside(RevisionIdentity revision) =>
        new(revision, ChainStep.Outside, Array.Empty<LocalWriteDelta>());

    public static ChainVersion Neutral(RevisionIdentity revision) =>
        new(revision, ChainStep.Neutral, Array.Empty<LocalWriteDelta>());

    public static ChainVersion Local(RevisionIdentity revision, IReadOnlyList<LocalWriteDelta> deltas) =>
        new(revision, ChainStep.Local, deltas);

    /// <summary>
    /// A gap carries its reason and no deltas, so consumers can tell an unreadable version from one
    /// that changed nothing.
    /// </summary>
    public static ChainVersion Gap(RevisionIdentity revision, string reason) =>
        new(revision, ChainStep.Gap, Array.Empty<LocalWriteDelta>(), reason);
}

/// <summary>
/// The named fields a burst changed, or a reason why they were withheld.
/// </summary>
internal sealed record OutsideReconstruction(
    IReadOnlyList<OutsideFieldChange> Changes,
    string? WithheldReason)
{
    /// <summary>
    /// A withheld reconstruction always has an empty change list, so an empty list alone does not
    /// mean nothing changed.
    /// </summary>
    public bool ValuesKnown => WithheldReason is null;

    public static OutsideReconstruction Withheld(string reason) => new(Array.Empty<OutsideFieldChange>(), reason);
}
