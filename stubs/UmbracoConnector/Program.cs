// Local stand-in for an Umbraco 17 site with the Ixrovik.Umbraco package installed (the
// 'connector'), for this program's Umbraco mounts; it listens on 127.0.0.1 (--urls). It holds a
// small content tree in memory, seeded from content.json, and answers only what the integration
// calls: the API user's client-credentials token, the Management API's server, user, language,
// document tree, document, document-type and data-type reads and the fenced document PATCH, and the
// package's status, documents, revisions and routes reads. A PATCH whose Ixrovik-Expected-Revision
// names a revision the document has moved past is refused with the package's 409 "Changed".
// Start: dotnet stubs/UmbracoConnector/bin/Debug/net10.0/UmbracoConnector.dll --urls http://127.0.0.1:5281
//   [--clientId ixrovik-api --clientSecret ixrovik-secret] [--mountKey main]
// The mount then connects with the base URL http://127.0.0.1:5281 and that client id and secret.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Protocol;
using UmbracoConnector;

// Content lives in memory, read from content.json beside the binary at each start, so writes end
// with the process, unlike an Umbraco site, which keeps its content in its database.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5281");
var app = builder.Build();

var clientId = builder.Configuration["clientId"] ?? "ixrovik-api";
var clientSecret = builder.Configuration["clientSecret"] ?? "ixrovik-secret";
var mountKey = builder.Configuration["mountKey"];
var installation = Guid.TryParse(builder.Configuration["installation"], out var configured) ? configured : Guid.NewGuid();
var site = new Site(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content.json")))!.AsObject());
var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
var apiUser = new Guid("1e70f841-c261-413b-abb2-2d68cdb96094");
const string Management = "/umbraco/management/api/v1";
const string Package = "/" + IxrovikApiRoutes.Root;

app.MapPost(Management + "/security/back-office/token", async (HttpContext context) =>
{
    var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : FormCollection.Empty;
    // Only the client_credentials grant is served here, whereas Umbraco's token endpoint also
    // takes the authorization code and refresh token grants its back office signs in with.
    if (form["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type", error_description = "Only client_credentials is served." }, statusCode: 400);
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
        return Results.Json(new { error = "invalid_client", error_description = "The client credentials are invalid." }, statusCode: 401);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = DateTimeOffset.UtcNow.AddSeconds(300);
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 300 });
});

// Every other call carries a bearer token this site issued and that has not expired.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    if (!context.Request.Path.StartsWithSegments(Management + "/security")
        && !(header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..], out var expires) && expires > DateTimeOffset.UtcNow))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

// These values are fixed, whereas Umbraco reports the version and runtime mode it actually runs.
app.MapGet(Management + "/server/information", () => Results.Json(new
{
    version = "17.7.1", assemblyVersion = "17.7.1", baseUtcOffset = "00:00:00", runtimeMode = "Production",
}));

// The same API user comes back whatever token is sent, with admin status and full rights, whereas
// Umbraco returns the user the token was issued to, with that user's own groups and permissions.
app.MapGet(Management + "/user/current", () => Results.Json(new
{
    id = apiUser, name = "Ixrovik API", email = "ixrovik-api@example.com", userName = clientId, languageIsoCode = "en-US",
    documentStartNodeIds = Array.Empty<object>(), hasDocumentRootAccess = true,
    mediaStartNodeIds = Array.Empty<object>(), hasMediaRootAccess = true,
    languages = Array.Empty<string>(), hasAccessToAllLanguages = true,
    fallbackPermissions = new[] { "Umb.Document.Read", "Umb.Document.Update", "Umb.Document.Create", "Umb.Document.Publish" },
    allowedSections = new[] { "content", "media" }, isAdmin = true,
    userGroupIds = Array.Empty<object>(),
}));

app.MapGet(Management + "/language", (int? skip, int? take) =>
    Results.Json(new { total = site.Languages.Count, items = site.Languages.Skip(skip ?? 0).Take(take ?? 100) }));

app.MapGet(Management + "/tree/document/root", (int? skip, int? take) => Paged(site.ChildrenOf(null), skip, take));

app.MapGet(Management + "/tree/document/children", (Guid parentId, int? skip, int? take) =>
    site.Find(parentId) is null ? NotFound() : Paged(site.ChildrenOf(parentId), skip, take));

app.MapGet(Management + "/tree/document/ancestors", (Guid descendantId) =>
    site.Find(descendantId) is { } document
        ? Results.Json(site.AncestorsOf(document).Append(document).Select(TreeItem))
        : NotFound());

