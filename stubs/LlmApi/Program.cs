// Local stand-in for the LLM providers' HTTP APIs (OpenAI-compatible and Anthropic), listening on
// 127.0.0.1 for the program's provider settings to point at (base URL plus any API key). It answers
// chat completions and /messages (plain and SSE), embeddings, the files/batches path, image
// generation and edits, model listings and the client-credentials token endpoint. Calls are matched
// by the end of the path, so any base path works (http://127.0.0.1:5199/v1, .../openai/deployments/[MODEL]).
// Start: dotnet run --project stubs/LlmApi [--urls http://127.0.0.1:5199] (or LLMAPI_URLS).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LlmApi;

// Serves every provider call from one catch-all route: the token endpoint is answered first, then
// a key check and JSON parsing run before a switch on the method and the last path segments.
// Uploaded files and batches live only in two in-process dictionaries, so a restart loses them.
var builder = WebApplication.CreateBuilder(args);
string urls = builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("LLMAPI_URLS") ?? "http://127.0.0.1:5199";
builder.WebHost.UseUrls(urls);
var app = builder.Build();

var files = new ConcurrentDictionary<string, StoredFile>();
var batches = new ConcurrentDictionary<string, JsonObject>();
long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

app.Map("/{**path}", async (HttpContext ctx) =>
{
    string path = ctx.Request.Path.Value!.TrimEnd('/').ToLowerInvariant();
    string method = ctx.Request.Method;
    string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    string Last(int i) => segments.Length >= i ? segments[^i] : "";

    // This branch comes before the key check, so it needs no API key, and it issues a token for
    // any non-empty client id and secret, where a real identity provider verifies them.
    if (method == "POST" && Last(1) == "token")
    {
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
        if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
            return Results.Json(new { error = "invalid_client", error_description = "client_credentials with client_id and client_secret required" }, statusCode: 400);
        return Results.Json(new
        {
            access_token = "lt-" + Vectors.Hex(form["client_id"] + "|" + form["client_secret"] + "|" + form["scope"])[..40],
            token_type = "Bearer",
            expires_in = 3600,
            scope = form["scope"].ToString()
        });
    }

    // Any non-empty value in any of these headers passes, whereas the real providers reject keys
    // they do not know.
    if (!new[] { "Authorization", "x-api-key", "api-key", "x-goog-api-key" }.Any(h => ctx.Request.Headers[h].ToString().Replace("Bearer", "").Trim().Length > 0))
        return Error(401, "authentication_error", "No API key or bearer token was sent.");

    JsonObject? body = null;
    if (method == "POST" && ctx.Request.HasJsonContentType())
    {
        try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
        catch (JsonException e) { return Error(400, "invalid_request_error", "Body is not valid JSON: " + e.Message); }
        if (body == null) return Error(400, "invalid_request_error", "Body must be a JSON object.");
    }

    switch (method, Last(2), Last(1))
    {
        case ("POST", "chat", "completions") when body != null:
            await Chat.OpenAi(ctx, body);
            return Results.Empty;
        case ("POST", _, "messages") when body != null:
            await Chat.Anthropic(ctx, body);
            return Results.Empty;
        case ("POST", _, "embeddings") when body != null:
            return Results.Json(Vectors.EmbeddingResponse(body));
        case ("POST", "images", "generations") when body != null:
            return await Image(ctx, Chat.Str(body["prompt"]) ?? "", Chat.Str(body["size"]),
                body["stream"]?.GetValueKind() == JsonValueKind.True,
                body["partial_images"] is JsonValue p && p.TryGetValue(out int n) ? Math.Clamp(n, 0, 3) : 0);
        case ("POST", "images", "edits"):
        {
            var form = await ctx.Request.ReadFormAsync();
            var seed = new StringBuilder(form["prompt"].ToString());
            foreach (var file in form.Files)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                seed.Append(' ').Append(file.Name).Append(Vectors.Hex(Convert.ToBase64String(ms.ToArray()))[..12]);
            }
            return await Image(ctx, seed.ToString(), form["size"], false, 0);
        }
        case ("GET", _, "models"):
            return Results.Json(Models(Last(2) == "embeddings"));
        case ("POST", _, "files"):
        {
            var form = await ctx.Request.ReadFormAsync();
            var upload = form.Files["file"];
            if (upload == null) return Error(400, "invalid_request_error", "A multipart 'file' part is required.");
            using var ms = new MemoryStream();
            await upload.CopyToAsync(ms);
            var stored = new StoredFile("file-" + Guid.NewGuid().ToString("N")[..24], upload.FileName, form["purpose"].ToString(), ms.ToArray(), Now());
            files[stored.Id] = stored;
            return Results.Json(stored.Describe());
        }
        case ("GET", _, "files"):
            return Results.Json(new { @object = "list", data = files.Values.OrderByDescending(f => f.CreatedAt).Take(Limit(ctx)).Select(f => f.Describe()) });
        case ("GET", "files", _) or ("DELETE", "files", _):
        {
            if (!files.TryGetValue(segments[^1], out var file)) return Error(404, "not_found_error", "No such file: " + segments[^1]);
            if (method == "DELETE") { files.TryRemove(file.Id, out _); return Results.Json(new { id = file.Id, @object = "file", deleted = true }); }
            return Results.Json(file.Describe());
        }
        case ("GET", _, "content") when Last(3) == "files":
            return files.TryGetValue(segments[^2], out var content)
                ? Results.Bytes(content.Bytes, "application/jsonl")
                : Error(404, "not_found_error", "No such file: " + segments[^2]);
        case ("POST", _, "batches") when body != null:
            return RunBatch(body);
        case ("GET", _, "batches"):
            return Results.Json(new { @object = "list", data = new JsonArray(batches.Values.OrderByDescending(b => (long)b["created_at"]!).Take(Limit(ctx)).Select(b => b.DeepClone()).ToArray()), has_more = false });
        case ("GET", "batches", _) or ("DELETE", "batches", _) or ("POST", "batches", "cancel"):
        {
            string id = Last(1) == "cancel" ? segments[^2] : segments[^1];
            if (!batches.TryGetValue(id, out var batch)) return Error(404, "not_found_error", "No such batch: " + id);
            if (method == "DELETE") { batches.TryRemove(id, out _); return Results.Json(new { id, @object = "batch", deleted = true }); }
            return Results.Json(batch);
        }
    }
    return Error(404, "not_found_error", $"The stand-in does not serve {method} {ctx.Request.Path}.");
});

