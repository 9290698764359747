// Local stand-in for Contentful's server for this program: its Management, Delivery and Preview
// HTTP APIs and its OAuth sign-in, as far as the Contentful integration calls them. It listens on
// 127.0.0.1 and holds one small space in memory (see Store.Seeded): writes are stored, each write
// bumps the document's version, and a write naming a stale X-Contentful-Version is refused with
// 409 VersionMismatch as Contentful does. All three API base URLs and the OAuth endpoints point at
// this one origin; the token a call carries says which API answers (a management token: the
// Management API; an API key's delivery or preview token: the Delivery or Preview API).
// The sign-in page is not shown: /oauth/authorize signs the seeded user in at once and redirects
// back with a code. Seeded credentials: management token "standin-management-token", delivery
// token "standin-delivery-token", preview token "standin-preview-token", space "standin-space".
// Start: dotnet run --project stubs/ContentfulApi -- [--urls http://127.0.0.1:5197]
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using ContentfulApi;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5197");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = Store.Seeded();

app.MapGet("/oauth/authorize", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string clientId = q["client_id"], redirect = q["redirect_uri"];
    if (string.IsNullOrEmpty(clientId) || !Uri.TryCreate(redirect, UriKind.Absolute, out _) || q["response_type"] != "code")
        return Results.Json(new { error = "invalid_request", error_description = "response_type=code, client_id and redirect_uri are required" }, statusCode: 400);
    var code = store.NewId("code-");
    lock (store.Gate)
        store.Codes[code] = (clientId, redirect);
    var back = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
        + (string.IsNullOrEmpty(q["state"]) ? "" : "&state=" + Uri.EscapeDataString(q["state"]!));
    return Results.Redirect(back);
});

app.MapPost("/oauth/token", async (HttpContext ctx) =>
{
    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
    // Any non-empty client_secret passes here, and client_id is matched only against the code; an
    // OAuth token endpoint such as Contentful's checks the secret against the registered app and
    // refuses a wrong one.
    if (form["grant_type"] != "authorization_code" || string.IsNullOrEmpty(form["client_secret"]))
        return Results.Json(new { error = "invalid_request", error_description = "grant_type authorization_code with client credentials is required" }, statusCode: 400);
    lock (store.Gate)
    {
        // A code is exchanged once, by the client it was issued to, for the same redirect URI.
        if (!store.Codes.Remove(form["code"].ToString(), out var issued) || issued.ClientId != form["client_id"] || issued.RedirectUri != form["redirect_uri"])
            return Results.Json(new { error = "invalid_grant", error_description = "The authorization code is invalid or was already used." }, statusCode: 400);
        var token = "CFPAT-" + Guid.NewGuid().ToString("N");
        store.ManagementTokens[token] = (string)store.User["sys"]!["id"]!;
        // The scope in this answer is always content_management_manage, whatever scope the
        // authorize call named, since that call never reads it.
        return Results.Json(new { access_token = token, token_type = "Bearer", scope = "content_management_manage" });
    }
});

