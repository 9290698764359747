using System.Net;
using System.Text.Json;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>The one way an integration speaks to a signed network endpoint: signed and paced, or not at all.</summary>
/// <remarks>
/// The signing address is the origin the endpoint was configured to (§20), never one taken from a response header,
/// and the path signed is the path sent. The body is the exact bytes put on the wire, serialized once before both the
/// signature and the send. A request is sent once; one that may already have left and got no answer is reported as
/// ambiguous only when it carries a mutation identifier.
/// </remarks>
public sealed class ConnectorClient
{
    /// <summary>How a message body is written to the wire and read back, shared across every integration (§26.9): web defaults.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;
    readonly ConnectorEndpoint _endpoint;
    readonly string _origin;
    readonly SlidingWindowPacer _pacer;
    readonly Action<string> _calls;
    readonly TimeProvider _time;

    /// <summary>Fixes the client an adapter is given: its connections, its pace, and the account the endpoint is held against.</summary>
    /// <param name="http">The connections of one integration; every call is made to an absolute address, so its base address is never used.</param>
    /// <param name="endpoint">The connector's signing facts.</param>
    /// <param name="pacer">The integration's own pacer.</param>
    /// <param name="calls">Sees each outgoing call as <c>METHOD endpoint[ as subject][ #mutation]</c> before it is sent; a test observer, no more than that.</param>
    /// <param name="time">The issuing stamp's clock; the injected one under test (§26.12).</param>
    public ConnectorClient(HttpClient http, ConnectorEndpoint endpoint, SlidingWindowPacer pacer, Action<string>? calls = null, TimeProvider? time = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ArgumentNullException.ThrowIfNull(endpoint);
        endpoint.Validate();
        _endpoint = endpoint;
        // Only scheme, host and port are kept, so a base address with a path still signs and
        // compares as the bare origin; the public read checks against this same value.
        _origin = endpoint.BaseUri.GetLeftPart(UriPartial.Authority);
        _pacer = pacer ?? throw new ArgumentNullException(nameof(pacer));
        // A no-op observer stands in for a missing one, so every send can call it without a null
        // check.
        _calls = calls ?? (static _ => { });
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The connector's configured address; the signing address, never changed by any response.</summary>
    public Uri BaseUri => _endpoint.BaseUri;

    /// <summary>The installation the endpoint says it is (§22), held at configuration.</summary>
    public string Installation => _endpoint.Installation;

    /// <summary>The size bound on a message body, in bytes.</summary>
    public int MaxBodyBytes => _endpoint.MaxBodyBytes;

    /// <summary>Sends a GET and deserializes its JSON answer; a GET carries no body and no mutation identifier.</summary>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="subject">The CMS user asked as, or null for none.</param>
    /// <param name="rawQuery">The query string exactly as sent and signed (RFC 3986, §23.7), without the leading '?', or null for none.</param>
    /// <param name="cancellationToken">The work's; a cancelled call sends nothing.</param>
    public Task<T> GetAsync<T>(string endpoint, string? subject = null, CancellationToken cancellationToken = default, string? rawQuery = null)
    {
        // The query is passed as given and becomes part of both the target and the signed line; a
        // null or empty one adds no '?'.
        return SendAsync<T>(HttpMethod.Get, endpoint, rawQuery, null, subject, null, cancellationToken);
    }

    /// <summary>Sends a POST and deserializes its JSON answer.</summary>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="body">A message, serialized under <see cref="Json" />.</param>
    /// <param name="subject">The CMS user asked as, or null for none.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    public Task<T> PostAsync<T>(string endpoint, object body, string? subject = null, CancellationToken cancellationToken = default)
    {
        // Serialized here, once, so the signed bytes and the sent bytes are the same array.
        return SendAsync<T>(HttpMethod.Post, endpoint, null, JsonSerializer.SerializeToUtf8Bytes(body, Json), subject, null, cancellationToken);
    }

    /// <summary>Sends a POST whose parameters ride only in the query string, and deserializes the JSON answer.</summary>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="rawQuery">The query string exactly as sent and signed (RFC 3986, §23.7), without the leading '?'.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    public Task<T> PostQueryAsync<T>(string endpoint, string rawQuery, CancellationToken cancellationToken)
    {
        return SendAsync<T>(HttpMethod.Post, endpoint, rawQuery, null, null, null, cancellationToken);
    }

    /// <summary>Sends a PUT and deserializes its JSON answer; a PUT carries no subject and no mutation identifier.</summary>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="body">A message, serialized under <see cref="Json" />.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    public Task<T> PutAsync<T>(string endpoint, object body, CancellationToken cancellationToken)
    {
        return SendAsync<T>(HttpMethod.Put, endpoint, null, JsonSerializer.SerializeToUtf8Bytes(body, Json), null, null, cancellationToken);
    }

    /// <summary>Sends a DELETE and reports what it made of the answer: true at 2xx, false at a refusal named <paramref name="notFoundRefusal" />, a thrown refusal otherwise.</summary>
    /// <remarks>
    /// A DELETE that arrives twice finds the second one's work already done, so the caller can tell "already gone"
    /// from "is gone now" without a separate <see cref="GetAsync{T}" /> in between (§26.3).
    /// </remarks>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="notFoundRefusal">The refusal name that means the named thing is absent.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    public async Task<bool> DeleteAsync(string endpoint, string notFoundRefusal, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(notFoundRefusal);
        // The "application/json" Accept is requested even though a 2xx body is never read here;
        // only a refusal body is parsed.
        var (status, contentType, refusalName, body) = await ExchangeAsync(HttpMethod.Delete, endpoint, null, null, null, null, "application/json", cancellationToken).ConfigureAwait(false);
        // Any 2xx counts, including 204 with no body.
        if ((int)status is >= 200 and <= 299) return true;
        var refusal = Refusal(status, contentType, refusalName, body, CallOf(HttpMethod.Delete, endpoint, null));
        // The name is matched by the refusal itself, from the header or else the body's "refusal"
        // member.
        if (refusal.Is(notFoundRefusal)) return false;
        throw refusal;
    }

