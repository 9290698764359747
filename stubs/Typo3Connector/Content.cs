using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;

namespace Typo3Connector;

/// <summary>One record of the workspace: its place, its type, its field values and the change that last touched it.</summary>
public sealed class Record(string table, long uid, long pid, string type, int sorting, Dictionary<string, JsonNode?> fields)
{
    public string Table { get; } = table;
    public long Uid { get; } = uid;
    public long Pid { get; } = pid;
    public string Type { get; } = type;
    public int Sorting { get; } = sorting;
    public Dictionary<string, JsonNode?> Fields { get; } = fields;
    /// <summary>The change-log sequence of the last change to the record: its revision.</summary>
    public long Ord { get; set; } = 1;
    public string Version { get; set; } = CoordinateState.NoVersion;
}

/// <summary>A backend user the connector acts as.</summary>
public sealed record BackendUser(long Uid, string Name, string Email);

/// <summary>
/// The TYPO3 workspace the stand-in serves: a site root page with a sub page and a content element
/// on each, one backend editor in the opt-in group, the change log of every write, the outcomes of
/// the mutations taken and the change subscriptions.
/// </summary>
public sealed class Content
{
    public const long OptInGroup = 2;
    private const int Language = 0;

    private readonly string _installation;
    private readonly long _workspace;
    private readonly object _lock = new();
    private readonly List<Record> _records;
    private readonly List<ChangeEntry> _log = [];
    private readonly Dictionary<string, MutationAnswer> _mutations = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SubscriptionRequest> _subscriptions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _linkCodes = new(StringComparer.Ordinal);
    private readonly BackendUser _editor = new(3, "editor", "editor@example.test");
    private long _seq = 1;

    public Content(string installation, long workspace)
    {
        _installation = installation;
        _workspace = workspace;
        _records =
        [
            new("pages", 1, 0, "1", 256, new() { ["title"] = "Home", ["description"] = "The site's start page." }),
            new("pages", 2, 1, "1", 256, new() { ["title"] = "About us", ["description"] = "" }),
            new("tt_content", 10, 1, "text", 256, new() { ["header"] = "Welcome", ["bodytext"] = "Hello from TYPO3." }),
            new("tt_content", 11, 2, "text", 256, new() { ["header"] = "Our team", ["bodytext"] = "Who we are." }),
        ];
    }

    public long? OldestSeq { get { lock (_lock) return _log.Count == 0 ? null : _log[0].Seq; } }

    public long? HeadSeq { get { lock (_lock) return _seq; } }

    /// <summary>The one site, its one language, and the two tables the stand-in holds.</summary>
    public static ConnectorSchema Schema { get; } = new(
        [
            Table("pages", "Page", "doktype", "title", new SchemaRecordType("1", "Standard", ["title", "description"], [new SchemaTab("General", ["title", "description"])]),
                ("title", "input", "Page title"), ("description", "text", "Description")),
            Table("tt_content", "Content element", "CType", "header", new SchemaRecordType("text", "Text", ["header", "bodytext"], [new SchemaTab("General", ["header", "bodytext"])]),
                ("header", "input", "Header"), ("bodytext", "text", "Text")),
        ],
        [new SchemaSite("main", 1, "http://127.0.0.1/", [new SchemaLanguage(0, "English", "en-US", "/", true, "strict", [])])],
        [new SchemaStage(0, "Editing"), new SchemaStage(-10, "Ready to publish")],
        [],
        [],
        [],
        []);

    private static SchemaTable Table(string name, string label, string typeField, string labelField, SchemaRecordType type,
        params (string Name, string Type, string Label)[] fields) =>
        new(name, label, true, true, typeField, labelField, [type],
            fields.ToDictionary(field => field.Name,
                field => new SchemaField(field.Type, field.Label, FieldStorage.Value, false, "", false, false),
                StringComparer.Ordinal));

