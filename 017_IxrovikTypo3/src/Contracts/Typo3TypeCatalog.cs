/*
 * Builds a lookup of the installation's record types from a schema, once, in the constructor. For
 * each table it keeps a table-wide field list, and for each declared record type it records that
 * type's editable fields with tabs, order and read-only reasons, indexed by key and by NativeId.
 * Find reads that index, and TypeOf falls back to an uncached, unknown type built from the
 * table-wide fields.
 */
using System.Text.Json;

namespace Ixrovik.Typo3.Contracts;

/// <summary>All record types of the installation, keyed, with their editable fields.</summary>
internal sealed class Typo3TypeCatalog
{
    private readonly Dictionary<string, Typo3TypeInfo> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Typo3TypeInfo> _byId = [];
    private readonly Dictionary<string, IReadOnlyList<Typo3FieldDefinition>> _tableFields = new(StringComparer.Ordinal);

    public Typo3TypeCatalog(Typo3Schema schema)
    {
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        foreach (var table in schema.Tables)
        {
            var fields = table.Fields ?? new Dictionary<string, Ixrovik.Typo3.Protocol.Answers.SchemaField>();
            // Every field except the type column, in ordinal name order. The index is taken before
            // unsupported fields are dropped, so orders can have gaps.
            _tableFields[table.Table] = fields.Keys
                .Where(name => name != table.TypeField)
                .Order(StringComparer.Ordinal)
                .Select((name, index) => Definition(table, name, fields[name], index, ("", 0), null))
                .Where(field => field is not null)
                .Cast<Typo3FieldDefinition>()
                .ToArray();

            // A table without a type column has exactly one type: the table.
            foreach (var recordType in table.Types ?? [])
            {
                // A table without a type column keys by table name alone, so a type "1" on "pages"
                // gives "pages" rather than "pages:1".
                var key = Typo3TypeInfo.KeyOf(table.Table, table.TypeField is null ? null : recordType.Type);
                // Which tab a field belongs to is type-specific. First grouping wins, in
                // schema order.
                var tabs = new Dictionary<string, (string Tab, int Order)>(StringComparer.Ordinal);
                foreach (var (tab, order) in (recordType.Tabs ?? []).Select((tab, order) => (tab, order)))
                {
                    foreach (var member in tab.Fields ?? [])
                    {
                        // TryAdd keeps the first tab a field appears in. The order is the tab's
                        // position in the type's list, and a null label becomes "".
                        tabs.TryAdd(member, (tab.Label ?? "", order));
                    }
                }

                var fieldsOfType = recordType.Fields ?? [];
                // Only names that exist on the table, excluding the type column, are kept, and
                // repeated names are kept once. A reason from the type's ReadOnly map is passed
                // down to take precedence.
                var editable = fieldsOfType
                    .Where(name => name != table.TypeField && fields.ContainsKey(name))
                    .Distinct(StringComparer.Ordinal)
                    .Select((name, index) => Definition(
                        table, name, Overridden(fields[name], recordType, name), index, tabs.GetValueOrDefault(name, ("", 0)),
                        recordType.ReadOnly is not null && recordType.ReadOnly.TryGetValue(name, out var reason) ? reason : null))
                    .Where(field => field is not null)
                    .Cast<Typo3FieldDefinition>()
                    .ToArray();
                // A blank label falls back to the key, and Type stays "" for untyped tables.
                var info = new Typo3TypeInfo(
                    key,
                    string.IsNullOrWhiteSpace(recordType.Label) ? key : recordType.Label,
                    table.Table,
                    table.TypeField is null ? "" : recordType.Type,
                    editable,
                    Known: true);
                // Duplicate keys or ids keep the first type registered.
                _byKey.TryAdd(key, info);
                _byId.TryAdd(info.NativeId, info);
            }
        }
    }

    public Typo3Schema Schema { get; }
    public IEnumerable<Typo3TypeInfo> All => _byKey.Values;

    /// <summary>
    /// A null key returns null instead of reaching the dictionary, which would throw.
    /// </summary>
    public Typo3TypeInfo? Find(string key) =>
        key is not null && _byKey.TryGetValue(key, out var info) ? info : null;

    public Typo3TypeInfo? Find(Guid id) => _byId.GetValueOrDefault(id);

    /// <summary>The cached type of a live record, or a transient one for a type the schema does not know.</summary>
    public Typo3TypeInfo TypeOf(string table, string? type)
    {
        // An unknown table, or one without a type column, ignores the given type when building the
        // key. A missing key yields a Known: false info with the table-wide fields that is not
        // cached.
        var key = Typo3TypeInfo.KeyOf(table, Schema.Table(table)?.TypeField is null ? null : type);
        return Find(key) ?? new Typo3TypeInfo(
            key, string.IsNullOrEmpty(type) ? table : type!, table, type ?? "",
            _tableFields.GetValueOrDefault(table) ?? [], Known: false);
    }

    // A record type's config overrides replace the field's own config entries, key by key.
    private static Ixrovik.Typo3.Protocol.Answers.SchemaField Overridden(
        Ixrovik.Typo3.Protocol.Answers.SchemaField field, Ixrovik.Typo3.Protocol.Answers.SchemaRecordType recordType, string name)
    {
        var raw = recordType.Config;
        if (raw is null || !raw.TryGetValue(name, out var entries) || entries.Count == 0)
        {
            return field;
        }

        // The result is a new dictionary, so the field's own config stays untouched. For example,
        // {a:1, b:2} overridden with {b:3} gives {a:1, b:3}.
        var config = new Dictionary<string, JsonElement>(field.Config ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal);
        foreach (var (key, value) in entries)
        {
            config[key] = value;
        }
        return field with { Config = config };
    }

    private Typo3FieldDefinition? Definition(
        Ixrovik.Typo3.Protocol.Answers.SchemaTable table, string name, Ixrovik.Typo3.Protocol.Answers.SchemaField field, int order,
        (string Tab, int Order) tab, string? typeReason)
    {
        // Fields for which Typo3FieldKinds.Of gives no kind are skipped by returning null.
        if (Typo3FieldKinds.Of(field, Schema) is not var (kind, declaredReason))
        {
            return null;
        }

        // Reason precedence is the type's ReadOnly name first, then the field's own nonempty
        // ReadOnly name, then the reason that comes with the kind.
        var reason = typeReason is null
            ? field.ReadOnly is { Length: > 0 } named ? Typo3FieldKinds.ReasonOfName(named) : declaredReason
            : Typo3FieldKinds.ReasonOfName(typeReason);
        return new Typo3FieldDefinition(name, table.Table, field, kind, reason, Typo3ItemIds.Field(table.Table, name), order, tab.Tab, tab.Order);
    }
}

internal sealed record Typo3TypeInfo(string Key, string Name, string Table, string Type, IReadOnlyList<Typo3FieldDefinition> Fields, bool Known = true)
{
    /// <summary>
    /// Computed from the key on every read.
    /// </summary>
    public Guid NativeId => Typo3ItemIds.Type(Key);
    public static string KeyOf(string table, string? type) => string.IsNullOrEmpty(type) ? table : table + ":" + type;
}
