// Local stand-in for the LLM providers' HTTP APIs: the chat calls (OpenAI-compatible
// /chat/completions and Anthropic /messages, plain JSON or SSE). Every reply is computed from the
// request: it restates the last user message, turns a "call <tool> <json>" line naming an offered
// tool into that tool call, and reports a tool result it was given. Token counts come from the text.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmApi;

record ToolCallOut(string Id, string Name, string Arguments);

sealed class Reply
{
    public string Text = "";
    public List<ToolCallOut> Calls = new();
    public int InputTokens;
    public int OutputTokens;
}

static partial class Chat
{
    [GeneratedRegex(@"\w+|[^\w\s]")]
    private static partial Regex TokenPattern();

    [GeneratedRegex(@"^[ \t]*call[ \t]+(\S+)[ \t]+(\{.*\})[ \t]*\r?$", RegexOptions.Multiline)]
    private static partial Regex CallLine();

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex Piece();

    /// <summary>
    /// Counts runs of word characters and single punctuation marks rather than using a provider's
    /// tokenizer: "Hi, you!" gives Hi , you ! which is 4 tokens.
    /// </summary>
    public static int CountTokens(string? text) => string.IsNullOrEmpty(text) ? 0 : TokenPattern().Matches(text).Count;

    public static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    // Text of a message content: a plain string, or the text blocks of a block array.
    static string TextOf(JsonNode? content, bool withToolResults = true) => content switch
    {
        JsonArray blocks => string.Join("\n", blocks.Select(b => Str(b?["type"]) switch
        {
            "text" => Str(b!["text"]),
            "tool_result" when withToolResults => TextOf(b!["content"]),
            _ => null
        }).Where(t => !string.IsNullOrEmpty(t))),
        _ => Str(content) ?? ""
    };

    static Reply Decide(string lastUser, List<(string Name, string Result)> results, ISet<string> tools, string prompt, bool json, string idPrefix)
    {
        var reply = new Reply { InputTokens = CountTokens(prompt) };
        if (results.Count > 0)
        {
            reply.Text = string.Join("\n", results.Select(r => $"The tool {r.Name} returned: {r.Result}"));
        }
        else
        {
            foreach (Match m in CallLine().Matches(lastUser))
            {
                string name = m.Groups[1].Value;
                if (!tools.Contains(name)) continue;
                JsonNode? args;
                try { args = JsonNode.Parse(m.Groups[2].Value); } catch (JsonException) { continue; }
                if (args is not JsonObject) continue;
                string arguments = args.ToJsonString();
                reply.Calls.Add(new(idPrefix + Vectors.Hex(name + arguments + prompt + reply.Calls.Count)[..24], name, arguments));
            }
            if (reply.Calls.Count == 0)
                reply.Text = lastUser.Trim().Length == 0 ? "You asked nothing in words." : "You asked: " + lastUser.Trim();
        }
        if (json && reply.Calls.Count == 0)
            reply.Text = new JsonObject { ["reply"] = reply.Text }.ToJsonString();
        reply.OutputTokens = CountTokens(reply.Text) + reply.Calls.Sum(c => CountTokens(c.Name + " " + c.Arguments));
        return reply;
    }

