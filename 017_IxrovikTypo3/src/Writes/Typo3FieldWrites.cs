using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Codecs;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Writes;

/// <summary>
/// The write half of the field codec: a patch's canonical values as the values TYPO3 stores,
/// each beside the value it replaces. A field that cannot be written refuses the whole patch,
/// so a save writes all of its fields or none.
/// </summary>
internal static class Typo3FieldWrites
{
    /// <summary>
    /// The changes a patch makes to <paramref name="coordinate"/>, or the refusal of the first
    /// field that cannot be written. Item references are resolved to the records they name first,
    /// in one lookup.
    /// </summary>
    public static async Task<(IReadOnlyList<Typo3FieldChange>? Changes, MutationOutcome.Rejected? Rejected)> EncodeAsync(
        Typo3StoreReads reads, MountReader reader, CoordinateAnswer coordinate, FieldPatch patch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(coordinate);
        ArgumentNullException.ThrowIfNull(patch);
        var type = reads.Types.TypeOf(coordinate.Table, coordinate.Type);

        // Every id the patch names in this store is resolved before any field is encoded.
        var ids = new HashSet<Guid>();
        foreach (var name in patch.TouchedFields)
            if (patch.TryGetValue(name, out var canonical))
                foreach (var reference in ReferencesIn(canonical))
                    if (string.Equals(reference.Store, reads.StoreId, StringComparison.Ordinal)
                        && Guid.TryParseExact(reference.Target, "D", out var id))
                        ids.Add(id);
        var resolved = ids.Count == 0
            ? new Dictionary<Guid, RecordAddress>()
            : await reads.Identities.ResolveAsync(ids, cancellationToken).ConfigureAwait(false);
        RecordAddress? AddressOf(ContentReferenceValue reference) =>
            string.Equals(reference.Store, reads.StoreId, StringComparison.Ordinal)
            && Guid.TryParseExact(reference.Target, "D", out var id)
            && resolved.TryGetValue(id, out var address) ? address : null;

        var changes = new List<Typo3FieldChange>();
        foreach (var name in patch.TouchedFields)
        {
            var definition = type.Fields.FirstOrDefault(field => field.Name == name);
            if (definition is null)
                return (null, Refuse(MutationOutcome.RejectionKind.Validation, name,
                    "This TYPO3 item has no field of that name."));
            if (Typo3FieldProjection.IsHidden(coordinate, name))
                return (null, Refuse(MutationOutcome.RejectionKind.Authorization, name, Typo3FieldProjection.HiddenReason));
            var current = Typo3FieldProjection.FieldOf(coordinate, definition, reads);
            if (current.ReadOnlyReason is { } readOnly)
                return (null, Refuse(MutationOutcome.RejectionKind.Applicability, name, readOnly));
            patch.TryGetValue(name, out var value);
            var canonical = string.IsNullOrEmpty(value) ? null : value;
            if (canonical is not null && !CanonicalFieldValues.IsCanonical(definition.Kind, canonical))
                return (null, Refuse(MutationOutcome.RejectionKind.Validation, name,
                    $"This is not a {definition.Kind} value as Ixrovik writes it."));
            var (after, refusal) = Encode(definition, canonical, AddressOf);
            if (refusal is not null)
                return (null, Refuse(MutationOutcome.RejectionKind.Validation, name, refusal));
            if (ExecutableIn(definition, after) is { } executable)
                return (null, Refuse(MutationOutcome.RejectionKind.Validation, name,
                    $"The value holds {executable}, which Ixrovik never writes."));
            changes.Add(new Typo3FieldChange(name, definition.FieldId, WireOf(coordinate, definition), after,
                current.CanonicalValue, canonical));
        }
        return (changes, null);
    }