app.Map("/{**path}", async (HttpContext ctx) =>
{
    var segments = ctx.Request.Path.Value!.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
    var method = ctx.Request.Method;
    var bearer = ctx.Request.Headers.Authorization.ToString();
    var token = bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer[7..].Trim() : ctx.Request.Query["access_token"].ToString();
    JsonNode? body = null;
    if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.TransferEncoding.Count > 0)
    {
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (text.Length > 0)
        {
            try { body = JsonNode.Parse(text); }
            catch (System.Text.Json.JsonException) { return Error(400, "BadRequest", "The body is not valid JSON."); }
        }
    }

    lock (store.Gate)
    {
        var management = store.ManagementTokens.ContainsKey(token);
        var key = management ? null : store.ApiKeys.Values.FirstOrDefault(k => k.DeliveryToken == token || k.PreviewToken == token);
        if (!management && key is null)
            return Error(401, "AccessTokenInvalid", "The access token you sent could not be found or is invalid.");

        if (segments is ["users", "me"] && management && method == "GET")
            return Results.Json(store.User);
        if (segments is ["spaces"] && management && method == "GET")
            return Collection(ctx, store.Spaces.Values.Select(SpaceDocument));
        if (segments.Length < 2 || segments[0] != "spaces" || !store.Spaces.TryGetValue(segments[1], out var space))
            return Error(404, "NotFound", "The resource could not be found.");
        if (key != null && key.SpaceId != space.Id)
            return Error(404, "NotFound", "The resource could not be found.");
        if (segments.Length == 2 && method == "GET")
            return Results.Json(SpaceDocument(space));

        if (management && segments[2] == "environments" && segments.Length == 3 && method == "GET")
            return Collection(ctx, space.Environments.Values.Select(e => new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Environment", ["id"] = e.Id, ["space"] = Store.Link("Space", space.Id), ["status"] = Store.Link("Status", "ready") },
                ["name"] = e.Id,
            }));
        if (management && segments[2] == "api_keys")
            return ApiKeys(space, segments, method, body);
        if (management && segments[2] == "preview_api_keys" && segments.Length == 4 && method == "GET")
        {
            var preview = store.ApiKeys.Values.FirstOrDefault(k => k.SpaceId == space.Id && k.PreviewId == segments[3]);
            return preview is null ? Error(404, "NotFound", "The resource could not be found.") : Results.Json(new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "PreviewApiKey", ["id"] = preview.PreviewId },
                ["name"] = preview.Name,
                ["accessToken"] = preview.PreviewToken,
            });
        }

        // Environment-scoped collections: /spaces/{s}/environments/{e}/... or /spaces/{s}/... for master.
        string environmentId = "master";
        var rest = segments[2..];
        if (segments[2] == "environments" && segments.Length > 3)
        {
            environmentId = segments[3];
            rest = segments[4..];
        }
        if (!space.Environments.TryGetValue(environmentId, out var environment) || (key != null && !key.Environments.Contains(environmentId)))
            return Error(404, "NotFound", "The resource could not be found.");
        if (rest.Length == 0)
            return Error(404, "NotFound", "The resource could not be found.");
        if (key != null)
            return method == "GET" ? Delivery(ctx, space, environment, rest, preview: key.PreviewToken == token) : Error(405, "MethodNotAllowed", "The Delivery and Preview APIs only read.");
        return Management(ctx, space, environment, rest, method, body);
    }
});

app.Run();

JsonObject SpaceDocument(Space space) => new()
{
    ["sys"] = new JsonObject { ["type"] = "Space", ["id"] = space.Id, ["version"] = 1 },
    ["name"] = space.Name,
    ["locales"] = new JsonArray(space.Environments["master"].Locales.Select(l => (JsonNode)l["code"]!.DeepClone()).ToArray()),
};

IResult ApiKeys(Space space, string[] segments, string method, JsonNode? body)
{
    if (segments.Length == 3 && method == "POST")
    {
        var name = (string?)body?["name"];
        if (string.IsNullOrWhiteSpace(name))
            return Validation("name", "The property \"name\" is required here");
        var environments = (body?["environments"] as JsonArray ?? []).Select(e => (string?)e?["sys"]?["id"]).Where(id => id != null).Cast<string>().ToList();
        if (environments.Count == 0)
            environments.Add("master");
        if (environments.FirstOrDefault(e => !space.Environments.ContainsKey(e)) is { } unknown)
            return Validation("environments", "Environment \"" + unknown + "\" does not exist");
        var created = new ApiKey
        {
            Id = store.NewId("key-"), Name = name, SpaceId = space.Id,
            DeliveryToken = "cda-" + Guid.NewGuid().ToString("N"), PreviewId = store.NewId("preview-"),
            PreviewToken = "cpa-" + Guid.NewGuid().ToString("N"), Environments = environments,
        };
        store.ApiKeys[created.Id] = created;
        return Results.Json(new JsonObject
        {
            ["sys"] = new JsonObject { ["type"] = "ApiKey", ["id"] = created.Id, ["version"] = 0 },
            ["name"] = created.Name,
            ["accessToken"] = created.DeliveryToken,
            ["environments"] = new JsonArray(environments.Select(e => (JsonNode)Store.Link("Environment", e)).ToArray()),
            ["preview_api_key"] = Store.Link("PreviewApiKey", created.PreviewId),
        }, statusCode: 201);
    }
    if (segments.Length == 4 && method == "DELETE")
    {
        return store.ApiKeys.TryGetValue(segments[3], out var existing) && existing.SpaceId == space.Id && store.ApiKeys.Remove(segments[3])
            ? Results.NoContent()
            : Error(404, "NotFound", "The resource could not be found.");
    }
    return Error(404, "NotFound", "The resource could not be found.");
}

