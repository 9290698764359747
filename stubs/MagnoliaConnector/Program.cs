// Local stand-in for Magnolia's Ixrovik connector (the Ixrovik module installed in a Magnolia author
// instance, the 'connector') for this program's Magnolia mounts, listening on 127.0.0.1. It holds a small
// website workspace in memory (Site.cs) and answers the calls the mount makes: the readiness probe, the
// connector's status and schema, who a Magnolia user is, node reads by uuid and by path, one write of a
// node's properties fenced by its item token, a mutation's outcome and the change log. Every call under
// /.rest/ixrovik/v1/ must carry the key's signature (IXROVIK-MG-SIG-2) for this installation.
// Start: dotnet stubs/MagnoliaConnector/bin/Debug/net10.0/MagnoliaConnector.dll [--urls http://127.0.0.1:5281]
//   [--Connector:Installation <uuid>] [--Connector:KeyId <id>] [--Connector:Key <unpadded base64url, 32+ bytes>]
// The installation, key id and key it answers to are written to its log at start.
using System.Collections.Concurrent;
using System.Text.Json;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using MagnoliaConnector;
using Microsoft.AspNetCore.Http.Features;
using Connector = Ixrovik.Magnolia.Http.MagnoliaConnector;

const string Root = "/.rest/ixrovik/v1/";
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5281");
var installation = builder.Configuration["Connector:Installation"] ?? "4f1c2b3a-5d6e-4f70-8a9b-0c1d2e3f4a5b";
var keyId = builder.Configuration["Connector:KeyId"] ?? "ixrovik-rest";
var secret = builder.Configuration["Connector:Key"] ?? "bWFnbm9saWEtY29ubmVjdG9yLXN0YW5kLWluLWtleS0wMDE";
var key = RequestSigner.DecodeSecret(secret) ?? throw new ArgumentException("Connector:Key is unpadded base64url of at least 32 bytes.");
var app = builder.Build();
app.Logger.LogInformation("Ixrovik connector: installation {Installation}, key {KeyId} ({Key}).", installation, keyId, secret);

var site = new Site();
var nonces = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
var json = ConnectorClient.Json;

// A refusal names itself in the body and in the header the client reads first.
IResult Refuse(HttpContext context, int status, string refusal, string detail)
{
    context.Response.Headers[ConnectorHeaders.Refusal] = refusal;
    return Results.Json(new { refusal, detail }, json, "application/json", status);
}

// The signature over the request as it arrived: the same canonical lines the client signs.
app.Use(async (context, next) =>
{
    var request = context.Request;
    if (!request.Path.StartsWithSegments(Root.TrimEnd('/')))
    {
        await next();
        return;
    }

    request.EnableBuffering();
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    request.Body.Position = 0;
    var body = buffer.ToArray();
    var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
    var cut = target.IndexOf('?');
    var header = (string name) => request.Headers[name].ToString();
    long.TryParse(header(ConnectorHeaders.Timestamp), out var stamp);
    var signed = new SignedRequest(Connector.Scheme, header(ConnectorHeaders.KeyId), installation,
        request.Scheme + "://" + request.Host.Value, request.Method, cut < 0 ? target : target[..cut], cut < 0 ? "" : target[(cut + 1)..],
        stamp, header(ConnectorHeaders.Nonce), header(ConnectorHeaders.Subject), header(ConnectorHeaders.Mutation),
        request.ContentType?.Split(';')[0].Trim() ?? "", body);
    IResult? refused = null;
    if (signed.KeyId != keyId || !RequestSigner.Verify(signed, key, header(ConnectorHeaders.Signature)))
        refused = Refuse(context, 401, "signature-invalid", "The request is not signed by this installation's key.");
    else if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - stamp) > 300)
        refused = Refuse(context, 401, ConnectorRefusalNames.StaleSignature, "The signature's time is more than five minutes off.");
    else if (!nonces.TryAdd(signed.Nonce, stamp))
        refused = Refuse(context, 401, "nonce-replayed", "This nonce was used before.");
    if (refused is null)
    {
        await next();
        return;
    }

    await refused.ExecuteAsync(context);
});

// Magnolia's own readiness probe, unsigned and outside the connector.
app.MapGet("/.rest/health/ready", () => Results.Ok(new { status = "ready" }));