// The template is always null and the document is never trashed here, whereas Umbraco returns the
// document's assigned template and its recycle bin state.
app.MapGet(Management + "/document/{id:guid}", (Guid id) => site.Find(id) is { } document
    ? Results.Json(new
    {
        id, template = (object?)null, isTrashed = false,
        documentType = new { id = document.DocumentType, icon = (string?)site.DocumentTypes[document.DocumentType]["icon"] },
        values = document.Body["values"], variants = document.Body["variants"],
    })
    : NotFound());

// Every property is invariant and optional, all sit on one fixed "Content" tab, and the type
// allows only itself as a child, whereas Umbraco returns the variation, validation, tabs and
// allowed children configured on the type.
app.MapGet(Management + "/document-type/{id:guid}", (Guid id) =>
{
    if (!site.DocumentTypes.TryGetValue(id, out var type)) return NotFound();
    var container = new Guid("9d5a8f1c-0e6b-4b0a-8f4f-2c0a1e7b3d10");
    return Results.Json(new
    {
        id, alias = (string?)type["alias"], name = (string?)type["name"], description = "", icon = (string?)type["icon"],
        isElement = false, allowedAsRoot = true, variesByCulture = false, variesBySegment = false,
        properties = type["properties"]!.AsArray().Select((property, index) => new
        {
            id = DerivedId(id, (string)property!["alias"]!), container = new { id = container }, sortOrder = index,
            alias = (string?)property["alias"], name = (string?)property["name"], description = "",
            dataType = new { id = Guid.Parse((string)property["dataType"]!) },
            variesByCulture = false, variesBySegment = false,
            validation = new { mandatory = false, mandatoryMessage = "", regEx = "", regExMessage = "" },
        }),
        containers = new[] { new { id = container, parent = (object?)null, name = "Content", type = "Tab", sortOrder = 0 } },
        allowedTemplates = Array.Empty<object>(), defaultTemplate = (object?)null,
        allowedDocumentTypes = new[] { new { documentType = new { id }, sortOrder = 0 } },
        compositions = Array.Empty<object>(),
    });
});

app.MapGet(Management + "/data-type/{id:guid}", (Guid id) =>
    site.DataTypes.TryGetValue(id, out var dataType) ? Results.Json(dataType) : NotFound());

app.MapMethods(Management + "/document/{id:guid}/patch", ["PATCH"], async (Guid id, HttpContext context) =>
{
    var body = await JsonNode.ParseAsync(context.Request.Body);
    if (body?["operations"] is not JsonArray operations || operations.Count == 0)
        return Problem(400, "InvalidOperation", "A patch holds at least one operation.");
    long? expected = null;
    if (context.Request.Headers.TryGetValue(IxrovikRevisionHeaders.ExpectedRevision, out var fence))
    {
        if (!IxrovikRevisionHeaders.TryParse(fence, out var revisions))
            return Refusal(400, IxrovikErrorReasons.MalformedExpectedRevision, "The expected revision header does not read.", id, null);
        if (revisions.TryGetValue(id, out var revision)) expected = revision;
    }
    var result = site.Patch(id, operations, expected);
    switch (result.Outcome)
    {
        case "missing":
            return NotFound();
        case "stale":
            return Refusal(409, IxrovikErrorReasons.Changed, "The document changed since the revision this write was built against.", id, result.Revision);
        case "invalid":
            return Problem(400, "InvalidOperation", result.Problem!);
    }
    context.Response.Headers[IxrovikRevisionHeaders.Revision] = IxrovikRevisionHeaders.FormatCommitted([new(id, IxrovikRevisionIds.Of(result.Revision, result.ContentHash!))]);
    context.Response.Headers[IxrovikRevisionHeaders.RevisionBase] = IxrovikRevisionHeaders.Format(id, result.Previous);
    return Results.Ok();
});

app.MapGet(Package + "/" + IxrovikApiRoutes.Status, () => Results.Json(new IxrovikStatus(
    "Ixrovik.Umbraco", "1.0.0", "17.7.1",
    new IxrovikUmbracoAudit("ok", ["document"]),
    "Single",
    new IxrovikContentSettings(AllowEditInvariantFromNonDefault: true),
    new IxrovikMountStatus(mountKey is null ? "unset" : "ok", [], "", mountKey ?? "", mountKey is null ? null : "umbraco-mount:" + mountKey),
    installation,
    new IxrovikDatabaseStatus("in-memory", "supported"),
    new IxrovikJournalStatus(true, "ready", null, IxrovikCanonicalForm.Name, "in-memory",
        new IxrovikJournalSchema("current", 1, 1, "ok", "1", true, true), new IxrovikOutboxStatus()),
    new IxrovikWriterBoundary("management-api", []),
    new IxrovikOidcStatus("", "off", [], null, null, null, null, null, null, null, null, null, null),
    null)));