IResult Delivery(HttpContext ctx, Space space, SpaceEnvironment environment, string[] rest, bool preview)
{
    var locale = ctx.Request.Query["locale"].ToString();
    switch (rest)
    {
        case ["locales"]:
            return Collection(ctx, environment.Locales.Select(l => new JsonObject
            {
                ["code"] = l["code"]!.DeepClone(), ["name"] = l["name"]!.DeepClone(), ["default"] = l["default"]!.DeepClone(),
                ["fallbackCode"] = l["fallbackCode"]?.DeepClone(), ["sys"] = new JsonObject { ["id"] = l["sys"]!["id"]!.DeepClone(), ["type"] = "Locale", ["version"] = 1 },
            }));
        case ["content_types"]:
            return Collection(ctx, environment.ContentTypes.Select(t => (JsonObject)t.DeepClone()));
        case ["content_types", var id]:
            return environment.ContentType(id) is { } type ? Results.Json(type.DeepClone()) : Error(404, "NotFound", "The resource could not be found.");
        case ["entries" or "assets"]:
        {
            var resources = rest[0] == "entries" ? environment.Entries : environment.Assets;
            var visible = resources.Values.Select(r => Store.Delivery(space, environment, r, preview, "*")).Where(d => d != null).Cast<JsonObject>();
            var byId = resources.Values.ToDictionary(r => r.Id);
            var (page, error) = Query.Page(ctx.Request.Query, visible, environment.DefaultLocale,
                d => Store.Delivery(space, environment, byId[(string)d["sys"]!["id"]!], preview, locale));
            return page is null ? Error(400, "InvalidQuery", error!) : Results.Json(page);
        }
        case ["entries" or "assets", var id]:
        {
            var resources = rest[0] == "entries" ? environment.Entries : environment.Assets;
            var shown = resources.TryGetValue(id, out var resource) ? Store.Delivery(space, environment, resource, preview, locale) : null;
            return shown is null ? Error(404, "NotFound", "The resource could not be found.") : Results.Json(shown);
        }
    }
    return Error(404, "NotFound", "The resource could not be found.");
}

IResult Management(HttpContext ctx, Space space, SpaceEnvironment environment, string[] rest, string method, JsonNode? body)
{
    switch (rest, method)
    {
        case (["locales"], "GET"):
            return Collection(ctx, environment.Locales.Select(l => (JsonObject)l.DeepClone()));
        case (["content_types"], "GET"):
            return Collection(ctx, environment.ContentTypes.Select(t => (JsonObject)t.DeepClone()));
        case (["content_types", var id], "GET"):
            return environment.ContentType(id) is { } type ? Results.Json(type.DeepClone()) : Error(404, "NotFound", "The resource could not be found.");
        case (["editor_interfaces"], "GET"):
            return Collection(ctx, environment.ContentTypes.Select(t => EditorInterface(space, environment, t)));
        case (["content_types", var id, "editor_interface"], "GET"):
            return environment.ContentType(id) is { } shaped ? Results.Json(EditorInterface(space, environment, shaped)) : Error(404, "NotFound", "The resource could not be found.");
        case (["public", "entries"], "GET"):
        {
            var published = environment.Entries.Values.Where(r => r.PublishedFields != null).Select(r =>
            {
                var document = Store.Management(space, environment, r);
                document["fields"] = r.PublishedFields!.DeepClone();
                return document;
            });
            return Page(ctx, environment, published);
        }
        case (["entries" or "assets"], "GET"):
            return Page(ctx, environment, Resources(environment, rest[0]).Values.Select(r => Store.Management(space, environment, r)));
        case (["entries" or "assets"], "POST"):
            return Create(ctx, space, environment, rest[0], store.NewId(""), body);
        case (["entries" or "assets", var id], "GET"):
            return Resources(environment, rest[0]).TryGetValue(id, out var found) ? Results.Json(Store.Management(space, environment, found)) : Error(404, "NotFound", "The resource could not be found.");
        case (["entries" or "assets", var id], "PUT"):
            if (!Resources(environment, rest[0]).TryGetValue(id, out var current))
                return Create(ctx, space, environment, rest[0], id, body);
            return Write(ctx, space, environment, current, body?["fields"] as JsonObject);
        case (["entries" or "assets", var id], "PATCH"):
        {
            if (!Resources(environment, rest[0]).TryGetValue(id, out var patched))
                return Error(404, "NotFound", "The resource could not be found.");
            // The request's Content-Type is not read here, so any body that parses as a JSON array
            // is taken as a patch; Contentful accepts a patch only when it is sent as
            // application/json-patch+json.
            if (body is not JsonArray operations)
                return Error(400, "BadRequest", "A JSON Patch array is required.");
            var document = new JsonObject { ["fields"] = patched.Fields.DeepClone() };
            foreach (var operation in operations)
            {
                if (!JsonPatch.Apply(document, operation as JsonObject))
                    return Error(422, "UnprocessableEntity", "The patch operation " + operation?.ToJsonString() + " cannot be applied.");
            }
            return Write(ctx, space, environment, patched, document["fields"] as JsonObject);
        }
        case (["entries" or "assets", var id], "DELETE"):
        {
            var resources = Resources(environment, rest[0]);
            if (!resources.TryGetValue(id, out var deleted))
                return Error(404, "NotFound", "The resource could not be found.");
            if (deleted.PublishedFields != null)
                return Error(400, "BadRequest", "Cannot delete published");
            resources.Remove(id);
            return Results.NoContent();
        }
        case (["entries" or "assets", var id, "published" or "archived"], "PUT" or "DELETE"):
            return State(ctx, space, environment, Resources(environment, rest[0]), id, rest[2], method == "PUT");
    }
    return Error(404, "NotFound", "The resource could not be found.");
}