    /// <summary>
    /// What in a stored value a page would run, named for a sentence: script in rich text, or a
    /// javascript: link; null when the value holds nothing of the kind.
    /// </summary>
    public static string? ExecutableIn(Typo3FieldDefinition definition, JsonNode? value)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (value is not JsonValue text || !text.TryGetValue(out string? stored))
            return null;
        return definition.Kind switch
        {
            ContentFieldKind.RichText => Typo3RichText.ExecutableIn(stored),
            ContentFieldKind.Link when Typo3TypoLink.Decode(stored)?.Url is { } url
                && url.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) => "a javascript: link",
            _ => null,
        };
    }

    /// <summary>
    /// The value a field holds on <paramref name="coordinate"/>, in the shape a write sends it:
    /// a file field as its files, a relation as its relation lines, anything else as stored.
    /// </summary>
    public static JsonNode? WireOf(CoordinateAnswer coordinate, Typo3FieldDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(coordinate);
        ArgumentNullException.ThrowIfNull(definition);
        if (Typo3FieldKinds.IsFiles(definition.Schema))
        {
            var files = new JsonArray();
            foreach (var reference in Typo3FieldProjection.FilesOf(coordinate, definition.Name) ?? [])
            {
                var file = new JsonObject();
                foreach (var name in FileReferenceFields)
                    if (reference.Fields.TryGetValue(name, out var field))
                        file[name] = Node(field);
                files.Add(file);
            }
            return files;
        }
        if (string.Equals(definition.Schema.Kind, "relation", StringComparison.Ordinal))
            return new JsonArray([.. (coordinate.Relations?.GetValueOrDefault(definition.Name) ?? [])
                .Select(line => (JsonNode?)JsonValue.Create(line))]);
        return coordinate.Fields.TryGetValue(definition.Name, out var stored) ? Node(stored) : null;
    }

    /// <summary>A stored value as a node of its own; null for JSON null or no value.</summary>
    public static JsonNode? Node(JsonElement value) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonNode.Parse(value.GetRawText());

    /// <summary>The fields of a file reference a write carries: the file, and its alternative text.</summary>
    private static readonly string[] FileReferenceFields = ["uid_local", "alternative"];

    /// <summary>One canonical value as TYPO3 stores it, or why it cannot be.</summary>
    private static (JsonNode? Value, string? Refusal) Encode(
        Typo3FieldDefinition definition, string? canonical, Func<ContentReferenceValue, RecordAddress?> addressOf)
    {
        if (Typo3FieldKinds.IsFiles(definition.Schema))
            return Files(definition, canonical, addressOf);
        if (string.Equals(definition.Schema.Kind, "relation", StringComparison.Ordinal))
            return References(definition, canonical, addressOf, relation: true);
        switch (definition.Kind)
        {
            case ContentFieldKind.Text or ContentFieldKind.MultilineText:
                return (JsonValue.Create(canonical ?? ""), null);
            case ContentFieldKind.RichText:
                if (canonical is null)
                    return (JsonValue.Create(""), null);
                return Typo3RichText.Write(canonical, addressOf) is { } html
                    ? (JsonValue.Create(html), null)
                    : (null, "The text links to an item this TYPO3 site does not hold as a page or a file.");
            case ContentFieldKind.Boolean:
                return (JsonValue.Create(canonical is not null && CanonicalFieldValues.TryParseBoolean(canonical, out var flag) && flag ? 1 : 0), null);
            case ContentFieldKind.Integer:
                return (JsonValue.Create(canonical is not null && CanonicalFieldValues.TryParseInteger(canonical, out var whole) ? whole : 0L), null);
            case ContentFieldKind.Number:
                return (JsonValue.Create(canonical is not null && CanonicalFieldValues.TryParseNumber(canonical, out var number) ? number : 0m), null);
            case ContentFieldKind.Date or ContentFieldKind.DateTime:
                return (Moment(definition, canonical), null);
            case ContentFieldKind.Link:
                if (canonical is null)
                    return (JsonValue.Create(""), null);
                return CanonicalFieldValues.TryParseLink(canonical, out var link) && Typo3LinkField.Write(link!, addressOf) is { } typolink
                    ? (JsonValue.Create(typolink), null)
                    : (null, "TYPO3 links to a page, a file, a web address or a mail address; this link names none it holds.");
            case ContentFieldKind.Reference or ContentFieldKind.ReferenceList:
                return References(definition, canonical, addressOf, relation: false);
            default:
                return (null, "Ixrovik does not write this kind of TYPO3 field.");
        }
    }

    /// <summary>
    /// A date as TYPO3 keeps it: the database's own date text for a native date column, else
    /// seconds since the Unix epoch (0 for none).
    /// </summary>
    private static JsonNode? Moment(Typo3FieldDefinition definition, string? canonical)
    {
        var native = Typo3FieldKinds.Text(definition.Schema, "dbType");
        if (canonical is null || !CanonicalFieldValues.TryParseDateTime(canonical, out var moment, out _))
            return native is "date" or "datetime" ? null : JsonValue.Create(0L);
        if (native == "date")
            return JsonValue.Create(moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (native == "datetime")
            return JsonValue.Create(moment.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // The read side gives epoch values as UTC, so a value written back is taken as UTC.
        return JsonValue.Create(new DateTimeOffset(DateTime.SpecifyKind(moment, DateTimeKind.Utc)).ToUnixTimeSeconds());
    }

    /// <summary>
    /// Records as a reference field stores them: a relation as its <c>table:uid</c> lines, any
    /// other as TYPO3's list, the bare uid where the field allows one table, <c>table_uid</c> where
    /// it allows several.
    /// </summary>
    private static (JsonNode? Value, string? Refusal) References(
        Typo3FieldDefinition definition, string? canonical, Func<ContentReferenceValue, RecordAddress?> addressOf, bool relation)
    {
        var references = ReferencesIn(canonical).ToList();
        if (definition.Kind == ContentFieldKind.Reference && references.Count > 1)
            return (null, "This TYPO3 field takes one record.");
        var allowed = Typo3FieldKinds.TargetTables(definition.Schema) ?? [];
        var addresses = new List<RecordAddress>();
        foreach (var reference in references)
        {
            if (addressOf(reference) is not { } address || (!relation && !allowed.Contains(address.Table, StringComparer.Ordinal)))
                return (null, "This TYPO3 field does not take the record the value names.");
            addresses.Add(address);
        }
        if (relation)
            return (new JsonArray([.. addresses.Select(address => (JsonNode?)JsonValue.Create(address.ToString()))]), null);
        return (JsonValue.Create(string.Join(',', addresses.Select(address => allowed.Count == 1
            ? address.Uid.ToString(CultureInfo.InvariantCulture)
            : address.Table + "_" + address.Uid.ToString(CultureInfo.InvariantCulture)))), null);
    }

    /// <summary>Files as a file field takes them: one reference object per file, in order.</summary>
    private static (JsonNode? Value, string? Refusal) Files(
        Typo3FieldDefinition definition, string? canonical, Func<ContentReferenceValue, RecordAddress?> addressOf)
    {
        string? alternative = null;
        if (definition.Kind == ContentFieldKind.Image && canonical is not null
            && CanonicalFieldValues.TryParseImage(canonical, out var image))
            alternative = image!.Alt;
        var files = new JsonArray();
        foreach (var reference in ReferencesIn(canonical))
        {
            if (reference.Kind != ContentReferenceKind.Asset || addressOf(reference) is not { Table: "sys_file" } file)
                return (null, "This TYPO3 field takes files of this site's file storage.");
            var entry = new JsonObject { ["uid_local"] = file.Uid };
            if (alternative is not null)
                entry["alternative"] = alternative;
            files.Add(entry);
        }
        if (Typo3FieldKinds.MaxItems(definition.Schema) == 1 && files.Count > 1)
            return (null, "This TYPO3 field takes one file.");
        return (files, null);
    }

    /// <summary>The item references a canonical value names: a reference, a list of them, a link's or an image's.</summary>
    private static IEnumerable<ContentReferenceValue> ReferencesIn(string? canonical)
    {
        if (string.IsNullOrEmpty(canonical))
            return [];
        if (ContentReferenceValue.TryParse(canonical, out var single))
            return [single!];
        if (CanonicalFieldValues.TryParseReferenceList(canonical, out var list))
            return list;
        if (CanonicalFieldValues.TryParseImage(canonical, out var image) && image!.Asset is { } asset)
            return [asset];
        if (CanonicalFieldValues.TryParseLink(canonical, out var link) && link!.Reference is { } target)
            return [target];
        // Rich text names its items in its links.
        return System.Text.RegularExpressions.Regex.Matches(canonical, "ixrovik:(?:entry|asset)/[^\"'\\s<>]+")
            .Select(match => ContentReferenceValue.Parse(match.Value))
            .Where(reference => reference is not null)!;
    }

    private static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string field, string reason) =>
        new(kind, $"'{field}' cannot be saved: {reason} Nothing was saved.", [new FieldRejection(field, reason)]);
}
