using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Http;

/// <summary>A token taken with the mount's client credentials. It is cached and refreshed ahead of its expiry; one shared request is in flight however many calls arrive at once, each request is paced and journalled, and a failed refresh falls back to the cached token while that is still valid.</summary>
public sealed class UmbracoClientCredentialsTokenSource : IUmbracoAccessTokenSource
{
    /// <summary>
    /// The leading slash is trimmed when the request is built, so that a base address with a path
    /// keeps it.
    /// </summary>
    internal const string TokenPath = "/umbraco/management/api/v1/security/back-office/token";

    /// <summary>Long enough that one just before it expires is not wasted, short enough that a secret rotated on the installation takes hold.
    /// </summary>
    static readonly TimeSpan MinimumMargin = TimeSpan.FromSeconds(30);

    readonly HttpClient _http;
    readonly Uri _baseUri;
    readonly string _clientId;
    readonly string _clientSecret;
    readonly UmbracoCallJournal _journal;
    readonly SlidingWindowPacer _pacer;
    readonly TimeProvider _time;
    /// <summary>
    /// Guards the cached token and the request in flight together, so a check and the start of a
    /// refresh happen as one step.
    /// </summary>
    readonly object _gate = new();

    CachedToken? _cached;
    Task<CachedToken>? _inflight;
    /// <summary>
    /// Changed only through Interlocked and read through Volatile, because requests run outside the
    /// lock.
    /// </summary>
    int _tokenRequests;

    /// <summary>
    /// The client id and secret must not be null or empty.
    /// </summary>
    public UmbracoClientCredentialsTokenSource(HttpClient http, Uri baseUri, string clientId, string clientSecret, UmbracoCallJournal? journal = null, SlidingWindowPacer? pacer = null, TimeProvider? time = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        _clientId = string.IsNullOrEmpty(clientId) ? throw new ArgumentException("A client id is required.", nameof(clientId)) : clientId;
        _clientSecret = string.IsNullOrEmpty(clientSecret) ? throw new ArgumentException("A client secret is required.", nameof(clientSecret)) : clientSecret;
        _journal = journal ?? new UmbracoCallJournal();
        _pacer = pacer ?? SlidingWindowPacer.Unlimited;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// A source for the mount's base address and client credentials.
    /// </summary>
    public static UmbracoClientCredentialsTokenSource For(HttpClient http, UmbracoConnectionSettings mount, UmbracoCallJournal? journal = null, SlidingWindowPacer? pacer = null, TimeProvider? time = null) =>
        new UmbracoClientCredentialsTokenSource(http, mount.BaseUri, mount.ClientId!, mount.ClientSecret!, journal, pacer, time);

    /// <inheritdoc />
    public UmbracoCredentialKind Kind => UmbracoCredentialKind.Service;

    /// <summary>
    /// How many token requests were sent.
    /// </summary>
    public int TokenRequests => Volatile.Read(ref _tokenRequests);

    /// <inheritdoc />
    public async ValueTask<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        Task<CachedToken> task;
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            var cached = _cached;
            // A cached token is handed out only until its refresh time, not its expiry; the gap
            // between the two is when the refresh takes place.
            if (cached is not null && now < cached.RefreshAt)
            {
                return cached.Value;
            }

            // Every caller that finds the cache stale or empty waits for the same request.
            if (_inflight is null or { IsCompleted: true })
            {
                // A completed task is replaced even when it failed, so every stale call after a
                // failure starts a new request.
                _inflight = RefreshAsync();
            }

            task = _inflight;
        }