Dictionary<string, Resource> Resources(SpaceEnvironment environment, string collection) => collection == "entries" ? environment.Entries : environment.Assets;

IResult Create(HttpContext ctx, Space space, SpaceEnvironment environment, string collection, string id, JsonNode? body)
{
    string? type = null;
    if (collection == "entries")
    {
        type = ctx.Request.Headers["X-Contentful-Content-Type"].ToString();
        if (environment.ContentType(type) is null)
            return Validation("sys.contentType", "The content type \"" + type + "\" does not exist");
    }
    var fields = body?["fields"] as JsonObject ?? new JsonObject();
    if (type != null && Invalid(environment, type, fields) is { } refused)
        return refused;
    var now = DateTimeOffset.UtcNow;
    var created = new Resource { Id = id, Type = collection == "entries" ? "Entry" : "Asset", ContentTypeId = type, Fields = (JsonObject)fields.DeepClone(), CreatedAt = now, UpdatedAt = now };
    Resources(environment, collection)[id] = created;
    return Results.Json(Store.Management(space, environment, created), statusCode: 201);
}

/// <summary>Stores new field values on an existing document, guarded by X-Contentful-Version.</summary>
IResult Write(HttpContext ctx, Space space, SpaceEnvironment environment, Resource resource, JsonObject? fields)
{
    if (Stale(ctx, resource) is { } conflict)
        return conflict;
    fields ??= new JsonObject();
    if (resource.ContentTypeId != null && Invalid(environment, resource.ContentTypeId, fields) is { } refused)
        return refused;
    if (resource.ArchivedVersion != null)
        return Error(400, "BadRequest", "Cannot edit archived");
    resource.Fields = (JsonObject)fields.DeepClone();
    resource.Version++;
    resource.UpdatedAt = DateTimeOffset.UtcNow;
    return Results.Json(Store.Management(space, environment, resource));
}

IResult State(HttpContext ctx, Space space, SpaceEnvironment environment, Dictionary<string, Resource> resources, string id, string state, bool set)
{
    if (!resources.TryGetValue(id, out var resource))
        return Error(404, "NotFound", "The resource could not be found.");
    if (set && Stale(ctx, resource) is { } conflict)
        return conflict;
    var now = DateTimeOffset.UtcNow;
    if (state == "published")
    {
        if (set)
        {
            if (resource.ArchivedVersion != null)
                return Error(400, "BadRequest", "Cannot publish archived");
            // Publishing here copies the draft fields as they stand and never checks them against
            // the content type's required fields or validations; Contentful refuses such a publish
            // with 422 ValidationFailed.
            resource.PublishedFields = (JsonObject)resource.Fields.DeepClone();
            resource.PublishedVersion = resource.Version;
            resource.PublishedCounter++;
            resource.PublishedAt = now;
        }
        else
        {
            if (resource.PublishedFields is null)
                return Error(400, "BadRequest", "Not published");
            resource.PublishedFields = null;
            resource.PublishedVersion = null;
            resource.PublishedAt = null;
        }
    }
    else if (set)
    {
        if (resource.PublishedFields != null)
            return Error(400, "BadRequest", "Cannot archive published");
        resource.ArchivedVersion = resource.Version;
    }
    else
    {
        if (resource.ArchivedVersion is null)
            return Error(400, "BadRequest", "Not archived");
        resource.ArchivedVersion = null;
    }
    resource.Version++;
    resource.UpdatedAt = now;
    return Results.Json(Store.Management(space, environment, resource));
}

