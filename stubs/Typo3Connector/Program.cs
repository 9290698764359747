// Local stand-in for TYPO3 with the Ixrovik extension installed (the 'connector'), serving this
// program's TYPO3 content integration on 127.0.0.1. It answers the backend entry point /typo3/ and,
// under /typo3/ixrovik/v1/, the signed connector reads and writes the integration sends: status,
// schema, whoami, person-link redemption, the page tree, record batches, field writes (fenced by the
// revision token the client expects; a stale one is refused as "Changed"), mutation outcomes, the
// change log and change subscriptions. Every request under the connector's root must carry the
// IXROVIK-T3-SIG-1 signature made with the configured key and installation, and name the served
// workspace. The content is a small page tree held in memory (Content.cs), seeded at start.
// Start: dotnet stubs/Typo3Connector/bin/Debug/net10.0/Typo3Connector.dll --urls http://127.0.0.1:5280
//   [--KeyId ixrovik-local] [--Key <unpadded base64url, 32+ bytes>] [--Installation <guid>] [--Workspace 1]
// and connect a TYPO3 mount to that address with the same key id, key, installation and workspace.
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Typo3Connector;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5280");
var app = builder.Build();

var access = new Signatures(
    builder.Configuration["KeyId"] ?? Signatures.DefaultKeyId,
    builder.Configuration["Key"] ?? Signatures.DefaultKey,
    builder.Configuration["Installation"] ?? Signatures.DefaultInstallation,
    long.Parse(builder.Configuration["Workspace"] ?? "1", System.Globalization.CultureInfo.InvariantCulture));
var content = new Content(access.Installation, access.Workspace);
const string Root = "/typo3/ixrovik/v1/";

// The backend entry point, answered unsigned: it says this is a TYPO3 site.
app.MapGet("/typo3/", () => Results.Text("TYPO3 CMS backend", "text/html"));

// Every connector call is signed, and names the served workspace.
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/typo3/ixrovik/v1"))
    {
        await next();
        return;
    }
    context.Request.EnableBuffering();
    using var buffer = new MemoryStream();
    await context.Request.Body.CopyToAsync(buffer);
    context.Request.Body.Position = 0;
    if (access.Refusal(context, buffer.ToArray()) is { } refused)
    {
        await refused.ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapGet(Root + "status", () => Results.Json(new ConnectorStatus(
    access.Installation, "1.0.0",
    new StatusTypo3("13.4.0", new StatusTested("12.4", "13.4"), true),
    new StatusWorkspace(access.Workspace, "Ixrovik"),
    new StatusJournal(true),
    new StatusLog(86400, content.OldestSeq, content.HeadSeq, true),
    86400,
    new StatusDatabase("sqlite", "3", true, null, false, "row"),
    new StatusPreview(false),
    new StatusGroup(Content.OptInGroup, "Ixrovik editors"))));

app.MapGet(Root + "schema", () => Results.Json(Content.Schema));

app.MapGet(Root + "whoami", (HttpContext context) =>
    content.User(context.Request.Headers["X-Ixrovik-Subject"]) is { } user
        ? Results.Json(new ConnectorWhoAmI(user.Uid, user.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture), true, false,
            [new WhoAmIGroup(Content.OptInGroup, "Ixrovik editors")],
            [new WhoAmIWorkspace(access.Workspace, "Ixrovik", "member")]))
        : Refusals.Of(403, "subject-unknown"));

app.MapPost(Root + "person-link/redeem", (PersonLinkRedeemRequest request) =>
    content.Redeem(request.Code, request.Attempt) is { } user
        ? Results.Json(new PersonLinkRedemption(user.Uid, user.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture), user.Email))
        : Refusals.Of(422, "link-code-invalid"));

// The backend page a person signs in on to link: the stand-in signs in its editor and hands back a code.
app.MapGet("/typo3/ixrovik/link", (string attempt) =>
    Results.Json(new { code = content.IssueLinkCode(attempt), attempt }));

app.MapGet(Root + "tree", (HttpContext context, long parent, int language, int offset, int limit) =>
{
    if (content.User(context.Request.Headers["X-Ixrovik-Subject"]) is null) return Refusals.Of(403, "subject-unknown");
    return content.Tree(parent, language, offset, limit) is { } tree ? Results.Json(tree) : Refusals.Of(404, "item-not-found");
});

app.MapPost(Root + "records/batch", (HttpContext context, RecordsRequest request) =>
{
    if (content.User(context.Request.Headers["X-Ixrovik-Subject"]) is null) return Refusals.Of(403, "subject-unknown");
    return Results.Json(content.Records(request.Records ?? []));
});

app.MapPost(Root + "write", (HttpContext context, WriteRequest request) =>
{
    if (content.User(context.Request.Headers["X-Ixrovik-Subject"]) is not { } user) return Refusals.Of(403, "subject-unknown");
    var mutation = context.Request.Headers["X-Ixrovik-Mutation"].ToString();
    return content.Write(request, mutation, user.Uid);
});

app.MapGet(Root + "mutations/{mutation}", (string mutation) => content.Outcome(mutation));

app.MapGet(Root + "changes", (long cursor, int limit) => content.Changes(cursor, limit));

app.MapPut(Root + "subscriptions/{id}", (string id, SubscriptionRequest request) => content.Subscribe(id, request));

app.MapDelete(Root + "subscriptions/{id}", (string id) => content.Unsubscribe(id));

app.Run();
