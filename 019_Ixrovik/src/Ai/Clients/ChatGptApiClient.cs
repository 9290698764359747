/*
 * Sends chat requests to a language-model provider. It speaks either the OpenAI-style chat
 * completions format or the Anthropic Messages format, and returns a single GptResponse. Create
 * reads the provider settings item and resolved credentials, and picks API-key or OAuth
 * authentication. It also decides once whether the client uses the Anthropic format, and that flag
 * later routes every GetResponse call. GetResponse builds the request and posts it. It then
 * streams or reads the reply, folds deltas into a running result, feeds the optional callback, and
 * records payloads and raw replies per agent for diagnostics. Transport failures and provider
 * errors come back as a GptResponse with Error set instead of as exceptions.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Models;
using Sitecore.Data;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Holds the per-instance routing flag and provider type from construction. It relies on the
    /// base class for BaseUrl, the access token and HTTP client setup. Each request creates and
    /// disposes its own HttpClient, so no HTTP state is shared between calls.
    /// </summary>
    public class ChatGptApiClient : OpenAiBaseClient
    {
        /// <summary>
        /// Sent as the anthropic-version header on every request that ConfigureAnthropicHttpClient
        /// builds.
        /// </summary>
        private const string AnthropicVersionHeader = "2023-06-01";
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Fixed at construction from ShouldUseAnthropicNativeApi. When true, GetResponse hands
        /// every request to GetAnthropicResponse, and the OpenAI-style payload is never built.
        /// </summary>
        private readonly bool _useAnthropicNativeApi;
        /// <summary>
        /// Only used in the log line written before each Anthropic request. It is null when the
        /// factory was bypassed and no type was given.
        /// </summary>
        private readonly string _providerType;
        
        /// <summary>
        /// Gets or sets whether to use deterministic output (seed defaults to 1 if not set)
        /// </summary>
        public bool? Deterministic { get; set; }
        
        /// <summary>
        /// Gets or sets the seed value for deterministic output
        /// </summary>
        public int? Seed { get; set; }

        /// <summary>
        /// API-key constructor, which Create uses whenever a key is configured. The routing flag
        /// must agree with the endpoint path already baked into baseUrl, because Create derives
        /// both from the same decision.
        /// </summary>
        public ChatGptApiClient(string apiKey, string baseUrl, ITraceLog traceLog, bool useAnthropicNativeApi = false, string providerType = null)
            : base(apiKey, baseUrl, traceLog)
        {
            // Logs through the base class's TraceLog, which the base constructor has already set,
            // even though _traceLog is assigned on the next line.
            TraceLog?.Debug<ChatGptApiClient>("ChatGptApiClient created for host " + baseUrl);
            _traceLog = traceLog;
            _useAnthropicNativeApi = useAnthropicNativeApi;
            _providerType = providerType;
        }

        /// <summary>
        /// OAuth constructor. Create only reaches it when all four OAuth values are non-empty and
        /// no API key exists. For Anthropic providers it is never reached from Create, because that
        /// case throws first.
        /// </summary>
        public ChatGptApiClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, ITraceLog traceLog, bool useAnthropicNativeApi = false, string providerType = null)
            : base(clientId, clientSecret, authUrl, scope, baseUrl, traceLog)
        {
            _traceLog = traceLog;
            _useAnthropicNativeApi = useAnthropicNativeApi;
            _providerType = providerType;
            TraceLog?.Debug<ChatGptApiClient>("ChatGptApiClient created for host " + baseUrl + " with ClientId " + clientId);
        }

        /// <summary>
        /// Builds a client for a model from its provider settings item. Credentials from an
        /// optional secret resolver win field by field over the item's legacy fields. An API key is
        /// preferred, and OAuth is the fallback for non-Anthropic providers. Any other combination
        /// throws an exception whose message lists what is missing. Unlike GetResponse,
        /// configuration problems here surface as exceptions.
        /// </summary>
        public static ChatGptApiClient Create(AiModel model, ITraceLog traceLog, Database database = null)
        {
            // The SecurityDisabler scope spans the whole lookup, so the provider item and its
            // fields are read regardless of the current user's item access rights.
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                // Argument checks run inside the disabler scope but before any item lookup, so a
                // null model or trace log fails fast.
                if (model == null)
                    throw new ArgumentNullException("model", "Model cannot be null");

                if (traceLog == null)
                    throw new ArgumentNullException(nameof(traceLog));

                traceLog.Debug<ChatGptApiClient>("Create Api Client for model: " + model.Name);


                // Get the AI provider settings base item
                var providerItem = GetProviderItem(model, database);
                // The resolver is optional. If the service provider or the registration is absent,
                // resolvedCredentials stays null and every value below falls back to the item's
                // own fields.
                var secretResolver = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IAiProviderSecretResolver>();
                AiProviderCredentials resolvedCredentials = secretResolver?.Resolve(providerItem);

                // Logged before the null check, so a missing provider item leaves a debug line
                // with an empty URI ahead of the error.
                traceLog?.Debug<ChatGptApiClient>("Provider settings item: " + providerItem?.Uri);

                // A missing provider item is fatal. The message includes the model's provider ID
                // and the database name, and shows "master" when no database was passed.
                if (providerItem == null)
                {
                    traceLog?.Error<ChatGptApiClient>("Could not find AI provider settings item");
                    throw new Exception($@"AI Configuration Error: Cannot find provider settings for model '{model?.Name}'.

Technical Details:
- Model: {model?.Name}
- Expected Provider ID: {model?.ProviderItemId}
- Database: {database?.Name ?? "master"}

Please ensure:
1. The provider item exists in Sitecore
2. The model is correctly configured with a valid provider reference
3. You have access to view the provider item");
                }

                // Resolve secrets at runtime. Legacy fields remain as a fallback for provider items configured with existing items.
                string apiKey = resolvedCredentials?.ApiKey ?? providerItem["API Key"];
                // A resolved base URL overrides the item's "API Base Url" field. The provider type
                // is only ever read from the item.
                string apiBaseUrl = resolvedCredentials?.BaseUrl ?? providerItem["API Base Url"];
                string providerType = providerItem["Provider Type"];
                // The routing decision is made once here. It picks both the endpoint path and the
                // constructor flag, so the URL and the payload format always match.
                bool useAnthropicNativeApi = ShouldUseAnthropicNativeApi(providerType, apiBaseUrl);
                string endpointPath = useAnthropicNativeApi ? "/messages" : "/chat/completions";
                string fullBaseUrl = CreateBaseUrl((apiBaseUrl ?? string.Empty).TrimEnd('/'), endpointPath);

                // Prefer API key authentication whenever a key is configured
                if (!string.IsNullOrEmpty(apiKey))
                {
                    // When an API key exists, the OAuth fields are never read, even if they are
                    // fully configured.
                    return new ChatGptApiClient(apiKey, fullBaseUrl, traceLog, useAnthropicNativeApi, providerType);
                }

                // If we reach here for Anthropic, it means no API key was found
                if (useAnthropicNativeApi)
                {
                    // Anthropic only supports the key path in this factory. With no key, it throws
                    // rather than trying OAuth.
                    throw new Exception(
                        $"AI Configuration Error: Anthropic provider '{providerItem?.Name}' requires an API key authentication method.\n\n" +
                        $"Technical Details:\n" +
                        $"- Provider Item: {providerItem?.Paths.FullPath}\n" +
                        $"- Provider ID: {providerItem?.ID}\n\n" +
                        $"Please configure the 'API Key' field or connection string for this Anthropic provider.");
                }

                // Try the OAuth approach (default or fallback)
                var clientId = resolvedCredentials?.ClientId ?? providerItem["Client ID"];
                // Each OAuth value is resolved independently, so a resolver may supply some values
                // while the item supplies the rest.
                var clientSecret = resolvedCredentials?.ClientSecret ?? providerItem["Client Secret"];
                var authUrl = resolvedCredentials?.AuthUrl ?? providerItem["Auth URL"];
                var scope = resolvedCredentials?.Scope ?? providerItem["Scope"];

                // Check if we have OAuth configuration
                var hasCompleteOAuthConfig = !string.IsNullOrEmpty(clientId) &&
                                            !string.IsNullOrEmpty(clientSecret) &&
                                            !string.IsNullOrEmpty(authUrl) &&
                                            !string.IsNullOrEmpty(scope);

                // All four OAuth values must be non-empty. One blank value falls through to the
                // error below.
                if (hasCompleteOAuthConfig)
                {
                    return new ChatGptApiClient(clientId, clientSecret, authUrl, scope, fullBaseUrl, traceLog, useAnthropicNativeApi, providerType);
                }

                // If no valid authentication method is available, provide helpful error
                var missingFields = new List<string>();
                // The missing-field list is built only for the error message. "API Key
                // (alternative)" is always added here, because a non-empty key would have returned
                // earlier.
                if (string.IsNullOrEmpty(clientId)) missingFields.Add("Client ID");
                if (string.IsNullOrEmpty(clientSecret)) missingFields.Add("Client Secret");
                if (string.IsNullOrEmpty(authUrl)) missingFields.Add("Auth URL");
                if (string.IsNullOrEmpty(scope)) missingFields.Add("Scope");
                if (string.IsNullOrEmpty(apiKey)) missingFields.Add("API Key (alternative)");

                // Thrown when neither a key nor a complete OAuth set is available. The message
                // names the item path, the item ID and the missing fields.
                throw new Exception(
                    $"AI Configuration Error: Incomplete authentication settings for provider '{providerItem?.Name}'.\n\n" +
                    $"Technical Details:\n" +
                    $"- Provider Item: {providerItem?.Paths.FullPath}\n" +
                    $"- Provider ID: {providerItem?.ID}\n" +
                    $"- Missing Fields: {string.Join(", ", missingFields)}\n\n" +
                    $"Authentication Options:\n" +
                    $"Option 1 (API Key): Configure the 'API Key' field\n" +
                    $"Option 2 (OAuth): Configure all OAuth fields: Client ID, Client Secret, Auth URL, and Scope\n\n" +
                    $"Please update the provider configuration in Sitecore with one of these authentication methods.");
            }
        }

        /// <summary>
        /// Returns true when the provider type is "anthropic" after trimming and ignoring case. For
        /// example, " Anthropic " gives true. Failing that, it returns true when the base URL
        /// contains "api.anthropic.com" in any casing, so a provider typed "openai" that points at
        /// that host still uses the Anthropic format. A null or blank type and URL give false.
        /// </summary>
        private static bool ShouldUseAnthropicNativeApi(string providerType, string providerBaseUrl)
        {
            if (!string.IsNullOrWhiteSpace(providerType) &&
                providerType.Trim().Equals("anthropic", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(providerBaseUrl) &&
                   providerBaseUrl.IndexOf("api.anthropic.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sends a chat request to the configured provider (an OpenAI-compatible chat completions endpoint or
        /// the Anthropic Messages endpoint), optionally streaming the response, and returns a populated
        /// <see cref="GptResponse"/> instance while still invoking the optional <paramref name="callback"/>
        /// for incremental updates.
        /// </summary>
        /// <param name="model">Model metadata including maximum token limits.</param>
        /// <param name="messages">Conversation history to forward to the provider.</param>
        /// <param name="functions">Tool definitions the model can call.</param>
        /// <param name="callback">Optional streaming callback invoked for each parsed delta.</param>
        /// <param name="maxTokens">Explicit cap for response tokens; falls back to the model configuration.</param>
        /// <param name="forceJsonResponse">
        /// Requests a JSON object response. For Anthropic this is done with a strict JSON instruction in the system prompt,
        /// so callers must still validate or repair the final JSON payload.
        /// </param>
        /// <param name="stream">Whether to use streaming response mode</param>
        /// <param name="cancellationToken">A token to monitor for cancellation requests</param>
        /// <param name="agentId">Optional agent id for diagnostic payload capture.</param>
        /// <returns>Aggregated <see cref="GptResponse"/> for the completed generation.</returns>
        public async Task<GptResponse> GetResponse(AiModel model, List<ChatMessage> messages, List<GptFunction> functions, Func<GptResponse, Task> callback, int? maxTokens = null, bool forceJsonResponse = false, bool stream = true, CancellationToken cancellationToken = default, Guid? agentId = null)
        {
            // Model name and reasoning effort may be null. The OpenAI payload then carries nulls
            // for them, and the Anthropic payload gets a null model.
            string modelName = model?.Name;
            string effort = model?.ReasoningEffort;
            // Normalize message ids: auto-increment unless explicitly set by caller
            messages = SanitizeEmptyAssistantMessages(messages);

            // After empty assistant messages are removed, every message's Id is overwritten with
            // its position in the sanitized list. Ids are therefore always 0..n-1 with no gaps,
            // whatever the caller set. The image retry path calls GetResponse again, so ids are
            // renumbered on that pass too.
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                m.Id = i;
            }

            // if no explicit maximum tokens, use the full response token limit.
            int? effectiveMaxTokens = maxTokens ?? model?.MaxResponseTokens;

            // payloadMaxTokens is the limit actually sent to an OpenAI-style endpoint. It stays
            // null, and so is omitted, when no limit is known or when the requested limit reaches
            // the whole context window.
            int? payloadMaxTokens = null;
            if (effectiveMaxTokens != null)
            {
                int? contextWindow = model?.MaxContextWindowTokens;
                bool isFullContextLimit = contextWindow != null && effectiveMaxTokens >= contextWindow;

                // When the limit is below the window, it is capped so that at least 4096 tokens of
                // the window stay free. Example: a limit of 8000 with a 128000 window gives
                // min(8000, 123904) = 8000. A limit of 5000 with a 6000 window gives min(5000,
                // 1904) = 1904. A window of 3000 clamps to max(0, -1096) = 0, which sends 0. A
                // limit of 128000 with a 128000 window counts as a full-context limit and sends
                // nothing.
                if (!isFullContextLimit)
                    payloadMaxTokens = contextWindow != null ? Math.Min(effectiveMaxTokens.Value, Math.Max(0, contextWindow.Value - 4096)) : effectiveMaxTokens;
            }

            if (_useAnthropicNativeApi)
            {
                // The Anthropic path receives both the uncapped and the capped limit, because the
                // Anthropic payload always needs a concrete max_tokens.
                return await GetAnthropicResponse(model, messages, functions, callback, effectiveMaxTokens, payloadMaxTokens, forceJsonResponse, stream, cancellationToken, agentId);
            }

            // stream_options with include_usage is only set when streaming, which asks the server
            // to report token usage during the stream. tools stays null when the list is null or
            // empty, so an empty array is never sent.
            var payload = new GptPayload
            {
                model = modelName,
                messages = messages.ToList(),
                max_completion_tokens = payloadMaxTokens,
                stream = stream,
                stream_options = stream ? new StreamOptions { include_usage = true } : null,
                tools = functions?.Any() != true
                    ? null
                    : functions?.Select(x => new GptTool
                    {
                        type = "function",
                        function = x
                    }).ToList(),
                reasoning_effort = effort
            };

            // Add any additional parameters that aren't part of the standard payload
            if (model?.AdditionalParameters != null && model.AdditionalParameters.Any())
            {
                // Additional model parameters are typed by trying bool first, then a 64-bit
                // integer, then an invariant-culture double, and otherwise keeping the string.
                // Examples: "true" becomes a boolean, "42" becomes a long, "0.7" becomes a double,
                // "1e3" fails as a long but becomes 1000.0 as a double, and "auto" stays a string.
                // A key repeated in the dictionary cannot occur, and a later assignment for the
                // same key would overwrite the earlier one.
                payload.ExtraParameters = new Dictionary<string, JToken>();

                foreach (var kvp in model.AdditionalParameters)
                {
                    // Try to parse the value as a proper type (boolean, number, or string)
                    if (bool.TryParse(kvp.Value, out bool boolVal))
                    {
                        payload.ExtraParameters[kvp.Key] = boolVal;
                    }
                    else if (long.TryParse(kvp.Value, out long longVal))
                    {
                        payload.ExtraParameters[kvp.Key] = longVal;
                    }
                    else if (double.TryParse(kvp.Value, System.Globalization.NumberStyles.Any,
                             System.Globalization.CultureInfo.InvariantCulture, out double doubleVal))
                    {
                        payload.ExtraParameters[kvp.Key] = doubleVal;
                    }
                    else
                    {
                        // Store as string if we can't parse it as another type
                        payload.ExtraParameters[kvp.Key] = kvp.Value;
                    }
                }
            }

            if (model?.Providers != null && model.Providers.Any())
            {
                // Restricts routing to the model's listed providers by sending them as
                // provider.only. It is only added when the list is non-empty.
                payload.provider = new ProviderConfig
                {
                    Only = model.Providers
                };
            }

            if (Deterministic == true)
            {
                // The seed is only sent when Deterministic is exactly true. A null Seed then
                // defaults to 1, while Deterministic null or false sends no seed even if Seed is
                // set.
                payload.seed = Seed ?? 1;
            }

            // On this path, JSON mode is requested through response_format. The Anthropic path
            // instead adds a system-prompt instruction.
            if (forceJsonResponse)
                payload.response_format = new ResponseFormat { type = "json_object" };

            // The same serialized string is both stored for diagnostics and posted, so the stored
            // payload matches the request byte for byte.
            string jsonString = JsonConvert.SerializeObject(payload, Formatting.Indented);

            // Approximate input tokens by serializing messages only (excludes payload wrapper/formatting)
            int approxPromptTokens = 0;
            try
            {
                string messagesOnlyJson = JsonConvert.SerializeObject(payload.messages);
                // Rough input estimate of one token per four characters of the serialized message
                // list, rounded up. Example: 1002 characters gives ceil(250.5) = 251. It is only
                // used when the provider reports no usage or the call fails.
                approxPromptTokens = (int)Math.Ceiling((messagesOnlyJson?.Length ?? 0) / 4.0);
            }
            catch
            {
                // Ignore serialization issues for approximation purposes
            }

            // Store payload for diagnostics if agentId is provided
            if (agentId.HasValue && agentId.Value != Guid.Empty)
            {
                // Diagnostics are captured only for a non-empty agent id. The same guard protects
                // every later StoreResponse call in this method.
                PayloadDebugStore.Store(agentId.Value, jsonString);
                TraceLog?.Debug<ChatGptApiClient>($"Payload stored for agent {agentId.Value}");
            }

            try
            {
                // The base class configures the HttpClient for the base URL and model. The client
                // is disposed after this single request.
                using (HttpClient client = ConfigureHttpClient(BaseUrl, modelName))
                {
                    // An empty relative URI makes the request target the client's base address,
                    // which already includes the endpoint path.
                    using (var request = new HttpRequestMessage(HttpMethod.Post, ""))
                    {
                        request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                        // ResponseHeadersRead returns as soon as headers arrive, so a streamed
                        // body can be read line by line while it is still being generated. The
                        // cancellation token covers both sending and header receipt.
                        var response = await client.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            cancellationToken
                        ).ConfigureAwait(false);

                        // A non-success status never throws. The error body is logged, stored, and
                        // returned as the Error text with zero input tokens.
                        if (!response.IsSuccessStatusCode)
                        {
                            // Log the error response content for debugging
                            var errorContent = await response.Content.ReadAsStringAsync();

                            // Store error response for diagnostics if agentId is provided
                            if (agentId.HasValue && agentId.Value != Guid.Empty)
                            {
                                PayloadDebugStore.StoreResponse(agentId.Value, errorContent);
                            }

                            _traceLog.Error<ChatGptApiClient>($"Error response: {errorContent}");

                            // If the provider/model rejects image content, retry without images
                            if (IsImageRelatedError(errorContent) && HasImageContent(messages))
                            {
                                _traceLog.Warn<ChatGptApiClient>("Provider/model does not support images. Retrying without image content.");
                                var messagesWithoutImages = StripImageContent(messages);
                                // Retries once without images. StripImageContent leaves no
                                // ImageChatContent in List<object> content, so on the second pass
                                // HasImageContent is false and a repeated error is returned
                                // instead of recursing again. The original maxTokens is passed
                                // through, so the token limits are recomputed the same way.
                                return await GetResponse(model, messagesWithoutImages, functions, callback, maxTokens, forceJsonResponse, stream, cancellationToken, agentId);
                            }

                            return new GptResponse
                            {
                                Error = errorContent,
                                NumInputTokens = 0
                            };
                        }

                        if (stream)
                        {
                            // The streamed body is parsed by ProcessResponseStream, which invokes
                            // the callback for each chunk and returns the aggregated result. The
                            // raw server-sent-event lines are collected on the side for
                            // diagnostics.
                            var responseStream = await response.Content.ReadAsStreamAsync();

                            // Capture raw SSE response for diagnostics
                            var rawResponseBuilder = new StringBuilder();
                            var result = await ProcessResponseStream(responseStream, callback, cancellationToken, rawResponseBuilder);

                            // Store raw SSE response for diagnostics if agentId is provided
                            if (agentId.HasValue && agentId.Value != Guid.Empty)
                            {
                                PayloadDebugStore.StoreResponse(agentId.Value, rawResponseBuilder.ToString());
                            }

                            // Ensure we always return input tokens. Some models omit usage if reasoning is enabled.
                            // Fall back to an approximate count based on serialized messages (not the full payload)
                            if (((result.NumInputTokens ?? 0) <= 0 && (result.NumOutputTokens ?? 0) <= 0) || (result.NumInputTokens <= 0 && (result.ToolCalls?.Any() ?? false)))
                            {
                                try
                                {
                                    if ((result.NumInputTokens ?? 0) <= 0) result.NumInputTokens = approxPromptTokens;
                                    if ((result.NumOutputTokens ?? 0) <= 0)
                                    {
                                        // Output is estimated from the text plus each tool call's
                                        // name and arguments at four characters per token.
                                        // Example: content of 10 characters plus "search" and
                                        // {"q":"x"} (15 characters) gives ceil(25 / 4) = 7.
                                        string toolText = result.ToolCalls != null ? string.Join("", result.ToolCalls.Select(tc => (tc.Function?.Name) + (tc.Function?.Arguments))) : string.Empty;
                                        string combined = (result.Content ?? string.Empty) + toolText;
                                        int approxOut = (int)Math.Ceiling((combined?.Length ?? 0) / 4.0);
                                        result.NumOutputTokens = approxOut;
                                    }
                                }
                                catch { /* ignore approximation errors */ }
                            }
                            return result;
                        }
                        else
                        {
                            // Non-streaming response
                            var responseContent = await response.Content.ReadAsStringAsync();

                            // Store raw response for diagnostics if agentId is provided
                            if (agentId.HasValue && agentId.Value != Guid.Empty)
                            {
                                PayloadDebugStore.StoreResponse(agentId.Value, responseContent);
                            }

                            // Without streaming, the whole body is parsed at once and the
                            // callback, if any, is invoked a single time with the final result.
                            return await ProcessNonStreamingResponse(responseContent, callback);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _traceLog.Warn<ChatGptApiClient>("Request was cancelled by the caller");

                if (agentId.HasValue && agentId.Value != Guid.Empty)
                {
                    // Records that the caller cancelled, so the agent run's diagnostics show where
                    // the cancellation was seen.
                    Ixrovik.Agents.AgentRunDiagnosticsStore.RecordCancellationObserved(
                        agentId.Value,
                        "ChatGptApiClient.GetResponse",
                        "Provider request canceled because the caller cancellation token was signaled");
                }

                // Error results from exceptions keep the approximate prompt size, so callers can
                // still account for the input that was sent.
                return new GptResponse { Error = "request_cancelled", NumInputTokens = approxPromptTokens };
            }
            catch (OperationCanceledException timeoutEx)
            {
                _traceLog.Error<ChatGptApiClient>($"Request timed out: {timeoutEx.Message}");
                return new GptResponse { Error = "request_timeout", NumInputTokens = approxPromptTokens };
            }
            catch (HttpRequestException httpEx)
            {
                _traceLog.Error<ChatGptApiClient>($"HTTP request failed: {httpEx.Message}");
                // Connection-level failures are flattened into a "network_error: " message rather
                // than rethrown.
                return new GptResponse { Error = $"network_error: {httpEx.Message}", NumInputTokens = approxPromptTokens };
            }
            catch (Exception ex)
            {
                _traceLog.Error<ChatGptApiClient>($"Unexpected error during API request: {ex.Message}");
                // Any other exception, including JSON parse failures while reading the stream,
                // ends here as an "unexpected_error: " result.
                return new GptResponse { Error = $"unexpected_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
        }

        /// <summary>
        /// Anthropic counterpart of the request half of GetResponse. It mirrors the same
        /// diagnostics capture, image retry, error results and token fallbacks, but builds the
        /// Messages format and parses Anthropic events.
        /// </summary>
        private async Task<GptResponse> GetAnthropicResponse(AiModel model, List<ChatMessage> messages, List<GptFunction> functions, Func<GptResponse, Task> callback, int? effectiveMaxTokens, int? payloadMaxTokens, bool forceJsonResponse, bool stream, CancellationToken cancellationToken, Guid? agentId)
        {
            var payload = BuildAnthropicPayload(model, messages, functions, effectiveMaxTokens, payloadMaxTokens, forceJsonResponse, stream);
            // The payload is a JObject, so it is serialized with its own ToString. Indented
            // formatting is kept for readable diagnostics.
            string jsonString = payload.ToString(Formatting.Indented);

            int approxPromptTokens = 0;
            try
            {
                // Unlike the OpenAI path, the estimate counts the whole indented payload,
                // including system text, tools and whitespace. It therefore runs higher than a
                // messages-only estimate of the same conversation.
                approxPromptTokens = (int)Math.Ceiling(jsonString.Length / 4.0);
            }
            catch
            {
                // Ignore approximation errors and continue without prompt-token estimation.
            }

            if (agentId.HasValue && agentId.Value != Guid.Empty)
            {
                PayloadDebugStore.Store(agentId.Value, jsonString);
                TraceLog?.Debug<ChatGptApiClient>($"Anthropic payload stored for agent {agentId.Value}");
            }

            try
            {
                // The client and the request share one using scope and are both disposed when it
                // ends, after the stream has been fully read.
                using (var client = ConfigureAnthropicHttpClient(stream))
                using (var request = new HttpRequestMessage(HttpMethod.Post, ""))
                {
                    request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                    // Logs the target address and provider type for each Anthropic request, with
                    // "unknown" when no type was supplied.
                    _traceLog.Info($"Posting Anthropic request to {client.BaseAddress} (providerType={_providerType ?? "unknown"})");

                    var response = await client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken
                    ).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();

                        if (agentId.HasValue && agentId.Value != Guid.Empty)
                        {
                            PayloadDebugStore.StoreResponse(agentId.Value, errorContent);
                        }

                        _traceLog.Error<ChatGptApiClient>($"Anthropic error response: {errorContent}");

                        if (IsImageRelatedError(errorContent) && HasImageContent(messages))
                        {
                            _traceLog.Warn<ChatGptApiClient>("Anthropic provider/model does not support images. Retrying without image content.");
                            var messagesWithoutImages = StripImageContent(messages);
                            // Same single retry as the OpenAI path. Stripped messages contain no
                            // images, so a second image error is returned instead of looping. The
                            // already-computed token limits are reused unchanged.
                            return await GetAnthropicResponse(model, messagesWithoutImages, functions, callback, effectiveMaxTokens, payloadMaxTokens, forceJsonResponse, stream, cancellationToken, agentId);
                        }

                        return new GptResponse
                        {
                            Error = GetAnthropicErrorMessage(errorContent),
                            NumInputTokens = 0
                        };
                    }

                    if (stream)
                    {
                        var responseStream = await response.Content.ReadAsStreamAsync();
                        var rawResponseBuilder = new StringBuilder();
                        // Events are folded by block index, and the callback gets a full snapshot
                        // after each event except message_stop.
                        var result = await ProcessAnthropicResponseStream(responseStream, callback, cancellationToken, rawResponseBuilder);

                        if (agentId.HasValue && agentId.Value != Guid.Empty)
                        {
                            PayloadDebugStore.StoreResponse(agentId.Value, rawResponseBuilder.ToString());
                        }

                        // Same zero-usage fallback as the OpenAI path. Here the input estimate
                        // comes from the full payload length.
                        if (((result.NumInputTokens ?? 0) <= 0 && (result.NumOutputTokens ?? 0) <= 0) || (result.NumInputTokens <= 0 && (result.ToolCalls?.Any() ?? false)))
                        {
                            try
                            {
                                if ((result.NumInputTokens ?? 0) <= 0) result.NumInputTokens = approxPromptTokens;
                                if ((result.NumOutputTokens ?? 0) <= 0)
                                {
                                    string toolText = result.ToolCalls != null
                                        ? string.Join("", result.ToolCalls.Select(tc => (tc.Function?.Name) + (tc.Function?.Arguments)))
                                        : string.Empty;
                                    string combined = (result.Content ?? string.Empty) + toolText;
                                    result.NumOutputTokens = (int)Math.Ceiling((combined?.Length ?? 0) / 4.0);
                                }
                            }
                            catch
                            {
                                // Ignore approximation errors and keep the parsed usage only.
                            }
                        }

                        return result;
                    }

                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (agentId.HasValue && agentId.Value != Guid.Empty)
                    {
                        PayloadDebugStore.StoreResponse(agentId.Value, responseContent);
                    }

                    // Non-streaming Anthropic replies carry usage and all content blocks in one
                    // JSON object.
                    return await ProcessAnthropicNonStreamingResponse(responseContent, callback);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _traceLog.Warn<ChatGptApiClient>("Anthropic request was cancelled by the caller");

                if (agentId.HasValue && agentId.Value != Guid.Empty)
                {
                    Ixrovik.Agents.AgentRunDiagnosticsStore.RecordCancellationObserved(
                        agentId.Value,
                        "ChatGptApiClient.GetAnthropicResponse",
                        "Provider request canceled because the caller cancellation token was signaled");
                }

                return new GptResponse { Error = "request_cancelled", NumInputTokens = approxPromptTokens };
            }
            catch (OperationCanceledException timeoutEx)
            {
                _traceLog.Error<ChatGptApiClient>($"Anthropic request timed out: {timeoutEx.Message}");
                return new GptResponse { Error = "request_timeout", NumInputTokens = approxPromptTokens };
            }
            catch (HttpRequestException httpEx)
            {
                _traceLog.Error<ChatGptApiClient>($"Anthropic HTTP request failed: {httpEx.Message}");
                return new GptResponse { Error = $"network_error: {httpEx.Message}", NumInputTokens = approxPromptTokens };
            }
            catch (Exception ex)
            {
                _traceLog.Error<ChatGptApiClient>($"Unexpected Anthropic error during API request: {ex.Message}");
                return new GptResponse { Error = $"unexpected_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
        }

        /// <summary>
        /// Assembles the Messages request. System text is pulled out of the message list into a
        /// separate system field, and max_tokens is always present because
        /// ResolveAnthropicMaxTokens never returns null.
        /// </summary>
        private JObject BuildAnthropicPayload(AiModel model, List<ChatMessage> messages, List<GptFunction> functions, int? effectiveMaxTokens, int? payloadMaxTokens, bool forceJsonResponse, bool stream)
        {
            var convertedMessages = BuildAnthropicMessages(messages, forceJsonResponse, out var systemContent);
            var payload = new JObject
            {
                ["model"] = model?.Name,
                ["messages"] = convertedMessages,
                ["max_tokens"] = ResolveAnthropicMaxTokens(effectiveMaxTokens, payloadMaxTokens, model),
                ["stream"] = stream
            };

            // system is left out entirely when no system text or JSON instruction exists, rather
            // than sent empty.
            if (systemContent != null)
            {
                payload["system"] = systemContent;
            }

            if (functions?.Any() == true)
            {
                // Tools are converted one to one. An empty or null function list leaves the tools
                // field out.
                payload["tools"] = new JArray(functions.Select(CreateAnthropicTool));
            }

            return payload;
        }

        /// <summary>
        /// Maps chat roles to Anthropic messages in their original order. All system messages,
        /// wherever they appear, are merged into one system block list. Assistant messages keep
        /// their tool calls as tool_use blocks. Tool messages become user-role tool_result
        /// messages. Null messages are skipped.
        /// </summary>
        private JArray BuildAnthropicMessages(List<ChatMessage> messages, bool forceJsonResponse, out JToken systemContent)
        {
            var convertedMessages = new JArray();
            var systemBlocks = new JArray();

            foreach (var message in messages ?? Enumerable.Empty<ChatMessage>())
            {
                if (message == null)
                {
                    continue;
                }

                // Roles are trimmed and lowercased, and a null role counts as user. Any role other
                // than system, assistant or tool is sent as user with images allowed.
                string role = (message.Role ?? "user").Trim().ToLowerInvariant();
                switch (role)
                {
                    case "system":
                        AppendAnthropicSystemContent(systemBlocks, message.Content);
                        break;
                    case "assistant":
                        convertedMessages.Add(CreateAnthropicAssistantMessage(message));
                        break;
                    case "tool":
                        convertedMessages.Add(CreateAnthropicToolResultMessage(message));
                        break;
                    default:
                        convertedMessages.Add(CreateAnthropicStandardMessage("user", message.Content, allowImages: true));
                        break;
                }
            }

            if (forceJsonResponse)
            {
                // In JSON mode, the instruction is appended after all other system text, separated
                // from it like any further system message.
                AppendAnthropicSystemContent(systemBlocks, "Respond with a single valid JSON object and no additional text.");
            }

            // The out value is null rather than an empty array when no system text exists, which
            // tells the payload builder to omit the field.
            systemContent = systemBlocks.Count > 0 ? systemBlocks : null;
            return convertedMessages;
        }

        /// <summary>
        /// Adds one message's text to the combined system blocks. Images are not allowed here and
        /// only text blocks are kept. An empty message adds nothing, not even a separator. Example:
        /// system messages "A" and "B" produce the blocks "A", "\n\n", "B".
        /// </summary>
        private void AppendAnthropicSystemContent(JArray systemBlocks, object content)
        {
            var contentBlocks = ConvertContentToAnthropicBlocks(content, allowImages: false);
            if (contentBlocks.Count == 0)
            {
                return;
            }

            if (systemBlocks.Count > 0)
            {
                systemBlocks.Add(CreateAnthropicTextBlock("\n\n", null));
            }

            foreach (var block in contentBlocks.OfType<JObject>())
            {
                string blockType = block["type"]?.ToString();
                if (!string.Equals(blockType, "text", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                systemBlocks.Add(block);
            }
        }

        /// <summary>
        /// Text content comes first, followed by one tool_use block per tool call in list order.
        /// Images in assistant content are dropped.
        /// </summary>
        private JObject CreateAnthropicAssistantMessage(ChatMessage message)
        {
            var contentBlocks = ConvertContentToAnthropicBlocks(message?.Content, allowImages: false);
            foreach (var toolCall in message?.tool_calls ?? Enumerable.Empty<ToolCall>())
            {
                contentBlocks.Add(CreateAnthropicToolUseBlock(toolCall));
            }

            // With no tool calls and a single plain text block, the content collapses to a string.
            // Empty content becomes "".
            return new JObject
            {
                ["role"] = "assistant",
                ["content"] = SimplifyAnthropicContentValue(contentBlocks, preferEmptyString: true)
            };
        }

        /// <summary>
        /// A tool message without a tool_call_id has nothing to link to, so it is sent as an
        /// ordinary user message.
        /// </summary>
        private JObject CreateAnthropicToolResultMessage(ChatMessage message)
        {
            if (string.IsNullOrWhiteSpace(message?.tool_call_id))
            {
                return CreateAnthropicStandardMessage("user", message?.Content, allowImages: true);
            }

            var toolResultBlock = new JObject
            {
                ["type"] = "tool_result",
                ["tool_use_id"] = message.tool_call_id
            };

            var resultBlocks = ConvertContentToAnthropicBlocks(message?.Content, allowImages: true);
            // When content yields no blocks, the content's own ToString is used, or "" when it is
            // null.
            toolResultBlock["content"] = resultBlocks.Count > 0
                ? SimplifyAnthropicContentValue(resultBlocks, preferEmptyString: true)
                : new JValue(message?.Content?.ToString() ?? string.Empty);

            // Tool results travel in a user-role message holding exactly one tool_result block.
            return new JObject
            {
                ["role"] = "user",
                ["content"] = new JArray(toolResultBlock)
            };
        }

        private JObject CreateAnthropicStandardMessage(string role, object content, bool allowImages)
        {
            var contentBlocks = ConvertContentToAnthropicBlocks(content, allowImages);
            return new JObject
            {
                ["role"] = role,
                ["content"] = SimplifyAnthropicContentValue(contentBlocks, preferEmptyString: true)
            };
        }

        /// <summary>
        /// Converts chat content into Anthropic blocks. It accepts a string, a
        /// List&lt;TextChatContent&gt;, or any sequence of objects mixing TextChatContent,
        /// ImageChatContent and strings. Empty text is skipped, images are only kept when allowed,
        /// and items of any other type are ignored. Content of any other type yields an empty
        /// array.
        /// </summary>
        private JArray ConvertContentToAnthropicBlocks(object content, bool allowImages)
        {
            var blocks = new JArray();
            if (content == null)
            {
                return blocks;
            }

            if (content is string textContent)
            {
                if (!string.IsNullOrEmpty(textContent))
                {
                    blocks.Add(CreateAnthropicTextBlock(textContent, null));
                }

                return blocks;
            }

            // TextChatContent items keep their cache_control setting, which is carried into the
            // text block.
            if (content is List<TextChatContent> textContents)
            {
                foreach (var textItem in textContents.Where(x => x != null && !string.IsNullOrEmpty(x.Text)))
                {
                    blocks.Add(CreateAnthropicTextBlock(textItem.Text, textItem.cache_control));
                }

                return blocks;
            }

            if (content is IEnumerable<object> objectContent)
            {
                foreach (var item in objectContent)
                {
                    switch (item)
                    {
                        case TextChatContent textChatContent:
                            if (!string.IsNullOrEmpty(textChatContent.Text))
                            {
                                blocks.Add(CreateAnthropicTextBlock(textChatContent.Text, textChatContent.cache_control));
                            }
                            break;
                        // An image is dropped when images are not allowed, or when it has no
                        // usable URL.
                        case ImageChatContent imageChatContent:
                            if (allowImages)
                            {
                                var imageBlock = CreateAnthropicImageBlock(imageChatContent);
                                if (imageBlock != null)
                                {
                                    blocks.Add(imageBlock);
                                }
                            }
                            break;
                        case string stringItem:
                            if (!string.IsNullOrEmpty(stringItem))
                            {
                                blocks.Add(CreateAnthropicTextBlock(stringItem, null));
                            }
                            break;
                    }
                }
            }

            return blocks;
        }

        /// <summary>
        /// Collapses a block list to the shortest form. Example: no blocks with preferEmptyString
        /// gives "". A single text block without cache_control gives just its text. Anything else,
        /// such as two text blocks, an image, a tool_use, or a text block with cache_control, stays
        /// an array so nothing is lost.
        /// </summary>
        private static JToken SimplifyAnthropicContentValue(JArray contentBlocks, bool preferEmptyString)
        {
            if (contentBlocks == null || contentBlocks.Count == 0)
            {
                return preferEmptyString ? (JToken)new JValue(string.Empty) : new JArray();
            }

            if (contentBlocks.Count == 1 &&
                contentBlocks[0] is JObject textBlock &&
                string.Equals(textBlock["type"]?.ToString(), "text", StringComparison.OrdinalIgnoreCase) &&
                textBlock["cache_control"] == null)
            {
                return new JValue(textBlock["text"]?.ToString() ?? string.Empty);
            }

            return contentBlocks;
        }

        private static JObject CreateAnthropicTextBlock(string text, CacheControl cacheControl)
        {
            var block = new JObject
            {
                ["type"] = "text",
                ["text"] = text ?? string.Empty
            };

            if (cacheControl != null)
            {
                // cache_control is serialized from the CacheControl object as-is, so its JSON
                // shape comes from that type's serialization settings.
                block["cache_control"] = JToken.FromObject(cacheControl);
            }

            return block;
        }

        /// <summary>
        /// Data URLs with base64 content become a base64 source with their media type. Any other
        /// URL, including a data URL without ";base64", is passed through as a url source. A blank
        /// URL yields null, and the caller then skips the image.
        /// </summary>
        private static JObject CreateAnthropicImageBlock(ImageChatContent imageContent)
        {
            string imageUrl = imageContent?.ImageUrl?.Url;
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return null;
            }

            JObject source;
            if (TryParseDataImageUrl(imageUrl, out var mediaType, out var base64Data))
            {
                source = new JObject
                {
                    ["type"] = "base64",
                    ["media_type"] = mediaType,
                    ["data"] = base64Data
                };
            }
            else
            {
                source = new JObject
                {
                    ["type"] = "url",
                    ["url"] = imageUrl
                };
            }

            return new JObject
            {
                ["type"] = "image",
                ["source"] = source
            };
        }

        /// <summary>
        /// Parses "data:&lt;media&gt;;base64,&lt;data&gt;". Example: "data:image/png;base64,abcd"
        /// has its comma at index 21, so meta is "image/png;base64", mediaType "image/png" and data
        /// "abcd". "data:,abcd" has its comma at index 5 and fails. "data:image/png,abcd" lacks
        /// ";base64" and fails. An empty media type or empty data also returns false.
        /// </summary>
        private static bool TryParseDataImageUrl(string url, out string mediaType, out string base64Data)
        {
            mediaType = null;
            base64Data = null;

            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int separatorIndex = url.IndexOf(',');
            if (separatorIndex <= 5)
            {
                return false;
            }

            string meta = url.Substring(5, separatorIndex - 5);
            if (meta.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            mediaType = meta.Split(';')[0];
            base64Data = url.Substring(separatorIndex + 1);
            return !string.IsNullOrWhiteSpace(mediaType) && !string.IsNullOrWhiteSpace(base64Data);
        }

        /// <summary>
        /// When a tool call has no id, one is made from its index, for example "toolcall_2", so the
        /// block still carries an id. A null tool call gives "toolcall_0".
        /// </summary>
        private static JObject CreateAnthropicToolUseBlock(ToolCall toolCall)
        {
            var toolUse = new JObject
            {
                ["type"] = "tool_use",
                ["id"] = toolCall?.Id ?? $"toolcall_{toolCall?.Index ?? 0}",
                ["name"] = toolCall?.Function?.Name ?? string.Empty,
                ["input"] = ParseAnthropicToolInput(toolCall?.Function?.Arguments)
            };

            return toolUse;
        }

        /// <summary>
        /// Makes the tool input always a JSON object. Example: blank arguments give {}. "{\"a\":1}"
        /// is used as-is. "[1,2]" becomes {"value":[1,2]}. "not json" fails to parse and becomes
        /// {"_raw":"not json"}.
        /// </summary>
        private static JToken ParseAnthropicToolInput(string arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return new JObject();
            }

            try
            {
                var parsedInput = JToken.Parse(arguments);
                if (parsedInput is JObject inputObject)
                {
                    return inputObject;
                }

                return new JObject
                {
                    ["value"] = parsedInput
                };
            }
            catch
            {
                return new JObject
                {
                    ["_raw"] = arguments
                };
            }
        }

        /// <summary>
        /// Maps a function definition to an Anthropic tool. The parameters object is serialized as
        /// input_schema, a default GptFunctionParameters instance is used when none is given, and
        /// description is only set when it is non-blank.
        /// </summary>
        private static JObject CreateAnthropicTool(GptFunction function)
        {
            var tool = new JObject
            {
                ["name"] = function?.name ?? string.Empty,
                ["input_schema"] = function?.parameters != null
                    ? JToken.FromObject(function.parameters)
                    : JToken.FromObject(new GptFunctionParameters())
            };

            if (!string.IsNullOrWhiteSpace(function?.description))
            {
                tool["description"] = function.description;
            }

            return tool;
        }

        /// <summary>
        /// Takes the first available of the capped limit, the uncapped limit, the model's response
        /// limit, and 4096, then raises it to at least 1. Example: a full-context request where the
        /// capped limit is null and the uncapped one is 200000 sends 200000. A capped limit of 0
        /// sends 1.
        /// </summary>
        private static int ResolveAnthropicMaxTokens(int? effectiveMaxTokens, int? payloadMaxTokens, AiModel model)
        {
            int resolvedMaxTokens = payloadMaxTokens ?? effectiveMaxTokens ?? model?.MaxResponseTokens ?? 4096;
            return Math.Max(1, resolvedMaxTokens);
        }

        /// <summary>
        /// Builds a fresh client per request with a 90-second timeout. The expiry of that timeout
        /// is what GetAnthropicResponse reports as request_timeout. The base class's access token
        /// is sent as the x-api-key header. Streaming requests also ask for an event stream and no
        /// caching.
        /// </summary>
        private HttpClient ConfigureAnthropicHttpClient(bool stream)
        {
            var client = new HttpClient();
            client.BaseAddress = new Uri(BaseUrl);
            client.Timeout = TimeSpan.FromSeconds(90);
            client.DefaultRequestHeaders.Add("x-api-key", GetAccessToken());
            client.DefaultRequestHeaders.Add("anthropic-version", AnthropicVersionHeader);

            if (stream)
            {
                client.DefaultRequestHeaders.Add("Accept", "text/event-stream");
                client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
            }

            return client;
        }

        /// <summary>
        /// Parses a complete Anthropic reply. An error-typed object or one with an error field
        /// returns only the formatted message. Otherwise the result gets usage, the normalized stop
        /// reason and the content blocks, and the callback is invoked once. Parse failures are
        /// logged and returned as an Error result.
        /// </summary>
        private async Task<GptResponse> ProcessAnthropicNonStreamingResponse(string responseContent, Func<GptResponse, Task> callback)
        {
            try
            {
                var responseObj = JObject.Parse(responseContent);

                if (string.Equals(responseObj["type"]?.ToString(), "error", StringComparison.OrdinalIgnoreCase) || responseObj["error"] != null)
                {
                    return new GptResponse
                    {
                        Error = GetAnthropicErrorMessage(responseContent)
                    };
                }

                var usage = responseObj["usage"] as JObject;
                var result = new GptResponse
                {
                    NumInputTokens = GetAnthropicInputTokens(usage),
                    NumOutputTokens = GetAnthropicOutputTokens(usage),
                    NumCachedTokens = GetAnthropicCacheReadTokens(usage),
                    NumCacheCreationTokens = GetAnthropicCacheCreationTokens(usage),
                    FinishReason = NormalizeAnthropicFinishReason(responseObj["stop_reason"]?.ToString())
                };

                PopulateAnthropicResponse(responseObj["content"] as JArray, result);

                if (callback != null)
                {
                    await callback.Invoke(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                _traceLog.Error<ChatGptApiClient>("Error processing Anthropic non-streaming response: " + ex.Message);
                return new GptResponse
                {
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Reads the server-sent-event stream line by line. Keepalive comments and event-name lines
        /// are skipped, and each data line is parsed as one JSON event. The loop folds text,
        /// thinking, signatures and tool-call JSON into per-block accumulators keyed by the event's
        /// block index. It stops at message_stop or at the end of the stream. An error event
        /// returns immediately and discards anything gathered.
        /// </summary>
        private async Task<GptResponse> ProcessAnthropicResponseStream(Stream responseStream, Func<GptResponse, Task> callback, CancellationToken cancellationToken = default, StringBuilder rawResponseBuilder = null)
        {
            JObject usage = null;
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            var reasoningDetails = new Dictionary<int, ReasoningDetail>();
            var toolCalls = new Dictionary<int, ToolCall>();
            string finishReason = null;
            int numTokens = 0;

            using var reader = new StreamReader(responseStream, Encoding.UTF8);

            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Every line is recorded before any filtering, so the stored raw reply includes
                // skipped lines and the line that ended the loop.
                rawResponseBuilder?.AppendLine(line);
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(":") || line.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Drops the "data:" prefix and any spaces after it, so "data: {...}" and
                // "data:{...}" parse the same.
                string jsonData = line.Substring(5).TrimStart();
                if (string.IsNullOrWhiteSpace(jsonData))
                {
                    continue;
                }

                // Counts data events, not real tokens. The count is only used as the output-token
                // figure when the stream never reports output_tokens.
                numTokens++;

                var eventObj = JObject.Parse(jsonData);
                string eventType = eventObj["type"]?.ToString();

                if (string.Equals(eventType, "error", StringComparison.OrdinalIgnoreCase))
                {
                    _traceLog.Error<ChatGptApiClient>("Anthropic streaming error: " + jsonData);
                    return new GptResponse
                    {
                        Error = GetAnthropicErrorMessage(jsonData)
                    };
                }

                switch (eventType)
                {
                    case "message_start":
                        // message_start carries the initial usage, including input and cache token
                        // counts. Later usage is merged over it.
                        usage = MergeAnthropicUsage(usage, eventObj["message"]?["usage"]);
                        break;
                    case "content_block_start":
                    {
                        int blockIndex = eventObj["index"]?.Value<int>() ?? 0;
                        var contentBlock = eventObj["content_block"] as JObject;
                        string blockType = contentBlock?["type"]?.ToString();

                        if (string.Equals(blockType, "tool_use", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(blockType, "server_tool_use", StringComparison.OrdinalIgnoreCase))
                        {
                            // A tool_use start often carries an empty input object. That becomes
                            // an empty argument string, so the later input_json_delta fragments
                            // join into valid JSON. Example: start {} then fragments "{\"q\":" and
                            // "\"x\"}" give {"q":"x"}. A non-empty initial input is kept as
                            // compact JSON.
                            var initialInput = contentBlock?["input"];
                            toolCalls[blockIndex] = new ToolCall
                            {
                                Id = contentBlock?["id"]?.ToString(),
                                Type = "function",
                                Index = blockIndex,
                                Function = new FunctionCall
                                {
                                    Name = contentBlock?["name"]?.ToString(),
                                    Arguments = initialInput is JObject inputObject && inputObject.HasValues
                                        ? inputObject.ToString(Formatting.None)
                                        : string.Empty
                                }
                            };
                        }
                        else if (string.Equals(blockType, "thinking", StringComparison.OrdinalIgnoreCase))
                        {
                            // A thinking block start only registers the detail and its signature.
                            // The text arrives through thinking_delta events.
                            if (!reasoningDetails.ContainsKey(blockIndex))
                            {
                                reasoningDetails[blockIndex] = new ReasoningDetail
                                {
                                    Type = "thinking",
                                    Index = blockIndex,
                                    Signature = contentBlock?["signature"]?.ToString()
                                };
                            }
                        }
                        break;
                    }
                    case "content_block_delta":
                    {
                        int blockIndex = eventObj["index"]?.Value<int>() ?? 0;
                        var delta = eventObj["delta"] as JObject;
                        string deltaType = delta?["type"]?.ToString();

                        switch (deltaType)
                        {
                            case "text_delta":
                                // Text from all text blocks is appended to one string in arrival
                                // order, without separators between blocks.
                                content.Append(delta?["text"]?.ToString());
                                break;
                            case "thinking_delta":
                            {
                                string thinkingDelta = delta?["thinking"]?.ToString();
                                if (!reasoningDetails.TryGetValue(blockIndex, out var reasoningDetail))
                                {
                                    reasoningDetail = new ReasoningDetail
                                    {
                                        Type = "thinking",
                                        Index = blockIndex
                                    };
                                    reasoningDetails[blockIndex] = reasoningDetail;
                                }

                                // Thinking text is kept both per block, for ReasoningDetails, and
                                // as one combined string, for Reasoning.
                                reasoningDetail.Text = (reasoningDetail.Text ?? string.Empty) + thinkingDelta;
                                reasoning.Append(thinkingDelta);
                                break;
                            }
                            case "signature_delta":
                            {
                                if (!reasoningDetails.TryGetValue(blockIndex, out var reasoningDetail))
                                {
                                    reasoningDetail = new ReasoningDetail
                                    {
                                        Type = "thinking",
                                        Index = blockIndex
                                    };
                                    reasoningDetails[blockIndex] = reasoningDetail;
                                }

                                // A later signature replaces any earlier one for the same block. A
                                // delta for an unseen block creates the detail first.
                                reasoningDetail.Signature = delta?["signature"]?.ToString();
                                break;
                            }
                            case "input_json_delta":
                            {
                                // Argument fragments for a block that had no tool_use start still
                                // produce a tool call, with an id built from the index and no
                                // name.
                                if (!toolCalls.TryGetValue(blockIndex, out var toolCall))
                                {
                                    toolCall = new ToolCall
                                    {
                                        Id = $"toolcall_{blockIndex}",
                                        Type = "function",
                                        Index = blockIndex,
                                        Function = new FunctionCall()
                                    };
                                    toolCalls[blockIndex] = toolCall;
                                }

                                if (toolCall.Function == null)
                                {
                                    toolCall.Function = new FunctionCall();
                                }

                                toolCall.Function.Arguments = (toolCall.Function.Arguments ?? string.Empty) + (delta?["partial_json"]?.ToString() ?? string.Empty);
                                break;
                            }
                        }
                        break;
                    }
                    case "message_delta":
                        // message_delta updates usage, typically the output tokens, by overwriting
                        // matching keys. A missing stop_reason keeps the previous finish reason.
                        usage = MergeAnthropicUsage(usage, eventObj["usage"]);
                        finishReason = NormalizeAnthropicFinishReason(eventObj["delta"]?["stop_reason"]?.ToString()) ?? finishReason;
                        break;
                    case "message_stop":
                        break;
                }

                // Each callback receives a freshly built snapshot of everything accumulated so
                // far, not just the latest delta. message_stop adds nothing, so it sends no extra
                // snapshot.
                if (callback != null && !string.Equals(eventType, "message_stop", StringComparison.OrdinalIgnoreCase))
                {
                    await callback.Invoke(BuildAnthropicStreamingResponse(content, reasoning, reasoningDetails, toolCalls, usage, finishReason, numTokens));
                }

                if (string.Equals(eventType, "message_stop", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            return BuildAnthropicStreamingResponse(content, reasoning, reasoningDetails, toolCalls, usage, finishReason, numTokens);
        }

        /// <summary>
        /// Builds a response from the stream accumulators. Reasoning details and tool calls are
        /// ordered by block index, which keeps the model's block order even when the dictionary was
        /// filled out of order. Empty collections become null, and output tokens fall back to the
        /// data-event count when usage reports none.
        /// </summary>
        private static GptResponse BuildAnthropicStreamingResponse(
            StringBuilder content,
            StringBuilder reasoning,
            Dictionary<int, ReasoningDetail> reasoningDetails,
            Dictionary<int, ToolCall> toolCalls,
            JObject usage,
            string finishReason,
            int fallbackOutputTokens)
        {
            int outputTokens = GetAnthropicOutputTokens(usage);

            return new GptResponse
            {
                Content = content.ToString(),
                Reasoning = reasoning.Length > 0 ? reasoning.ToString() : null,
                ReasoningDetails = reasoningDetails.Count > 0 ? reasoningDetails.OrderBy(x => x.Key).Select(x => x.Value).ToList() : null,
                ToolCalls = toolCalls.Count > 0 ? toolCalls.OrderBy(x => x.Key).Select(x => x.Value).ToList() : null,
                NumInputTokens = GetAnthropicInputTokens(usage),
                NumOutputTokens = outputTokens > 0 ? outputTokens : fallbackOutputTokens,
                NumCachedTokens = GetAnthropicCacheReadTokens(usage),
                NumCacheCreationTokens = GetAnthropicCacheCreationTokens(usage),
                FinishReason = finishReason
            };
        }

        /// <summary>
        /// Combines usage objects. The first one is deep-cloned, and later ones overwrite it key by
        /// key. Example: {input_tokens:25, output_tokens:1} merged with {output_tokens:40} gives
        /// {input_tokens:25, output_tokens:40}. A token that is not an object leaves the current
        /// usage unchanged.
        /// </summary>
        private static JObject MergeAnthropicUsage(JObject currentUsage, JToken newUsageToken)
        {
            var newUsage = newUsageToken as JObject;
            if (newUsage == null)
            {
                return currentUsage;
            }

            if (currentUsage == null)
            {
                return (JObject)newUsage.DeepClone();
            }

            foreach (var property in newUsage.Properties())
            {
                currentUsage[property.Name] = property.Value;
            }

            return currentUsage;
        }

        /// <summary>
        /// Fills a non-streamed result from its content blocks. Text blocks are joined in order,
        /// thinking blocks become reasoning details numbered by their position among thinking
        /// blocks, and tool_use blocks become tool calls numbered separately from 0. Other block
        /// types are ignored, and empty lists become null.
        /// </summary>
        private static void PopulateAnthropicResponse(JArray contentBlocks, GptResponse result)
        {
            if (contentBlocks == null || result == null)
            {
                return;
            }

            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            var reasoningDetails = new List<ReasoningDetail>();
            var toolCalls = new List<ToolCall>();
            int toolIndex = 0;

            foreach (var block in contentBlocks.OfType<JObject>())
            {
                string blockType = block["type"]?.ToString();

                switch (blockType)
                {
                    case "text":
                        content.Append(block["text"]?.ToString());
                        break;
                    case "thinking":
                    {
                        string thinkingText = block["thinking"]?.ToString();
                        reasoning.Append(thinkingText);
                        reasoningDetails.Add(new ReasoningDetail
                        {
                            Type = "thinking",
                            Index = reasoningDetails.Count,
                            Text = thinkingText,
                            Signature = block["signature"]?.ToString()
                        });
                        break;
                    }
                    case "tool_use":
                    case "server_tool_use":
                        toolCalls.Add(new ToolCall
                        {
                            Id = block["id"]?.ToString(),
                            Type = "function",
                            Index = toolIndex++,
                            Function = new FunctionCall
                            {
                                Name = block["name"]?.ToString(),
                                Arguments = block["input"] != null
                                    ? block["input"].ToString(Formatting.None)
                                    : "{}"
                            }
                        });
                        break;
                }
            }

            result.Content = content.ToString();
            result.Reasoning = reasoning.Length > 0 ? reasoning.ToString() : null;
            result.ReasoningDetails = reasoningDetails.Any() ? reasoningDetails : null;
            result.ToolCalls = toolCalls.Any() ? toolCalls : null;
        }

        private static int GetAnthropicInputTokens(JToken usage)
        {
            // A missing usage object or field counts as 0, which is what triggers the
            // approximate-count fallback in GetAnthropicResponse.
            return usage?["input_tokens"]?.Value<int>() ?? 0;
        }

        private static int GetAnthropicOutputTokens(JToken usage)
        {
            return usage?["output_tokens"]?.Value<int>() ?? 0;
        }

        private static int GetAnthropicCacheReadTokens(JToken usage)
        {
            return usage?["cache_read_input_tokens"]?.Value<int>() ?? 0;
        }

        private static int GetAnthropicCacheCreationTokens(JToken usage)
        {
            return usage?["cache_creation_input_tokens"]?.Value<int>() ?? 0;
        }

        /// <summary>
        /// Translates Anthropic stop reasons into the OpenAI-style values used elsewhere.
        /// "end_turn" and "stop_sequence" become "stop", "max_tokens" becomes "length", and
        /// "tool_use" becomes "tool_calls". Matching ignores case and surrounding spaces. Any other
        /// value is returned unchanged, and null or blank comes back as is.
        /// </summary>
        private static string NormalizeAnthropicFinishReason(string stopReason)
        {
            if (string.IsNullOrWhiteSpace(stopReason))
            {
                return stopReason;
            }

            switch (stopReason.Trim().ToLowerInvariant())
            {
                case "end_turn":
                case "stop_sequence":
                    return "stop";
                case "max_tokens":
                    return "length";
                case "tool_use":
                    return "tool_calls";
                default:
                    return stopReason;
            }
        }

        /// <summary>
        /// Formats an Anthropic error body. Fields nested under "error" are preferred over
        /// top-level ones. Example:
        /// {"type":"error","error":{"type":"overloaded_error","message":"Overloaded"}} gives
        /// "overloaded_error: Overloaded". Only one field present returns just that field. Blank
        /// input gives "anthropic_error", and non-JSON or field-less bodies are returned raw.
        /// </summary>
        private static string GetAnthropicErrorMessage(string errorContent)
        {
            if (string.IsNullOrWhiteSpace(errorContent))
            {
                return "anthropic_error";
            }

            try
            {
                var errorObj = JObject.Parse(errorContent);
                string errorType = errorObj["error"]?["type"]?.ToString() ?? errorObj["type"]?.ToString();
                string errorMessage = errorObj["error"]?["message"]?.ToString() ?? errorObj["message"]?.ToString();

                if (!string.IsNullOrWhiteSpace(errorType) && !string.IsNullOrWhiteSpace(errorMessage))
                {
                    return $"{errorType}: {errorMessage}";
                }

                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    return errorMessage;
                }

                if (!string.IsNullOrWhiteSpace(errorType))
                {
                    return errorType;
                }
            }
            catch
            {
                // Ignore parse failures and return the raw payload below.
            }

            return errorContent;
        }

        /// <summary>
        /// Parses a complete OpenAI-style reply. An error object returns only its Type. Otherwise
        /// usage, cost and the first choice's message are copied into the result, and the callback
        /// is invoked once. Any exception while parsing or copying becomes an Error result.
        /// </summary>
        private async Task<GptResponse> ProcessNonStreamingResponse(string responseContent, Func<GptResponse, Task> callback)
        {
            try
            {
                var gptResponse = JsonConvert.DeserializeObject<ChatGptNonStreamingResponse>(responseContent);

                if (gptResponse?.Error != null)
                {
                    _traceLog.Error<ChatGptApiClient>($"OpenAI API error: {gptResponse.Error.Type}");
                    return new GptResponse
                    {
                        Error = gptResponse.Error.Type
                    };
                }

                // Cache reads are reported in either of two fields depending on the provider, so
                // both are summed. Input tokens exclude cached and cache-creation tokens. Example:
                // 1200 prompt tokens with 1000 cached and 0 created gives 200 input and 1000
                // cached. The result is clamped at 0.
                int cacheReadTokens = (gptResponse?.Usage?.prompt_tokens_details?.cache_read_input_tokens ?? 0)
                                     + (gptResponse?.Usage?.prompt_tokens_details?.cached_tokens ?? 0);
                int cacheCreationTokens = gptResponse?.Usage?.prompt_tokens_details?.cache_creation_input_tokens ?? 0;
                int computedInputTokens = (gptResponse?.Usage?.prompt_tokens ?? 0) - cacheReadTokens - cacheCreationTokens;
                if (computedInputTokens < 0) computedInputTokens = 0;

                // Cost fields are only present when the provider reports them, and otherwise stay
                // null.
                decimal? reportedCost = gptResponse?.Usage?.cost;
                decimal? reportedInputCost = gptResponse?.Usage?.cost_details?.upstream_inference_prompt_cost;
                decimal? reportedOutputCost = gptResponse?.Usage?.cost_details?.upstream_inference_completions_cost;

                var result = new GptResponse
                {
                    NumInputTokens = computedInputTokens,
                    NumOutputTokens = gptResponse?.Usage?.completion_tokens ?? 0,
                    NumCachedTokens = cacheReadTokens,
                    NumCacheCreationTokens = cacheCreationTokens,
                    ReportedCost = reportedCost,
                    ReportedInputCost = reportedInputCost,
                    ReportedOutputCost = reportedOutputCost
                };

                // Parse content from choices if available
                if (gptResponse?.Choices != null && gptResponse.Choices.Any())
                {
                    // Only the first choice is read. Any additional choices are ignored.
                    var choice = gptResponse.Choices[0];
                    result.Content = choice.Message.Content;
                    result.Reasoning = choice.Message.Reasoning;
                    result.ReasoningDetails = choice.Message.ReasoningDetails;
                    result.FinishReason = choice.FinishReason;

                    if (choice.Message.ToolCalls != null && choice.Message.ToolCalls.Any())
                    {
                        result.ToolCalls = choice.Message.ToolCalls;
                        // Each tool call whose Id matches a reasoning detail's Id gets that
                        // detail's signature copied onto its function, so the signature travels
                        // with the call into later requests.
                        if (result.ReasoningDetails != null)
                        {
                            foreach (var tc in result.ToolCalls)
                            {
                                var detail = result.ReasoningDetails.FirstOrDefault(d => d.Id == tc.Id);
                                if (detail != null && tc.Function != null)
                                {
                                    tc.Function.ThoughtSignature = detail.Signature;
                                }
                            }
                        }
                    }
                }

                if (callback != null)
                {
                    await callback.Invoke(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                _traceLog.Error<ChatGptApiClient>("Error processing non-streaming response: " + ex.Message);
                return new GptResponse
                {
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Reads an OpenAI-style server-sent-event stream. Content and reasoning text are appended,
        /// reasoning details are merged by Index and Type, and tool-call fragments are merged by
        /// Index. The last usage chunk seen is kept. The callback gets a cumulative snapshot after
        /// every chunk that has choices. The loop ends at "[DONE]" or at the end of the stream.
        /// </summary>
        private async Task<GptResponse> ProcessResponseStream(Stream responseStream, Func<GptResponse, Task> callback, CancellationToken cancellationToken = default, StringBuilder rawResponseBuilder = null)
        {
            GptUsage usage = null;
            decimal? reportedCost = null;
            decimal? reportedInputCost = null;
            decimal? reportedOutputCost = null;

            using (var reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                var sb = new StringBuilder();
                var sbReasoning = new StringBuilder();
                List<ReasoningDetail> reasoningDetails = null;
                List<ToolCall> toolCalls = null;
                string finishReason = null;
                int numTokens = 0;

                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    rawResponseBuilder?.AppendLine(line);
                    // Check for cancellation
                    cancellationToken.ThrowIfCancellationRequested();

                    // Counts every line read, including blank and comment lines. It only serves as
                    // the output-token figure in callback snapshots until usage arrives, while the
                    // final response falls back to 0.
                    numTokens++;

                    // Removes "data: " to leave the JSON. Blank lines and lines starting with ":"
                    // are keepalives or separators and are skipped.
                    string json = line.Replace("data: ", "");
                    if (string.IsNullOrWhiteSpace(json) || line.StartsWith(":")) continue;

                    if (json == "[DONE]") break;

                    var reply = JsonConvert.DeserializeObject<ChatGptStreamChunkResponse>(json);

                    // A chunk that deserializes to null or carries an error stops the stream.
                    // Content gathered so far is discarded and "server_error" is returned.
                    if (reply == null || reply.Error != null)
                    {
                        _traceLog.Error<ChatGptApiClient>("Server error: " + json);
                        return new GptResponse { Error = "server_error" };
                    }

                    // Usage and costs from the latest usage-bearing chunk replace earlier ones. A
                    // usage-only chunk with no choices is recorded here and then skipped by the
                    // next check, so it produces no callback.
                    if (reply.Usage != null)
                    {
                        usage = reply.Usage;
                        reportedCost = usage.cost;
                        reportedInputCost = usage.cost_details?.upstream_inference_prompt_cost;
                        reportedOutputCost = usage.cost_details?.upstream_inference_completions_cost;
                    }

                    if (reply.Choices == null || !reply.Choices.Any())
                        continue;

                    // Only the first choice's delta is read, matching the single-choice requests
                    // this client sends.
                    var delta = reply.Choices[0].Delta;

                    // Track finish reason if available
                    if (reply.Choices[0].FinishReason != null)
                    {
                        finishReason = reply.Choices[0].FinishReason.ToString();
                    }

                    if (delta.Content != null)
                    {
                        sb.Append(delta.Content);
                    }

                    if (delta.Reasoning != null)
                    {
                        sbReasoning.Append(delta.Reasoning);
                    }
                    
                    // Reasoning details with the same Index and Type are one logical detail spread
                    // over chunks. Text, Summary and Data fragments are appended, while Signature,
                    // Id and Format take the latest non-null value. The first fragment's object is
                    // stored as-is.
                    if (delta.ReasoningDetails != null)
                    {
                         if (reasoningDetails == null) reasoningDetails = new List<ReasoningDetail>();
                         foreach (var detail in delta.ReasoningDetails)
                         {
                             var existing = reasoningDetails.FirstOrDefault(d => 
                                 d.Index == detail.Index && 
                                 d.Type == detail.Type);
                                 
                             if (existing == null)
                             {
                                 reasoningDetails.Add(detail);
                             }
                             else
                             {
                                 if (detail.Text != null) existing.Text += detail.Text;
                                 if (detail.Summary != null) existing.Summary += detail.Summary;
                                 if (detail.Data != null) existing.Data += detail.Data;
                                 if (detail.Signature != null) existing.Signature = detail.Signature;
                                 if (detail.Id != null) existing.Id = detail.Id;
                                 if (detail.Format != null) existing.Format = detail.Format;
                             }
                         }
                    }

                    // Handle tool calls
                    if (delta.ToolCalls != null)
                    {
                        if (toolCalls == null)
                        {
                            toolCalls = new List<ToolCall>();
                        }

                        foreach (var call in delta.ToolCalls)
                        {
                            // Tool calls are matched by Index. The first fragment usually carries
                            // the id, type and name, and later fragments only argument pieces,
                            // which are concatenated. Example: for index 0, "search" with "" then
                            // "{\"q\"" then ":\"x\"}" yields arguments {"q":"x"}.
                            var existing = toolCalls.FirstOrDefault(c => c.Index == call.Index);
                            if (existing == null)
                            {
                                var newToolCall = new ToolCall
                                {
                                    Id = call.Id,
                                    Type = call.Type,
                                    Index = call.Index,
                                    Function = call.Function == null ? null : new FunctionCall
                                    {
                                        Name = call.Function.Name,
                                        Arguments = call.Function.Arguments ?? "",
                                        ThoughtSignature = call.Function.ThoughtSignature
                                    }
                                };
                                toolCalls.Add(newToolCall);
                            }
                            else
                            {
                                // Update existing tool call
                                if (call.Id != null)
                                    existing.Id = call.Id;
                                if (call.Type != null)
                                    existing.Type = call.Type;

                                if (call.Function != null)
                                {
                                    if (existing.Function == null)
                                    {
                                        existing.Function = new FunctionCall
                                        {
                                            Name = call.Function.Name,
                                            Arguments = call.Function.Arguments ?? "",
                                            ThoughtSignature = call.Function.ThoughtSignature
                                        };
                                    }
                                    else
                                    {
                                        if (call.Function.Name != null)
                                            existing.Function.Name = call.Function.Name;
                                        if (call.Function.Arguments != null)
                                        {
                                            existing.Function.Arguments += call.Function.Arguments;
                                        }
                                        if (call.Function.ThoughtSignature != null)
                                        {
                                            existing.Function.ThoughtSignature = call.Function.ThoughtSignature;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (callback != null)
                    {
                        // Snapshot usage uses the same cache and input arithmetic as the final
                        // response, so callback totals match the end result once usage has
                        // arrived.
                        int cacheReadTokensx = (usage?.prompt_tokens_details?.cache_read_input_tokens ?? 0) + (usage?.prompt_tokens_details?.cached_tokens ?? 0);
                        int cacheCreationTokensx = usage?.prompt_tokens_details?.cache_creation_input_tokens ?? 0;

                        int computedInputTokensX =
                            (usage?.prompt_tokens ?? 0) - cacheReadTokensx - cacheCreationTokensx;

                        if (computedInputTokensX < 0) computedInputTokensX = 0;

                        // The snapshot holds the same tool-call and reasoning-detail list
                        // instances that the loop keeps updating. A snapshot kept by the callback
                        // therefore changes as later chunks arrive.
                        var chunkResponse = new GptResponse
                        {
                            Content = sb.ToString(),
                            Reasoning = sbReasoning.ToString(),
                            ReasoningDetails = reasoningDetails,
                            ToolCalls = toolCalls,
                            NumInputTokens = computedInputTokensX,
                            NumOutputTokens = usage?.completion_tokens ?? numTokens,
                            NumCachedTokens = cacheReadTokensx,
                            NumCacheCreationTokens = cacheCreationTokensx,
                            FinishReason = finishReason,
                            ReportedCost = reportedCost,
                            ReportedInputCost = reportedInputCost,
                            ReportedOutputCost = reportedOutputCost
                        };
                        
                        // Signatures are copied onto matching tool calls in every snapshot as
                        // well, so a callback sees the same pairing as the final result.
                        if (chunkResponse.ReasoningDetails != null && chunkResponse.ToolCalls != null)
                        {
                            foreach (var tc in chunkResponse.ToolCalls)
                            {
                                var detail = chunkResponse.ReasoningDetails.FirstOrDefault(d => d.Id == tc.Id);
                                if (detail != null && tc.Function != null)
                                {
                                    tc.Function.ThoughtSignature = detail.Signature;
                                }
                            }
                        }
                        
                        await callback.Invoke(chunkResponse);
                    }
                }

                // Final totals come from the last usage chunk. Without one, output tokens are 0
                // and GetResponse substitutes its estimates.
                int cacheReadTokens = (usage?.prompt_tokens_details?.cache_read_input_tokens ?? 0) + (usage?.prompt_tokens_details?.cached_tokens ?? 0);
                int cacheCreationTokens = usage?.prompt_tokens_details?.cache_creation_input_tokens ?? 0;

                int computedInputTokens =
                    (usage?.prompt_tokens ?? 0) - cacheReadTokens - cacheCreationTokens;

                if (computedInputTokens < 0) computedInputTokens = 0;

                // Reasoning is always a string here, possibly empty, whereas the Anthropic path
                // uses null when there is no reasoning.
                var finalResponse = new GptResponse
                {
                    ToolCalls = toolCalls,
                    Content = sb.ToString(),
                    Reasoning = sbReasoning.ToString(),
                    ReasoningDetails = reasoningDetails,
                    NumOutputTokens = usage?.completion_tokens ?? 0,
                    NumInputTokens = computedInputTokens,
                    NumCachedTokens = cacheReadTokens,
                    NumCacheCreationTokens = cacheCreationTokens,
                    FinishReason = finishReason,
                    ReportedCost = reportedCost,
                    ReportedInputCost = reportedInputCost,
                    ReportedOutputCost = reportedOutputCost
                };
                
                if (finalResponse.ReasoningDetails != null && finalResponse.ToolCalls != null)
                {
                    foreach (var tc in finalResponse.ToolCalls)
                    {
                        var detail = finalResponse.ReasoningDetails.FirstOrDefault(d => d.Id == tc.Id);
                        if (detail != null && tc.Function != null)
                        {
                            tc.Function.ThoughtSignature = detail.Signature;
                        }
                    }
                }
                
                return finalResponse;
            }
        }

        /// <summary>
        /// Detects provider errors that look related to image/vision support being unavailable.
        /// </summary>
        private static bool IsImageRelatedError(string errorContent)
        {
            // Guesses whether an error is about image support by matching lowercase substrings. It
            // matches image_url, vision, multimodal, "does not support" together with image or
            // vision, "invalid content", or "content type" together with image. A match only
            // causes a retry when HasImageContent is also true.
            if (string.IsNullOrWhiteSpace(errorContent)) return false;
            string e = errorContent.ToLowerInvariant();
            return e.Contains("image_url") || e.Contains("image_url")
                   || e.Contains("vision") || e.Contains("multimodal")
                   || (e.Contains("does not support") && (e.Contains("image") || e.Contains("vision")))
                   || e.Contains("invalid content")
                   || (e.Contains("content type") && e.Contains("image"));
        }

        /// <summary>
        /// Determines whether any message contains image content.
        /// </summary>
        private static bool HasImageContent(List<ChatMessage> messages)
        {
            // Only content held as List<object> is inspected. Images inside other content shapes
            // are not detected, so they trigger no retry.
            if (messages == null) return false;
            foreach (var m in messages)
            {
                if (m.Content is List<object> list)
                {
                    foreach (var item in list)
                    {
                        if (item is ImageChatContent) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copy of messages with image content removed; replaces array-with-image content by text if only one text remains.
        /// </summary>
        private static List<ChatMessage> StripImageContent(List<ChatMessage> messages)
        {
            // Shallow-copies each message into a new list, leaving the caller's list and messages
            // untouched, though tool_calls lists are shared by reference. List<object> content
            // keeps only TextChatContent items. A single remaining text collapses to a plain
            // string, and no text gives "". Example: [text "describe", image] becomes "describe".
            // Strings inside such lists are dropped too. Other content is copied by reference.
            if (messages == null) return new List<ChatMessage>();
            var result = new List<ChatMessage>();
            foreach (var m in messages)
            {
                var clone = new ChatMessage
                {
                    Id = m.Id,
                    Role = m.Role,
                    Name = m.Name,
                    tool_call_id = m.tool_call_id,
                    tool_calls = m.tool_calls,
                    NumInputTokens = m.NumInputTokens,
                    NumOutputTokens = m.NumOutputTokens,
                    NumCachedTokens = m.NumCachedTokens,
                    NumCacheCreationTokens = m.NumCacheCreationTokens
                };
                if (m.Content is List<object> list)
                {
                    var filtered = new List<object>();
                    foreach (var item in list)
                    {
                        if (item is TextChatContent t)
                        {
                            filtered.Add(t);
                        }
                    }
                    if (filtered.Count > 0)
                    {
                        if (filtered.Count == 1 && filtered[0] is TextChatContent single)
                        {
                            clone.Content = single.Text;
                        }
                        else
                        {
                            clone.Content = filtered;
                        }
                    }
                    else
                    {
                        clone.Content = "";
                    }
                }
                else
                {
                    clone.Content = m.Content;
                }
                result.Add(clone);
            }
            return result;
        }

        private List<ChatMessage> SanitizeEmptyAssistantMessages(List<ChatMessage> messages)
        {
            // Empty assistant messages are removed by ChatMessageSanitizer before ids are
            // assigned. The count is only logged, and a log line is written only when something
            // was removed.
            var sanitized = ChatMessageSanitizer.RemoveEmptyAssistantMessages(messages, out int removedCount);
            if (removedCount > 0)
            {
                _traceLog.Debug<ChatGptApiClient>(string.Format("Removed {0} empty assistant message(s) before sending the request.", removedCount));
            }

            return sanitized;
        }
    }
}