    /// <summary>The backend user a subject names, when it is one the connector may act as.</summary>
    public BackendUser? User(string? subject) =>
        subject == _editor.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture) ? _editor : null;

    /// <summary>The sign-in page's code for a link attempt.</summary>
    public string IssueLinkCode(string attempt)
    {
        var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _linkCodes[code] = attempt;
        return code;
    }

    /// <summary>Redeems a code once, for the attempt it was issued to.</summary>
    public BackendUser? Redeem(string code, string attempt) =>
        _linkCodes.TryRemove(code ?? "", out var issued) && issued == attempt ? _editor : null;

    /// <summary>One window of a page's children, pages first, then content elements, each by sorting.</summary>
    public TreeAnswer? Tree(long parent, int language, int offset, int limit)
    {
        lock (_lock)
        {
            if (language != Language || parent != 0 && Find("pages", parent) is null) return null;
            var children = _records.Where(record => record.Pid == parent)
                .OrderBy(record => record.Table == "pages" ? 0 : 1).ThenBy(record => record.Sorting).ThenBy(record => record.Uid)
                .ToList();
            var window = children.Skip(offset).Take(limit).Select(Coordinate).ToList();
            int? next = offset + limit < children.Count ? offset + limit : null;
            return new TreeAnswer(parent, language, window, next);
        }
    }

    /// <summary>The records asked for that exist in the asked language; the others are refused by name.</summary>
    public RecordsAnswer Records(IReadOnlyList<RecordRequest> requests)
    {
        lock (_lock)
        {
            var found = new List<CoordinateAnswer>();
            var refused = new List<RefusedRecord>();
            foreach (var request in requests)
            {
                if (request.Language == Language && Find(request.Table, request.Uid) is { } record)
                    found.Add(Coordinate(record));
                else
                    refused.Add(new RefusedRecord(request.Table, request.Uid, "item-not-found"));
            }
            return new RecordsAnswer(found, refused);
        }
    }

    /// <summary>
    /// Writes the fields of one record when the revision it expects is the record's current one, as one
    /// change under the mutation id; a mutation id seen before answers its first outcome again.
    /// </summary>
    public IResult Write(WriteRequest request, string mutation, long user)
    {
        lock (_lock)
        {
            if (_mutations.TryGetValue(mutation, out var done)) return Results.Json(done);
            if (Find(request.Table, request.Uid) is not { } record || request.Language != Language)
                return Refusals.Of(404, "item-not-found");
            var current = Token(record);
            if (request.Expect is not { Count: > 0 } expect || !expect.Contains(current, StringComparer.Ordinal))
                return Refusals.Of(409, "Changed", new { current });
            var table = Schema.Tables.First(candidate => candidate.Table == record.Table);
            foreach (var (field, _) in request.Fields ?? new Dictionary<string, JsonNode>())
                if (!table.Fields.ContainsKey(field))
                    return Refusals.Of(422, "field-read-only", null, field);
            foreach (var (field, value) in request.Fields ?? new Dictionary<string, JsonNode>())
                record.Fields[field] = value?.DeepClone();
            record.Version = "changed";
            record.Ord = Log(record, ChangeActions.Edited, mutation, user);
            var answer = new MutationAnswer(
                [new MutationRevision(record.Table, record.Uid, Language, Token(record), current)], [], [ChangeActions.Edited]);
            _mutations[mutation] = answer;
            return Results.Json(answer);
        }
    }

    /// <summary>What became of a mutation: committed with its receipt, or never taken.</summary>
    public IResult Outcome(string mutation)
    {
        lock (_lock)
            return Results.Json(_mutations.TryGetValue(mutation, out var answer)
                ? new { state = "committed", receipt = answer }
                : new { state = "not-committed", receipt = (MutationAnswer?)null });
    }

    /// <summary>The changes after the cursor, at most <paramref name="limit"/>, and the cursor to read on from.</summary>
    public IResult Changes(long cursor, int limit)
    {
        lock (_lock)
        {
            var page = _log.Where(entry => entry.Seq > cursor).Take(Math.Clamp(limit, 1, 1000)).ToList();
            return Results.Json(new { changes = page, cursor = page.Count > 0 ? page[^1].Seq : Math.Max(cursor, _seq) });
        }
    }

    public IResult Subscribe(string id, SubscriptionRequest request)
    {
        var created = _subscriptions.TryAdd(id, request);
        if (!created) _subscriptions[id] = request;
        return Results.Json(new SubscriptionAnswer(id, request.Url, created));
    }

    public IResult Unsubscribe(string id) =>
        _subscriptions.TryRemove(id, out _) ? Results.NoContent() : Refusals.Of(404, "subscription-not-found");

    private Record? Find(string table, long uid) =>
        _records.FirstOrDefault(record => record.Table == table && record.Uid == uid);

    private long Log(Record record, string action, string mutation, long user)
    {
        var seq = ++_seq;
        _log.Add(new ChangeEntry(seq, action, seq, seq, record.Table, record.Uid, action, ChangeEntry.ConnectorSource,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), string.IsNullOrEmpty(mutation) ? null : mutation, user));
        return seq;
    }

    private CoordinateAnswer Coordinate(Record record) => new(
        record.Table, record.Uid, Language,
        RecordGuid(record).ToString("D"),
        Token(record),
        new CoordinateState(0, record.Version),
        new CoordinateAccess(true, true, true, true, record.Table == "pages", record.Table == "pages"),
        record.Type,
        [Language],
        new CoordinateLocation(record.Pid, record.Table == "tt_content" ? 0 : null),
        record.Fields.ToDictionary(field => field.Key, field => JsonSerializer.SerializeToElement(field.Value), StringComparer.Ordinal),
        HasChildren: record.Table == "pages" ? _records.Any(child => child.Pid == record.Uid) : null);

    /// <summary>
    /// The record's revision token: scheme, address, language, revision, and the hashes of its own
    /// values, its type and its place.
    /// </summary>
    private string Token(Record record)
    {
        var own = Hash(record.Table + ":" + record.Uid + ":" + record.Ord + ":" + JsonSerializer.Serialize(record.Fields));
        var item = Hash(record.Table + ":" + record.Type);
        var location = Hash(record.Pid + ":" + record.Sorting + ":" + _workspace);
        return string.Join('.', RevisionTokens.Scheme, record.Table, record.Uid, Language, record.Ord, own, item, location, "", "", "");
    }

    /// <summary>
    /// The identity the connector states for a record: named over Ixrovik's record namespace from
    /// the installation, the workspace and the address, as the integration names it too.
    /// </summary>
    private Guid RecordGuid(Record record) => UUIDNext.Uuid.NewNameBased(RecordNamespace,
        "ixrovik-record:" + _installation + ":" + _workspace + ":" + record.Table + ":" + record.Uid);

    private static readonly Guid RecordNamespace = new("5d1f6a0e-7c3b-4e52-9a1d-3f0b8c6e2a47");

    private static string Hash(string text) => Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
