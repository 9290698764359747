namespace Ixrovik.Contentful.Cma;

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Lets one sync-read pass across a mounted space share the reads it makes, instead of asking again
/// for a page it has already sent.
/// </summary>
/// <remarks>
/// <para>
/// Within one pass the same page may be asked for more than once; a scope lets the later asks reuse
/// the first answer.
/// </para>
/// <para>
/// A scope holds nothing past its pass and drops its answers when the pass ends, so a page read in
/// one pass never answers a later one. Without a scope every request goes to the network.
/// </para>
/// <para>
/// The scope rides the ambient <see cref="AsyncLocal{T}"/> rather than being threaded through the
/// callers, so it travels with the async flow that opened it.
/// </para>
/// </remarks>
public static class ContentfulCmaReadScope
{
    private static readonly AsyncLocal<Scope?> Ambient = new();

    /// <summary>
    /// The longest an answer may be shared for. The Management API offers no validator to confirm a
    /// held read against, so an answer here is trusted only while it was asked for this recently.
    /// </summary>
    public static readonly TimeSpan MaximumAnswerAge = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A per-request option marks a read that must bypass what this pass already holds.
    /// </summary>
    private static readonly HttpRequestOptionsKey<bool> FreshReadKey = new("Ixrovik.Contentful.FreshRead");

    /// <summary>
    /// Opens a scope over the current async flow. Re-entrant: while a scope is already open it stays
    /// in charge, and the caller gets a handle whose disposal does nothing.
    /// </summary>
    public static IDisposable Begin()
    {
        // A nested Begin leaves the outer scope in charge, so only the outermost disposal ends the
        // pass.
        if (Ambient.Value is { IsDisposed: false })
        {
            return NoScope.Instance;
        }

        Scope scope = new();
        // Set in the caller's async flow, so only that flow and the work it starts after this
        // point see the scope.
        Ambient.Value = scope;
        return scope;
    }

    /// <summary>
    /// True while a scope is open on the current async flow.
    /// </summary>
    public static bool IsActive => Ambient.Value is { IsDisposed: false };

    /// <summary>
    /// The answers handed back instead of asking again. Diagnostic only.
    /// </summary>
    public static int Reused => Ambient.Value?.Reused ?? 0;

    /// <summary>
    /// Writes can change what already-answered reads would say, so the ambient scope forgets what it
    /// holds.
    /// </summary>
    internal static void ForgetCurrent()
    {
        if (Ambient.Value is { IsDisposed: false } scope)
        {
            scope.Forget();
        }
    }

    /// <summary>
    /// For a request that must read what is true now rather than what this pass already saw; its
    /// answer is held in place of the old one. Read by <see cref="SendAsync"/>.
    /// </summary>
    internal static void MarkFresh(HttpRequestMessage request) => request.Options.Set(FreshReadKey, true);

    /// <summary>
    /// Sends a request, or reuses a GET whose answer is already held.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        Func<HttpRequestMessage, Task<HttpResponseMessage>> send)
    {
        Scope? scope = Ambient.Value;
        if (scope is null || scope.IsDisposed)
        {
            return await send(request).ConfigureAwait(false);
        }

        // A request with a body, or any method but GET, may change server state, so everything
        // held is dropped before it is sent.
        if (request.Method != HttpMethod.Get || request.Content is not null)
        {
            // Anything but a plain read: nothing held before it is trustworthy after it.
            scope.Forget();
            return await send(request).ConfigureAwait(false);
        }

        string? key = KeyOf(request);
        if (key is null)
        {
            return await send(request).ConfigureAwait(false);
        }

        // The held entry is dropped, so the Join below starts a new ask whose answer replaces it.
        if (request.Options.TryGetValue(FreshReadKey, out bool fresh) && fresh)
        {
            scope.Forget(key);
        }

        (Task<Answer?> shared, TaskCompletionSource<Answer?>? mine) = scope.Join(key);
        // A joiner waits for the first ask instead of sending its own request.
        if (mine is null)
        {
            Answer? held = await shared.ConfigureAwait(false);
            if (held is not null)
            {
                scope.CountReuse();
                return held.ToResponse(request);
            }

            // The first ask produced nothing to share: ask for ourselves.
            return await send(request).ConfigureAwait(false);
        }

        HttpResponseMessage response;
        try
        {
            response = await send(request).ConfigureAwait(false);
        }
        catch
        {
            // The joint must not be left unfinished, or its joiners would wait for it forever.
            scope.Abandon(key, mine);
            throw;
        }

        // Only a 200 is held; any other status is handed back as is, and the joiners ask for
        // themselves. The body is buffered into the held answer, and the caller gets a response
        // rebuilt from it like every other reader.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            scope.Abandon(key, mine);
            return response;
        }

