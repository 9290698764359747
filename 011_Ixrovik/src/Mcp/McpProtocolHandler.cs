using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp;

/// <summary>
/// The HTTP entry of the dual era MCP endpoint. It decodes the wire, picks the dispatch table
/// once per request and never falls back to one from inside the other.
/// </summary>
/// <remarks>
/// Modern era requests carry the version in the MCP-Protocol-Version header and in
/// params._meta. Legacy requests are bare JSON-RPC with the version negotiated in initialize,
/// and may be sent as batches, which the modern era refuses.
///
/// This handler is transport code only: dispatch, framing and the capability negotiation. The
/// tools and resources live behind IMcpServerHandler.
/// </remarks>
public static class McpProtocolHandler
{
    private static readonly JsonSerializerSettings ParseSettings = new()
    {
        // Floats are read as decimal so an argument keeps its exact value.
        FloatParseHandling = FloatParseHandling.Decimal,
        DateParseHandling = DateParseHandling.None,
        // Hostile input is bounded before it reaches the handler.
        MaxDepth = 64
    };

    /// <summary>
    /// Handles one HTTP request. A notification yields an empty 202, a result or an error yields
    /// a JSON-RPC envelope. Malformed input becomes a typed envelope rather than a dropped connection.
    /// </summary>
    public static async Task<McpHttpResponse> HandleAsync(McpHttpRequest request, IMcpServerHandler handler)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }

        if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            // The server emits no stream, so a GET is refused with an explicit 405.
            McpHttpResponse response = McpHttpResponse.Empty(405);
            response.Headers["Allow"] = "POST";
            return response;
        }

        if (!IsOriginAllowed(request))
        {
            return McpHttpResponse.Json(403, ErrorEnvelope(null, -32600, "Origin not allowed", null));
        }

        JToken? message;
        try
        {
            message = string.IsNullOrWhiteSpace(request.Body)
                ? null
                : JsonConvert.DeserializeObject<JToken>(request.Body, ParseSettings);
        }
        catch (JsonException)
        {
            return McpHttpResponse.Json(400, ErrorEnvelope(null, -32700, "Parse error", null));
        }

        if (message is not (JObject or JArray))
        {
            return McpHttpResponse.Json(400, ErrorEnvelope(null, -32600, "The body must be a JSON-RPC request object", null));
        }

        string? headerVersion = Trim(request.GetHeader("MCP-Protocol-Version"));
        McpEra era = DetectEra(message, headerVersion);

        if (message is JArray batch)
        {
            if (era == McpEra.Modern)
            {
                // Batching was removed by the modern era.
                return McpHttpResponse.Json(400, ErrorEnvelope(null, -32600, "Batch requests are not supported by protocol revision 2026-07-28", null));
            }
            return await HandleLegacyBatchAsync(batch, headerVersion, handler).ConfigureAwait(false);
        }

        JObject single = (JObject)message;
        return era == McpEra.Modern
            ? await HandleModernAsync(request, single, headerVersion, handler).ConfigureAwait(false)
            : await HandleLegacyAsync(single, headerVersion, handler, isBatchItem: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Modern era when the header carries a modern version, or when the body carries
    /// io.modelcontextprotocol/protocolVersion in params._meta. Everything else, including an
    /// absent header, is the legacy era.
    /// </summary>
    public static McpEra DetectEra(JToken body, string? headerVersion)
    {
        if (McpConstants.IsModernVersion(headerVersion))
        {
            return McpEra.Modern;
        }

        // Only the first element of a batch decides the era; later items are never inspected. An
        // empty array is checked as the array itself, which has no params and so is legacy.
        JToken? first = body is JArray array && array.Count > 0 ? array[0] : body;
        if (first is JObject message && message["params"] is JObject parameters
                                      && parameters["_meta"] is JObject meta
                                      && meta["io.modelcontextprotocol/protocolVersion"] != null)
        {
            return McpEra.Modern;
        }
        return McpEra.Legacy;
    }

    private static async Task<McpHttpResponse> HandleModernAsync(
        McpHttpRequest request,
        JObject message,
        string? headerVersion,
        IMcpServerHandler handler)
    {
        JToken? id = message["id"];
        string? method = message["method"]?.Type == JTokenType.String ? (string?)message["method"] : null;

        try
        {
            if (!string.Equals((string?)message["jsonrpc"], "2.0", StringComparison.Ordinal)
                || string.IsNullOrEmpty(method))
            {
                throw new McpException(-32600, "Invalid JSON-RPC request", null, 400);
            }

            // An id of JSON null is still a token here, so only an absent id counts as a
            // notification.
            bool isNotification = id == null;
            JObject parameters = message["params"] as JObject ?? new JObject();

            JObject? meta = parameters["_meta"] as JObject;

            string? metaVersion = meta?["io.modelcontextprotocol/protocolVersion"]?.Type == JTokenType.String
                ? (string?)meta["io.modelcontextprotocol/protocolVersion"]
                : null;

            // Notifications are exempt from header and body correlation.
            if (isNotification)
            {
                return McpHttpResponse.Empty(202);
            }

            if (string.IsNullOrEmpty(headerVersion))
            {
                throw McpException.HeaderMismatch("Missing required header MCP-Protocol-Version");
            }
            if (!McpConstants.IsSupportedModernVersion(headerVersion))
            {
                throw UnsupportedVersion(headerVersion);
            }
            // The header has already passed the supported-version check, so the body value only
            // needs to equal it; an unsupported body version fails as a mismatch rather than as
            // unsupported.
            if (meta == null || string.IsNullOrEmpty(metaVersion))
            {
                throw McpException.InvalidParams("Missing required _meta field io.modelcontextprotocol/protocolVersion");
            }
            if (!string.Equals(metaVersion, headerVersion, StringComparison.Ordinal))
            {
                throw McpException.HeaderMismatch(
                    "Header mismatch: MCP-Protocol-Version '" + headerVersion
                    + "' does not match body value '" + metaVersion + "'");
            }
            if (meta["io.modelcontextprotocol/clientCapabilities"] is not JObject clientCapabilities)
            {
                throw McpException.InvalidParams("Missing required _meta field io.modelcontextprotocol/clientCapabilities");
            }

            // The routing header must echo the body method. A proxy or gateway keys on it without
            // parsing the body, and a disagreement is a spoofing signal rather than a typo.
            string? methodHeader = request.GetHeader("Mcp-Method");
            if (string.IsNullOrEmpty(methodHeader))
            {
                throw McpException.HeaderMismatch("Missing required header Mcp-Method");
            }
            if (!string.Equals(methodHeader, method, StringComparison.Ordinal))
            {
                throw McpException.HeaderMismatch(
                    "Header mismatch: Mcp-Method '" + methodHeader
                    + "' does not match body value '" + method + "'");
            }

            // For tools/call, prompts/get and resources/read the name or uri is mirrored. Other
            // methods carry no target and the header is ignored rather than required.
            (bool hasSource, string source) = GetNameSource(method, parameters);
            if (hasSource)
            {
                string? nameHeader = request.GetHeader("Mcp-Name");
                if (string.IsNullOrEmpty(nameHeader))
                {
                    throw McpException.HeaderMismatch("Missing required header Mcp-Name");
                }
                // The null-forgiving operator is sound because the empty check above has already
                // returned for null.
                if (!TryDecodeHeaderValue(nameHeader!, out string? decodedName))
                {
                    throw McpException.HeaderMismatch("Header Mcp-Name has an invalid value");
                }
                if (!string.Equals(decodedName, source, StringComparison.Ordinal))
                {
                    throw McpException.HeaderMismatch(
                        "Header mismatch: Mcp-Name value '" + decodedName
                        + "' does not match body value '" + source + "'");
                }
            }

            McpCallContext context = new()
            {
                Era = McpEra.Modern,
                ProtocolVersion = headerVersion!,
                ClientCapabilities = clientCapabilities,
                ClientInfo = meta["io.modelcontextprotocol/clientInfo"] as JObject,
                RequestId = id,
                Method = method
            };

            JObject result = await DispatchAsync(context, method, parameters, handler).ConfigureAwait(false);

            // A result missing resultType is implied to be complete, so the field is always sent.
            if (result["resultType"] == null)
            {
                result["resultType"] = "complete";
            }

            // An existing _meta from the handler is kept and only the serverInfo key is
            // overwritten.
            JObject resultMeta = result["_meta"] as JObject ?? new JObject();
            resultMeta["io.modelcontextprotocol/serverInfo"] = ServerInfo(handler);
            result["_meta"] = resultMeta;

            return McpHttpResponse.Json(200, ResultEnvelope(id, result));
        }
        catch (McpException captured)
        {
            // Each McpException carries its own modern status, so a header mismatch and an
            // unsupported version can map to different codes; the legacy path uses a fixed status
            // instead.
            McpHttpResponse response = McpHttpResponse.Json(captured.ModernHttpStatus,
                ErrorEnvelope(id, captured.Code, captured.Message, captured.Data));
            ApplyScopeChallenge(response, captured);
            return response;
        }
    }

    private static async Task<McpHttpResponse> HandleLegacyBatchAsync(JArray batch, string? headerVersion, IMcpServerHandler handler)
    {
        if (batch.Count == 0)
        {
            return McpHttpResponse.Json(400, ErrorEnvelope(null, -32600, "Empty batch", null));
        }

        JArray responses = new();
        foreach (JToken entry in batch)
        {
            if (entry is not JObject message)
            {
                responses.Add(ErrorEnvelope(null, -32600, "Invalid JSON-RPC request", null));
                continue;
            }
            // Each item runs its own version check against the shared header, so one bad version
            // yields an error item for every request in the batch rather than failing the batch.
            McpHttpResponse sub = await HandleLegacyAsync(message, headerVersion, handler, isBatchItem: true).ConfigureAwait(false);
            // Notifications return an empty body and add nothing to the array.
            if (!string.IsNullOrEmpty(sub.Body))
            {
                // The sub-response is serialized then parsed back, which rebuilds the envelope as
                // a fresh token for the array.
                responses.Add(JToken.Parse(sub.Body));
            }
        }

        // An all notification batch yields no body at all, per JSON-RPC 2.0 section 6.
        return responses.Count == 0 ? McpHttpResponse.Empty(202) : McpHttpResponse.Json(200, responses);
    }

    private static async Task<McpHttpResponse> HandleLegacyAsync(JObject message, string? headerVersion, IMcpServerHandler handler, bool isBatchItem)
    {
        JToken? id = message["id"];
        string? method = message["method"]?.Type == JTokenType.String ? (string?)message["method"] : null;

        // The version header rule. An absent header means 2025-03-26 for backwards compatibility,
        // and an unsupported version is rejected with a 400, never silently downgraded.
        string version = string.IsNullOrEmpty(headerVersion) ? "2025-03-26" : headerVersion!;
        // An initialize with no header is let through even when the defaulted version is
        // unsupported, so a client can still negotiate; with a header present the header must be
        // supported.
        if (!McpConstants.IsSupportedLegacyVersion(version)
            && !(string.Equals(method, "initialize", StringComparison.Ordinal) && string.IsNullOrEmpty(headerVersion)))
        {
            McpException unsupported = UnsupportedVersion(version);
            return McpHttpResponse.Json(400, ErrorEnvelope(id, unsupported.Code, unsupported.Message, unsupported.Data));
        }

        // A malformed message without an id is answered like a notification, with 202 and no body,
        // because there is no id to attach an error to.
        if (!string.Equals((string?)message["jsonrpc"], "2.0", StringComparison.Ordinal) || string.IsNullOrEmpty(method))
        {
            return id == null
                ? McpHttpResponse.Empty(202)
                : McpHttpResponse.Json(200, ErrorEnvelope(id, -32600, "Invalid JSON-RPC request", null));
        }

        // Notifications get no response body.
        if (id == null)
        {
            return McpHttpResponse.Empty(202);
        }

        JObject parameters = message["params"] as JObject ?? new JObject();

        try
        {
            if (string.Equals(method, "initialize", StringComparison.Ordinal))
            {
                JToken? requestedVersion = parameters["protocolVersion"];
                string? requested = requestedVersion?.Type == JTokenType.String ? (string?)requestedVersion : null;
                // An unknown or missing version falls back to 2025-11-25 rather than being echoed.
                string negotiated = McpConstants.IsSupportedLegacyVersion(requested)
                    ? requested!
                    : "2025-11-25";

                JObject result = new()
                {
                    ["protocolVersion"] = negotiated,
                    ["capabilities"] = new JObject
                    {
                        ["tools"] = new JObject(),
                        ["resources"] = new JObject()
                    },
                    ["serverInfo"] = ServerInfo(handler)
                };

                if (!string.IsNullOrWhiteSpace(handler.Instructions))
                {
                    result["instructions"] = handler.Instructions;
                }

                McpHttpResponse initResponse = McpHttpResponse.Json(200, ResultEnvelope(id, result));
                // A session id is minted only for a standalone initialize, never inside a batch.
                if (!isBatchItem)
                {
                    initResponse.Headers["Mcp-Session-Id"] = Guid.NewGuid().ToString("N");
                }
                return initResponse;
            }

            if (string.Equals(method, "ping", StringComparison.Ordinal))
            {
                return McpHttpResponse.Json(200, ResultEnvelope(id, new JObject()));
            }

            JObject legacyResult = await DispatchAsync(
                new McpCallContext { Era = McpEra.Legacy, ProtocolVersion = version, RequestId = id, Method = method },
                method,
                parameters,
                handler).ConfigureAwait(false);

            // Modern-only fields are stripped so a legacy client never sees them, whatever the
            // handler returned.
            legacyResult.Remove("resultType");
            legacyResult.Remove("ttlMs");
            legacyResult.Remove("cacheScope");

            return McpHttpResponse.Json(200, ResultEnvelope(id, legacyResult));
        }
        catch (McpException captured)
        {
            // Legacy errors are transported as 200 except a scope failure, which gets 403 so the
            // scope header accompanies a real authorization status.
            McpHttpResponse response = McpHttpResponse.Json(
                captured.InsufficientScope != null ? 403 : 200,
                ErrorEnvelope(id, captured.Code, captured.Message, captured.Data));
            ApplyScopeChallenge(response, captured);
            return response;
        }
    }

    /// <summary>
    /// Shared method surface. Discovery only answers in the modern era.
    /// </summary>
    private static async Task<JObject> DispatchAsync(
        McpCallContext context,
        string method,
        JObject parameters,
        IMcpServerHandler handler)
    {
        JObject? result;
        switch (method)
        {
            // Outside the modern era this case does not match and falls to default, so legacy
            // callers get method not found.
            case "server/discover" when context.IsModern:
                result = Discover(handler);
                break;
            case "tools/list":
                RejectCursor(parameters);
                result = await handler.ListToolsAsync(context, parameters).ConfigureAwait(false);
                break;
            case "tools/call":
                result = await handler.CallToolAsync(context, parameters).ConfigureAwait(false);
                break;
            case "resources/list":
                RejectCursor(parameters);
                result = await handler.ListResourcesAsync(context, parameters).ConfigureAwait(false);
                break;
            case "resources/templates/list":
                RejectCursor(parameters);
                result = await handler.ListResourceTemplatesAsync(context, parameters).ConfigureAwait(false);
                break;
            case "resources/read":
                result = await handler.ReadResourceAsync(context, parameters).ConfigureAwait(false);
                break;
            default:
                throw McpException.MethodNotFound(method);
        }
        // A handler returning null becomes an empty result instead of a null result field.
        return result ?? new JObject();
    }

    /// <summary>
    /// The discovery document: supported versions, capabilities, caching hints and, when set,
    /// the handler's instructions.
    /// </summary>
    private static JObject Discover(IMcpServerHandler handler)
    {
        JObject result = new()
        {
            ["supportedVersions"] = new JArray(McpConstants.ModernVersions),
            ["capabilities"] = new JObject
            {
                ["tools"] = new JObject(),
                ["resources"] = new JObject()
            },
            ["ttlMs"] = 3600000,
            ["cacheScope"] = "public"
        };
        if (!string.IsNullOrWhiteSpace(handler.Instructions))
        {
            result["instructions"] = handler.Instructions;
        }
        return result;
    }

    private static void RejectCursor(JObject? parameters)
    {
        // An explicit JSON null cursor is treated as absent; any other value is refused because
        // these lists are returned in one page.
        if (parameters?["cursor"] != null && parameters["cursor"]!.Type != JTokenType.Null)
        {
            throw McpException.InvalidParams("Invalid cursor");
        }
    }

    /// <summary>
    /// Whether the request method's target is mirrored into Mcp-Name, and that target. Only
    /// tools/call, prompts/get and resources/read carry one; every other method returns false so
    /// the header is left unrequired rather than guessed at.
    /// </summary>
    private static (bool HasSource, string Source) GetNameSource(string method, JObject parameters)
    {
        return method switch
        {
            "tools/call" or "prompts/get" => (true, parameters["name"]?.Type == JTokenType.String ? (string?)parameters["name"] ?? string.Empty : string.Empty),
            "resources/read" => (true, parameters["uri"]?.Type == JTokenType.String ? (string?)parameters["uri"] ?? string.Empty : string.Empty),
            _ => (false, null!)
        };
    }

    /// <summary>
    /// Decodes an Mcp-Name header value. A value travels either raw, which is then held to the
    /// printable ASCII band plus tab, or base64 wrapped as =?base64?...?=. A wrapper that does
    /// not decode is rejected rather than guessed.
    /// </summary>
    public static bool TryDecodeHeaderValue(string? headerValue, out string? decoded)
    {
        decoded = null;
        if (headerValue == null)
        {
            return false;
        }

        const string prefix = "=?base64?";
        const string suffix = "?=";

        // The length test guards against prefix and suffix overlapping; "=?base64?=" passes the
        // two string tests but is one character short.
        if (headerValue.StartsWith(prefix, StringComparison.Ordinal)
            && headerValue.EndsWith(suffix, StringComparison.Ordinal)
            && headerValue.Length >= prefix.Length + suffix.Length)
        {
            string inner = headerValue.Substring(prefix.Length, headerValue.Length - prefix.Length - suffix.Length);
            try
            {
                // Strict UTF-8: a byte sequence that is not valid UTF-8 rejects the whole value.
                decoded = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                    .GetString(Convert.FromBase64String(inner));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // Space through tilde is 0x20 to 0x7E; tab is the only control character allowed.
        foreach (char character in headerValue)
        {
            if (character is < ' ' or > '~')
            {
                if (character != '\t')
                {
                    return false;
                }
            }
        }
        decoded = headerValue;
        return true;
    }

    /// <summary>
    /// Origin check. An absent Origin is allowed, and a present one must match the configured
    /// origin or an entry of the allow list, compared case insensitively and ignoring a trailing slash.
    /// </summary>
    private static bool IsOriginAllowed(McpHttpRequest request)
    {
        string? origin = Trim(request.GetHeader("Origin"));
        if (string.IsNullOrEmpty(origin))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(request.PublicOrigin)
            && string.Equals(origin!.TrimEnd('/'), request.PublicOrigin!.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (string allowed in request.AllowedOrigins ?? Array.Empty<string>())
        {
            // Allow list entries are trimmed of whitespace but the incoming origin was already
            // trimmed by Trim.
            if (!string.IsNullOrWhiteSpace(allowed)
                && string.Equals(origin!.TrimEnd('/'), allowed.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static McpException UnsupportedVersion(string? requested)
    {
        JArray supported = new();
        foreach (string version in McpConstants.ModernVersions)
        {
            supported.Add(version);
        }
        foreach (string version in McpConstants.LegacyVersions)
        {
            supported.Add(version);
        }

        // The list names modern versions then legacy ones, so a client of either era can pick a
        // version from the error.
        return new McpException(
            -32022,
            "Unsupported protocol version",
            new JObject
            {
                ["supported"] = supported,
                ["requested"] = requested
            },
            400);
    }

    private static void ApplyScopeChallenge(McpHttpResponse response, McpException ex)
    {
        if (!string.IsNullOrEmpty(ex.InsufficientScope))
        {
            response.Headers["X-Mcp-Insufficient-Scope"] = ex.InsufficientScope!;
        }
    }

    private static JObject ServerInfo(IMcpServerHandler handler)
    {
        return new JObject
        {
            ["name"] = handler.ServerName,
            ["version"] = handler.ServerVersion
        };
    }

    /// <summary>
    /// The success envelope. It never stamps resultType; the era decides whether that field is sent.
    /// </summary>
    public static JObject ResultEnvelope(JToken? id, JObject result)
    {
        return new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["result"] = result
        };
    }

    public static JObject ErrorEnvelope(JToken? id, int code, string? message, JToken? data)
    {
        JObject error = new()
        {
            ["code"] = code,
            ["message"] = message ?? "Error"
        };
        if (data != null)
        {
            error["data"] = data;
        }

        JObject envelope = new()
        {
            ["jsonrpc"] = "2.0"
        };
        // An absent id leaves the key out entirely rather than writing a JSON null.
        if (id != null)
        {
            envelope["id"] = id.DeepClone();
        }
        envelope["error"] = error;
        return envelope;
    }

    private static string? Trim(string? value)
    {
        // A whitespace-only value becomes null, so such a header counts as absent everywhere it is
        // read.
        return string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
    }
}