        try
        {
            // Cancellation stops only this caller's wait; the shared request goes on for the
            // others and still fills the cache.
            return (await task.WaitAsync(cancellationToken).ConfigureAwait(false)).Value;
        }
        catch (UmbracoRefusedException) when (StillValid() is { } token)
        {
            // A failed refresh does not fail callers while the cached token has not expired yet.
            return token;
        }
    }

    /// <summary>
    /// Drops the cached token only when it is the one given.
    /// </summary>
    public bool Invalidate(string token)
    {
        lock (_gate)
        {
            if (_cached is { } cached && string.Equals(cached.Value, token, StringComparison.Ordinal))
            {
                _cached = null;
            }
        }

        // Always returns true, whether or not the cached token matched; a token that is no longer
        // cached leaves a newer one in place.
        return true;
    }

    string? StillValid()
    {
        lock (_gate)
        {
            // Unlike the refresh check, this one compares with the real expiry, so a token past
            // its refresh time can still serve as a fallback.
            return _cached is { } cached && _time.GetUtcNow() < cached.ExpiresAt ? cached.Value : null;
        }
    }

    async Task<CachedToken> RefreshAsync()
    {
        var token = await RequestAsync().ConfigureAwait(false);
        lock (_gate)
        {
            // The cache is set only after a successful request; a failure leaves the previous
            // token in place for the fallback.
            _cached = token;
        }

        return token;
    }

    async Task<CachedToken> RequestAsync()
    {
        // No cancellation token is passed, because this request is shared and one caller giving up
        // must not cancel it for the rest.
        await _pacer.WaitTurnAsync("umbraco-mount", CancellationToken.None).ConfigureAwait(false);
        Interlocked.Increment(ref _tokenRequests);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, TokenPath.TrimStart('/')))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _clientId,
                ["client_secret"] = _clientSecret,
            }),
        };

        HttpResponseMessage response;
        try
        {
            // A timeout arrives as TaskCanceledException, since no cancellation token is passed
            // here.
            response = await _http.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            var refusal = UmbracoRefusals.Unreachable(UmbracoApi.Token, request.Method.Method, TokenPath, exception);
            _journal.Record(new UmbracoCall(UmbracoApi.Token, request.Method.Method, TokenPath, null, UmbracoCredentialKind.None, refusal.Kind));
            throw new UmbracoRefusedException(refusal, exception);
        }

        using (response)
        {
            // The issue time is taken before the body is read, so reading time counts against the
            // lifetime and the refresh comes earlier rather than later.
            var issuedAt = _time.GetUtcNow();
            var payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The refusal is read from the answer's status and payload.
                var refusal = UmbracoRefusals.FromAnswer(UmbracoApi.Token, request.Method.Method, TokenPath, response.StatusCode, payload, UmbracoCredentialKind.None);
                _journal.Record(new UmbracoCall(UmbracoApi.Token, request.Method.Method, TokenPath, (int)response.StatusCode, UmbracoCredentialKind.None, refusal.Kind));
                throw new UmbracoRefusedException(refusal);
            }

            // An answer without a usable token is reported as an unexpected answer.
            _journal.Record(new UmbracoCall(UmbracoApi.Token, request.Method.Method, TokenPath, (int)response.StatusCode, UmbracoCredentialKind.None, null));
            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                var token = root.GetProperty("access_token").GetString();
                // Without a usable expires_in, a lifetime of 300 seconds is assumed.
                var lifetime = root.TryGetProperty("expires_in", out var expiresIn) && expiresIn.TryGetInt32(out var seconds) && seconds > 0
                    ? TimeSpan.FromSeconds(seconds)
                    : TimeSpan.FromSeconds(300);
                if (string.IsNullOrEmpty(token))
                {
                    throw new JsonException("access_token is empty");
                }

                return CachedToken.Issued(token, issuedAt, lifetime);
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // Status 200 is recorded because the request succeeded and only the body is wrong;
                // the call is already journalled as a success.
                throw new UmbracoRefusedException(new UmbracoRefusal(
                    UmbracoRefusalKind.UnexpectedAnswer,
                    UmbracoApi.Token,
                    request.Method.Method,
                    TokenPath,
                    200,
                    Detail: "The token answer has no access_token."), exception);
            }
        }
    }

    /// <summary>
    /// A token with the time it is refreshed at and the time it expires at.
    /// </summary>
    sealed record CachedToken(string Value, DateTimeOffset RefreshAt, DateTimeOffset ExpiresAt)
    {
        /// <summary>
        /// Refreshed a fifth of its lifetime, but at least <see cref="MinimumMargin"/>, before it expires.
        /// </summary>
        public static CachedToken Issued(string value, DateTimeOffset issuedAt, TimeSpan lifetime)
        {
            // A lifetime no longer than the margin is refreshed halfway instead.
            var margin = TimeSpan.FromTicks(Math.Max(MinimumMargin.Ticks, lifetime.Ticks / 5));
            // For 3600 seconds the margin is 720, so the refresh comes at 2880 seconds. For 100
            // seconds the margin is 30, so the refresh comes at 70. For 20 seconds the margin of
            // 30 exceeds the lifetime, so the refresh comes at 10.
            var refreshAt = margin >= lifetime ? issuedAt + lifetime / 2 : issuedAt + lifetime - margin;
            return new CachedToken(value, refreshAt, issuedAt + lifetime);
        }
    }
}