    // OpenAI-compatible /chat/completions.
    public static async Task OpenAi(HttpContext ctx, JsonObject body)
    {
        var tools = new HashSet<string>((body["tools"] as JsonArray ?? new JsonArray())
            .Select(t => Str(t?["function"]?["name"])).OfType<string>());
        var names = new Dictionary<string, string>();
        var results = new List<(string, string)>();
        var prompt = new StringBuilder();
        string lastUser = "";
        foreach (var m in body["messages"] as JsonArray ?? new JsonArray())
        {
            string text = TextOf(m?["content"]);
            prompt.AppendLine(text);
            switch (Str(m?["role"]))
            {
                case "user":
                    lastUser = text;
                    results.Clear();
                    break;
                case "assistant":
                    results.Clear();
                    foreach (var tc in m!["tool_calls"] as JsonArray ?? new JsonArray())
                    {
                        if (Str(tc?["id"]) is string callId) names[callId] = Str(tc!["function"]?["name"]) ?? "tool";
                        prompt.AppendLine(Str(tc?["function"]?["name"]) + " " + Str(tc?["function"]?["arguments"]));
                    }
                    break;
                case "tool":
                    results.Add((names.GetValueOrDefault(Str(m!["tool_call_id"]) ?? "", "tool"), text));
                    break;
            }
        }
        bool json = Str(body["response_format"]?["type"])?.StartsWith("json") == true;
        var reply = Decide(lastUser, results, tools, prompt.ToString(), json, "call_");
        string model = Str(body["model"]) ?? "local-chat";
        // The id is derived from the prompt, so an identical request gets the same id again,
        // whereas OpenAI gives each completion a fresh id.
        string id = "chatcmpl-" + Vectors.Hex(prompt.ToString())[..20];
        long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string finish = reply.Calls.Count > 0 ? "tool_calls" : "stop";
        var usage = new JsonObject
        {
            ["prompt_tokens"] = reply.InputTokens,
            ["completion_tokens"] = reply.OutputTokens,
            ["total_tokens"] = reply.InputTokens + reply.OutputTokens
        };
        JsonObject Chunk(JsonNode delta, string? finishReason) => new()
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason })
        };

        if (body["stream"]?.GetValueKind() != JsonValueKind.True)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Calls.Count > 0 && reply.Text == "" ? null : reply.Text };
            if (reply.Calls.Count > 0)
                message["tool_calls"] = new JsonArray(reply.Calls.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments }
                }).ToArray());
            if ((body["modalities"] as JsonArray)?.Any(x => Str(x) == "image") == true)
                message["images"] = new JsonArray(new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(Vectors.Png(lastUser, 64, 64)) }
                });
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage
            });
            return;
        }

        StartSse(ctx);
        await Send(ctx, null, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null));
        foreach (Match p in Piece().Matches(reply.Text))
            await Send(ctx, null, Chunk(new JsonObject { ["content"] = p.Value }, null));
        for (int i = 0; i < reply.Calls.Count; i++)
        {
            var c = reply.Calls[i];
            await Send(ctx, null, Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = i, ["id"] = c.Id, ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = "" }
            }) }, null));
            await Send(ctx, null, Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = i, ["function"] = new JsonObject { ["arguments"] = c.Arguments }
            }) }, null));
        }
        await Send(ctx, null, Chunk(new JsonObject(), finish));
        // The usage chunk is sent on every stream here, while OpenAI sends it only when the
        // request sets stream_options.include_usage.
        var usageChunk = Chunk(new JsonObject(), null);
        usageChunk["choices"] = new JsonArray();
        usageChunk["usage"] = usage;
        await Send(ctx, null, usageChunk);
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    // Anthropic /messages.
    public static async Task Anthropic(HttpContext ctx, JsonObject body)
    {
        var tools = new HashSet<string>((body["tools"] as JsonArray ?? new JsonArray()).Select(t => Str(t?["name"])).OfType<string>());
        var names = new Dictionary<string, string>();
        var results = new List<(string, string)>();
        string system = TextOf(body["system"]);
        var prompt = new StringBuilder(system).AppendLine();
        string lastUser = "";
        bool previousWasToolResult = false;
        foreach (var m in body["messages"] as JsonArray ?? new JsonArray())
        {
            var content = m?["content"];
            var blocks = (content as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            prompt.AppendLine(TextOf(content));
            if (Str(m?["role"]) == "assistant")
            {
                results.Clear();
                previousWasToolResult = false;
                foreach (var b in blocks.Where(b => Str(b["type"]) == "tool_use"))
                {
                    if (Str(b["id"]) is string useId) names[useId] = Str(b["name"]) ?? "tool";
                    prompt.AppendLine(Str(b["name"]) + " " + b["input"]?.ToJsonString());
                }
                continue;
            }
            var toolResults = blocks.Where(b => Str(b["type"]) == "tool_result").ToList();
            if (!previousWasToolResult || toolResults.Count == 0) results.Clear();
            foreach (var b in toolResults)
                results.Add((names.GetValueOrDefault(Str(b["tool_use_id"]) ?? "", "tool"), TextOf(b["content"])));
            previousWasToolResult = toolResults.Count > 0;
            string text = TextOf(content, withToolResults: false);
            if (text.Length > 0 || toolResults.Count == 0) lastUser = text;
        }
        // Anthropic's Messages API has no response_format setting, so this stub picks a JSON reply
        // when the system prompt mentions a JSON object.
        bool json = system.Contains("JSON object", StringComparison.OrdinalIgnoreCase);
        var reply = Decide(lastUser, results, tools, prompt.ToString(), json, "toolu_");
        string model = Str(body["model"]) ?? "local-chat";
        // Also derived from the prompt, so repeated requests share a message id, unlike
        // Anthropic's distinct ids.
        string id = "msg_" + Vectors.Hex(prompt.ToString())[..24];
        string stop = reply.Calls.Count > 0 ? "tool_use" : "end_turn";
        var contentOut = new List<JsonObject>();
        if (reply.Text.Length > 0) contentOut.Add(new JsonObject { ["type"] = "text", ["text"] = reply.Text });
        foreach (var c in reply.Calls)
            contentOut.Add(new JsonObject { ["type"] = "tool_use", ["id"] = c.Id, ["name"] = c.Name, ["input"] = JsonNode.Parse(c.Arguments) });

        if (body["stream"]?.GetValueKind() != JsonValueKind.True)
        {
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(contentOut.ToArray()), ["stop_reason"] = stop, ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = reply.InputTokens, ["output_tokens"] = reply.OutputTokens }
            });
            return;
        }

        StartSse(ctx);
        // Anthropic's stream can also carry ping events, which this stub never sends.
        await Send(ctx, "message_start", new JsonObject
        {
            ["type"] = "message_start",
            ["message"] = new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(),
                ["stop_reason"] = null, ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = reply.InputTokens, ["output_tokens"] = 1 }
            }
        });
        for (int i = 0; i < contentOut.Count; i++)
        {
            var block = contentOut[i];
            bool isText = Str(block["type"]) == "text";
            var start = isText
                ? new JsonObject { ["type"] = "text", ["text"] = "" }
                : new JsonObject { ["type"] = "tool_use", ["id"] = Str(block["id"]), ["name"] = Str(block["name"]), ["input"] = new JsonObject() };
            await Send(ctx, "content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = start });
            var deltas = isText
                ? Piece().Matches(reply.Text).Select(p => new JsonObject { ["type"] = "text_delta", ["text"] = p.Value })
                : new[] { new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = block["input"]!.ToJsonString() } };
            foreach (var d in deltas)
                await Send(ctx, "content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = d });
            await Send(ctx, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = i });
        }
        await Send(ctx, "message_delta", new JsonObject
        {
            ["type"] = "message_delta",
            ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = reply.OutputTokens }
        });
        await Send(ctx, "message_stop", new JsonObject { ["type"] = "message_stop" });
    }

    public static void StartSse(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
    }

    // One SSE event: the JSON on one data line, as the providers write it.
    public static async Task Send(HttpContext ctx, string? eventName, JsonNode data)
    {
        await ctx.Response.WriteAsync((eventName == null ? "" : $"event: {eventName}\n") + "data: " + data.ToJsonString() + "\n\n");
        await ctx.Response.Body.FlushAsync();
    }
}
