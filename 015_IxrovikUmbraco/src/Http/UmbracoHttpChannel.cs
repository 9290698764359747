/*
 * Sends HTTP requests to the Umbraco installation, with paths resolved against a base URI. Unless
 * the caller passes an explicit credential kind, it attaches a bearer token from the token source.
 * Every call goes through one pacer lane, and every outcome (success, refusal or unreachable) is
 * recorded in the journal. ExchangeAsync is the shared core: SendAsync throws when it returns a
 * refusal, RelayAsync hands back whatever came, and GetJsonAsync adds JSON parsing on top of
 * SendAsync. GetFileAsync is a separate path with no token and no retry, and a 401 in
 * ExchangeAsync is retried once after the token is invalidated.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Http;

/// <summary>
/// Сырой канал поверх HTTP: глагол и путь в руках звонящего, тело Юмбрако в <c>application/json</c>.
/// Между ними живёт только знание о протоколе (<see cref="UmbracoRefusals"/>) и журнал щелчков.
/// </summary>
internal sealed class UmbracoHttpChannel
{
    /// <summary>
    /// This lane name is shared by ExchangeAsync and GetFileAsync, so token-bearing calls and file
    /// downloads count against the same pacing window.
    /// </summary>
    internal const string MountLane = "umbraco-mount";

    /// <summary>
    /// Способ говорить: умолчания <see cref="JsonSerializerDefaults.Web"/>.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    /// <summary>
    /// When this is null no bearer is ever attached, and CredentialKind reports None.
    /// </summary>
    private readonly IUmbracoAccessTokenSource? _tokens;
    private readonly UmbracoCallJournal _journal;
    private readonly SlidingWindowPacer _pacer;

    public UmbracoHttpChannel(HttpClient http, Uri baseUri, IUmbracoAccessTokenSource? tokens, UmbracoCallJournal journal,
        SlidingWindowPacer? pacer)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        // Базе нужен хвостовой слэш: иначе последний сегмент её пути съедался бы при разборе относительной ссылки.
        if (!_baseUri.AbsoluteUri.EndsWith('/')) _baseUri = new Uri(_baseUri.AbsoluteUri + '/');
        _tokens = tokens;
        // Without a supplied journal the channel keeps its own in-memory one, readable through
        // Journal.
        _journal = journal ?? new UmbracoCallJournal();
        // Without a pacer, calls are not delayed.
        _pacer = pacer ?? SlidingWindowPacer.Unlimited;
    }

    /// <summary>Щелчки этого соединения.</summary>
    public UmbracoCallJournal Journal => _journal;

    /// <summary>
    /// This kind is written to the journal for every call that does not pass an explicit
    /// credential.
    /// </summary>
    public UmbracoCredentialKind CredentialKind => _tokens?.Kind ?? UmbracoCredentialKind.None;

    /// <summary>
    /// Ответ в руки звонящего; отказ Юмбрако бросается как <see cref="UmbracoRefusedException"/>.
    /// </summary>
    public async Task<UmbracoAnswer> SendAsync(UmbracoApi api, HttpMethod method, string pathAndQuery, Func<HttpContent?>? content, CancellationToken cancellationToken,
        Action<HttpRequestHeaders>? headers = null, UmbracoCredentialKind? credential = null)
    {
        // The refusal is null only for a success status, so only 2xx answers reach the
        // UmbracoAnswer below.
        var (status, body, header, refusal) = await ExchangeAsync(api, method, pathAndQuery, content, cancellationToken, headers, credential).ConfigureAwait(false);
        if (refusal is not null) throw new UmbracoRefusedException(refusal);
        return new UmbracoAnswer(status, Text(body), header);
    }

    /// <summary>
    /// Ответ целиком, без суждения об отказе: код, тип содержимого, тело и шапки как пришли.
    /// </summary>
    public async Task<UmbracoRelayAnswer> RelayAsync(UmbracoApi api, string pathAndQuery, Action<HttpRequestHeaders>? headers, CancellationToken cancellationToken)
    {
        // Passing a null credential means a token is still fetched if a source exists. The refusal
        // is discarded, so 4xx and 5xx answers come back as data, but unreachable hosts and a
        // LinkMissing token failure still throw.
        var (status, body, header, _) = await ExchangeAsync(api, HttpMethod.Get, pathAndQuery, null, cancellationToken, headers, credential: null).ConfigureAwait(false);
        // Content-Type is found because HeadersOf merges content headers into the same
        // case-insensitive dictionary.
        return new UmbracoRelayAnswer((int)status, header.TryGetValue("Content-Type", out var media) ? media : null, body, header);
    }

    private async Task<(HttpStatusCode Status, byte[] Body, IReadOnlyDictionary<string, string> Header, UmbracoRefusal? Refusal)> ExchangeAsync(UmbracoApi api, HttpMethod method,
        string pathAndQuery, Func<HttpContent?>? content, CancellationToken cancellationToken, Action<HttpRequestHeaders>? headers, UmbracoCredentialKind? credential)
    {
        if (!pathAndQuery.StartsWith('/')) throw new ArgumentException("The path is relative to the installation's origin and starts with '/'.", nameof(pathAndQuery));

        // An explicit credential overrides what is logged and also turns off the token lookup
        // below.
        var kind = credential ?? CredentialKind;
        // Токен берётся только тогда, когда вид учётных данных не задан явно.
        var bearer = credential is null && _tokens is not null;
        // Counts retries so that a 401 is retried at most once.
        var attempt = 0;
        while (true)
        {
            string? token = null;
            if (bearer)
            {
                try
                {
                    // The token is requested on every loop pass, so the retry after Invalidate
                    // asks the source again instead of reusing the rejected token.
                    token = await _tokens!.GetTokenAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (UmbracoRefusedException exn) when (exn.Kind == UmbracoRefusalKind.LinkMissing)
                {
                    // Источник токена отказал: ссылки нет. Отказ дополняется адресом этого щелчка.
                    var refusal = exn.Refusal with { Api = api, Method = method.Method, Path = pathAndQuery };
                    // No request was sent, so the journal entry has a null status.
                    _journal.Record(new UmbracoCall(api, method.Method, pathAndQuery, null, kind, refusal.Kind));
                    throw new UmbracoRefusedException(refusal);
                }
            }

            // Ограничитель темпа: одно окно на все щелчки к Юмбрако.
            await _pacer.WaitTurnAsync(MountLane, cancellationToken).ConfigureAwait(false);

            // Because the base always ends in '/', a path without its leading slash is resolved
            // relative to the base rather than replacing the base path.
            using var request = new HttpRequestMessage(method, new Uri(_baseUri, pathAndQuery.TrimStart('/')));
            // Content comes from a factory because disposing the request also disposes its
            // content. A retry therefore needs a fresh HttpContent built by calling the factory
            // again.
            request.Content = content?.Invoke();
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Caller headers are applied after Authorization, so the caller's callback runs last
            // and can change it.
            headers?.Invoke(request.Headers);

            HttpResponseMessage response;
            try
            {
                // ResponseContentRead buffers the whole body before SendAsync returns, so the
                // later read does not hit the network again.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            }
            // Отмена звонящим пролетает насквозь; таймаут клиента — это недоступность.
            catch (Exception exn) when (exn is HttpRequestException || exn is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                var refusal = UmbracoRefusals.Unreachable(api, method.Method, pathAndQuery, exn);
                // Records the unreachable outcome with a null status before throwing, so a failed
                // connection still leaves a journal entry.
                _journal.Record(new UmbracoCall(api, method.Method, pathAndQuery, null, kind, refusal.Kind));
                throw new UmbracoRefusedException(refusal, exn);
            }

            using (response)
            {
                // The body is read for success and failure alike, since both the refusal text and
                // RelayAsync need it.
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    _journal.Record(new UmbracoCall(api, method.Method, pathAndQuery, (int)response.StatusCode, kind, null));
                    return (response.StatusCode, bytes, HeadersOf(response), null);
                }

                // The refusal is built from the status, the BOM-stripped body text, the credential
                // kind and any Retry-After delay.
                var refusal = UmbracoRefusals.FromAnswer(api, method.Method, pathAndQuery, response.StatusCode, Text(bytes), kind, RetryAfterOf(response));
                // Each failed attempt is journaled, so a 401 followed by a retry leaves two
                // entries.
                _journal.Record(new UmbracoCall(api, method.Method, pathAndQuery, (int)response.StatusCode, kind, refusal.Kind));

                // Токен истёк в пути: один раз сбрасываем его и повторяем щелчок.
                if (response.StatusCode == HttpStatusCode.Unauthorized && token is not null && attempt == 0 && _tokens!.Invalidate(token))
                {
                    // The retry only happens when a token was sent, this is the first attempt, and
                    // the source accepts the invalidation.
                    attempt++;
                    continue;
                }

                // The refusal is returned, not thrown, so each caller decides whether it is fatal.
                return (response.StatusCode, bytes, HeadersOf(response), refusal);
            }
        }
    }

    private static string Text(byte[] body)
    {
        var span = body.AsSpan();
        // Strips a UTF-8 byte-order mark so it does not appear as a leading character in the text
        // or break JSON parsing.
        if (span.StartsWith(Encoding.UTF8.Preamble)) span = span[Encoding.UTF8.Preamble.Length..];
        // This encoding does not throw on invalid bytes; it substitutes the replacement character
        // instead.
        return new UTF8Encoding(false).GetString(span);
    }

    /// <summary>Загрузка файла без токена: байты как лежат.</summary>
    public async Task<byte[]> GetFileAsync(UmbracoApi api, string pathAndQuery, CancellationToken cancellationToken)
    {
        // This path never attaches a token, never retries and adds no caller headers, so the
        // journal always shows credential None.
        if (!pathAndQuery.StartsWith('/')) throw new ArgumentException("The path is relative to the installation's origin and starts with '/'.", nameof(pathAndQuery));

        await _pacer.WaitTurnAsync(MountLane, cancellationToken).ConfigureAwait(false);

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, pathAndQuery.TrimStart('/')));
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
        }
        // Отмена звонящим пролетает насквозь; таймаут клиента — это недоступность.
        catch (Exception exn) when (exn is HttpRequestException || exn is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            var refusal = UmbracoRefusals.Unreachable(api, "GET", pathAndQuery, exn);
            _journal.Record(new UmbracoCall(api, "GET", pathAndQuery, null, UmbracoCredentialKind.None, refusal.Kind));
            throw new UmbracoRefusedException(refusal, exn);
        }
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // Bytes are returned untouched, with no BOM stripping, unlike the text path.
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                _journal.Record(new UmbracoCall(api, "GET", pathAndQuery, (int)response.StatusCode, UmbracoCredentialKind.None, null));
                return bytes;
            }
            // On failure the body is decoded as a string using the response's declared charset,
            // only to build the refusal message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var refusal = UmbracoRefusals.FromAnswer(api, "GET", pathAndQuery, response.StatusCode, body, UmbracoCredentialKind.None, RetryAfterOf(response));
            _journal.Record(new UmbracoCall(api, "GET", pathAndQuery, (int)response.StatusCode, UmbracoCredentialKind.None, refusal.Kind));
            // Unlike ExchangeAsync, every non-success status here ends in an exception.
            throw new UmbracoRefusedException(refusal);
        }
    }

    /// <summary>GET с разбором JSON-ответа.</summary>
    public async Task<T> GetJsonAsync<T>(UmbracoApi api, string pathAndQuery, CancellationToken cancellationToken, Action<HttpRequestHeaders>? headers = null,
        UmbracoCredentialKind? credential = null)
    {
        // Any refusal has already been thrown by SendAsync, so Read only ever sees success bodies.
        var answer = await SendAsync(api, HttpMethod.Get, pathAndQuery, null, cancellationToken, headers, credential).ConfigureAwait(false);
        return Read<T>(api, "GET", pathAndQuery, answer);
    }

    /// <summary>
    /// Разбор тела ответа; пустое или не то тело — отказ <see cref="UmbracoRefusalKind.UnexpectedAnswer"/>.
    /// </summary>
    public static T Read<T>(UmbracoApi api, string method, string pathAndQuery, UmbracoAnswer answer)
    {
        try
        {
            // A literal JSON null is turned into a JsonException so that it is refused exactly
            // like malformed JSON; an empty body already makes Deserialize throw.
            return JsonSerializer.Deserialize<T>(answer.Body, Json) ?? throw new JsonException("The answer body is null.");
        }
        catch (JsonException exn)
        {
            // The refusal carries the actual success status, so a 200 with an unparseable body can
            // be told apart from a transport failure.
            throw new UmbracoRefusedException(new UmbracoRefusal(UmbracoRefusalKind.UnexpectedAnswer, api, method, pathAndQuery, (int)answer.Status, null,
                "The answer is not the expected JSON: " + exn.Message, null, null, null, null, false, null, null, null, null), exn);
        }
    }

    /// <summary>Слово — в <c>application/json</c> с кодировкой utf-8 в заголовке.</summary>
    public static HttpContent JsonContent<T>(T value, string mediaType = "application/json") => new StringContent(JsonSerializer.Serialize(value, Json))
    {
        Headers = { ContentType = new MediaTypeHeaderValue(mediaType) { CharSet = "utf-8" } },
    };

    private static Dictionary<string, string> HeadersOf(HttpResponseMessage response)
    {
        // Повторное имя — побеждает последнее значение.
        Dictionary<string, string> answer = new(StringComparer.OrdinalIgnoreCase);
        // Response headers come first and content headers second, so a name present in both takes
        // the content value. Multiple values for one name are joined with ", ".
        foreach (var header in response.Headers.Concat(response.Content.Headers)) answer[header.Key] = string.Join(", ", header.Value);
        return answer;
    }

    /// <summary>
    /// Reads Retry-After as a delay or as null. For example, a date 30 seconds ahead gives 30s, and
    /// a date already past gives zero instead of a negative span.
    /// </summary>
    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } seconds) return seconds;
        if (retryAfter?.Date is { } at) return at - DateTimeOffset.UtcNow is { } span && span > TimeSpan.Zero ? span : TimeSpan.Zero;
        return null;
    }
}

/// <summary>Ответ, который уже решили: код успеха, тело словом и шапки.</summary>
internal sealed class UmbracoAnswer
{
    /// <summary>
    /// Holds a success answer whose body has already been decoded to text.
    /// </summary>
    internal UmbracoAnswer(HttpStatusCode status, string body, IReadOnlyDictionary<string, string> headers)
    {
        Status = status;
        Body = body;
        Headers = headers;
    }

    public HttpStatusCode Status { get; }

    public string Body { get; }

    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>Значение шапки как слово; null, если шапки нет.</summary>
    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>Ключ созданного ресурса: из шапки «Umb-Generated-Resource» или из последнего сегмента «Location».</summary>
    public Guid? CreatedId => Guid.TryParse(Header("Umb-Generated-Resource"), out var id) ? id
        : Header("Location") is { } location && Guid.TryParse(location.TrimEnd('/').Split('/').LastOrDefault(), out var atLocation) ? atLocation
        : null;
}