        try
        {
            // Settled before the original response is disposed, because buffering the body reads
            // from it.
            Answer answer = await Answer.KeepAsync(response).ConfigureAwait(false);
            scope.Settle(key, mine, answer);
            response.Dispose();
            // The asker also gets a rebuilt copy, since the original response has been disposed.
            return answer.ToResponse(request);
        }
        catch
        {
            // The joiners re-ask; they never inherit the first request's error.
            scope.Abandon(key, mine);
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Two reads share an answer only when both reach the same address with the same key, which also
    /// keeps one mount's answer out of a differently keyed mount's traffic. Entry and asset reads are
    /// the two shapes the sync-read sites issue; anything else is asked for every time.
    /// </summary>
    internal static string? KeyOf(HttpRequestMessage request)
    {
        if (request.RequestUri is not { IsAbsoluteUri: true } uri)
        {
            return null;
        }

        // Located by the environments segment, which must follow /spaces/{id}.
        string[] path = uri.AbsolutePath.TrimEnd('/').Split('/');
        int environments = Array.IndexOf(path, "environments");
        // At least three segments must come before "environments" ("", "spaces", id), and the
        // segment two before it must be "spaces".
        if (environments < 3 || path[environments - 2] != "spaces")
        {
            return null;
        }

        // The collection itself, or one item in it by id.
        bool throughEntries = path.Length == environments + 4;
        bool throughCollection = path.Length == environments + 3;
        if (!throughEntries && !throughCollection)
        {
            return null;
        }

        string collection = path[environments + 2];
        // A trailing slash is trimmed earlier, so an empty item id comes only from an empty
        // segment such as "//", and such an address is never shared.
        if ((collection != "entries" && collection != "assets") || (throughEntries && path[^1].Length == 0))
        {
            return null;
        }

        string? key = request.Headers.Authorization?.Parameter;
        // The key is hashed so the plaintext is not kept in the map; the newline separates address
        // from fingerprint, and reads without a key are never shared.
        return key is { Length: > 0 }
            ? uri.AbsoluteUri + "\n" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))
            : null;
    }

    /// <summary>
    /// How one scope joins the reads that arrive within it.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly object _gate = new();
        /// <summary>
        /// Not readonly: Forget swaps in a new map instead of clearing it, and asks already in
        /// flight keep their own completions.
        /// </summary>
        private Dictionary<string, TaskCompletionSource<Answer?>> _answers = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _asked = [];

        /// <summary>
        /// An int, so Dispose can flip it once with Interlocked.Exchange.
        /// </summary>
        private int _disposed;
        private int _reused;

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public int Reused => Volatile.Read(ref _reused);

        public void CountReuse() => Interlocked.Increment(ref _reused);

        /// <summary>
        /// Returns the shared answer for a key, and the completion for the request that will be asked
        /// for it — which is <c>null</c> when an answer is already owed rather than asked for.
        /// </summary>
        public (Task<Answer?> Shared, TaskCompletionSource<Answer?>? Mine) Join(string key)
        {
            lock (_gate)
            {
                long stamp = Stopwatch.GetTimestamp();
                // A finished answer older than MaximumAnswerAge is replaced by a new ask; one
                // still in flight is joined no matter how long it has run.
                if (_answers.TryGetValue(key, out TaskCompletionSource<Answer?>? existing)
                    && !(existing.Task.IsCompleted && Stopwatch.GetElapsedTime(_asked[key], stamp) >= MaximumAnswerAge))
                {
                    return (existing.Task, null);
                }

                // Continuations run asynchronously, so completing the joint never runs a joiner's
                // code inside the asker's call.
                TaskCompletionSource<Answer?> mine = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _answers[key] = mine;
                _asked[key] = stamp;
                return (mine.Task, mine);
            }
        }

        public void Settle(string key, TaskCompletionSource<Answer?> mine, Answer answer)
        {
            // The answer goes to everyone who joined this ask, even if the entry has since been
            // forgotten; a forgotten entry concerns only future asks.
            mine.TrySetResult(answer);
        }

        /// <summary>
        /// Removes the joint from the map, if it is still this one, then finishes it with nothing so
        /// its joiners ask for themselves.
        /// </summary>
        public void Abandon(string key, TaskCompletionSource<Answer?> mine)
        {
            lock (_gate)
            {
                // A newer ask may have replaced this joint after a Forget, and that one must not
                // be removed.
                if (_answers.TryGetValue(key, out TaskCompletionSource<Answer?>? existing) && existing == mine)
                {
                    _answers.Remove(key);
                }
            }

            // Completed outside the lock, so no joiner's continuation runs while the lock is held.
            mine.TrySetResult(null);
        }

        public void Forget()
        {
            lock (_gate)
            {
                if (_answers.Count > 0)
                {
                    _answers = new Dictionary<string, TaskCompletionSource<Answer?>>(StringComparer.Ordinal);
                }
            }
        }

        public void Forget(string key)
        {
            lock (_gate)
            {
                _answers.Remove(key);
            }
        }

        public void Dispose()
        {
            // Only the first disposal releases the answers; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Everything held by a pass is released with it, so the next pass reads afresh.
            lock (_gate)
            {
                _answers = new Dictionary<string, TaskCompletionSource<Answer?>>(StringComparer.Ordinal);
            }
        }
    }

    /// <summary>
    /// A held 200 response: status, reason, version, headers and a buffered body, from which each
    /// reader gets a response of its own.
    /// </summary>
    private sealed class Answer
    {
        public static async Task<Answer> KeepAsync(HttpResponseMessage response)
        {
            byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return new Answer(response, body);
        }

        private Answer(HttpResponseMessage response, byte[] body)
        {
            _status = response.StatusCode;
            _reason = response.ReasonPhrase;
            _version = response.Version;
            // Header values are copied to arrays, so the held answer does not depend on the
            // original response after it is disposed.
            _headers = response.Headers.Select(header => new KeyValuePair<string, IEnumerable<string>>(
                header.Key,
                header.Value.ToArray())).ToArray();
            _contentHeaders = response.Content.Headers.Select(header => new KeyValuePair<string, IEnumerable<string>>(
                header.Key,
                header.Value.ToArray())).ToArray();
            _body = body;
        }

        private readonly HttpStatusCode _status;
        private readonly string? _reason;
        private readonly Version _version;
        private readonly KeyValuePair<string, IEnumerable<string>>[] _headers;
        private readonly KeyValuePair<string, IEnumerable<string>>[] _contentHeaders;
        private readonly byte[] _body;

        public HttpResponseMessage ToResponse(HttpRequestMessage request)
        {
            HttpResponseMessage response = new(_status)
            {
                ReasonPhrase = _reason,
                Version = _version,
                RequestMessage = request,
                Content = new ByteArrayContent(_body),
            };

            foreach (KeyValuePair<string, IEnumerable<string>> header in _headers)
            {
                // Added without validation, so headers that were accepted on the original are
                // copied as they stand.
                response.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Content headers go on the content, not on the response.
            foreach (KeyValuePair<string, IEnumerable<string>> header in _contentHeaders)
            {
                response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return response;
        }
    }

    private sealed class NoScope : IDisposable
    {
        /// <summary>
        /// One shared instance is enough because its disposal does nothing.
        /// </summary>
        public static readonly NoScope Instance = new();

        public void Dispose()
        {
        }
    }
}