app.Run();

// One error shape serves every provider: Anthropic's outer type field together with OpenAI's code
// field, whereas each real API answers in its own shape.
IResult Error(int status, string type, string message) => Results.Json(new
{
    type = "error",
    error = new { type, message, code = status == 401 ? "invalid_api_key" : null }
}, statusCode: status);

int Limit(HttpContext ctx) => int.TryParse(ctx.Request.Query["limit"], out int n) && n > 0 ? n : 100;

// Runs an uploaded JSONL of /embeddings requests at once; the batch is completed when created.
IResult RunBatch(JsonObject request)
{
    string inputId = Chat.Str(request["input_file_id"]) ?? "";
    if (!files.TryGetValue(inputId, out var input)) return Error(404, "not_found_error", "No such file: " + inputId);
    var output = new StringBuilder();
    var errorLines = new StringBuilder();
    int total = 0, failed = 0;
    foreach (var line in Encoding.UTF8.GetString(input.Bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        total++;
        JsonObject? item = null;
        try { item = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { }
        string customId = Chat.Str(item?["custom_id"]) ?? "line-" + total;
        // Only embeddings lines are run, so a chat completions line is counted as failed, although
        // OpenAI's Batch API accepts those as well.
        bool isEmbedding = Chat.Str(item?["url"])?.TrimEnd('/').EndsWith("/embeddings") == true && item?["body"] is JsonObject;
        if (!isEmbedding)
        {
            failed++;
            errorLines.Append(new JsonObject
            {
                ["id"] = "batch_req_" + Vectors.Hex(customId)[..24], ["custom_id"] = customId, ["response"] = null,
                ["error"] = new JsonObject { ["code"] = "invalid_request", ["message"] = $"Line {total} is not an embeddings request." }
            }.ToJsonString()).Append('\n');
            continue;
        }
        var result = new JsonObject
        {
            ["id"] = "batch_req_" + Vectors.Hex(customId)[..24],
            ["custom_id"] = customId,
            ["response"] = new JsonObject
            {
                ["status_code"] = 200, ["request_id"] = Vectors.Hex(line)[..16],
                ["body"] = Vectors.EmbeddingResponse((JsonObject)item!["body"]!)
            },
            ["error"] = null
        };
        output.Append(result.ToJsonString()).Append('\n');
    }
    var outFile = Store("batch_output.jsonl", output);
    var errorFile = failed > 0 ? Store("batch_errors.jsonl", errorLines) : null;
    var batch = new JsonObject
    {
        ["id"] = "batch_" + Guid.NewGuid().ToString("N")[..24], ["object"] = "batch",
        ["endpoint"] = Chat.Str(request["endpoint"]) ?? "/v1/embeddings",
        ["input_file_id"] = inputId, ["completion_window"] = Chat.Str(request["completion_window"]) ?? "24h",
        ["status"] = "completed", ["output_file_id"] = outFile.Id, ["error_file_id"] = errorFile?.Id, ["errors"] = null,
        ["created_at"] = Now(), ["completed_at"] = Now(),
        ["request_counts"] = new JsonObject { ["total"] = total, ["completed"] = total - failed, ["failed"] = failed }
    };
    batches[Chat.Str(batch["id"])!] = batch;
    return Results.Json(batch);
}

StoredFile Store(string name, StringBuilder lines)
{
    var file = new StoredFile("file-" + Guid.NewGuid().ToString("N")[..24], name, "batch_output", Encoding.UTF8.GetBytes(lines.ToString()), Now());
    files[file.Id] = file;
    return file;
}

// One PNG computed from the prompt; with "stream", partial images (coarser mosaics) come first.
async Task<IResult> Image(HttpContext ctx, string prompt, string? size, bool stream, int partials)
{
    // The PNG is a sixteenth of the requested size per side, kept within 16 to 128 pixels, whereas
    // OpenAI returns the size asked for.
    var (width, height) = Vectors.ImageSize(size);
    string b64 = Convert.ToBase64String(Vectors.Png(prompt, width, height));
    int tokens = Chat.CountTokens(prompt);
    var usage = new JsonObject
    {
        ["input_tokens"] = tokens, ["output_tokens"] = width * height / 16, ["total_tokens"] = tokens + width * height / 16,
        ["input_tokens_details"] = new JsonObject { ["text_tokens"] = tokens, ["image_tokens"] = 0 }
    };
    if (!stream)
        return Results.Json(new JsonObject { ["created"] = Now(), ["data"] = new JsonArray(new JsonObject { ["b64_json"] = b64 }), ["usage"] = usage });
    Chat.StartSse(ctx);
    for (int i = 0; i < partials; i++)
        await Chat.Send(ctx, "image_generation.partial_image", new JsonObject
        {
            ["type"] = "image_generation.partial_image", ["partial_image_index"] = i,
            ["b64_json"] = Convert.ToBase64String(Vectors.Png(prompt, width, height, cells: 2 << i))
        });
    await Chat.Send(ctx, "image_generation.completed", new JsonObject { ["type"] = "image_generation.completed", ["b64_json"] = b64, ["usage"] = usage });
    return Results.Empty;
}

// One chat, one embeddings and one image model, in a shape every provider listing reads
// (OpenAI, Anthropic, OpenRouter, Novita, Azure and Vertex probes).
JsonObject Models(bool embeddingsOnly)
{
    var list = new JsonArray();
    foreach (var (id, input, output) in new[]
    {
        ("local-chat", new[] { "text", "image" }, "text"),
        ("local-embed", new[] { "text" }, "embeddings"),
        ("local-image", new[] { "text", "image" }, "image")
    })
    {
        if (embeddingsOnly && output != "embeddings") continue;
        bool chat = output == "text";
        list.Add(new JsonObject
        {
            ["id"] = id, ["object"] = "model", ["type"] = "model", ["owned_by"] = "local", ["created"] = 1735689600,
            ["created_at"] = "2025-01-01T00:00:00Z", ["display_name"] = id, ["name"] = id, ["title"] = id,
            ["description"] = $"Local stand-in {output} model", ["context_length"] = 128000, ["context_size"] = 128000,
            ["max_input_tokens"] = 128000, ["max_tokens"] = chat ? 16384 : null,
            ["top_provider"] = new JsonObject { ["max_completion_tokens"] = chat ? 16384 : null },
            ["architecture"] = new JsonObject
            {
                ["input_modalities"] = new JsonArray(input.Select(m => (JsonNode)m).ToArray()),
                ["output_modalities"] = new JsonArray(output)
            },
            ["pricing"] = new JsonObject { ["prompt"] = "0", ["completion"] = "0" },
            ["capabilities"] = new JsonObject
            {
                ["image_input"] = new JsonObject { ["supported"] = input.Contains("image") },
                ["effort"] = new JsonObject { ["supported"] = false }
            }
        });
    }
    return new JsonObject
    {
        ["object"] = "list", ["data"] = list, ["has_more"] = false,
        ["first_id"] = list.FirstOrDefault()?["id"]?.DeepClone(), ["last_id"] = list.LastOrDefault()?["id"]?.DeepClone()
    };
}

record StoredFile(string Id, string FileName, string Purpose, byte[] Bytes, long CreatedAt)
{
    public object Describe() => new { id = Id, @object = "file", bytes = Bytes.Length, created_at = CreatedAt, filename = FileName, purpose = Purpose };
}