/// <summary>Contentful refuses a write whose X-Contentful-Version is missing or not the current version.</summary>
IResult? Stale(HttpContext ctx, Resource resource) =>
    int.TryParse(ctx.Request.Headers["X-Contentful-Version"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var expected) && expected == resource.Version
        ? null
        : Error(409, "VersionMismatch", "Version mismatch error. The version you specified was incorrect. This may be due to someone else editing the content.");

/// <summary>Fields the content type does not declare, or values given for an unknown locale, are refused with 422 InvalidEntry.</summary>
IResult? Invalid(SpaceEnvironment environment, string contentTypeId, JsonObject fields)
{
    var declared = (environment.ContentType(contentTypeId)!["fields"] as JsonArray)!.Select(f => (string)f!["id"]!).ToHashSet(StringComparer.Ordinal);
    var locales = environment.Locales.Select(l => (string)l["code"]!).ToHashSet(StringComparer.Ordinal);
    var errors = new JsonArray();
    foreach (var (name, values) in fields)
    {
        if (!declared.Contains(name))
            errors.Add(new JsonObject { ["name"] = "unknown", ["path"] = new JsonArray("fields", name), ["details"] = "The property \"" + name + "\" is not expected" });
        else if (values is not JsonObject localized)
            errors.Add(new JsonObject { ["name"] = "type", ["path"] = new JsonArray("fields", name), ["details"] = "The field values are keyed by locale" });
        else
        {
            // Only field names and locale codes are checked; a value is never compared with its
            // field's declared type, which Contentful checks on every save.
            foreach (var (code, _) in localized)
            {
                if (!locales.Contains(code))
                    errors.Add(new JsonObject { ["name"] = "unknown", ["path"] = new JsonArray("fields", name, code), ["details"] = "The property \"" + code + "\" is not expected" });
            }
        }
    }
    return errors.Count == 0 ? null : Results.Json(new JsonObject
    {
        ["sys"] = new JsonObject { ["type"] = "Error", ["id"] = "InvalidEntry" },
        ["message"] = "Validation error",
        ["details"] = new JsonObject { ["errors"] = errors },
    }, statusCode: 422);
}

JsonObject EditorInterface(Space space, SpaceEnvironment environment, JsonObject type) => new()
{
    ["sys"] = new JsonObject
    {
        ["id"] = "default", ["type"] = "EditorInterface", ["version"] = 1, ["space"] = Store.Link("Space", space.Id),
        ["environment"] = Store.Link("Environment", environment.Id), ["contentType"] = Store.Link("ContentType", (string)type["sys"]!["id"]!),
    },
    ["controls"] = new JsonArray((type["fields"] as JsonArray)!.Select(f => (JsonNode)new JsonObject
    {
        ["fieldId"] = f!["id"]!.DeepClone(),
        ["widgetId"] = (string?)f["type"] switch { "Text" => "markdown", "Link" => "entryLinkEditor", "Integer" => "numberEditor", _ => "singleLine" },
    }).ToArray()),
};

IResult Page(HttpContext ctx, SpaceEnvironment environment, IEnumerable<JsonObject> documents)
{
    var (page, error) = Query.Page(ctx.Request.Query, documents, environment.DefaultLocale, d => d);
    return page is null ? Error(400, "InvalidQuery", error!) : Results.Json(page);
}

IResult Collection(HttpContext ctx, IEnumerable<JsonObject> items)
{
    var all = items.ToList();
    var skip = int.TryParse(ctx.Request.Query["skip"], out var s) ? s : 0;
    // Skip and limit are used as given, and limit has no upper bound, so one request can return a
    // whole collection; Contentful answers a limit above 1000 with 400.
    var limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? l : 100;
    return Results.Json(new JsonObject
    {
        ["sys"] = new JsonObject { ["type"] = "Array" }, ["total"] = all.Count, ["skip"] = skip, ["limit"] = limit,
        ["items"] = new JsonArray(all.Skip(skip).Take(limit).Select(i => (JsonNode)i).ToArray()),
    });
}

IResult Validation(string path, string details) => Results.Json(new JsonObject
{
    ["sys"] = new JsonObject { ["type"] = "Error", ["id"] = "ValidationFailed" },
    ["message"] = "Validation error",
    ["details"] = new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["name"] = "invalid", ["path"] = new JsonArray(path.Split('.').Select(p => (JsonNode)p).ToArray()), ["details"] = details }) },
}, statusCode: 422);

IResult Error(int status, string id, string message) => Results.Json(new JsonObject
{
    ["sys"] = new JsonObject { ["type"] = "Error", ["id"] = id },
    ["message"] = message,
    ["requestId"] = Guid.NewGuid().ToString("N"),
}, statusCode: status);