app.MapGet(Root + "status", () =>
{
    var (oldest, head) = site.LogBounds();
    return Results.Json(new ConnectorStatus(
        installation, "1.4.0-stand-in", null,
        new StatusKeys([new StatusKey(keyId, StatusKey.RestScope)]),
        new StatusLog("primary", oldest, head, true),
        null, null, null,
        new StatusEvidence("acl", true, "passed", "0", new Dictionary<string, string> { [Site.Workspace] = StatusEvidence.Masked }),
        new StatusPersistence("in-memory", false, "none"),
        new StatusVersions(null),
        null, null,
        new Dictionary<string, JsonElement> { [ConnectorStatus.PersonRole] = JsonSerializer.SerializeToElement(true) },
        [Site.Workspace]), json);
});

app.MapGet(Root + "schema", () => Results.Json(new ConnectorSchema(
    [Site.Workspace],
    new SchemaSite("travel", [new SchemaLocale("en", "")], "en", false),
    [new SchemaTemplate(Site.PageTemplate, SchemaTemplate.PageType, Site.PageTemplate, [])],
    [new SchemaForm(Site.PageTemplate, [
        new SchemaField("title", "text", false, true, false, "Title"),
        new SchemaField("abstract", "multilineText", false, false, false, "Abstract")])],
    new Dictionary<string, string>(),
    [],
    [new SchemaContentType(Site.Workspace, Site.Workspace)],
    [],
    new SchemaOwnedRule(["mgnl:contentNode", "mgnl:area", "mgnl:component"])), json));

app.MapGet(Root + "whoami", (HttpContext context) =>
{
    var user = context.Request.Headers[ConnectorHeaders.Subject].ToString();
    if (site.Users.TryGetValue(user, out var known))
        return Results.Json(known, json);
    return Refuse(context, 403, "subject-unknown", $"Magnolia has no user '{user}'.");
});

app.MapPost(Root + "nodes/batch", async (HttpContext context) =>
{
    var asked = await context.Request.ReadFromJsonAsync<NodeBatchRequest>(json);
    return Subject(context) ?? Results.Json(site.ByUuid(asked!.Workspace, asked.Uuids ?? [], asked.Owned), json);
});

app.MapPost(Root + "nodes/by-path", async (HttpContext context) =>
{
    var asked = await context.Request.ReadFromJsonAsync<NodeByPathRequest>(json);
    return Subject(context) ?? Results.Json(site.ByPath(asked!.Workspace, asked.Paths ?? [], asked.Owned), json);
});

app.MapPost(Root + "write", async (HttpContext context) =>
{
    if (Subject(context) is { } refused) return refused;
    if (!Guid.TryParse(context.Request.Headers[ConnectorHeaders.Mutation].ToString(), out var mutation))
    {
        return Refuse(context, 400, "mutation-required", "A write carries its mutation id.");
    }

    var asked = await context.Request.ReadFromJsonAsync<WriteRequest>(json);
    var (answer, status, refusal) = site.Write(asked!, context.Request.Headers[ConnectorHeaders.Subject].ToString(), mutation);
    if (answer is not null) return Results.Json(answer, json);
    return Refuse(context, status, refusal!, refusal == "Changed"
        ? "The node changed since the token the write expects."
        : "The write was not taken.");
});

app.MapGet(Root + "mutations/{id:guid}", (HttpContext context, Guid id) =>
{
    if (site.Outcome(id) is { } answer)
        return Results.Json(new MutationOutcomeAnswer(MutationOutcomeAnswer.Committed, answer), json);
    return Refuse(context, 404, ConnectorRefusalNames.OutcomeUnknown, "No mutation of this id was taken.");
});

app.MapGet(Root + "changes", (long? cursor, int? limit) => Results.Json(site.Changes(cursor ?? 0, limit ?? 100), json));

app.Run();

// A read or write acts as the subject it names, who must be a Magnolia user the connector may act as.
IResult? Subject(HttpContext context)
{
    var user = context.Request.Headers[ConnectorHeaders.Subject].ToString();
    if (site.SubjectRefusal(user) is not { } refusal) return null;
    return Refuse(context, 403, refusal, $"Magnolia does not let the connector act as '{user}'.");
}
