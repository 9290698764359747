/*
 * Implements JSON-RPC over an HTTP Server-Sent Events connection. ConnectAsync opens a long-lived
 * GET stream, starts ListenToSseStreamAsync in the background, and polls until the server's
 * "endpoint" event supplies the URI that all later POSTs go to. SendRequestAsync posts a request
 * with a fresh numeric id and parks a TaskCompletionSource in _pendingRequests. The background
 * reader passes each finished event to ProcessSseEvent, which matches the response id and
 * completes that task. Notifications are posted without waiting, and Disconnect cancels the
 * reader's token.
 */
namespace Ixrovik.Ai.Mcp
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// HTTP-based transport for MCP using Server-Sent Events (SSE) protocol.
    /// </summary>
    public class HttpClientTransport
    {
        /// <summary>
        /// Supplies the base Endpoint, used both for the initial GET and as the base that a
        /// relative "endpoint" event is resolved against.
        /// </summary>
        private readonly HttpClientTransportOptions _options;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Only ever changed through Interlocked.Increment, so the first request id is 1 and each
        /// later one is one higher.
        /// </summary>
        private int _requestId;
        /// <summary>
        /// Stays null until an "endpoint" event arrives. It is written by the background reader and
        /// polled by ConnectAsync, and every POST targets it.
        /// </summary>
        private Uri _messageEndpoint;
        /// <summary>
        /// Keyed by JSON-RPC id. SendRequestAsync adds an entry, and it is removed either by the
        /// reader when the matching response arrives or by SendRequestAsync's finally block,
        /// whichever runs first.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pendingRequests;
        /// <summary>
        /// Token for the background reader. It is replaced on each ConnectAsync and cancelled and
        /// cleared by Disconnect.
        /// </summary>
        private CancellationTokenSource _sseCancellation;
        /// <summary>
        /// Set only once the message endpoint is known. SendRequestAsync and SendNotificationAsync
        /// check it to decide whether to connect first.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientTransport"/> class.
        /// </summary>
        /// <param name="options">Transport configuration options.</param>
        /// <param name="httpClient">HTTP client to use for communication.</param>
        public HttpClientTransport(HttpClientTransportOptions options, HttpClient httpClient)
        {
            // Only the objects themselves are checked; a null options.Endpoint is not caught here.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _requestId = 0;
            _pendingRequests = new ConcurrentDictionary<int, TaskCompletionSource<JsonElement>>();
        }

        /// <summary>
        /// Gets the base endpoint URI.
        /// </summary>
        public Uri Endpoint => _options.Endpoint;

        /// <summary>
        /// Connects to the MCP server by establishing an SSE stream.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            // A call after a successful connect returns at once without opening a second stream.
            if (_isConnected)
                return;

            // Releases a source left behind by an earlier attempt that never reached Disconnect,
            // which sets the field to null.
            _sseCancellation?.Dispose();
            _sseCancellation = new CancellationTokenSource();

            // Establish SSE connection to receive message endpoint and responses
            var request = new HttpRequestMessage(HttpMethod.Get, _options.Endpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

            // ResponseHeadersRead lets SendAsync return as soon as the headers arrive. Otherwise
            // HttpClient would try to buffer a body that an event stream never finishes.
            var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws here, before any background reader is started.
            response.EnsureSuccessStatusCode();

            // Start background task to read SSE stream
            _ = ListenToSseStreamAsync(response, _sseCancellation.Token);

            // Wait for endpoint event to arrive (with timeout)
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Checks every 100 ms for up to 30 seconds, which is about 300 checks. Cancelling the
            // caller's token makes Task.Delay throw OperationCanceledException out of this method.
            while (_messageEndpoint == null && !timeoutCts.Token.IsCancellationRequested)
            {
                await Task.Delay(100, cancellationToken);
            }

            // On timeout the reader is left running on _sseCancellation's token and _isConnected
            // stays false, so the next Send call tries ConnectAsync again.
            if (_messageEndpoint == null)
            {
                throw new McpException("Failed to receive message endpoint from SSE stream");
            }

            _isConnected = true;
        }

        /// <summary>
        /// Listens to the SSE stream in the background.
        /// </summary>
        private async Task ListenToSseStreamAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            // The method runs fire-and-forget, so every failure is caught here. Otherwise it would
            // surface only as an unobserved task exception.
            try
            {
                using var stream = await response.Content.ReadAsStreamAsync();
                using var reader = new StreamReader(stream);

                // Fields of the current event build up here until a blank line ends the event.
                string eventType = null;
                var dataBuilder = new StringBuilder();

                // The token is checked only between lines. A read that is blocked waiting for the
                // next line goes on until a line arrives or the stream ends.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync();
                    // End of stream stops the reader. Requests still waiting are not completed
                    // here, so they end through SendRequestAsync's 60-second timeout.
                    if (line == null)
                        break;

                    // "event:" is 6 characters, so "event: endpoint" yields "endpoint". Lines with
                    // any other prefix, such as "id:" or ":" comments, match no branch and are
                    // ignored.
                    if (line.StartsWith("event:"))
                    {
                        eventType = line.Substring(6).Trim();
                    }
                    else if (line.StartsWith("data:"))
                    {
                        // "data:" is 5 characters. Several data lines in one event are trimmed and
                        // joined with no separator, so "data: {\"a\":" followed by "data: 1}"
                        // gives {"a":1}.
                        dataBuilder.Append(line.Substring(5).Trim());
                    }
                    else if (string.IsNullOrEmpty(line))
                    {
                        // Empty line signals end of event
                        if (eventType != null || dataBuilder.Length > 0)
                        {
                            // The event is dispatched and then both buffers are reset, so nothing
                            // carries over into the next event.
                            ProcessSseEvent(eventType, dataBuilder.ToString());
                            eventType = null;
                            dataBuilder.Clear();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                // Log error but don't throw - this is a background task
                System.Diagnostics.Debug.WriteLine($"SSE stream error: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes an SSE event.
        /// </summary>
        private void ProcessSseEvent(string eventType, string data)
        {
            // An event without data is dropped, including an "endpoint" event.
            if (string.IsNullOrEmpty(data))
                return;

            if (eventType == "endpoint")
            {
                // Server sent the message endpoint
                _messageEndpoint = new Uri(_options.Endpoint, data);
            }
            else if (eventType == "message" || eventType == null)
            {
                // Check if this is a response to a pending request
                try
                {
                    // An event with no event: line (eventType null) is treated as a message.
                    // Malformed JSON is swallowed by the catch below.
                    using var doc = JsonDocument.Parse(data);
                    var root = doc.RootElement;

                    // Messages without an id, such as server-initiated notifications, are not
                    // handled here.
                    if (root.TryGetProperty("id", out var idElement))
                    {
                        var id = idElement.GetInt32();
                        // TryRemove means a response completes its request at most once. An id
                        // that has already been removed, for example because the request timed
                        // out, is ignored.
                        if (_pendingRequests.TryRemove(id, out var tcs))
                        {
                            // An "error" member takes precedence over "result". Its "message"
                            // becomes the McpException text.
                            if (root.TryGetProperty("error", out var error))
                            {
                                var errorMessage = error.TryGetProperty("message", out var msg)
                                    ? msg.GetString()
                                    : "Unknown MCP error";
                                tcs.TrySetException(new McpException(errorMessage));
                            }
                            else if (root.TryGetProperty("result", out var result))
                            {
                                // Clone is needed because doc is disposed when this block ends,
                                // while the awaiting caller reads the element afterwards.
                                tcs.TrySetResult(result.Clone());
                            }
                            else
                            {
                                // A response with neither member completes with a default
                                // JsonElement, whose ValueKind is Undefined. McpClient tests for
                                // that value.
                                tcs.TrySetResult(default);
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    // Ignore malformed JSON
                }
            }
        }

        /// <summary>
        /// Sends an MCP request and waits for the response.
        /// </summary>
        public async Task<JsonElement> SendRequestAsync(string method, object? parameters = null, CancellationToken cancellationToken = default)
        {
            // Connects lazily on first use.
            if (!_isConnected)
            {
                await ConnectAsync(cancellationToken);
            }

            // Interlocked keeps ids unique when several requests are sent at the same time.
            var requestId = Interlocked.Increment(ref _requestId);
            // The verbatim identifier @params serializes as "params". The camel-case policy leaves
            // these already lower-case names unchanged.
            var request = new
            {
                jsonrpc = "2.0",
                id = requestId,
                method,
                @params = parameters
            };

            var tcs = new TaskCompletionSource<JsonElement>();
            // The entry is registered before the POST, so a response that arrives on the stream
            // before PostAsync returns still finds its waiter.
            _pendingRequests[requestId] = tcs;

            try
            {
                // WhenWritingNull drops "params" from the JSON entirely when parameters is null.
                var jsonRequest = JsonSerializer.Serialize(request, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });

                var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_messageEndpoint, content, cancellationToken);
                // An HTTP failure throws here, and the finally block still removes the entry.
                response.EnsureSuccessStatusCode();

                // Wait for response via SSE with timeout
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source fires on either the caller's cancellation or 60 seconds,
                // whichever comes first.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(60));

                // The delay task finishes as cancelled when the token fires, and WhenAny does not
                // throw for that. So caller cancellation and timeout both reach the timeout
                // exception below.
                var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeoutCts.Token));

                if (completedTask == tcs.Task)
                {
                    // Awaiting here rethrows the McpException that ProcessSseEvent set for an
                    // error response.
                    return await tcs.Task;
                }
                else
                {
                    throw new McpException("Request timed out waiting for response");
                }
            }
            finally
            {
                // Runs on every exit path. It has no effect when the reader already removed the
                // entry.
                _pendingRequests.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Sends an MCP notification (does not expect a response).
        /// </summary>
        public async Task SendNotificationAsync(string method, object? parameters = null, CancellationToken cancellationToken = default)
        {
            // Same lazy connect as SendRequestAsync.
            if (!_isConnected)
            {
                await ConnectAsync(cancellationToken);
            }

            // Having no id marks this as a JSON-RPC notification, so nothing is registered and no
            // reply is awaited.
            var notification = new
            {
                jsonrpc = "2.0",
                method,
                @params = parameters
            };

            var jsonRequest = JsonSerializer.Serialize(notification, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(_messageEndpoint, content, cancellationToken);
            // Only the HTTP status is checked; the call returns without waiting for any event on
            // the stream.
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Disconnects from the MCP server.
        /// </summary>
        public void Disconnect()
        {
            // Cancelling takes effect the next time the reader finishes reading a line. Setting
            // the field to null then makes ConnectAsync's later Dispose call skip this source.
            _sseCancellation?.Cancel();
            _sseCancellation?.Dispose();
            _sseCancellation = null;
            _isConnected = false;
        }
    }
}