app.MapGet(Package + "/" + IxrovikApiRoutes.Documents, (Guid[] ids) =>
{
    var found = ids.Select(site.Find).OfType<Site.Document>().ToList();
    return Results.Json(new IxrovikDocumentsResponse(
        found.Select(document => new IxrovikDocument(
            document.Id, document.Revision, document.ContentHash, document.StateHash,
            new IxrovikDocumentType(document.DocumentType, (string)site.DocumentTypes[document.DocumentType]["alias"]!),
            false,
            document.Parent is { } parent ? new IxrovikReference(parent) : null,
            site.AncestorsOf(document).Select(ancestor => new IxrovikAncestor(ancestor.Id)).ToList(),
            null,
            document.Body["values"]!.AsArray().Select(value => new IxrovikDocumentValue(
                (string)value!["alias"]!, (string?)value["culture"], (string?)value["segment"], (string?)value["editorAlias"] ?? "", value["value"]?.DeepClone())).ToList(),
            document.Body["variants"]!.AsArray().Select(variant => new IxrovikDocumentVariant(
                (string?)variant!["culture"], (string?)variant["segment"], (string)variant["name"]!, (string)variant["state"]!,
                (DateTimeOffset?)variant["updateDate"], (DateTimeOffset?)variant["publishDate"])).ToList())).ToList(),
        [],
        ids.Where(id => site.Find(id) is null).ToList()));
});

app.MapGet(Package + "/" + IxrovikApiRoutes.Revisions, (Guid[] ids) =>
{
    var found = ids.Select(site.Find).OfType<Site.Document>().ToList();
    return Results.Json(new IxrovikRevisionsResponse(
        found.Select(document => new IxrovikRevisionRow(
            document.Id, IxrovikEntityTypes.Document, document.Revision, document.ContentHash, document.StateHash, null,
            document.Updated, apiUser, [], IxrovikRevisionSources.Repository, document.Updated)).ToList(),
        [],
        ids.Where(id => site.Find(id) is null).ToList()));
});

app.MapGet(Package + "/" + IxrovikApiRoutes.Routes, (Guid[] ids) => Results.Json(new IxrovikRoutesResponse(
    ids.Where(id => site.Find(id) is not null).Select(id => new IxrovikDocumentRoutes(id, ["en-US"])).ToList(),
    [],
    ids.Where(id => site.Find(id) is null).ToList())));

app.Run();

IResult Paged(IReadOnlyList<Site.Document> documents, int? skip, int? take)
    => Results.Json(new { total = documents.Count, items = documents.Skip(skip ?? 0).Take(take ?? 100).Select(TreeItem) });

object TreeItem(Site.Document document) => new
{
    id = document.Id,
    parent = document.Parent is { } parent ? new { id = parent } : null,
    hasChildren = site.ChildrenOf(document.Id).Count > 0,
    noAccess = false, isTrashed = false, isProtected = false,
    createDate = document.Created,
    documentType = new { id = document.DocumentType, icon = (string?)site.DocumentTypes[document.DocumentType]["icon"] },
    variants = document.Body["variants"]!.AsArray().Select(variant => new { name = (string?)variant!["name"], culture = (string?)variant["culture"], state = (string?)variant["state"] }),
    ancestors = site.AncestorsOf(document).Select(ancestor => new { id = ancestor.Id }),
};

static IResult NotFound() => Results.Json(new { title = "Not found", status = 404, operationStatus = "NotFound" }, statusCode: 404);

static IResult Problem(int status, string operationStatus, string detail)
    => Results.Json(new { title = "The request was refused", status, detail, operationStatus }, statusCode: status);

static IResult Refusal(int status, string reason, string detail, Guid documentKey, long? currentRevision)
    => Results.Json(new { reason, detail, documentKey, currentRevision, gap = false, cultures = (string[]?)null, errors = (object[]?)null }, statusCode: status);

// Property type ids are computed from the document type id and the property alias, so they stay
// the same across restarts, whereas Umbraco stores a key for each property type.
static Guid DerivedId(Guid owner, string name)
{
    var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(owner.ToString("D") + "/" + name));
    return new Guid(bytes.AsSpan(0, 16));
}
