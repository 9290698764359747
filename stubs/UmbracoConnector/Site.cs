/*
 * Holds a site's languages, data types, document types and document tree in memory, built from a
 * seed object whose documents all start as published at revision 1, a day in the past. Find,
 * ChildrenOf, AncestorsOf and Patch share one lock. Patch works on a deep copy of the document's
 * body and swaps it in only after every operation has applied, so a failing operation leaves the
 * document as it was. On success the revision goes up by one and every variant gets the same
 * update time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Protocol;

namespace UmbracoConnector;

/// <summary>
/// The site's content held in memory: languages, data types, document types and a document tree
/// seeded from content.json. Every document carries its revision, bumped by each applied patch.
/// </summary>
internal sealed class Site
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Document> _documents = new();

    public Site(JsonObject seed)
    {
        Languages = seed["languages"]!.AsArray();
        DataTypes = seed["dataTypes"]!.AsArray().Select(node => node!.AsObject()).ToDictionary(node => Guid.Parse((string)node["id"]!));
        DocumentTypes = seed["documentTypes"]!.AsArray().Select(node => node!.AsObject()).ToDictionary(node => Guid.Parse((string)node["id"]!));
        var created = DateTimeOffset.UtcNow.AddDays(-1);
        var order = 0;
        foreach (var node in seed["documents"]!.AsArray())
        {
            var type = Guid.Parse((string)node!["documentType"]!);
            var values = new JsonArray();
            foreach (var (alias, value) in node["values"]!.AsObject())
                values.Add(new JsonObject { ["alias"] = alias, ["culture"] = null, ["segment"] = null, ["editorAlias"] = EditorAliasOf(type, alias), ["value"] = value?.DeepClone() });
            var variants = new JsonArray(new JsonObject
            {
                ["culture"] = null, ["segment"] = null, ["name"] = (string)node["name"]!, ["state"] = "Published",
                ["createDate"] = created, ["updateDate"] = created, ["publishDate"] = created,
            });
            var id = Guid.Parse((string)node["id"]!);
            _documents[id] = new Document(id, node["parent"] is { } parent ? Guid.Parse((string)parent!) : null, type, order++, created)
            {
                Body = new JsonObject { ["values"] = values, ["variants"] = variants },
                Revision = 1,
                Updated = created,
            };
        }
    }

    public JsonArray Languages { get; }

    public IReadOnlyDictionary<Guid, JsonObject> DataTypes { get; }

    public IReadOnlyDictionary<Guid, JsonObject> DocumentTypes { get; }

    public Document? Find(Guid id)
    {
        lock (_gate) return _documents.GetValueOrDefault(id);
    }

    public IReadOnlyList<Document> ChildrenOf(Guid? parent)
    {
        lock (_gate) return _documents.Values.Where(document => document.Parent == parent).OrderBy(document => document.Sort).ToList();
    }

    /// <summary>The document's ancestors, the root first.</summary>
    public IReadOnlyList<Document> AncestorsOf(Document document)
    {
        var chain = new List<Document>();
        lock (_gate)
        {
            for (var parent = document.Parent; parent is { } id && _documents.TryGetValue(id, out var found); parent = found.Parent)
                chain.Insert(0, found);
        }
        return chain;
    }

    public string? EditorAliasOf(Guid documentType, string alias)
    {
        var property = DocumentTypes[documentType]["properties"]!.AsArray().FirstOrDefault(node => (string)node!["alias"]! == alias);
        return property is null ? null : (string?)DataTypes[Guid.Parse((string)property["dataType"]!)]["editorAlias"];
    }

    /// <summary>
    /// Applies the operations to the document as one change under the site's lock: refuses a stale
    /// <paramref name="expected"/> revision, and on success bumps the revision.
    /// </summary>
    public PatchResult Patch(Guid id, JsonArray operations, long? expected)
    {
        lock (_gate)
        {
            if (!_documents.TryGetValue(id, out var document)) return PatchResult.Missing;
            if (expected is { } revision && revision != document.Revision) return PatchResult.Stale(document.Revision);
            var body = document.Body.DeepClone().AsObject();
            foreach (var operation in operations)
            {
                var problem = JsonPatch.Apply(body, (string)operation!["op"]!, (string)operation["path"]!, operation["value"]);
                if (problem is not null) return PatchResult.Invalid(problem);
            }
            foreach (var value in body["values"]!.AsArray())
                value!["editorAlias"] ??= EditorAliasOf(document.DocumentType, (string)value["alias"]!);
            var now = DateTimeOffset.UtcNow;
            foreach (var variant in body["variants"]!.AsArray())
                variant!["updateDate"] = now;
            var previous = document.Revision;
            document.Body = body;
            document.Revision = previous + 1;
            document.Updated = now;
            return PatchResult.Applied(previous, document.Revision, document.ContentHash);
        }
    }

    internal sealed class Document(Guid id, Guid? parent, Guid documentType, int sort, DateTimeOffset created)
    {
        public Guid Id { get; } = id;

        public Guid? Parent { get; } = parent;

        public Guid DocumentType { get; } = documentType;

        public int Sort { get; } = sort;

        public DateTimeOffset Created { get; } = created;

        public JsonObject Body { get; set; } = new();

        public long Revision { get; set; }

        public DateTimeOffset Updated { get; set; }

        public string ContentHash => Hash(Body["values"]!.ToJsonString() + Body["variants"]!.AsArray().Select(variant => (string?)variant!["name"]).Aggregate("", (all, name) => all + "|" + name));

        public string StateHash => Hash(Parent + "|" + Sort + "|" + string.Join(",", Body["variants"]!.AsArray().Select(variant => (string?)variant!["state"])));

        public string RevisionId => IxrovikRevisionIds.Of(Revision, ContentHash);

        private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}

/// <summary>What a patch came to.</summary>
internal sealed record PatchResult(string Outcome, long Previous = 0, long Revision = 0, string? ContentHash = null, string? Problem = null)
{
    public static readonly PatchResult Missing = new("missing");

    public static PatchResult Stale(long current) => new("stale", Revision: current);

    public static PatchResult Invalid(string problem) => new("invalid", Problem: problem);

    public static PatchResult Applied(long previous, long revision, string contentHash) => new("applied", previous, revision, contentHash);
}