    /// <summary>Sends a POST that carries a caller-minted UUIDv7 mutation identifier (§26.3), and deserializes the JSON answer.</summary>
    /// <remarks>
    /// The body is serialized once and checked against <see cref="MaxBodyBytes" /> before it is signed, and the
    /// identifier rides only on this method — every other one sends none. A call that carries one and gets no answer
    /// is reported as ambiguous unless it demonstrably never left.
    /// </remarks>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="body">A message, serialized under <see cref="Json" />; it goes out byte for byte.</param>
    /// <param name="subject">The CMS user asked as; required.</param>
    /// <param name="mutationId">A UUIDv7 minted once for this exact body; a different one is a distinct request.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    public Task<T> MutateAsync<T>(string endpoint, object body, string? subject, Guid mutationId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        // A Guid of any other version is refused before anything is serialized or paced.
        if (!MutationIds.IsVersion7(mutationId)) throw new ArgumentException("A mutation id is a caller-minted UUIDv7.", nameof(mutationId));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        // The bound is checked on the exact bytes that will be signed; a body of exactly
        // MaxBodyBytes passes.
        if (bytes.Length > _endpoint.MaxBodyBytes) throw new ConnectorBodyTooLargeException(bytes.Length, _endpoint.MaxBodyBytes);
        return SendAsync<T>(HttpMethod.Post, endpoint, null, bytes, subject, mutationId, cancellationToken);
    }

    /// <summary>Sends a GET and returns the connector's answer whatever its status, for a failure that names its own refusal.</summary>
    /// <remarks>
    /// The push rolls a failed step back (§26.3) and needs the named reason, so a refusal is an answer here and only
    /// getting nothing back is the failure — which is the same signed, paced exchange as <see cref="GetAsync{T}" />.
    /// </remarks>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="rawQuery">The query string exactly as sent and signed (RFC 3986, §23.7), without the leading '?', or null for none.</param>
    /// <param name="subject">The CMS user asked as; required, because these reads address CMS objects and the subject names whose (§23.2).</param>
    /// <param name="cancellationToken">The work's; a cancelled call sends nothing.</param>
    public async Task<ConnectorRawAnswer> GetRawAsync(string endpoint, string? rawQuery, string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        // No Accept is requested and no status is refused: the caller gets status, media type and
        // bytes as they came.
        var (status, contentType, _, bytes) = await ExchangeAsync(HttpMethod.Get, endpoint, rawQuery, null, subject, null, null, cancellationToken).ConfigureAwait(false);
        return new ConnectorRawAnswer(status, contentType, bytes);
    }

    /// <summary>Asks a connector-owned path whether it answers without a signature, and never throws for an answer or its absence.</summary>
    /// <remarks>
    /// The probe that decides between a bare adapter, which serves a local path with no signature, and the connector's
    /// authority, which must be asked for it (§20.1, absolute path). Only a 200 is "yes": any other status and a
    /// connection that could not be made are "no". A path that reaches under the connector's root is refused: an
    /// unsigned answer is not accepted for a call that must be signed.
    /// </remarks>
    /// <param name="relativePath">The path, beginning with '/'.</param>
    /// <param name="cancellationToken">The work's.</param>
    public async Task<bool> AnswersUnsignedAsync(string relativePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        var uri = new Uri(_endpoint.BaseUri, relativePath);
        // The comparison is ordinal on the decoded absolute path, so a probe at the root itself or
        // anything below it is refused.
        if (uri.AbsolutePath.StartsWith(new Uri(_endpoint.BaseUri, _endpoint.Root.TrimStart('/')).AbsolutePath, StringComparison.Ordinal)) throw new ArgumentException("An unsigned call never goes to a connector path.", nameof(relativePath));
        _calls("GET " + relativePath);
        try
        {
            // The probe is neither paced nor signed, and the whole answer is buffered before only
            // its status is read.
            using var answer = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            return answer.StatusCode == HttpStatusCode.OK;
        }
        catch (HttpRequestException)
        {
            // Only a transport failure becomes "no"; a cancellation propagates.
            return false;
        }
        // A cancelled probe is not caught: the caller's cancellation travels as itself.
    }

    /// <summary>Makes the bounded, unsigned read an issue-detail link needs: one pacer wait, the cancellation-aware send, the byte bound enforced while reading (§26.11).</summary>
    /// <remarks>
    /// Only the CMS's own origin is read, and never a connector path. The size bound is checked against the announced
    /// length and again while reading, so a body that announces less than it carries is still cut off. A body over the
    /// bound, or a connection that could not be made, is answered with null.
    /// </remarks>
    public async Task<ConnectorRawAnswer?> GetPublicAsync(Uri address, long maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        // The authority comparison ignores case, so a differently cased host still matches the
        // configured origin.
        if (!address.IsAbsoluteUri || !string.Equals(address.GetLeftPart(UriPartial.Authority), _origin, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("An unsigned call goes only to the CMS's own origin.", nameof(address));
        if (address.AbsolutePath.StartsWith(new Uri(_endpoint.BaseUri, _endpoint.Root.TrimStart('/')).AbsolutePath, StringComparison.Ordinal))
            throw new ArgumentException("An unsigned call never goes to a connector path.", nameof(address));
        // The public read shares the key's pacing window with signed calls, so it counts against
        // the same limit.
        await _pacer.WaitTurnAsync(_endpoint.KeyId, cancellationToken).ConfigureAwait(false);
        _calls("GET " + address.AbsolutePath);
        try
        {
            // Reading headers only lets an oversized body be refused without buffering it.
            using var answer = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // An announced length over the bound ends the read at once; an absent length falls
            // through to the counted read.
            if (answer.Content.Headers.ContentLength is { } length && length > maxBytes) return null;
            await using var body = await answer.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var chunk = new byte[81_920];
            int read;
            while ((read = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The check comes before the write, so the buffer never grows past maxBytes; with
                // a bound of 100 and 90 held, a 20-byte chunk returns null.
                if (bytes.Length + read > maxBytes) return null;
                bytes.Write(chunk, 0, read);
            }
            // A non-2xx status is returned as an answer, not an error.
            return new ConnectorRawAnswer(answer.StatusCode, answer.Content.Headers.ContentType?.MediaType, bytes.ToArray());
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>One signed, paced exchange whose answer must be a 2xx carrying the connector's JSON.</summary>
    /// <param name="method">The method signed, sent and reported.</param>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="rawQuery">The query string exactly as sent, or null.</param>
    /// <param name="body">The exact bytes out, or null.</param>
    /// <param name="subject">The CMS user to act as, or null.</param>
    /// <param name="mutationId">The mutation identifier, or null.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    async Task<T> SendAsync<T>(HttpMethod method, string endpoint, string? rawQuery, byte[]? body, string? subject, Guid? mutationId, CancellationToken cancellationToken)
    {
        var (status, contentType, refusalName, bytes) = await ExchangeAsync(method, endpoint, rawQuery, body, subject, mutationId, "application/json", cancellationToken).ConfigureAwait(false);
        var call = CallOf(method, endpoint, subject);
        // Refusal is decided on status alone, before any attempt to parse the body.
        if ((int)status is < 200 or > 299) throw Refusal(status, contentType, refusalName, bytes, call);
        try
        {
            var answer = JsonSerializer.Deserialize<T>(bytes, Json);
            // A literal JSON null deserializes to null and is reported as a refusal with an empty
            // name.
            if (answer is null) throw new ConnectorRefusedException(status, "", "the answer was empty", call, null);
            return answer;
        }
        catch (JsonException error)
        {
            // The error's message is kept as the detail; the status stays the 2xx that came back.
            throw new ConnectorRefusedException(status, "", "the answer is not the connector's JSON: " + error.Message, call, null);
        }
    }

    /// <summary>One signed, paced exchange; only a mutation-carrying call reports an unanswered send as ambiguous.</summary>
    /// <param name="method">The method signed, sent and reported.</param>
    /// <param name="endpoint">The endpoint's path under the connector's root.</param>
    /// <param name="rawQuery">The query string exactly as sent, so the path signed is the path sent.</param>
    /// <param name="body">The exact bytes out, or null; at most once out.</param>
    /// <param name="subject">The CMS user to act as, sent as X-Ixrovik-Subject; null sends none.</param>
    /// <param name="mutationId">A UUIDv7 under which a re-sent body is recognised on either side, or null — and only a call that carries it reports an unanswered send as ambiguous.</param>
    /// <param name="accept">The response media type to request, or null.</param>
    /// <param name="cancellationToken">The work's; a call cancelled before it leaves is never sent.</param>
    async Task<(HttpStatusCode Status, string? ContentType, string? RefusalName, byte[] Body)> ExchangeAsync(HttpMethod method, string endpoint, string? rawQuery, byte[]? body, string? subject, Guid? mutationId, string? accept, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        // A subject, when given, must be nonempty visible ASCII (33 to 126), so no space or
        // control character reaches a header or the signed line.
        if (subject is not null && (subject.Length == 0 || subject.Any(static c => c is < (char)33 or > (char)126))) throw new ArgumentException("A subject is a CMS user in visible ASCII.", nameof(subject));
        // Root starts and ends with '/' and BaseUri ends with '/', so trimming the leading '/'
        // appends the root under the base path instead of replacing it.
        var target = new Uri(_endpoint.BaseUri, _endpoint.Root.TrimStart('/') + endpoint + (string.IsNullOrEmpty(rawQuery) ? "" : "?" + rawQuery));
        // The signature is over the path exactly as it travels; a path that is not in normal form (§23.6) is
        // refused from the call that made it, before anything is signed or sent.
        var rawPath = target.AbsolutePath;
        // The check runs on the path after Uri has combined it, which is the form that travels.
        if (!ConnectorPathForm.IsCanonical(rawPath)) throw new ArgumentException("The connector refuses a path that is not in normal form: " + rawPath, nameof(endpoint));
        var call = CallOf(method, endpoint, subject);
        // Pacing comes after validation, so a malformed call never uses a turn.
        await _pacer.WaitTurnAsync(_endpoint.KeyId, cancellationToken).ConfigureAwait(false);
        // Uri.Query keeps the leading '?', which the signed line leaves out.
        var query = target.Query.Length > 0 ? target.Query[1..] : "";
        var mutation = mutationId?.ToString("D") ?? "";
        // The timestamp is read after the pacer wait, so the time spent waiting does not age the
        // signature.
        var signed = new SignedRequest(_endpoint.Scheme, _endpoint.KeyId, _endpoint.Installation, _origin, method.Method, rawPath, query, _time.GetUtcNow().ToUnixTimeSeconds(), RequestSigner.NewNonce(), subject ?? "", mutation, body is null ? "" : "application/json", body ?? []) { ExtraLine = _endpoint.ExtraLine };
        using var request = new HttpRequestMessage(method, target);
        request.Headers.TryAddWithoutValidation("X-Ixrovik-KeyId", signed.KeyId);
        request.Headers.TryAddWithoutValidation("X-Ixrovik-Ts", signed.Timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-Ixrovik-Nonce", signed.Nonce);
        if (subject is not null) request.Headers.TryAddWithoutValidation("X-Ixrovik-Subject", subject);
        if (mutation.Length > 0) request.Headers.TryAddWithoutValidation("X-Ixrovik-Mutation", mutation);
        // The extra named line travels in a header with its own name (§23.8).
        if (_endpoint.Scheme.ExtraLineHeader is { } extraHeader) request.Headers.TryAddWithoutValidation(extraHeader, _endpoint.ExtraLine);
        // The signature header is added last, after the signed record is complete.
        request.Headers.TryAddWithoutValidation("X-Ixrovik-Sig", RequestSigner.Sign(signed, _endpoint.Key));
        if (accept is not null) request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(accept));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            // The content type matches the one in the signed line, which is "application/json"
            // only when a body exists.
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }
        // The observer sees the call after it is fully built and before it is sent.
        _calls(call + (mutationId is null ? "" : " #" + mutation));
        if (mutationId is null)
        {
            // A call without a mutation id is sent once as it is; the ambiguity handling below concerns mutations only.
            using var reads = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            return (reads.StatusCode, reads.Content.Headers.ContentType?.MediaType, RefusalName(reads), await reads.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        }
        // A call already cancelled has certainly not left, so none of the ambiguity below can be in it.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var answer = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            return (answer.StatusCode, answer.Content.Headers.ContentType?.MediaType, RefusalName(answer), await answer.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (HttpRequestException cause)
        {
            // A failure that demonstrably never left is not ambiguity (§26.3): the connection could not be opened,
            // so the connector never received the message. Any other failure may have come after the call was
            // written, so its outcome is unknown.
            throw new ConnectorUnansweredException(call, sent: !NeverLeft(cause), cause);
        }
        catch (TaskCanceledException cause) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation the caller did not ask for; the call may have
            // left, so its outcome is ambiguous.
            throw new ConnectorUnansweredException(call, sent: true, cause);
        }
        catch (OperationCanceledException cause) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation requested after sending began may have come after the message left,
            // so it is reported as ambiguous too.
            throw new ConnectorUnansweredException(call, sent: true, cause);
        }
    }

    /// <summary>Whether the failure proves the message never left the client.</summary>
    static bool NeverLeft(HttpRequestException error)
        => error.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError;

    /// <summary>The name a call is reported under: method, endpoint, and the acting user when there is one.</summary>
    static string CallOf(HttpMethod method, string endpoint, string? subject)
        => method.Method + " " + endpoint + (subject is null ? "" : " as " + subject);

    /// <summary>The refusal a connector named in its reply header (§23.5), read before any body is parsed.</summary>
    static string? RefusalName(HttpResponseMessage answer)
        => answer.Headers.TryGetValues("X-Ixrovik-Refusal", out var values) ? values.FirstOrDefault() : null;

    /// <summary>Turns a refused reply into the typed refusal; a body that cannot be read is reported as itself, never a second error.</summary>
    /// <remarks>Only a JSON object body is read, for a refusal name the header did not give and for a detail.</remarks>
    static ConnectorRefusedException Refusal(HttpStatusCode status, string? contentType, string? named, byte[] bytes, string? call)
    {
        var name = named ?? "";
        JsonElement? body = null;
        string? detail = null;
        // The media type must be exactly "application/json"; a type with a suffix or any other
        // type leaves the body unread.
        if (bytes.Length > 0 && contentType is "application/json")
        {
            try
            {
                using var document = JsonDocument.Parse(bytes);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Cloned because the document is disposed when the block ends, while the
                    // element outlives it on the exception.
                    body = document.RootElement.Clone();
                    // The header's name wins; the body's "refusal" member fills in only when the
                    // header gave none.
                    if (name.Length == 0) name = Text(body.Value, "refusal") ?? name;
                    detail = Text(body.Value, "detail");
                }
            }
            catch (JsonException)
            {
                // A body that will not parse leaves the refusal with its status and header name.
            }
        }
        return new ConnectorRefusedException(status, name, detail, call, body);
    }

    /// <summary>The named member of a document as text, compared without regard to case.</summary>
    static string? Text(JsonElement body, string name)
    {
        foreach (var member in body.EnumerateObject()) if (string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase))
            return member.Value.ValueKind == JsonValueKind.String ? member.Value.GetString() : null;
        return null;
    }
}
