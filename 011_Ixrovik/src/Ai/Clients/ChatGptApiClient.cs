/*
 * Sends a model's chat request to either an OpenAI-compatible chat-completions endpoint or the
 * Anthropic Messages endpoint, and turns the streamed or whole reply into a GptResponse. The
 * factories resolve provider settings and credentials, then fix the wire format in
 * `_useAnthropicNativeApi`, which routes every later call. GetResponse and BuildRequestBody share
 * ShapeRequest for effort, message ids and token caps. They then build either a GptPayload
 * projected to JSON or a hand-built Anthropic JObject. Request failures come back as a GptResponse
 * with Error set, and some rejections first trigger a retry with cache fields, reasoning effort or
 * images taken out.
 */
using Ixrovik;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Settings;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Inherits endpoint, token and HTTP setup from OpenAiBaseClient; BaseUrl, TraceLog,
    /// GetAccessToken, ConfigureHttpClient, CreateBaseUrl and GetProviderConfig are used here. It
    /// adds request shaping, both wire formats and response parsing. This class's own fields hold
    /// no per-request state: each call keeps its state in locals. So apart from the constructor
    /// arguments, only Deterministic, Seed and AnthropicWorkspaceId change behavior between calls.
    /// </summary>
    public class ChatGptApiClient : OpenAiBaseClient
    {
        /// <summary>
        /// Value of the anthropic-version header that ConfigureAnthropicHttpClient adds to every
        /// native request; the OpenAI-compatible path does not use it.
        /// </summary>
        private const string AnthropicVersionHeader = "2023-06-01";

        /// <summary>
        /// The logger given to the constructor. Errors and warnings in the instance methods go
        /// through this field, while debug lines and the service-tier notes use the inherited
        /// TraceLog.
        /// </summary>
        private readonly ITraceLog? _traceLog;
        /// <summary>
        /// Fixed at construction from ShouldUseAnthropicNativeApi. When true, GetResponse and
        /// BuildRequestBody send the Anthropic Messages format instead of the OpenAI-compatible
        /// one, and ShapeRequest passes it into the effort clamp.
        /// </summary>
        private readonly bool _useAnthropicNativeApi;
        /// <summary>
        /// Provider type as given by the factory. Create passes it as stored in the provider
        /// settings, while ForRequestBodies passes it trimmed or null. It drives service-tier
        /// resolution, the prompt-cache message projection and the Anthropic request log line.
        /// </summary>
        private readonly string? _providerType;

        /// <summary>
        /// OpenAI-compatible requests only: when true, sends seed = <see cref="Seed"/> (or 1 if null)
        /// so the provider runs as deterministically as it can.
        /// </summary>
        public bool? Deterministic { get; set; }

        /// <summary>Seed sent when <see cref="Deterministic"/> is set.</summary>
        public int? Seed { get; set; }
        /// <summary>
        /// Optional workspace id for the native path; when not blank, ConfigureAnthropicHttpClient
        /// sends it trimmed as the anthropic-workspace-id header. Create copies it from the
        /// resolved credentials, and the OpenAI-compatible path ignores it.
        /// </summary>
        public string? AnthropicWorkspaceId { get; set; }

        /// <summary>
        /// API-key constructor: the key and base URL go to the base class. Create uses it whenever
        /// a key is present, and ForRequestBodies uses it with a null key and URL because that
        /// client only composes bodies.
        /// </summary>
        public ChatGptApiClient(string apiKey, string baseUrl, ITraceLog? traceLog, bool useAnthropicNativeApi = false, string? providerType = null) : base(apiKey, baseUrl, traceLog, providerType)
        {
            TraceLog?.Debug<ChatGptApiClient>(nameof(ChatGptApiClient) + " created for host " + baseUrl);
            _traceLog = traceLog;
            _useAnthropicNativeApi = useAnthropicNativeApi;
            _providerType = providerType;
        }

        /// <summary>
        /// OAuth constructor: the client id, secret, token URL and scope go to the base class.
        /// Create picks it only when there is no API key and the native path is off. The creation
        /// log names the client id but not the secret.
        /// </summary>
        public ChatGptApiClient(string clientId, string clientSecret, string authUrl, string scope, string baseUrl, ITraceLog? traceLog, bool useAnthropicNativeApi = false, string? providerType = null) : base(clientId, clientSecret, authUrl, scope, baseUrl, traceLog, providerType)
        {
            _traceLog = traceLog;
            _useAnthropicNativeApi = useAnthropicNativeApi;
            _providerType = providerType;
            TraceLog?.Debug<ChatGptApiClient>(nameof(ChatGptApiClient) + " created for host " + baseUrl + " with ClientId " + clientId);
        }

        /// <summary>
        /// Builds a client for a model from its provider settings. It looks up the provider, lets a
        /// registered IAiProviderSecretResolver override each credential field, decides the wire
        /// format, builds the endpoint URL and then chooses key or OAuth authentication. Every path
        /// returns a new client or throws with a message listing what to configure. Along the way
        /// it writes the trimmed provider type back onto the model.
        /// </summary>
        public static ChatGptApiClient? Create(AiModel model, ITraceLog? traceLog)
        {
            // The scope stays entered for the whole method, covering the provider lookup and the
            // secret resolution, and is disposed on return or on throw.
            using var _ = SystemContentScope.Enter();
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model), "Model cannot be null");
            }
            if (traceLog == null)
            {
                throw new ArgumentNullException(nameof(traceLog));
            }

            traceLog.Debug<ChatGptApiClient>(nameof(Create) + " Api Client for model: " + model.Name);

            // The lookup goes through the inherited GetProviderConfig using the model's provider
            // reference; a missing provider ends creation with a configuration exception.
            AiProviderConfig? providerSettings = GetProviderConfig(model);
            if (providerSettings == null)
            {
                traceLog?.Error<ChatGptApiClient>("Could not find AI provider settings");
                throw new Exception(
                    $"AI Configuration Error: Cannot find provider settings for model '{model?.Name}'.\n\n" +
                    $"Technical Details:\n" +
                    $"- Model: {model?.Name}\n" +
                    $"- Expected Provider ID: {model?.ProviderId}\n\n" +
                    $"Please ensure:\n" +
                    $"1. The provider exists in the Ixrovik settings\n" +
                    $"2. The model is correctly configured with a valid provider reference");
            }

            // With no service provider or no resolver registered, credentials is null and every
            // value below falls back to the provider settings. Each field is chosen separately, so
            // a resolver can override the base URL while the key still comes from settings.
            AiProviderCredentials? credentials = DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IAiProviderSecretResolver>()?.Resolve(providerSettings);
            traceLog?.Debug<ChatGptApiClient>("Provider settings: " + providerSettings.Name);
            string? apiKey = credentials?.ApiKey ?? providerSettings.ApiKey;
            string? apiBaseUrl = credentials?.BaseUrl ?? providerSettings.ApiBaseUrl;
            string? providerType = providerSettings.ProviderType;
            // Side effect on the caller's model: a blank provider type is stored as null,
            // otherwise it is trimmed, so ' anthropic ' is stored as 'anthropic'.
            model!.ProviderType = string.IsNullOrWhiteSpace(providerType) ? null : providerType.Trim();
            // Example: provider type 'Anthropic' selects the native path, and so does any provider
            // type when the base URL contains api.anthropic.com.
            bool useAnthropicNativeApi = ShouldUseAnthropicNativeApi(providerType, apiBaseUrl);
            // Trailing slashes are removed before the path is joined. A base URL ending in '/v1/'
            // is handed over ending in '/v1', with '/messages' or '/chat/completions' added
            // according to the wire format. A null base URL becomes an empty string here.
            string url = CreateBaseUrl(
                (apiBaseUrl ?? string.Empty).TrimEnd('/'),
                useAnthropicNativeApi ? "/messages" : "/chat/completions");

            // An API key wins over OAuth: when a key is present, the OAuth fields are not read at
            // all.
            if (!string.IsNullOrEmpty(apiKey))
            {
                return new ChatGptApiClient(apiKey, url, traceLog, useAnthropicNativeApi, providerType)
                {
                    AnthropicWorkspaceId = credentials?.WorkspaceId
                };
            }
            else if (useAnthropicNativeApi)
            {
                // The native path has no OAuth branch here, so an Anthropic provider without a key
                // cannot be built.
                throw new Exception(
                    $"AI Configuration Error: Anthropic provider '{providerSettings.Name}' requires an API key authentication method.\n\n" +
                    $"Technical Details:\n" +
                    $"- Provider: {providerSettings.Name}\n" +
                    $"- Provider ID: {providerSettings.Id}\n\n" +
                    $"Please configure the 'API Key' field or connection string for this Anthropic provider.");
            }
            else
            {
                // Each OAuth field also prefers the resolved credentials over the stored settings.
                string? clientId = credentials?.ClientId ?? providerSettings.ClientId;
                string? clientSecret = credentials?.ClientSecret ?? providerSettings.ClientSecret;
                string? authUrl = credentials?.AuthUrl ?? providerSettings.AuthUrl;
                string? scope = credentials?.Scope ?? providerSettings.Scope;

                // Check if required authentication fields are missing
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret) || string.IsNullOrEmpty(authUrl) || string.IsNullOrEmpty(scope))
                {
                    // The missing-field list feeds the error text. 'API Key (alternative)' is
                    // added in every case, since this branch is reached only with an empty key.
                    var missingFields = new List<string>();
                    if (string.IsNullOrEmpty(clientId)) missingFields.Add("Client ID");
                    if (string.IsNullOrEmpty(clientSecret)) missingFields.Add("Client Secret");
                    if (string.IsNullOrEmpty(authUrl)) missingFields.Add("Auth URL");
                    if (string.IsNullOrEmpty(scope)) missingFields.Add("Scope");
                    if (string.IsNullOrEmpty(apiKey)) missingFields.Add("API Key (alternative)");

                    throw new Exception(
                        $"AI Configuration Error: Incomplete authentication settings for provider '{providerSettings.Name}'.\n\n" +
                        $"Technical Details:\n" +
                        $"- Provider: {providerSettings.Name}\n" +
                        $"- Provider ID: {providerSettings.Id}\n" +
                        $"- Missing Fields: {string.Join(", ", missingFields)}\n\n" +
                        $"Authentication Options:\n" +
                        $"Option 1 (API Key): Configure the 'API Key' field\n" +
                        $"Option 2 (OAuth): Configure all OAuth fields: Client ID, Client Secret, Auth URL, and Scope\n\n" +
                        $"Please update the provider in the Ixrovik settings (Settings > AI > Providers) with one of these authentication methods.");
                }

                // All four OAuth values are non-empty here, because the check above throws
                // otherwise.
                return new ChatGptApiClient(clientId, clientSecret, authUrl, scope, url, traceLog, useAnthropicNativeApi, providerType);
            }
        }

        /// <summary>
        /// Answers whether a model would use the native Anthropic path without building a client.
        /// Unlike Create, it returns false instead of throwing when the model, its provider id or
        /// the provider settings are missing. It applies the same resolver-first base URL.
        /// </summary>
        internal static bool UsesAnthropicNativeApi(AiModel? model)
        {
            // A null or empty provider id short-circuits before any scope entry or settings
            // lookup.
            if (model == null || model.ProviderId == null || model.ProviderId == Guid.Empty)
            {
                return false;
            }

            using var _ = SystemContentScope.Enter();
            AiProviderConfig? providerConfig = GetProviderConfig(model);
            if (providerConfig == null)
            {
                return false;
            }

            AiProviderCredentials? credentials = DependencyInjection.ServiceLocator.ServiceProvider?.GetService<IAiProviderSecretResolver>()?.Resolve(providerConfig);
            return ShouldUseAnthropicNativeApi(providerConfig.ProviderType, credentials?.BaseUrl ?? providerConfig.ApiBaseUrl);
        }

        /// <summary>
        /// True when the trimmed provider type equals 'anthropic' ignoring case, or when the base
        /// URL contains api.anthropic.com anywhere ignoring case. Examples: type 'openai' with a
        /// base URL on api.anthropic.com gives true; type 'openai' with any other host gives false;
        /// both null gives false.
        /// </summary>
        internal static bool ShouldUseAnthropicNativeApi(string? providerType, string? providerBaseUrl)
        {
            return (!string.IsNullOrWhiteSpace(providerType) &&
                    providerType.Trim().Equals("anthropic", StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrWhiteSpace(providerBaseUrl) &&
                    providerBaseUrl.IndexOf("api.anthropic.com", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Main entry. ShapeRequest prepares messages, effort and token caps, and native clients
        /// hand off to GetAnthropicResponse. Otherwise the payload is built once and a loop sends
        /// it, allowing one retry with a changed prompt-cache projection; after an HTTP error, a
        /// request with images may also be retried without them. A success is parsed as a stream or
        /// a whole body, with token counts estimated when the provider reports none. Exceptions
        /// become the errors request_cancelled, request_timeout, network_error or unexpected_error
        /// instead of propagating.
        /// </summary>
        public async Task<GptResponse> GetResponse(AiModel? model, List<ChatMessage> messages, List<GptFunction>? functions = null, Func<GptResponse, Task>? callback = null, int? maxTokens = null, bool forceJsonResponse = false, bool stream = true, CancellationToken cancellationToken = default, Guid? agentId = null)
        {
            string? modelName = model?.Name;
            // From here on, messages is the shaped list. Payload building and the image checks
            // below therefore see the sanitized, renumbered messages rather than the caller's
            // list.
            var shapedRequest = ShapeRequest(model, messages, maxTokens);
            messages = shapedRequest.Messages;
            var effort = shapedRequest.Effort;
            var effectiveMaxTokens = shapedRequest.EffectiveMaxTokens;
            var payloadMaxTokens = shapedRequest.PayloadMaxTokens;

            // The native path gets both caps so ResolveAnthropicMaxTokens can fall back to the
            // effective cap when the payload cap is null.
            if (_useAnthropicNativeApi)
            {
                return await GetAnthropicResponse(model, messages, functions, callback, effectiveMaxTokens, payloadMaxTokens, forceJsonResponse, stream, cancellationToken, agentId, effort);
            }

            // The payload is built once; loop iterations only change how it is projected to JSON
            // and whether prompt_cache_key is kept.
            var payload = BuildGptPayload(model, messages, functions, payloadMaxTokens, forceJsonResponse, stream, agentId, effort);
            int approxPromptTokens = 0;
            StringBuilder? rawResponseBuilder = null;

            try
            {
                // One HttpClient serves both attempts of the cache-retry loop and is disposed when
                // this call returns. The image retry recurses and sets up its own.
                using var client = ConfigureHttpClient(BaseUrl, modelName);
                // Retry state for the loop: the first attempt uses the primary projection with the
                // cache key kept, and cacheRetryCount caps cache retries at one.
                var projectionMode = PromptCacheProjectionMode.Primary;
                var omitPromptCacheKey = false;
                var cacheRetryCount = 0;
                // The loop runs at most twice. Every path returns except the two cache-retry
                // continues, and those require cacheRetryCount to be 0.
                while (true)
                {
                    // Rebuilt each iteration so a retry picks up the changed projection mode or
                    // the removed cache key. cacheProjection stays null when the provider gets no
                    // projected messages, and that later rules out the cache retry.
                    var jsonPayload = BuildOpenAiCompatiblePayload(
                        payload,
                        model,
                        projectionMode,
                        omitPromptCacheKey,
                        out var cacheProjection);
                    // The same indented string is both sent and stored for debugging, so the
                    // stored payload matches the body exactly.
                    string jsonString = jsonPayload.ToString(Newtonsoft.Json.Formatting.Indented);

                    try
                    {
                        var m = jsonPayload["messages"]?.ToString(Newtonsoft.Json.Formatting.None);
                        // Rough input estimate of one token per four characters of the compact
                        // messages JSON, rounded up; for example, 1,001 characters give 251. It is
                        // used only as a fallback when usage is missing and in the error results.
                        // A failure here leaves the earlier value in place.
                        approxPromptTokens = (int)Math.Ceiling((m?.Length ?? 0) / 4.0);
                    }
                    catch { }

                    // A missing or empty agent id turns off debug storage and diagnostics; the
                    // same guard is repeated wherever a payload or response is stored.
                    if (agentId.HasValue && agentId.Value != Guid.Empty)
                    {
                        Ixrovik.Ai.PayloadDebugStore.Store(agentId.Value, jsonString);
                        TraceLog?.Debug<ChatGptApiClient>($"Payload stored for agent {agentId.Value}");
                    }

                    // A slot is acquired for each attempt from the shared limiter, which is given
                    // the base URL, the model name and the model's additional parameters. The
                    // lease is disposed at the end of each loop iteration, including before a
                    // cache retry, so the retry waits for a slot again.
                    using var providerRequestLease = await OpenAiCompatibleRequestLimiter
                        .AcquireAsync(BaseUrl, modelName, model?.AdditionalParameters, cancellationToken)
                        .ConfigureAwait(false);

                    // The empty relative URI posts to the client's base address, so the configured
                    // client must carry the full endpoint URL.
                    using var request = new HttpRequestMessage(HttpMethod.Post, "");
                    // The response is returned as soon as headers arrive, so the streaming branch
                    // can read the body while it arrives instead of after buffering.
                    using var response = await SendOpenAiCompatibleRequest(
                        client,
                        request,
                        jsonString,
                        cancellationToken).ConfigureAwait(false);

                    // Only waits of 100 ms or more are logged, together with the limiter's
                    // concurrency limit.
                    if (providerRequestLease.WaitDuration.TotalMilliseconds >= 100)
                    {
                        _traceLog!.Info<ChatGptApiClient>(
                            $"Provider request for model '{modelName}' waited " +
                            $"{providerRequestLease.WaitDuration.TotalMilliseconds:F0}ms for a " +
                            $"concurrency slot (limit {providerRequestLease.ConcurrencyLimit}).");
                    }

                    // Error handling order: read and store the body, log it, try the single cache
                    // retry, then the image retry, and otherwise return the body as the error.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorResponse = await response.Content.ReadAsStringAsync();

                        if (agentId.HasValue && agentId.Value != Guid.Empty)
                        {
                            Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, errorResponse);
                        }

                        _traceLog.Error<ChatGptApiClient>("Error response: " + errorResponse);

                        // The cache retry applies only to HTTP 400, only on the first attempt, and
                        // only when messages were projected for prompt caching. ClassifyRetry then
                        // decides from the error text whether and how to retry.
                        if (response.StatusCode == HttpStatusCode.BadRequest &&
                            cacheRetryCount == 0 &&
                            cacheProjection != null)
                        {
                            var retryAction = OpenAiPromptCachePolicy.ClassifyRetry(errorResponse);
                            if (retryAction != PromptCacheRetryAction.None)
                            {
                                cacheRetryCount++;
                                // Dropping the key keeps the current projection mode; any other
                                // retry action switches to implicit caching and keeps the key.
                                // Either way cacheRetryCount is now 1, so a second 400 goes on to
                                // the image check.
                                if (retryAction == PromptCacheRetryAction.RetryWithoutPromptCacheKey)
                                {
                                    omitPromptCacheKey = true;
                                    _traceLog.Warn<ChatGptApiClient>(
                                        "Provider rejected prompt_cache_key for model '" + modelName +
                                        "'. Retrying once without the key.");
                                    continue;
                                }

                                projectionMode = PromptCacheProjectionMode.Implicit;
                                _traceLog.Warn<ChatGptApiClient>(
                                    "Provider rejected explicit prompt cache fields for model '" + modelName +
                                    "'. Retrying once with implicit caching.");
                                continue;
                            }
                        }

                        // Retries when the error text looks image-related and some message holds
                        // an ImageChatContent. The stripped messages contain no images, so the
                        // nested call cannot take this branch again.
                        if (IsImageRelatedError(errorResponse) && HasImageContent(messages))
                        {
                            _traceLog!.Warn<ChatGptApiClient>("Provider/model does not support images. Retrying without image content.");
                            var strippedMessages = StripImageContent(messages);
                            // The slot is released before recursing, so the nested call's own
                            // acquisition does not wait on the slot this call still holds.
                            providerRequestLease.Dispose();

                            // The nested call starts over with the original maxTokens.
                            // ShapeRequest therefore runs again on the stripped list, and the
                            // cache-retry state starts fresh.
                            return await GetResponse(
                                model,
                                strippedMessages,
                                functions,
                                callback,
                                maxTokens,
                                forceJsonResponse,
                                stream,
                                cancellationToken,
                                agentId);
                        }

                        // The provider's raw error body becomes Error, and no input tokens are
                        // counted.
                        return new GptResponse { Error = errorResponse, NumInputTokens = 0 };
                    }

                    if (stream)
                    {
                        var responseStream = await response.Content.ReadAsStreamAsync();
                        rawResponseBuilder = new StringBuilder();
                        // Every raw line of the stream is captured in rawResponseBuilder, so the
                        // text can be stored for debugging even when parsing fails later.
                        var streamingResult = await ProcessResponseStream(responseStream, callback, cancellationToken, rawResponseBuilder);

                        if (agentId.HasValue && agentId.Value != Guid.Empty)
                        {
                            Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, rawResponseBuilder.ToString());
                        }

                        // Records the requested tier on the result and logs when the tier reported
                        // in the stream differs or is missing.
                        NoteServedTier(streamingResult, payload.service_tier);

                        // Estimates counts when the stream reported no usage at all, or reported
                        // output without input while tool calls were made. Missing input takes the
                        // prompt estimate. Missing output is computed from the text plus each
                        // tool's name and arguments at four characters per token; for example, no
                        // text and a call 'search' with arguments {"q":"x"} make 15 characters,
                        // which gives 4 tokens.
                        if ((streamingResult.NumInputTokens <= 0 && streamingResult.NumOutputTokens <= 0) || (streamingResult.NumInputTokens <= 0 && (streamingResult.ToolCalls?.Any() ?? false)))
                        {
                            try
                            {
                                if (streamingResult.NumInputTokens <= 0) streamingResult.NumInputTokens = approxPromptTokens;
                                if (streamingResult.NumOutputTokens <= 0)
                                {
                                    var toolArgsSum = streamingResult.ToolCalls != null ? string.Join("", streamingResult.ToolCalls.Select(tc => (tc.Function?.Name ?? string.Empty) + (tc.Function?.Arguments ?? string.Empty))) : string.Empty;
                                    var assistantText = (streamingResult.Content ?? string.Empty) + toolArgsSum;
                                    streamingResult.NumOutputTokens = (int)Math.Ceiling((assistantText?.Length ?? 0) / 4.0);
                                }
                            }
                            catch { }
                        }

                        return streamingResult;
                    }
                    else
                    {
                        // The whole body is read as a string, stored for debugging and parsed, and
                        // the callback, if any, gets the final result once.
                        string responseContent = await response.Content.ReadAsStringAsync();

                        if (agentId.HasValue && agentId.Value != Guid.Empty)
                        {
                            Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, responseContent);
                        }

                        var nonStreamingResult = await ProcessNonStreamingResponse(responseContent, callback);
                        NoteServedTier(nonStreamingResult, payload.service_tier);
                        return nonStreamingResult;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a signal on the caller's token counts as cancellation, and the prompt
                // estimate is still reported as input tokens.
                _traceLog!.Warn<ChatGptApiClient>("Request was cancelled by the caller");
                if (agentId.HasValue && agentId.Value != Guid.Empty)
                {
                    Ixrovik.Agents.AgentRunDiagnosticsStore.RecordCancellationObserved(agentId.Value, "ChatGptApiClient.GetResponse", "Provider request canceled because the caller cancellation token was signaled");
                }
                return new GptResponse { Error = "request_cancelled", NumInputTokens = approxPromptTokens };
            }
            catch (OperationCanceledException ex)
            {
                // An OperationCanceledException without the caller's token signaled is reported as
                // a timeout, which is how an HttpClient timeout surfaces.
                _traceLog?.Error<ChatGptApiClient>($"Request timed out: {ex.Message}");
                return new GptResponse { Error = "request_timeout", NumInputTokens = approxPromptTokens };
            }
            catch (HttpRequestException ex)
            {
                // Transport failures are reported as network_error followed by the exception
                // message.
                _traceLog?.Error<ChatGptApiClient>($"HTTP request failed: {ex.Message}");
                return new GptResponse { Error = $"network_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
            catch (IOException ex)
            {
                // Failures while reading a streamed body get the same network_error prefix as
                // request failures.
                _traceLog?.Error<ChatGptApiClient>($"Network stream failed: {ex.Message}");
                return new GptResponse { Error = $"network_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
            catch (Exception ex)
            {
                // Everything else lands here, such as malformed JSON in a stream chunk or an
                // exception thrown by the callback. Whatever raw stream text was captured is still
                // stored for the agent.
                _traceLog?.Error<ChatGptApiClient>($"Unexpected error during API request: {ex.Message}", ex);

                // Store response even on parse error
                if (agentId.HasValue && agentId.Value != Guid.Empty && rawResponseBuilder != null)
                {
                    Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, rawResponseBuilder.ToString());
                }

                return new GptResponse { Error = $"unexpected_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
        }

        /// <summary>
        /// Builds the pretty-printed request body JSON exactly as <see cref="GetResponse"/>
        /// would send it for the given arguments. No HTTP request is made.
        /// </summary>
        /// <remarks>
        /// The body mirrors <see cref="BuildGptPayload"/> (plus the OpenAI-compatible
        /// message projection applied per provider type), including the per-model
        /// <c>AdditionalParameters</c> and reasoning effort.
        /// </remarks>
        public string BuildRequestBody(AiModel? model, List<ChatMessage>? messages, List<GptFunction>? functions, int? maxTokens = null, bool forceJsonResponse = false, bool stream = true, Guid? agentId = null)
        {
            // Runs the same ShapeRequest and payload builders as GetResponse but only serializes
            // the body, treating null messages as an empty list. The agent id only sets
            // prompt_cache_key here: nothing is stored, no limiter slot is taken and no request is
            // sent. ShapeRequest still sets Id on each shaped message.
            var shapedRequest = ShapeRequest(model, messages ?? new List<ChatMessage>(), maxTokens);
            if (_useAnthropicNativeApi)
            {
                return BuildAnthropicPayload(
                    model,
                    shapedRequest.Messages,
                    functions,
                    shapedRequest.EffectiveMaxTokens,
                    shapedRequest.PayloadMaxTokens,
                    forceJsonResponse,
                    stream,
                    shapedRequest.Effort).ToString(Newtonsoft.Json.Formatting.Indented);
            }

            // Uses the primary projection with the cache key kept, which matches the first attempt
            // of GetResponse but not a cache retry.
            var payload = BuildGptPayload(model, shapedRequest.Messages, functions, shapedRequest.PayloadMaxTokens, forceJsonResponse, stream, agentId, shapedRequest.Effort);
            return BuildOpenAiCompatiblePayload(
                    payload,
                    model,
                    PromptCacheProjectionMode.Primary,
                    false,
                    out _)
                .ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Resolves a client instance for request-body composition only.
        /// Unlike <see cref="Create"/>, this never requires credentials: only the
        /// provider type and base URL are needed.
        /// </summary>
        public static ChatGptApiClient ForRequestBodies(AiModel model, ITraceLog? traceLog)
        {
            // Resolves only the provider type and base URL, preferring the resolver's base URL as
            // Create does. Unlike Create, it neither checks credentials nor writes the provider
            // type back onto the model. Unlike UsesAnthropicNativeApi, it throws
            // InvalidOperationException when the provider settings are missing.
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            using var _ = SystemContentScope.Enter();
            var providerSettings = GetProviderConfig(model)
                ?? throw new InvalidOperationException(
                    $"AI Configuration Error: Cannot find provider settings for model '{model.Name}'.");
            var credentials = DependencyInjection.ServiceLocator.ServiceProvider
                ?.GetService<IAiProviderSecretResolver>()?.Resolve(providerSettings);

            return ForRequestBodies(
                providerSettings.ProviderType,
                credentials?.BaseUrl ?? providerSettings.ApiBaseUrl,
                traceLog);
        }

        /// <summary>Provider-settings variant of <see cref="ForRequestBodies(AiModel, ITraceLog?)"/>; no credentials required.</summary>
        public static ChatGptApiClient ForRequestBodies(string? providerType, string? providerBaseUrl, ITraceLog? traceLog)
        {
            // The resulting client has no key and no base URL, so it serves BuildRequestBody. Its
            // provider type is trimmed, or null when blank, before it reaches the cache and tier
            // policies.
            bool useAnthropicNativeApi = ShouldUseAnthropicNativeApi(providerType, providerBaseUrl);
            return new ChatGptApiClient(apiKey: null, baseUrl: null, traceLog,
                useAnthropicNativeApi, string.IsNullOrWhiteSpace(providerType) ? null : providerType.Trim());
        }

        /// <summary>
        /// Prepares the inputs shared by both wire formats: the reasoning effort, the sanitized
        /// message list with positional ids, the effective output cap and the cap actually placed
        /// in the payload.
        /// </summary>
        private RequestShape ShapeRequest(AiModel? model, List<ChatMessage> messages, int? maxTokens)
        {
            // Pick receives the model's lock, override and default effort in that order. Clamp
            // then fits the choice to the supported levels and also receives the native-path flag.
            var effort = ReasoningEffortLevels.Clamp(
                ReasoningEffortLevels.Pick(model?.ReasoningEffortLock, model?.ReasoningEffortOverride, model?.ReasoningEffort),
                model?.SupportedReasoningLevels,
                _useAnthropicNativeApi);
            // Empty assistant messages are removed before ids are assigned, so the ids have no
            // gaps.
            messages = SanitizeEmptyAssistantMessages(messages);

            // Each message's Id becomes its position in the shaped list, from 0 to Count - 1.
            for (int i = 0; i < messages.Count; i++)
            {
                messages[i].Id = i;
            }
            // An explicit maxTokens argument wins over the model's MaxResponseTokens; with
            // neither, no cap is set.
            int? effectiveMaxTokens = maxTokens ?? model?.MaxResponseTokens;
            int? payloadMaxTokens = null;
            // No payload cap is sent when the effective cap reaches the context window. Otherwise
            // the cap is limited to the window minus 4096, floored at 0. Examples: window 32000
            // and cap 8000 give 8000; window 5000 and cap 4000 give 904; window 3000 and cap 2000
            // give 0; window 32000 and cap 32000 give null. Without a window, the cap passes
            // through unchanged.
            if (effectiveMaxTokens.HasValue &&
                !(model?.MaxContextWindowTokens is int configuredContextWindow &&
                  effectiveMaxTokens.Value >= configuredContextWindow))
            {
                // Keep explicit provider output caps, but leave room for the prompt.
                payloadMaxTokens = model?.MaxContextWindowTokens is int contextWindow
                    ? Math.Min(effectiveMaxTokens.Value, Math.Max(0, contextWindow - 4096))
                    : effectiveMaxTokens.Value;
            }

            return new RequestShape(messages, effort, effectiveMaxTokens, payloadMaxTokens);
        }

        /// <summary>
        /// Fills the OpenAI-compatible request object. Most fields come from the model and the
        /// arguments. Additional parameters are merged next, with some keys skipped or taking over
        /// typed fields, and then provider routing, seed and JSON mode are set when requested.
        /// </summary>
        private GptPayload BuildGptPayload(
            AiModel? model,
            List<ChatMessage> messages,
            List<GptFunction>? functions,
            int? payloadMaxTokens,
            bool forceJsonResponse,
            bool stream,
            Guid? agentId,
            string? effort)
        {
            // Notes on the fields. messages is a new list object, separate from the shaped list.
            // stream_options asks for a usage chunk only when streaming. Tools are wrapped as
            // function tools, or null when none are given. The agent id becomes the default
            // prompt_cache_key as 32 hex digits without hyphens. service_tier is whatever
            // ServiceTiers.Resolve gives for the chosen tier and this provider type, and may be
            // null.
            var payload = new GptPayload
            {
                model = model?.Name,
                messages = messages.ToList(),
                max_completion_tokens = payloadMaxTokens,
                stream = stream,
                stream_options = stream ? new StreamOptions { include_usage = true } : null,
                tools = functions != null && functions.Any() ? functions.Select(x => new GptTool { type = "function", function = x }).ToList() : null,
                reasoning_effort = effort,
                prompt_cache_key = agentId.HasValue && agentId.Value != Guid.Empty
                    ? agentId.Value.ToString("N")
                    : null,
                service_tier = ServiceTiers.Resolve(
                    ServiceTiers.Pick(model?.ServiceTierLock, model?.ServiceTier),
                    _providerType)
            };

            // Logs, without failing, when the model asked for a tier but Resolve dropped it for
            // this provider type.
            if (payload.service_tier == null &&
                !string.IsNullOrWhiteSpace(model?.ServiceTier ?? model?.ServiceTierLock))
            {
                TraceLog?.Debug<ChatGptApiClient>($"Service tier '{model?.ServiceTierLock ?? model?.ServiceTier}' not sent: provider type '{_providerType}' does not support service tiers.");
            }

            // Apply per-model AdditionalParameters (e.g. prompt_cache_key, custom metadata)
            if (model?.AdditionalParameters != null && model.AdditionalParameters.Any())
            {
                // Created whenever the model has additional parameters, even when every key is
                // then skipped, which leaves an empty dictionary.
                payload.ExtraParameters = new Dictionary<string, JToken>();
                // Per key: cache-tuning and limiter-internal keys are dropped; prompt_cache_key
                // replaces the agent-derived key as a plain string; reasoning_effort and
                // service_tier are ignored because the typed fields own them. Other values are
                // typed by trying bool, then long, then double in invariant culture, and otherwise
                // kept as a string. So 'true' gives true, '42' gives 42, '0.7' gives 0.7, '1e3'
                // and '1,000' give 1000.0, and 'abc' stays a string. Keys keep their original
                // case.
                foreach (var kvp in model.AdditionalParameters)
                {
                    // These keys configure caching or the concurrency limiter rather than the
                    // provider request, so they never reach the payload.
                    if (string.Equals(kvp.Key, "static_cache_ttl", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "rolling_cache_threshold", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "prompt_cache_options", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "prompt_cache_breakpoint", StringComparison.OrdinalIgnoreCase) ||
                        OpenAiCompatibleRequestConcurrencyLimiter.IsInternalParameter(kvp.Key))
                    {
                        continue;
                    }

                    // A configured key overrides the one derived from the agent id, even when an
                    // agent id was given.
                    if (string.Equals(kvp.Key, "prompt_cache_key", StringComparison.OrdinalIgnoreCase))
                    {
                        payload.prompt_cache_key = kvp.Value;
                        continue;
                    }

                    // Skip parameters that are explicitly managed above
                    if (string.Equals(kvp.Key, "reasoning_effort", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "service_tier", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Attempt to convert to correct types before inserting into the payload dictionary
                    if (bool.TryParse(kvp.Value, out bool boolResult))
                        payload.ExtraParameters[kvp.Key] = boolResult;
                    else if (long.TryParse(kvp.Value, out long longResult))
                        payload.ExtraParameters[kvp.Key] = longResult;
                    else if (double.TryParse(kvp.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double doubleResult))
                        payload.ExtraParameters[kvp.Key] = doubleResult;
                    else
                        payload.ExtraParameters[kvp.Key] = kvp.Value;
                }
            }

            // Apply OpenRouter Providers if specified
            if (model?.Providers != null && model.Providers.Any())
            {
                // The model's provider list becomes a provider object whose Only list holds those
                // providers.
                payload.provider = new ProviderConfig { Only = model.Providers };
            }

            // A seed is sent only when Deterministic is exactly true, and a null Seed sends 1. The
            // native path ignores both.
            if (Deterministic == true)
            {
                payload.seed = Seed ?? 1;
            }

            if (forceJsonResponse)
            {
                // JSON mode on this path uses response_format; the native path adds a system
                // instruction instead.
                payload.response_format = new ResponseFormat { type = "json_object" };
            }

            return payload;
        }

        /// <summary>
        /// Serializes the payload. When the prompt-cache policy says this provider and model need
        /// it, it swaps in projected messages built with explicit or implicit cache markers
        /// according to projectionMode. The out projection is non-null only in that case, and
        /// GetResponse relies on that to allow the cache retry.
        /// </summary>
        private JObject BuildOpenAiCompatiblePayload(
            GptPayload payload,
            AiModel? model,
            PromptCacheProjectionMode projectionMode,
            bool omitPromptCacheKey,
            out OpenAiPromptCacheProjection? projection)
        {
            var jsonPayload = JObject.FromObject(payload);
            projection = null;

            if (OpenAiPromptCachePolicy.ShouldBuildOpenAiCompatibleMessages(_providerType, model))
            {
                projection = OpenAiPromptCachePolicy.BuildOpenAiCompatibleMessages(
                    payload.messages,
                    OpenAiPromptCachePolicy.SupportsExplicitCaching(_providerType, model),
                    projectionMode);
                // The serialized messages are replaced wholesale, so ChatMessage fields reach the
                // wire only as the projection renders them.
                jsonPayload["messages"] = projection.Messages;
                jsonPayload.Remove("prompt_cache_options");
            }

            // Applied after projection, so the retry that omits the key removes it whether it came
            // from the agent id or from additional parameters.
            if (omitPromptCacheKey)
            {
                jsonPayload.Remove("prompt_cache_key");
            }

            return jsonPayload;
        }

        /// <summary>
        /// Attaches the JSON body as UTF-8 application/json and sends it with ResponseHeadersRead.
        /// The request and the response stay owned by the caller, which disposes both.
        /// </summary>
        private static Task<HttpResponseMessage> SendOpenAiCompatibleRequest(
            HttpClient client,
            HttpRequestMessage request,
            string jsonString,
            CancellationToken cancellationToken)
        {
            request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            return client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }

        private async Task<GptResponse> GetAnthropicResponse(
            AiModel? model,
            List<ChatMessage> messages,
            List<GptFunction>? functions,
            Func<GptResponse, Task>? callback,
            int? effectiveMaxTokens,
            int? payloadMaxTokens,
            bool forceJsonResponse,
            bool stream,
            CancellationToken cancellationToken,
            Guid? agentId,
            string? reasoningEffort,
            bool allowEffortRetry = true)
        {
            // The body is rebuilt on each recursive retry, since effort and messages may change
            // between attempts.
            var payload = BuildAnthropicPayload(
                model,
                messages,
                functions,
                effectiveMaxTokens,
                payloadMaxTokens,
                forceJsonResponse,
                stream,
                reasoningEffort);

            string jsonString = payload.ToString(Newtonsoft.Json.Formatting.Indented);
            int approxPromptTokens = 0;

            try
            {
                // Input estimate at four characters per token over the whole indented body,
                // including tools, system text and formatting. It therefore runs higher than the
                // messages-only estimate of the other path; a 4,000-character body gives 1,000.
                approxPromptTokens = (int)Math.Ceiling(jsonString.Length / 4.0);
            }
            catch { }

            if (agentId.HasValue && agentId.Value != Guid.Empty)
            {
                Ixrovik.Ai.PayloadDebugStore.Store(agentId.Value, jsonString);
                TraceLog?.Debug<ChatGptApiClient>($"Anthropic payload stored for agent {agentId.Value}");
            }

            try
            {
                // A new client per attempt, with a 90-second timeout and the Anthropic headers,
                // disposed when this attempt returns.
                using var client = ConfigureAnthropicHttpClient(stream);
                using var request = new HttpRequestMessage(HttpMethod.Post, "");
                request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                // Logs the target address at info level; the provider type shows as 'unknown' when
                // none was given.
                _traceLog!.Info($"Posting Anthropic request to {client.BaseAddress} (providerType={_providerType ?? "unknown"})");

                // Headers-first completion lets the stream branch read events as they arrive.
                var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    string errorContent = await response.Content.ReadAsStringAsync();

                    if (agentId.HasValue && agentId.Value != Guid.Empty)
                    {
                        Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, errorContent);
                    }

                    _traceLog.Error<ChatGptApiClient>("Anthropic error response: " + errorContent);
                    // ShouldRetry decides from the status, body, effort and flag. The retry sends
                    // no effort and passes false, so it happens at most once; the nested call may
                    // still take the image retry.
                    if (AnthropicReasoningEffort.ShouldRetry(response.StatusCode, errorContent, reasoningEffort, allowEffortRetry))
                    {
                        _traceLog!.Warn<ChatGptApiClient>(
                            $"Anthropic model '{model?.Name}' rejected effort '{reasoningEffort}'. " +
                            "Retrying once without effort.");
                        return await GetAnthropicResponse(
                            model,
                            messages,
                            functions,
                            callback,
                            effectiveMaxTokens,
                            payloadMaxTokens,
                            forceJsonResponse,
                            stream,
                            cancellationToken,
                            agentId,
                            null,
                            false);
                    }
                    // The image retry keeps the current effort and retry flag, so an effort retry
                    // can still follow inside the nested call. With the images gone, this retry
                    // cannot repeat.
                    if (IsImageRelatedError(errorContent) && HasImageContent(messages))
                    {
                        _traceLog!.Warn<ChatGptApiClient>("Anthropic provider/model does not support images. Retrying without image content.");
                        var strippedMessages = StripImageContent(messages);
                        return await GetAnthropicResponse(
                            model,
                            strippedMessages,
                            functions,
                            callback,
                            effectiveMaxTokens,
                            payloadMaxTokens,
                            forceJsonResponse,
                            stream,
                            cancellationToken,
                            agentId,
                            reasoningEffort,
                            allowEffortRetry);
                    }

                    // GetAnthropicErrorMessage condenses the error body to 'type: message' where
                    // it can.
                    return new GptResponse { Error = GetAnthropicErrorMessage(errorContent), NumInputTokens = 0 };
                }

                if (stream)
                {
                    var responseStream = await response.Content.ReadAsStreamAsync();
                    var rawResponseBuilder = new StringBuilder();
                    var streamingResult = await ProcessAnthropicResponseStream(responseStream, callback, cancellationToken, rawResponseBuilder);

                    if (agentId.HasValue && agentId.Value != Guid.Empty)
                    {
                        Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, rawResponseBuilder.ToString());
                    }

                    // Same fallback as on the OpenAI-compatible path: missing input gets the
                    // body-length estimate, and missing output is estimated from text plus tool
                    // names and arguments at four characters per token.
                    if ((streamingResult.NumInputTokens <= 0 && streamingResult.NumOutputTokens <= 0) ||
                        (streamingResult.NumInputTokens <= 0 &&
                        (streamingResult.ToolCalls?.Any() ?? false)))
                    {
                        try
                        {
                            if (streamingResult.NumInputTokens <= 0)
                            {
                                streamingResult.NumInputTokens = approxPromptTokens;
                            }

                            if (streamingResult.NumOutputTokens <= 0)
                            {
                                var toolArgsSum = streamingResult.ToolCalls != null
                                    ? string.Join("", streamingResult.ToolCalls.Select(tc => (tc.Function?.Name ?? string.Empty) + (tc.Function?.Arguments ?? string.Empty)))
                                    : string.Empty;
                                var assistantText = (streamingResult.Content ?? string.Empty) + toolArgsSum;
                                streamingResult.NumOutputTokens = (int)Math.Ceiling(assistantText.Length / 4.0);
                            }
                        }
                        catch { }
                    }

                    return streamingResult;
                }

                // Non-streaming: the full body is stored and parsed, and the callback, if any,
                // receives the final result once.
                string responseContent = await response.Content.ReadAsStringAsync();
                if (agentId.HasValue && agentId.Value != Guid.Empty)
                {
                    Ixrovik.Ai.PayloadDebugStore.StoreResponse(agentId.Value, responseContent);
                }

                return await ProcessAnthropicNonStreamingResponse(responseContent, callback);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _traceLog!.Warn<ChatGptApiClient>("Anthropic request was cancelled by the caller");
                if (agentId.HasValue && agentId.Value != Guid.Empty)
                {
                    Ixrovik.Agents.AgentRunDiagnosticsStore.RecordCancellationObserved(agentId.Value, "ChatGptApiClient.GetAnthropicResponse", "Provider request canceled because the caller cancellation token was signaled");
                }
                return new GptResponse { Error = "request_cancelled", NumInputTokens = approxPromptTokens };
            }
            catch (OperationCanceledException ex)
            {
                _traceLog?.Error<ChatGptApiClient>($"Anthropic request timed out: {ex.Message}");
                return new GptResponse { Error = "request_timeout", NumInputTokens = approxPromptTokens };
            }
            catch (HttpRequestException ex)
            {
                _traceLog?.Error<ChatGptApiClient>($"Anthropic HTTP request failed: {ex.Message}");
                return new GptResponse { Error = $"network_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
            catch (IOException ex)
            {
                _traceLog?.Error<ChatGptApiClient>($"Anthropic network stream failed: {ex.Message}");
                return new GptResponse { Error = $"network_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
            catch (Exception ex)
            {
                _traceLog?.Error<ChatGptApiClient>($"Unexpected Anthropic error during API request: {ex.Message}", ex);
                return new GptResponse { Error = $"unexpected_error: {ex.Message}", NumInputTokens = approxPromptTokens };
            }
        }

        /// <summary>
        /// Builds the Messages request from the converted conversation, the model name, a
        /// max_tokens value of at least 1 and the stream flag. It adds system blocks when there are
        /// any and tools when any are given. Whatever AnthropicReasoningEffort.Apply adds for the
        /// effort comes last.
        /// </summary>
        private JObject BuildAnthropicPayload(
            AiModel? model,
            List<ChatMessage> messages,
            List<GptFunction>? functions,
            int? effectiveMaxTokens,
            int? payloadMaxTokens,
            bool forceJsonResponse,
            bool stream,
            string? reasoningEffort)
        {
            var anthropicMessages = BuildAnthropicMessages(messages, forceJsonResponse, out JToken? systemContent);
            var payload = new JObject
            {
                ["model"] = model?.Name,
                ["messages"] = anthropicMessages,
                ["max_tokens"] = ResolveAnthropicMaxTokens(effectiveMaxTokens, payloadMaxTokens, model),
                ["stream"] = stream
            };

            if (systemContent != null)
            {
                payload["system"] = systemContent;
            }

            if (functions != null && functions.Any())
            {
                payload["tools"] = new JArray(functions.Select(CreateAnthropicTool));
            }

            AnthropicReasoningEffort.Apply(payload, reasoningEffort);
            return payload;
        }

        /// <summary>
        /// Converts chat messages to Anthropic roles. System text moves to top-level system blocks,
        /// except volatile-turn system messages, which stay in place as user text without images.
        /// Assistant messages carry their tool calls as tool_use blocks, tool messages become user
        /// tool_result messages, and every other role becomes a user message with images allowed.
        /// Consecutive messages with the same role are not merged, and the list is made to start
        /// with a user message.
        /// </summary>
        private JArray BuildAnthropicMessages(List<ChatMessage> messages, bool forceJsonResponse, out JToken? systemContent)
        {
            var conversationMessages = new JArray();
            var systemBlocks = new JArray();

            // A null list and null entries are skipped rather than failing.
            foreach (var message in messages ?? Enumerable.Empty<ChatMessage>())
            {
                if (message == null)
                {
                    continue;
                }

                // A null role counts as user, and roles are trimmed and lower-cased. So '
                // Assistant ' reaches the assistant case, and unknown roles fall to default.
                var role = (message.Role ?? "user").Trim().ToLowerInvariant();
                switch (role)
                {
                    case "system":
                        // Volatile-turn system messages keep their position in the conversation
                        // instead of joining the top-level system text, and their images are
                        // dropped.
                        if (CacheControlService.IsVolatileTurnMessage(message))
                        {
                            conversationMessages.Add(CreateAnthropicStandardMessage("user", message.Content, allowImages: false));
                        }
                        else
                        {
                            AppendAnthropicSystemContent(systemBlocks, message.Content);
                        }
                        break;

                    case "assistant":
                        conversationMessages.Add(CreateAnthropicAssistantMessage(message));
                        break;

                    case "tool":
                        conversationMessages.Add(CreateAnthropicToolResultMessage(message));
                        break;

                    default:
                        conversationMessages.Add(CreateAnthropicStandardMessage("user", message.Content, allowImages: true));
                        break;
                }
            }

            if (forceJsonResponse)
            {
                // The JSON instruction is appended after all other system text.
                AppendAnthropicSystemContent(systemBlocks, "Respond with a single valid JSON object and no additional text.");
            }

            // Example: a conversation that starts with an assistant turn, or that had only system
            // messages, gets a leading '(conversation started)' user message.
            if (conversationMessages.Count == 0 || !string.Equals(conversationMessages[0]?["role"]?.ToString(), "user", StringComparison.OrdinalIgnoreCase))
            {
                conversationMessages.Insert(0, CreateAnthropicStandardMessage("user", "(conversation started)", allowImages: false));
            }

            // Null rather than an empty array, so BuildAnthropicPayload leaves the system field
            // out.
            systemContent = systemBlocks.Count > 0 ? systemBlocks : null;
            return conversationMessages;
        }

        /// <summary>
        /// Adds a message's text blocks to the system list. Images are not allowed, non-text and
        /// blank blocks are dropped, and each block keeps its cache_control. When earlier blocks
        /// exist, the first block added from this message is prefixed with two newlines, so system
        /// messages 'A' and 'B' give the blocks 'A' and '\n\nB'.
        /// </summary>
        private void AppendAnthropicSystemContent(JArray systemBlocks, object? content)
        {
            var contentBlocks = ConvertContentToAnthropicBlocks(content, allowImages: false);
            if (contentBlocks.Count == 0)
            {
                return;
            }

            var insertSeparator = systemBlocks.Count > 0;
            foreach (var block in contentBlocks.OfType<JObject>())
            {
                if (!string.Equals(block["type"]?.ToString(), "text", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var text = block["text"]?.ToString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (insertSeparator)
                {
                    block["text"] = "\n\n" + text;
                    insertSeparator = false;
                }

                systemBlocks.Add(block);
            }
        }

        /// <summary>
        /// Text blocks come first, without images, followed by one tool_use block per tool call in
        /// the message's order. A single plain text block becomes a string, and no blocks give an
        /// empty string.
        /// </summary>
        private JObject CreateAnthropicAssistantMessage(ChatMessage message)
        {
            var contentBlocks = ConvertContentToAnthropicBlocks(message?.Content, allowImages: false);
            foreach (var toolCall in message?.tool_calls ?? Enumerable.Empty<ToolCall>())
            {
                contentBlocks.Add(CreateAnthropicToolUseBlock(toolCall));
            }

            return new JObject
            {
                ["role"] = "assistant",
                ["content"] = SimplifyAnthropicContentValue(contentBlocks, preferEmptyString: true)
            };
        }

        /// <summary>
        /// Without a tool_call_id, the message is sent as an ordinary user message with images
        /// allowed. Otherwise it becomes a user message holding one tool_result that references the
        /// tool call id.
        /// </summary>
        private JObject CreateAnthropicToolResultMessage(ChatMessage message)
        {
            if (string.IsNullOrWhiteSpace(message?.tool_call_id))
            {
                return CreateAnthropicStandardMessage("user", message?.Content, allowImages: true);
            }

            var toolResult = new JObject
            {
                ["type"] = "tool_result",
                ["tool_use_id"] = message.tool_call_id
            };

            var contentBlocks = ConvertContentToAnthropicBlocks(message?.Content, allowImages: true);
            JToken? resultCacheControl = null;
            // cache_control is removed from every inner block and set on the tool_result block
            // instead; when several blocks carry one, the last one seen is kept.
            foreach (var block in contentBlocks.OfType<JObject>())
            {
                if (block["cache_control"] != null)
                {
                    resultCacheControl = block["cache_control"]!.DeepClone();
                    block.Remove("cache_control");
                }
            }
            if (resultCacheControl != null)
            {
                toolResult["cache_control"] = resultCacheControl;
            }
            // When the content yields no blocks, its ToString text, or an empty string for null,
            // becomes the result content.
            toolResult["content"] = contentBlocks.Count > 0
                ? SimplifyAnthropicContentValue(contentBlocks, preferEmptyString: true)
                : new JValue(message?.Content?.ToString() ?? string.Empty);

            return new JObject
            {
                ["role"] = "user",
                ["content"] = new JArray(toolResult)
            };
        }

        /// <summary>
        /// Used for user messages, volatile system turns, tool messages without an id and the
        /// placeholder first turn.
        /// </summary>
        private JObject CreateAnthropicStandardMessage(string role, object? content, bool allowImages)
        {
            var contentBlocks = ConvertContentToAnthropicBlocks(content, allowImages);
            return new JObject
            {
                ["role"] = role,
                ["content"] = SimplifyAnthropicContentValue(contentBlocks, preferEmptyString: true)
            };
        }

        /// <summary>
        /// Turns message content into Anthropic blocks. A string gives one text block unless blank,
        /// and a List&lt;TextChatContent&gt; gives text blocks that keep cache_control. Any other
        /// sequence of objects is read item by item, taking text parts, string items and, when
        /// allowImages is true, image and file parts. Unmatched item types and null content give no
        /// blocks.
        /// </summary>
        private JArray ConvertContentToAnthropicBlocks(object? content, bool allowImages)
        {
            var blocks = new JArray();
            if (content == null)
            {
                return blocks;
            }

            if (content is string text)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    blocks.Add(CreateAnthropicTextBlock(text));
                }
                return blocks;
            }

            if (content is List<TextChatContent> textContents)
            {
                foreach (var textContent in textContents.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Text)))
                {
                    blocks.Add(CreateAnthropicTextBlock(textContent.Text, textContent.cache_control));
                }
                return blocks;
            }

            if (content is IEnumerable<object> enumerableContent)
            {
                foreach (var item in enumerableContent)
                {
                    switch (item)
                    {
                        case TextChatContent textContent when !string.IsNullOrWhiteSpace(textContent.Text):
                            blocks.Add(CreateAnthropicTextBlock(textContent.Text, textContent.cache_control));
                            break;

                        // When allowImages is false, image and file parts match no case and are
                        // dropped.
                        case ImageChatContent imageContent when allowImages:
                            var imageBlock = CreateAnthropicImageBlock(imageContent);
                            if (imageBlock != null)
                            {
                                blocks.Add(imageBlock);
                            }
                            break;

                        case FileChatContent fileContent when allowImages:
                            var documentBlock = CreateAnthropicDocumentBlock(fileContent);
                            if (documentBlock != null)
                            {
                                blocks.Add(documentBlock);
                            }
                            break;

                        case string itemText when !string.IsNullOrWhiteSpace(itemText):
                            blocks.Add(CreateAnthropicTextBlock(itemText));
                            break;
                    }
                }
            }

            return blocks;
        }

        /// <summary>
        /// Picks the compact content form. No blocks give an empty string, or an empty array when
        /// preferEmptyString is false. A single text block without cache_control gives its text as
        /// a plain string, and anything else stays an array.
        /// </summary>
        private static JToken SimplifyAnthropicContentValue(JArray? contentBlocks, bool preferEmptyString)
        {
            if (contentBlocks == null || contentBlocks.Count == 0)
            {
                return preferEmptyString ? new JValue(string.Empty) : new JArray();
            }

            if (contentBlocks.Count == 1 &&
                contentBlocks[0] is JObject singleBlock &&
                    singleBlock["cache_control"] == null &&
                    string.Equals(singleBlock["type"]?.ToString(), "text", StringComparison.OrdinalIgnoreCase))
            {
                return new JValue(singleBlock["text"]?.ToString() ?? string.Empty);
            }

            return contentBlocks;
        }

        /// <summary>
        /// A null text becomes an empty string, and cache_control is serialized from the
        /// CacheControl object as it is.
        /// </summary>
        private static JObject CreateAnthropicTextBlock(string? text, CacheControl? cacheControl = null)
        {
            var block = new JObject
            {
                ["type"] = "text",
                ["text"] = text ?? string.Empty
            };
            if (cacheControl != null)
            {
                block["cache_control"] = JToken.FromObject(cacheControl);
            }
            return block;
        }

        /// <summary>
        /// An inline base64 data URL becomes a base64 source with its media type; for example,
        /// 'data:image/png;base64,AAAA' gives media_type image/png and data AAAA. Any other
        /// non-blank URL is passed as a url source. A blank URL drops the image.
        /// </summary>
        private static JObject? CreateAnthropicImageBlock(ImageChatContent imageContent)
        {
            var url = imageContent?.ImageUrl?.Url;
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            JObject source;
            if (TryParseDataImageUrl(url, out var mediaType, out var base64Data))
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
                    ["url"] = url
                };
            }

            return new JObject
            {
                ["type"] = "image",
                ["source"] = source
            };
        }

        /// <summary>
        /// Files become document blocks only when their data is an inline base64 data URL; anything
        /// else returns null and the file is left out. The filename, when set, becomes the block
        /// title.
        /// </summary>
        private static JObject? CreateAnthropicDocumentBlock(FileChatContent fileContent)
        {
            var url = fileContent?.File?.FileData;
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            if (!TryParseDataImageUrl(url, out var mediaType, out var base64Data))
            {
                // Only inline base64 data URLs are sent as documents.
                return null;
            }

            if (string.IsNullOrWhiteSpace(mediaType))
            {
                mediaType = "application/pdf";
            }

            var documentBlock = new JObject
            {
                ["type"] = "document",
                ["source"] = new JObject
                {
                    ["type"] = "base64",
                    ["media_type"] = mediaType,
                    ["data"] = base64Data
                }
            };

            var filename = fileContent?.File?.Filename;
            if (!string.IsNullOrWhiteSpace(filename))
            {
                documentBlock["title"] = filename;
            }

            return documentBlock;
        }

        /// <summary>
        /// Splits a data URL into media type and payload. It needs the 'data:' prefix, at least one
        /// character before the first comma, and ';base64' in that header. The media type is the
        /// header up to its first ';'. Examples: 'data:text/plain;base64,AAAA' gives text/plain and
        /// AAAA; 'data:text/plain,hi' fails for lack of ';base64'; 'data:;base64,xx' fails with an
        /// empty media type. The payload is not checked for valid base64.
        /// </summary>
        private static bool TryParseDataImageUrl(string url, out string mediaType, out string base64Data)
        {
            mediaType = null!;
            base64Data = null!;

            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A comma at index 5 or earlier means an empty header, as in 'data:,x', which fails.
            var commaIndex = url.IndexOf(',');
            if (commaIndex <= 5)
            {
                return false;
            }

            var metadata = url.Substring(5, commaIndex - 5);
            if (metadata.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            mediaType = metadata.Split(';')[0];
            base64Data = url.Substring(commaIndex + 1);
            return !string.IsNullOrWhiteSpace(mediaType) && !string.IsNullOrWhiteSpace(base64Data);
        }

        private static JObject CreateAnthropicToolUseBlock(ToolCall toolCall)
        {
            // A missing id falls back to 'toolcall_' plus the call's index, and the arguments are
            // parsed into the input object.
            return new JObject
            {
                ["type"] = "tool_use",
                ["id"] = toolCall?.Id ?? $"toolcall_{toolCall?.Index ?? 0}",
                ["name"] = toolCall?.Function?.Name ?? string.Empty,
                ["input"] = ParseAnthropicToolInput(toolCall?.Function?.Arguments)
            };
        }

        /// <summary>
        /// The input must be a JSON object. Blank arguments give {}, an object is used as it is,
        /// other JSON such as [1,2] becomes {"value": [1,2]}, and text that is not JSON becomes
        /// {"_raw": text}.
        /// </summary>
        private static JToken ParseAnthropicToolInput(string? arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return new JObject();
            }

            try
            {
                var token = JToken.Parse(arguments);
                return token is JObject ? token : new JObject { ["value"] = token };
            }
            catch
            {
                return new JObject { ["_raw"] = arguments };
            }
        }

        /// <summary>
        /// Maps a function definition to an Anthropic tool. The parameters become input_schema,
        /// defaulting to a fresh GptFunctionParameters, and the description is added only when not
        /// blank.
        /// </summary>
        private static JObject CreateAnthropicTool(GptFunction function)
        {
            var payload = new JObject
            {
                ["name"] = function?.name ?? string.Empty,
                ["input_schema"] = function?.parameters != null
                    ? JToken.FromObject(function.parameters)
                    : JToken.FromObject(new GptFunctionParameters())
            };

            if (!string.IsNullOrWhiteSpace(function?.description))
            {
                payload["description"] = function.description;
            }

            return payload;
        }

        /// <summary>
        /// Order of precedence: payload cap, then effective cap, then the model's
        /// MaxResponseTokens, then a default of 4096, raised to at least 1. For example, a payload
        /// cap of 0 from ShapeRequest gives 1, and with all three null the default applies.
        /// </summary>
        private static int ResolveAnthropicMaxTokens(int? effectiveMaxTokens, int? payloadMaxTokens, AiModel? model)
        {
            var resolved = payloadMaxTokens ?? effectiveMaxTokens ?? model?.MaxResponseTokens ?? 4096;
            return Math.Max(1, resolved);
        }

        /// <summary>
        /// Builds a fresh client for each request, with the 90-second timeout. The access token
        /// goes in x-api-key, and the workspace header is added only when set. Stream requests also
        /// ask for an event stream with no caching.
        /// </summary>
        private HttpClient ConfigureAnthropicHttpClient(bool stream)
        {
            var client = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(90)
            };

            client.DefaultRequestHeaders.Add("x-api-key", GetAccessToken());
            client.DefaultRequestHeaders.Add("anthropic-version", AnthropicVersionHeader);
            if (!string.IsNullOrWhiteSpace(AnthropicWorkspaceId))
            {
                client.DefaultRequestHeaders.Add("anthropic-workspace-id", AnthropicWorkspaceId.Trim());
            }

            if (stream)
            {
                client.DefaultRequestHeaders.Add("Accept", "text/event-stream");
                client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
            }

            return client;
        }

        /// <summary>
        /// Parses a complete Messages response. An error type or error property returns the
        /// condensed error. Otherwise usage supplies the token counts and the raw usage JSON, the
        /// stop reason is mapped to OpenAI-style values, and the content blocks fill text,
        /// reasoning and tool calls. Any exception, including invalid JSON or a throwing callback,
        /// returns its message as Error.
        /// </summary>
        private async Task<GptResponse> ProcessAnthropicNonStreamingResponse(string responseContent, Func<GptResponse, Task>? callback)
        {
            try
            {
                var json = JObject.Parse(responseContent);
                var responseType = json["type"]?.ToString();
                if (string.Equals(responseType, "error", StringComparison.OrdinalIgnoreCase) ||
                    json["error"] != null)
                {
                    return new GptResponse { Error = GetAnthropicErrorMessage(responseContent) };
                }

                var usage = json["usage"] as JObject;
                var result = new GptResponse
                {
                    ProviderUsageJson = usage?.ToString(Newtonsoft.Json.Formatting.None),
                    NumInputTokens = GetAnthropicInputTokens(usage),
                    NumOutputTokens = GetAnthropicOutputTokens(usage),
                    NumCachedTokens = GetAnthropicCacheReadTokens(usage),
                    NumCacheCreationTokens = GetAnthropicCacheCreationTokens(usage),
                    FinishReason = NormalizeAnthropicFinishReason(json["stop_reason"]?.ToString())
                };

                // Content, reasoning, reasoning details and tool calls are set here from the
                // content blocks, after the usage fields.
                PopulateAnthropicResponse(json["content"] as JArray, result);

                if (callback != null)
                {
                    await callback(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                _traceLog.Error<ChatGptApiClient>("Error processing Anthropic non-streaming response: " + ex.Message);
                return new GptResponse { Error = ex.Message };
            }
        }

        /// <summary>
        /// Reads the Messages event stream line by line. Blank, comment and event: lines are
        /// skipped, and each data line is parsed as JSON and handled by its type. Handling updates
        /// text, per-index thinking details, per-index tool calls, usage and the stop reason. After
        /// every event the repetition guard runs, and the callback gets a cumulative snapshot;
        /// message_stop skips the callback and ends reading. A stream that ends without
        /// message_stop still returns what was accumulated.
        /// </summary>
        private async Task<GptResponse> ProcessAnthropicResponseStream(
            Stream responseStream,
            Func<GptResponse, Task>? callback,
            CancellationToken cancellationToken = default,
            StringBuilder? rawResponseBuilder = null)
        {
            JObject? usage = null;
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            var reasoningDetails = new Dictionary<int, ReasoningDetail>();
            var toolCalls = new Dictionary<int, ToolCall>();
            string? finishReason = null;
            int numTokens = 0;
            var repetitionGuard = new RepeatingOutputGuard();

            using var reader = new StreamReader(responseStream, Encoding.UTF8);
            string? currentLine;

            while ((currentLine = await reader.ReadLineAsync()) != null)
            {
                rawResponseBuilder?.AppendLine(currentLine);
                // Each raw line is captured before the cancellation check, so the stored text
                // includes the line read when cancellation was noticed.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(currentLine) ||
                    currentLine.StartsWith(":") ||
                    currentLine.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!currentLine.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Accepts 'data:' with or without a following space.
                string data = currentLine.Substring(5).TrimStart();
                if (string.IsNullOrWhiteSpace(data))
                {
                    continue;
                }

                // Counts data events, not tokens; the count becomes the output fallback when usage
                // has no output_tokens.
                numTokens++;
                // Invalid JSON throws out of this method, and GetAnthropicResponse reports it as
                // unexpected_error.
                var json = JObject.Parse(data);
                string? eventType = json["type"]?.ToString();

                // An error event ends the stream with the condensed error and discards what was
                // collected.
                if (string.Equals(eventType, "error", StringComparison.OrdinalIgnoreCase))
                {
                    _traceLog.Error<ChatGptApiClient>("Anthropic streaming error: " + data);
                    return new GptResponse { Error = GetAnthropicErrorMessage(data) };
                }

                switch (eventType)
                {
                    // message_start contributes the usage object nested in its message.
                    case "message_start":
                        usage = MergeAnthropicUsage(usage, json["message"]?["usage"]);
                        break;

                    case "content_block_start":
                    {
                        // A missing index is treated as 0.
                        var index = json["index"]?.Value<int>() ?? 0;
                        var block = json["content_block"] as JObject;
                        var blockType = block?["type"]?.ToString();

                        // Server tool uses are treated like ordinary tool calls. Input in the
                        // start event is kept only when it is a non-empty object; otherwise the
                        // arguments start empty so input_json_delta can append. A second start at
                        // the same index replaces the earlier call.
                        if (string.Equals(blockType, "tool_use", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(blockType, "server_tool_use", StringComparison.OrdinalIgnoreCase))
                        {
                            var toolCall = new ToolCall
                            {
                                Id = block?["id"]?.ToString(),
                                Type = "function",
                                Index = index,
                                Function = new FunctionCall
                                {
                                    Name = block?["name"]?.ToString()
                                }
                            };

                            var input = block?["input"];
                            var argumentsJson = input is JObject inputObject && inputObject.HasValues
                                ? inputObject.ToString(Newtonsoft.Json.Formatting.None)
                                : string.Empty;
                            toolCall.Function.Arguments = argumentsJson;
                            toolCalls[index] = toolCall;
                        }
                        else if (string.Equals(blockType, "thinking", StringComparison.OrdinalIgnoreCase))
                        {
                            // Thinking details are created once per index here, with the signature
                            // from the start block, and deltas fill them in.
                            if (!reasoningDetails.ContainsKey(index))
                            {
                                reasoningDetails[index] = new ReasoningDetail
                                {
                                    Type = "thinking",
                                    Index = index,
                                    Signature = block?["signature"]?.ToString()
                                };
                            }
                        }

                        break;
                    }

                    case "content_block_delta":
                    {
                        var index = json["index"]?.Value<int>() ?? 0;
                        var delta = json["delta"] as JObject;
                        var deltaType = delta?["type"]?.ToString();

                        switch (deltaType)
                        {
                            // Text deltas from all text blocks go into one buffer, whatever their
                            // index.
                            case "text_delta":
                                content.Append(delta?["text"]?.ToString());
                                break;

                            // Thinking text goes both into its per-index detail and into the
                            // combined reasoning text; a delta for an unseen index creates the
                            // detail.
                            case "thinking_delta":
                            {
                                var thinkingDelta = delta?["thinking"]?.ToString();
                                if (!reasoningDetails.TryGetValue(index, out var reasoningDetail))
                                {
                                    reasoningDetail = new ReasoningDetail { Type = "thinking", Index = index };
                                    reasoningDetails[index] = reasoningDetail;
                                }

                                reasoningDetail.Text = (reasoningDetail.Text ?? string.Empty) + thinkingDelta;
                                reasoning.Append(thinkingDelta);
                                break;
                            }

                            // A signature delta replaces any signature seen so far for that index.
                            case "signature_delta":
                            {
                                if (!reasoningDetails.TryGetValue(index, out var reasoningDetail))
                                {
                                    reasoningDetail = new ReasoningDetail { Type = "thinking", Index = index };
                                    reasoningDetails[index] = reasoningDetail;
                                }

                                reasoningDetail.Signature = delta?["signature"]?.ToString();
                                break;
                            }

                            // Partial JSON is concatenated in arrival order; for example, the
                            // pieces '{"q":' and '"x"}' join to '{"q":"x"}'. A delta with no
                            // preceding start gets a generated unique id.
                            case "input_json_delta":
                            {
                                if (!toolCalls.TryGetValue(index, out var toolCall))
                                {
                                    toolCall = new ToolCall
                                    {
                                        Id = $"toolcall_{index}_{Guid.NewGuid():N}",
                                        Type = "function",
                                        Index = index,
                                        Function = new FunctionCall()
                                    };
                                    toolCalls[index] = toolCall;
                                }

                                if (toolCall.Function == null)
                                {
                                    toolCall.Function = new FunctionCall();
                                }

                                var partialJson = toolCall.Function.Arguments ?? string.Empty;
                                toolCall.Function.Arguments = partialJson + (delta?["partial_json"]?.ToString() ?? string.Empty);
                                break;
                            }
                        }

                        break;
                    }

                    case "content_block_stop":
                    {
                        var index = json["index"]?.Value<int>() ?? 0;
                        // A tool call that ends with no arguments is given {}, so its arguments
                        // parse as an empty object.
                        if (toolCalls.TryGetValue(index, out var completedToolCall) &&
                            completedToolCall.Function != null &&
                            string.IsNullOrEmpty(completedToolCall.Function.Arguments))
                        {
                            completedToolCall.Function.Arguments = "{}";
                        }

                        break;
                    }

                    case "message_delta":
                    {
                        // message_delta usage is merged over the earlier usage, so later counts
                        // replace earlier ones with the same name.
                        usage = MergeAnthropicUsage(usage, json["usage"]);
                        var stopReason = NormalizeAnthropicFinishReason(json["delta"]?["stop_reason"]?.ToString());
                        // A null stop reason keeps the previous one.
                        finishReason = stopReason ?? finishReason;
                        break;
                    }

                    case "message_stop":
                        break;
                }

                // The guard runs after every event, including events that add no text. It stops
                // the stream with the detector's error at the first repeating text, reasoning or
                // tool arguments.
                var repeatLoop = DescribeRepeatingOutput(repetitionGuard, content, reasoning, toolCalls.Values);
                if (repeatLoop != null)
                {
                    _traceLog.Warn<ChatGptApiClient>("Stopped a streamed Anthropic response because " + repeatLoop);
                    return new GptResponse { Error = RepeatingOutputDetector.CreateError() };
                }

                // Snapshots are rebuilt from the running buffers, so each callback sees everything
                // received so far.
                if (callback != null && !string.Equals(eventType, "message_stop", StringComparison.OrdinalIgnoreCase))
                {
                    await callback(BuildAnthropicStreamingResponse(
                        content,
                        reasoning,
                        reasoningDetails,
                        toolCalls,
                        usage,
                        finishReason,
                        numTokens));
                }

                // message_stop ends reading even when more lines follow.
                if (string.Equals(eventType, "message_stop", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            // Also reached when the stream ends without message_stop.
            return BuildAnthropicStreamingResponse(content, reasoning, reasoningDetails, toolCalls, usage, finishReason, numTokens);
        }

        /// <summary>
        /// Assembles a result from the running state. Tool calls and thinking details are ordered
        /// by block index, reasoning is null when empty, and output tokens come from usage or, when
        /// usage has none, from the data-event count.
        /// </summary>
        private static GptResponse BuildAnthropicStreamingResponse(
            StringBuilder content,
            StringBuilder reasoning,
            Dictionary<int, ReasoningDetail> reasoningDetails,
            Dictionary<int, ToolCall> toolCalls,
            JObject? usage,
            string? finishReason,
            int fallbackOutputTokens)
        {
            int outputTokens = GetAnthropicOutputTokens(usage);

            return new GptResponse
            {
                Content = content.ToString(),
                Reasoning = reasoning.Length > 0 ? reasoning.ToString() : null,
                ReasoningDetails = reasoningDetails.Count > 0
                    ? reasoningDetails.OrderBy(x => x.Key).Select(x => x.Value).ToList()
                    : null,
                ToolCalls = toolCalls.Count > 0
                    ? toolCalls.OrderBy(x => x.Key).Select(x => x.Value).ToList()
                    : null,
                ProviderUsageJson = usage?.ToString(Newtonsoft.Json.Formatting.None),
                NumInputTokens = GetAnthropicInputTokens(usage),
                NumOutputTokens = outputTokens > 0 ? outputTokens : fallbackOutputTokens,
                NumCachedTokens = GetAnthropicCacheReadTokens(usage),
                NumCacheCreationTokens = GetAnthropicCacheCreationTokens(usage),
                FinishReason = finishReason
            };
        }

        /// <summary>
        /// Merges usage objects by property name, ignoring a non-object token. The first usage is
        /// cloned, so later merges leave the event JSON it came from untouched. Example: start
        /// {input_tokens:10, output_tokens:1} and delta {output_tokens:50} give {input_tokens:10,
        /// output_tokens:50}.
        /// </summary>
        private static JObject? MergeAnthropicUsage(JObject? currentUsage, JToken? newUsageToken)
        {
            if (!(newUsageToken is JObject newUsage))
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
        /// Fills a result from response content blocks. Text blocks are concatenated. Thinking
        /// blocks are collected with their signatures and indexed by position among thinking
        /// blocks. tool_use and server_tool_use blocks are numbered from 0, with compact input JSON
        /// or {}. Other block types are ignored, and null blocks leave the result untouched.
        /// </summary>
        private static void PopulateAnthropicResponse(JArray? contentBlocks, GptResponse result)
        {
            if (contentBlocks == null || result == null)
            {
                return;
            }

            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            var reasoningDetails = new List<ReasoningDetail>();
            var toolCalls = new List<ToolCall>();
            var toolCallIndex = 0;

            foreach (var block in contentBlocks.OfType<JObject>())
            {
                var blockType = block["type"]?.ToString();
                switch (blockType)
                {
                    case "text":
                        content.Append(block["text"]?.ToString());
                        break;

                    case "thinking":
                        var thinking = block["thinking"]?.ToString();
                        reasoning.Append(thinking);
                        reasoningDetails.Add(new ReasoningDetail
                        {
                            Type = "thinking",
                            Index = reasoningDetails.Count,
                            Text = thinking,
                            Signature = block["signature"]?.ToString()
                        });
                        break;

                    case "tool_use":
                    case "server_tool_use":
                        toolCalls.Add(new ToolCall
                        {
                            Id = block["id"]?.ToString(),
                            Type = "function",
                            Index = toolCallIndex++,
                            Function = new FunctionCall
                            {
                                Name = block["name"]?.ToString(),
                                Arguments = block["input"] != null
                                    ? block["input"]!.ToString(Newtonsoft.Json.Formatting.None)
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

        /// <summary>
        /// The usage readers return 0 when usage or the field is missing.
        /// </summary>
        private static int GetAnthropicInputTokens(JToken? usage) => usage?["input_tokens"]?.Value<int>() ?? 0;
        private static int GetAnthropicOutputTokens(JToken? usage) => usage?["output_tokens"]?.Value<int>() ?? 0;
        private static int GetAnthropicCacheReadTokens(JToken? usage) => usage?["cache_read_input_tokens"]?.Value<int>() ?? 0;
        private static int GetAnthropicCacheCreationTokens(JToken? usage) => usage?["cache_creation_input_tokens"]?.Value<int>() ?? 0;

        /// <summary>
        /// Maps Anthropic stop reasons to the OpenAI-style values used elsewhere: end_turn and
        /// stop_sequence to stop, max_tokens to length, tool_use to tool_calls. Matching trims and
        /// ignores case. Unknown reasons come back unchanged and untrimmed, and blank ones come
        /// back as given.
        /// </summary>
        private static string? NormalizeAnthropicFinishReason(string? stopReason)
        {
            if (string.IsNullOrWhiteSpace(stopReason))
            {
                return stopReason;
            }

            return stopReason.Trim().ToLowerInvariant() switch
            {
                "end_turn" => "stop",
                "stop_sequence" => "stop",
                "max_tokens" => "length",
                "tool_use" => "tool_calls",
                _ => stopReason
            };
        }

        /// <summary>
        /// Condenses an error body. With both an error type and a message it gives 'type: message',
        /// otherwise whichever one exists, looking first in the nested error object and then at
        /// top-level fields. Example:
        /// {"type":"error","error":{"type":"overloaded_error","message":"busy"}} gives
        /// 'overloaded_error: busy'. Blank input gives anthropic_error, and non-JSON or unmatched
        /// bodies come back unchanged.
        /// </summary>
        private static string GetAnthropicErrorMessage(string? errorContent)
        {
            if (string.IsNullOrWhiteSpace(errorContent))
            {
                return "anthropic_error";
            }

            try
            {
                var json = JObject.Parse(errorContent);
                var errorObject = json["error"];
                var type = errorObject?["type"]?.ToString() ?? json["type"]?.ToString();
                var message = errorObject?["message"]?.ToString() ?? json["message"]?.ToString();

                if (!string.IsNullOrWhiteSpace(type) && !string.IsNullOrWhiteSpace(message))
                {
                    return type + ": " + message;
                }

                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }

                if (!string.IsNullOrWhiteSpace(type))
                {
                    return type;
                }
            }
            catch
            {
            }

            return errorContent;
        }

        /// <remarks>
        /// Records the requested tier on the result and logs when the provider does not report
        /// the served tier or reports a different one.
        /// </remarks>
        private void NoteServedTier(GptResponse? result, string requestedTier)
        {
            if (result == null)
            {
                return;
            }
            // The requested tier is written even when null, replacing any value already on the
            // result.
            result.RequestedServiceTier = requestedTier;

            if (requestedTier == null)
            {
                return; // nothing was requested
            }

            // The comparison against the tier the provider reported ignores case.
            if (result.ServiceTier == null)
            {
                TraceLog?.Debug<ChatGptApiClient>($"Service tier '{requestedTier}' requested; provider did not report the served tier.");
            }
            else if (!string.Equals(result.ServiceTier, requestedTier, StringComparison.OrdinalIgnoreCase))
            {
                TraceLog?.Info<ChatGptApiClient>($"Service tier '{requestedTier}' requested but '{result.ServiceTier}' served (billed at the served tier).");
            }
        }

        /// <summary>
        /// Parses a complete chat-completions body. A provider error returns only its type.
        /// Otherwise usage is split into fresh, cache-read and cache-write input tokens, and costs
        /// plus the reported model, provider and tier are copied. The first choice supplies text,
        /// reasoning, finish reason and tool calls. Any exception, including a choice without a
        /// message or a throwing callback, returns its message as Error.
        /// </summary>
        private async Task<GptResponse> ProcessNonStreamingResponse(string responseContent, Func<GptResponse, Task>? callback)
        {
            try
            {
                var response = JsonConvert.DeserializeObject<ChatGptNonStreamingResponse>(responseContent);

                if (response?.Error != null)
                {
                    _traceLog!.Error<ChatGptApiClient>("OpenAI API error: " + response.Error.Type);
                    return new GptResponse { Error = response.Error.Type };
                }

                // Providers report cache reads and writes under several field names. All
                // candidates go to NormalizeTokenUsage along with the prompt total, and its result
                // supplies the three input counts.
                var cacheUsage = OpenAiPromptCachePolicy.NormalizeTokenUsage(
                    response?.Usage?.prompt_tokens ?? 0,
                    response?.Usage?.prompt_tokens_details?.cached_tokens,
                    response?.Usage?.prompt_tokens_details?.cache_read_input_tokens,
                    response?.Usage?.prompt_tokens_details?.cache_write_tokens,
                    response?.Usage?.cache_write_tokens,
                    response?.Usage?.prompt_tokens_details?.cache_creation_input_tokens);
                decimal? reportedCost = response?.Usage?.cost;
                decimal? reportedInputCost = response?.Usage?.cost_details?.upstream_inference_prompt_cost;
                decimal? reportedOutputCost = response?.Usage?.cost_details?.upstream_inference_completions_cost;

                GptResponse result = new GptResponse
                {
                    NumInputTokens = cacheUsage.FreshInputTokens,
                    ProviderUsageJson = response?.Usage == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(response.Usage),
                    ReportedModel = response?.Model,
                    UpstreamProvider = response?.Provider,
                    ServiceTier = ServiceTiers.Normalize(response?.ServiceTier),
                    NumOutputTokens = response?.Usage?.completion_tokens ?? 0,
                    NumCachedTokens = cacheUsage.CacheReadTokens,
                    NumCacheCreationTokens = cacheUsage.CacheWriteTokens,
                    NumInputAudioTokens = response?.Usage?.prompt_tokens_details?.audio_tokens ?? 0,
                    NumOutputAudioTokens = response?.Usage?.completion_tokens_details?.audio_tokens ?? 0,
                    NumOutputImageTokens = response?.Usage?.completion_tokens_details?.image_tokens ?? 0,
                    NumReasoningTokens = response?.Usage?.completion_tokens_details?.reasoning_tokens ?? 0,
                    ReportedCost = reportedCost,
                    ReportedInputCost = reportedInputCost,
                    ReportedOutputCost = reportedOutputCost
                };

                // With no choices, the result carries usage and costs but no content.
                if (response?.Choices != null && response.Choices.Any())
                {
                    // Only the first choice is read; any others are ignored.
                    var choice = response.Choices[0];
                    result.Content = choice.Message.Content;
                    result.Reasoning = choice.Message.Reasoning;
                    result.ReasoningDetails = choice.Message.ReasoningDetails;
                    result.FinishReason = choice.FinishReason;
                    if (choice.Message.ToolCalls != null && choice.Message.ToolCalls.Any())
                    {
                        result.ToolCalls = choice.Message.ToolCalls;

                        // Map signatures from ReasoningDetails to FunctionCalls (OpenRouter)
                        if (result.ReasoningDetails != null)
                        {
                            foreach (var tc in result.ToolCalls)
                            {
                                // Each tool call takes the signature of the first reasoning detail
                                // with the same Id; calls without a match keep their own.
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
                    await callback(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                _traceLog!.Error<ChatGptApiClient>("Error processing non-streaming response: " + ex.Message);
                return new GptResponse { Error = ex.Message };
            }
        }

        /// <summary>
        /// Returns a description of the repeating output when a streamed response is stuck in a
        /// repetition loop, or null while content is still progressing normally.
        /// </summary>
        private static string? DescribeRepeatingOutput(RepeatingOutputGuard guard, StringBuilder content, StringBuilder reasoning, IEnumerable<ToolCall>? toolCalls)
        {
            // Checks the response text first, then the reasoning, then each tool call's arguments,
            // and reports the first loop found. Each text has its own key in the guard, which is
            // created once per stream and passed to every check. The repeated unit is the last
            // unit characters of that text.
            if (guard.IsRepeating("content", content, out var contentUnit))
            {
                return DescribeLoop("the response text", content.ToString(content.Length - contentUnit, contentUnit), content.Length);
            }
            if (guard.IsRepeating("reasoning", reasoning, out var reasoningUnit))
            {
                return DescribeLoop("the reasoning", reasoning.ToString(reasoning.Length - reasoningUnit, reasoningUnit), reasoning.Length);
            }
            foreach (var toolCall in toolCalls ?? Enumerable.Empty<ToolCall>())
            {
                var arguments = toolCall?.Function?.Arguments;
                if (guard.IsRepeating("tool:" + toolCall?.Index, arguments, out var toolUnit))
                {
                    return DescribeLoop($"the arguments of tool call '{toolCall!.Function!.Name}'", arguments!.Substring(arguments.Length - toolUnit, toolUnit), arguments.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Shows at most 40 characters of the unit, followed by '...', as a JSON string, plus the
        /// total length. For example, a 60-character unit in a 900-character response shows its
        /// first 40 characters and '(900 characters so far)'.
        /// </summary>
        private static string DescribeLoop(string part, string unit, int length)
        {
            var shown = unit.Length > 40 ? unit.Substring(0, 40) + "..." : unit;
            return $"{part} kept repeating {JsonConvert.ToString(shown)} ({length} characters so far).";
        }

        /// <summary>
        /// Reads the chat-completions stream line by line until [DONE] or the end. Each chunk
        /// updates the latest model, provider, tier and usage. The first choice's delta adds text,
        /// reasoning, reasoning details merged by index and type, and tool calls merged by index.
        /// After each delta the repetition guard runs and the callback gets a snapshot. A chunk
        /// that is null or carries an error ends the stream with server_error.
        /// </summary>
        private async Task<GptResponse> ProcessResponseStream(Stream? responseStream, Func<GptResponse, Task>? callback, CancellationToken cancellationToken = default, StringBuilder? rawResponseBuilder = null)
        {
            GptUsage? usage = null;
            string? reportedModel = null;
            string? upstreamProvider = null;
            string? servedTier = null;
            decimal? reportedCost = null;
            decimal? reportedInputCost = null;
            decimal? reportedOutputCost = null;
            using var reader = new StreamReader(responseStream, Encoding.UTF8);
            var sb = new StringBuilder();
            var sbReasoning = new StringBuilder();
            List<ReasoningDetail>? reasoningDetails = null;
            List<ToolCall>? toolCalls = null;
            string? finishReason = null;
            int numTokens = 0;
            var repetitionGuard = new RepeatingOutputGuard();

            string? currentLine;
            while ((currentLine = await reader.ReadLineAsync()) != null)
            {
                rawResponseBuilder?.AppendLine(currentLine);
                cancellationToken.ThrowIfCancellationRequested();
                // Counts every line read, blank ones included; the count is used only as the
                // output figure in callback snapshots when usage is missing.
                numTokens++;
                // Only the exact 'data: ' prefix is stripped; other lines are handled as they are.
                string data = currentLine.StartsWith("data: ") ? currentLine.Substring(6) : currentLine;

                // Skips blank data and SSE comment lines that start with ':'.
                if (string.IsNullOrWhiteSpace(data) || currentLine.StartsWith(":"))
                {
                    continue;
                }

                // [DONE] ends reading, and any later lines are ignored.
                if (data == "[DONE]")
                {
                    break;
                }

                // Malformed JSON throws out of this method, and GetResponse reports it as
                // unexpected_error.
                var chunk = JsonConvert.DeserializeObject<ChatGptStreamChunkResponse>(data);
                if (chunk == null || chunk.Error != null)
                {
                    _traceLog!.Error<ChatGptApiClient>("Server error: " + data);
                    // FailedBeforeOutput is true when no usage, text, reasoning, reasoning detail
                    // or tool call had arrived yet. This lets the caller tell a failure before any
                    // output from one in mid-answer.
                    bool streamFailedBeforeAnyOutput = usage == null && sb.Length == 0 && sbReasoning.Length == 0 && reasoningDetails == null && toolCalls == null;
                    return new GptResponse { Error = "server_error", FailedBeforeOutput = streamFailedBeforeAnyOutput };
                }

                // The last non-null value of each of these fields wins across chunks.
                reportedModel = chunk.Model ?? reportedModel;
                upstreamProvider = chunk.Provider ?? upstreamProvider;
                servedTier = chunk.ServiceTier ?? servedTier;
                // Usage and costs come from the last chunk that carries usage; BuildGptPayload
                // asks for such a chunk through include_usage.
                if (chunk.Usage != null)
                {
                    usage = chunk.Usage;
                    reportedCost = usage.cost;
                    reportedInputCost = usage.cost_details?.upstream_inference_prompt_cost;
                    reportedOutputCost = usage.cost_details?.upstream_inference_completions_cost;
                }

                if (chunk.Choices != null && chunk.Choices.Any())
                {
                    var delta = chunk.Choices[0]?.Delta;
                    // The latest non-null finish reason is kept.
                    if (chunk.Choices[0]?.FinishReason != null)
                    {
                        finishReason = chunk.Choices[0].FinishReason.ToString();
                    }

                    if (delta != null)
                    {
                        if (delta.Content != null)
                        {
                            sb.Append(delta.Content);
                        }
                        if (delta.Reasoning != null)
                        {
                            sbReasoning.Append(delta.Reasoning);
                        }
                        if (delta.ReasoningDetails != null)
                        {
                            if (reasoningDetails == null) reasoningDetails = new List<ReasoningDetail>();
                            foreach (var detail in delta.ReasoningDetails)
                            {
                                // Details merge by index and type: text, summary and data are
                                // appended, while signature, id and format are replaced. A new
                                // detail is stored as the delta object itself.
                                var existing = reasoningDetails.FirstOrDefault(d => d.Index == detail.Index && d.Type == detail.Type);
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
                        if (delta.ToolCalls != null)
                        {
                            if (toolCalls == null) toolCalls = new List<ToolCall>();
                            foreach (var call in delta.ToolCalls)
                            {
                                // Tool-call deltas merge by index. The first delta for an index is
                                // copied into a new call, and later ones append arguments and
                                // replace name, id, type and signature when given. Example: at
                                // index 0, a delta with id c1, name search and empty args, then
                                // args '{"q"', then ':1}' give the arguments '{"q":1}'.
                                var existing = toolCalls.FirstOrDefault(c => c.Index == call.Index);
                                if (existing == null)
                                {
                                    toolCalls.Add(new ToolCall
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
                                    });
                                }
                                else
                                {
                                    if (call.Id != null) existing.Id = call.Id;
                                    if (call.Type != null) existing.Type = call.Type;
                                    if (call.Function != null)
                                    {
                                        if (existing.Function == null)
                                        {
                                            existing.Function = new FunctionCall { Name = call.Function.Name, Arguments = call.Function.Arguments ?? "", ThoughtSignature = call.Function.ThoughtSignature };
                                        }
                                        else
                                        {
                                            if (call.Function.Name != null) existing.Function.Name = call.Function.Name;
                                            if (call.Function.Arguments != null) existing.Function.Arguments += call.Function.Arguments;
                                            if (call.Function.ThoughtSignature != null) existing.Function.ThoughtSignature = call.Function.ThoughtSignature;
                                        }
                                    }
                                }
                            }
                        }

                        // The guard runs only for chunks whose first choice has a delta, not for
                        // usage-only chunks.
                        var repeatLoop = DescribeRepeatingOutput(repetitionGuard, sb, sbReasoning, toolCalls);
                        if (repeatLoop != null)
                        {
                            _traceLog!.Warn<ChatGptApiClient>("Stopped a streamed response because " + repeatLoop);
                            return new GptResponse { Error = RepeatingOutputDetector.CreateError() };
                        }

                        if (callback != null)
                        {
                            var cacheUsage = OpenAiPromptCachePolicy.NormalizeTokenUsage(
                                usage?.prompt_tokens ?? 0,
                                usage?.prompt_tokens_details?.cached_tokens,
                                usage?.prompt_tokens_details?.cache_read_input_tokens,
                                usage?.prompt_tokens_details?.cache_write_tokens,
                                usage?.cache_write_tokens,
                                usage?.prompt_tokens_details?.cache_creation_input_tokens);
                            // The snapshot holds the live reasoningDetails and toolCalls lists,
                            // not copies, so later deltas keep changing what a callback received.
                            // Output tokens fall back to the line count, and Reasoning is an empty
                            // string rather than null when none arrived.
                            var result = new GptResponse
                            {
                                Content = sb.ToString(),
                                Reasoning = sbReasoning.ToString(),
                                ReasoningDetails = reasoningDetails,
                                ToolCalls = toolCalls,
                                NumInputTokens = cacheUsage.FreshInputTokens,
                                NumOutputTokens = usage?.completion_tokens ?? numTokens,
                                NumCachedTokens = cacheUsage.CacheReadTokens,
                                NumCacheCreationTokens = cacheUsage.CacheWriteTokens,
                                NumInputAudioTokens = usage?.prompt_tokens_details?.audio_tokens ?? 0,
                                NumOutputAudioTokens = usage?.completion_tokens_details?.audio_tokens ?? 0,
                                NumOutputImageTokens = usage?.completion_tokens_details?.image_tokens ?? 0,
                                NumReasoningTokens = usage?.completion_tokens_details?.reasoning_tokens ?? 0,
                                ServiceTier = ServiceTiers.Normalize(servedTier),
                                FinishReason = finishReason,
                                ReportedCost = reportedCost,
                                ReportedInputCost = reportedInputCost,
                                ReportedOutputCost = reportedOutputCost
                            };

                            // Map signatures from ReasoningDetails to FunctionCalls (OpenRouter)
                            if (result.ReasoningDetails != null && result.ToolCalls != null)
                            {
                                // Signature mapping here writes into the shared tool-call objects,
                                // so its effect also shows up in the final result.
                                foreach (var tc in result.ToolCalls)
                                {
                                    var detail = result.ReasoningDetails.FirstOrDefault(d => d.Id == tc.Id);
                                    if (detail != null && tc.Function != null)
                                    {
                                        tc.Function.ThoughtSignature = detail.Signature;
                                    }
                                }
                            }

                            await callback(result);
                        }
                    }
                }
            }

            // Final counts are normalized the same way as in the snapshots.
            var finalCacheUsage = OpenAiPromptCachePolicy.NormalizeTokenUsage(
                usage?.prompt_tokens ?? 0,
                usage?.prompt_tokens_details?.cached_tokens,
                usage?.prompt_tokens_details?.cache_read_input_tokens,
                usage?.prompt_tokens_details?.cache_write_tokens,
                usage?.cache_write_tokens,
                usage?.prompt_tokens_details?.cache_creation_input_tokens);
            // Unlike the snapshots, output tokens are 0 without usage, which lets GetResponse's
            // estimate take over. Reasoning stays an empty string when none arrived.
            var response = new GptResponse
            {
                ToolCalls = toolCalls,
                Content = sb.ToString(),
                Reasoning = sbReasoning.ToString(),
                ReasoningDetails = reasoningDetails,
                ProviderUsageJson = usage == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(usage),
                ReportedModel = reportedModel,
                UpstreamProvider = upstreamProvider,
                ServiceTier = ServiceTiers.Normalize(servedTier),
                NumOutputTokens = usage?.completion_tokens ?? 0,
                NumInputTokens = finalCacheUsage.FreshInputTokens,
                NumCachedTokens = finalCacheUsage.CacheReadTokens,
                NumCacheCreationTokens = finalCacheUsage.CacheWriteTokens,
                NumInputAudioTokens = usage?.prompt_tokens_details?.audio_tokens ?? 0,
                NumOutputAudioTokens = usage?.completion_tokens_details?.audio_tokens ?? 0,
                NumOutputImageTokens = usage?.completion_tokens_details?.image_tokens ?? 0,
                NumReasoningTokens = usage?.completion_tokens_details?.reasoning_tokens ?? 0,
                FinishReason = finishReason,
                ReportedCost = reportedCost,
                ReportedInputCost = reportedInputCost,
                ReportedOutputCost = reportedOutputCost
            };

            // Map signatures from ReasoningDetails to FunctionCalls (OpenRouter)
            if (response.ReasoningDetails != null && response.ToolCalls != null)
            {
                foreach (var tc in response.ToolCalls)
                {
                    var detail = response.ReasoningDetails.FirstOrDefault(d => d.Id == tc.Id);
                    if (detail != null && tc.Function != null)
                    {
                        tc.Function.ThoughtSignature = detail.Signature;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Lower-cased substring match on the error text, where any one phrase is enough. For
        /// example, 'Model does not support image input' matches through 'does not support' plus
        /// 'image'. The last clause needs both 'content type' and 'image'. Callers also require
        /// image content in the messages before retrying.
        /// </summary>
        private static bool IsImageRelatedError(string errorContent)
        {
            if (string.IsNullOrWhiteSpace(errorContent))
            {
                return false;
            }

            var content = errorContent.ToLowerInvariant();
            // Check for common image-related error messages from providers and models
            return content.Contains("image_url") ||
                   content.Contains("image_url") ||
                   content.Contains("vision") ||
                   content.Contains("multimodal") ||
                   (content.Contains("does not support") && (content.Contains("image") || content.Contains("vision"))) ||
                   content.Contains("invalid content") ||
                   content.Contains("content type") && content.Contains("image");
        }

        /// <summary>
        /// Counts only ImageChatContent items inside content that is a List&lt;object&gt;; other
        /// content shapes and file parts do not count.
        /// </summary>
        private static bool HasImageContent(List<ChatMessage>? messages)
        {
            if (messages == null)
            {
                return false;
            }

            foreach (var message in messages)
            {
                if (message.Content is List<object> contents)
                {
                    foreach (var content in contents)
                    {
                        if (content is ImageChatContent)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds new messages and copies only the listed fields onto them. For List&lt;object&gt;
        /// content, only TextChatContent items are kept, so file parts are dropped as well; one
        /// text item becomes a plain string and none becomes an empty string. Any other content is
        /// kept as it is, and the input messages are left unchanged.
        /// </summary>
        private static List<ChatMessage> StripImageContent(List<ChatMessage>? messages)
        {
            if (messages == null)
            {
                return new List<ChatMessage>();
            }

            var strippedMessages = new List<ChatMessage>();
            foreach (var message in messages)
            {
                var strippedMessage = new ChatMessage
                {
                    Id = message.Id,
                    Role = message.Role,
                    Name = message.Name,
                    tool_call_id = message.tool_call_id,
                    tool_calls = message.tool_calls,
                    NumInputTokens = message.NumInputTokens,
                    NumOutputTokens = message.NumOutputTokens,
                    NumCachedTokens = message.NumCachedTokens,
                    NumCacheCreationTokens = message.NumCacheCreationTokens
                };

                if (message.Content is List<object> contentList)
                {
                    var textOnlyContent = new List<object>();
                    foreach (var content in contentList)
                    {
                        if (content is TextChatContent textContent)
                        {
                            textOnlyContent.Add(textContent);
                        }
                    }

                    // If there was only one text content, convert back to string for simplicity
                    if (textOnlyContent.Count > 0)
                    {
                        if (textOnlyContent.Count == 1 && textOnlyContent[0] is TextChatContent singleText)
                        {
                            strippedMessage.Content = singleText.Text;
                        }
                        else
                        {
                            strippedMessage.Content = textOnlyContent;
                        }
                    }
                    else
                    {
                        strippedMessage.Content = "";
                    }
                }
                else
                {
                    strippedMessage.Content = message.Content;
                }

                strippedMessages.Add(strippedMessage);
            }

            return strippedMessages;
        }

        /// <summary>
        /// Holds ShapeRequest's four results, so both wire formats and BuildRequestBody read the
        /// same shaped values.
        /// </summary>
        private sealed class RequestShape
        {
            public RequestShape(List<ChatMessage> messages, string? effort, int? effectiveMaxTokens, int? payloadMaxTokens)
            {
                Messages = messages;
                Effort = effort;
                EffectiveMaxTokens = effectiveMaxTokens;
                PayloadMaxTokens = payloadMaxTokens;
            }

            public List<ChatMessage> Messages { get; }
            public string? Effort { get; }
            public int? EffectiveMaxTokens { get; }
            public int? PayloadMaxTokens { get; }
        }

        /// <summary>
        /// Removal goes through ChatMessageSanitizer, which also reports the number removed; a
        /// debug line notes any removals.
        /// </summary>
        private List<ChatMessage> SanitizeEmptyAssistantMessages(List<ChatMessage> messages)
        {
            var sanitized = ChatMessageSanitizer.RemoveEmptyAssistantMessages(messages, out int removedCount);
            if (removedCount > 0)
            {
                _traceLog!.Debug<ChatGptApiClient>($"Removed {removedCount} empty assistant message(s) before sending the request.");
            }
            return sanitized;
        }

        /// <summary>
        /// A single static limiter serves every instance of this client in the process. For each
        /// request, AcquireAsync receives the base URL, the model name and the model's additional
        /// parameters.
        /// </summary>
        private static readonly OpenAiCompatibleRequestConcurrencyLimiter OpenAiCompatibleRequestLimiter = new();
    }
}
