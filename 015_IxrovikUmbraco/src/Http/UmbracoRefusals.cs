using System.Net;
using System.Text;
using System.Text.Json;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Http;

/// <summary>
/// The **ONE** place an HTTP answer from either Umbraco surface becomes an <see
/// cref="UmbracoRefusal"/>. It is read from the SERVER's discriminators and never from its
/// display wording. Endpoint adapters call <see cref="FromAnswer"/> or <see cref="Unreachable"/>
/// with the path they asked for and the answer's body.
/// </summary>
/// <remarks>
/// <para>
/// A 401 is read by the credential that was sent. A person's bearer lands on <see
/// cref="UmbracoRefusalKind.LinkBroken"/> and a key lands on <see
/// cref="UmbracoRefusalKind.CredentialRejected"/>. <see cref="UmbracoRefusalKind.PackageMissing"/>
/// is read OUTSIDE any envelope: a package route's 404 that carries no package reason is the
/// host's own route miss.
/// </para>
/// <para>
/// <b>Transport failure is NEVER rendered as refusal bytes</b>. A connect, DNS, TLS or timeout
/// failure maps to <see cref="UmbracoRefusalKind.Unreachable"/> on <b>either</b> surface.
/// </para>
/// </remarks>
internal static class UmbracoRefusals
{
    /// <summary>The method ↔ status reading both surfaces share.</summary>
    public static UmbracoRefusal FromAnswer(
        UmbracoApi api, string method, string path, HttpStatusCode status, string body,
        UmbracoCredentialKind credential, TimeSpan? retryAfter = null)
    {
        var code = (int)status;
        var parsedBody = ParsedBody.Parse(body);

        // OperationStatus is preferred over reason when both are present. A body carrying only a
        // package reason still reports that reason as its status text.
        UmbracoRefusal Make(UmbracoRefusalKind kind) => new(
            kind, api, method, path, code,
            parsedBody.Title, parsedBody.Detail,
            parsedBody.OperationStatus ?? parsedBody.Reason,
            parsedBody.Errors,
            parsedBody.DocumentKey, parsedBody.CurrentRevision, parsedBody.Gap, parsedBody.Cultures,
            retryAfter, parsedBody.InvalidProperties, parsedBody.FailedItems);

        // The non-envelope surface: RFC 6749 §5.2 bodies, read on the exact token URL asked for.
        if (api == UmbracoApi.Token)
        {
            return TokenRefusal(method, path, code, parsedBody);
        }

        // The package already SPEAKS in discriminators. A reason that arrives with its own
        // status wins over the general status reading.
        switch (parsedBody.Reason)
        {
            // A reason wins only together with the status it is paired with. A "Changed" reason on
            // a 500 falls through to the status reading below and becomes ServerError.
            case "Changed" when code == 409:
                return Make(UmbracoRefusalKind.Changed);
            case "Validation" when code is 400 or 422:
                return Make(UmbracoRefusalKind.Validation);
            case "LanguageNotAllowed" when code == 403:
                return Make(UmbracoRefusalKind.LanguageNotAllowed);
            // LockTimeout is checked before the 5xx block, so a 503 with this reason never reads
            // as IndexNotReady or AppServiceUnavailable.
            case "LockTimeout" when code == 503:
                return Make(UmbracoRefusalKind.LockTimeout);
            case "MalformedExpectedRevision" when code == 400:
                return Make(UmbracoRefusalKind.MalformedExpectedRevision);
        }

        // A 503 that says the index is not ready is read apart from any other 503. Every
        // other 5xx is a server error.
        if (code >= 500)
        {
            return code switch
            {
                503 when IsIndexNotReady(parsedBody) => Make(UmbracoRefusalKind.IndexNotReady),
                503 => Make(UmbracoRefusalKind.Unavailable),
                _ => Make(UmbracoRefusalKind.ServerError),
            };
        }

        // Arms are tried in order, so the package 404 guard must stay above the plain 404 arm. A
        // package 404 with any reason at all, known or not, reads as NotFound.
        return code switch
        {
            401 => Make(credential == UmbracoCredentialKind.Person
                ? UmbracoRefusalKind.LinkBroken
                : UmbracoRefusalKind.CredentialRejected),
            403 => Make(UmbracoRefusalKind.Forbidden),
            404 when api == UmbracoApi.Package && parsedBody.Reason is null
                => Make(UmbracoRefusalKind.PackageMissing),
            404 => Make(UmbracoRefusalKind.NotFound),
            409 => Make(UmbracoRefusalKind.Conflict),
            422 => Make(UmbracoRefusalKind.Validation),
            429 => Make(UmbracoRefusalKind.RateLimited),
            400 => Make(parsedBody.OperationStatus switch
            {
                "PropertyValidationError" => UmbracoRefusalKind.Validation,
                "InvalidOperation" => UmbracoRefusalKind.InvalidPatch,
                "CancelledByNotification" => UmbracoRefusalKind.CancelledByNotification,
                _ when string.Equals(parsedBody.Title, "Cancelled by notification", StringComparison.Ordinal)
                    => UmbracoRefusalKind.CancelledByNotification,
                _ => UmbracoRefusalKind.BadRequest,
            }),
            _ => Make(UmbracoRefusalKind.BadRequest),
        };
    }

    /// <summary>
    /// A transport failure (connect, DNS, TLS or timeout). It has no status, and its detail is
    /// the cause's type and message.
    /// </summary>
    public static UmbracoRefusal Unreachable(
        UmbracoApi api, string method, string path, Exception cause) => new(
        UmbracoRefusalKind.Unreachable, api, method, path, null,
        null, cause.GetType().Name + ": " + cause.Message, null, null,
        null, null, false, null, null, null, null);

    /// <summary>
    /// The ONE reading of an index-not-ready answer. It accepts the kebab reason, the
    /// PascalCase reason or the operation status.
    /// </summary>
    private static bool IsIndexNotReady(ParsedBody parsed) =>
        string.Equals(parsed.Reason, "index-not-ready", StringComparison.OrdinalIgnoreCase)
        || string.Equals(parsed.Reason, "IndexNotReady", StringComparison.OrdinalIgnoreCase)
        || string.Equals(parsed.OperationStatus, "IndexNotReady", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An authorization-server refusal in the OAuth 2.0 error taxonomy (RFC 6749 §5.2): <c>error</c>,
    /// the optional <c>error_description</c> and <c>error_uri</c>. An ID2083 error URI or a
    /// description naming HTTPS reads as an HTTPS requirement. <c>invalid_client</c>,
    /// <c>unauthorized_client</c> or a 401 reads as a denied key. A token 5xx reads as the token
    /// service being unavailable.
    /// </summary>
    private static UmbracoRefusal TokenRefusal(
        string method, string path, int code, ParsedBody parsed)
    {
        // The HTTPS check runs before everything else. A 401 whose description contains "HTTPS"
        // reads as HttpsRequired, not CredentialRejected.
        var httpsViaErrorUri =
            parsed.ErrorUri?.Contains("ID2083", StringComparison.Ordinal) is true
            || parsed.ErrorDescription?.Contains("HTTPS", StringComparison.Ordinal) is true;
        // A token answer below 500 that is neither a named client error nor a 401 lands on
        // ServerError. For example, a 400 with error "invalid_grant" reads as ServerError.
        var kind =
            httpsViaErrorUri ? UmbracoRefusalKind.HttpsRequired :
            parsed.Error is "invalid_client" or "unauthorized_client"
                || code == 401 ? UmbracoRefusalKind.CredentialRejected :
            code >= 500 ? UmbracoRefusalKind.Unavailable :
            UmbracoRefusalKind.ServerError;
        // The OAuth error code is carried in the title slot and its description in the detail
        // slot. No field errors or revision details are carried from a token body.
        return new UmbracoRefusal(
            kind, UmbracoApi.Token, method, path, code,
            parsed.Error, parsed.ErrorDescription, null, null,
            null, null, false, null, null, null, null);
    }

    /// <summary>
    /// A response read as JSON the ONE way this provider reads a body. Absent, empty, non-JSON
    /// or non-object bodies read as the empty body and never throw.
    /// </summary>
    private sealed record ParsedBody(
        string? Title, string? Detail, string? OperationStatus, string? Reason,
        IReadOnlyList<UmbracoFieldError>? Errors,
        Guid? DocumentKey, long? CurrentRevision, bool Gap, IReadOnlyList<string>? Cultures,
        string? Error, string? ErrorDescription, string? ErrorUri,
        IReadOnlyList<string>? InvalidProperties = null,
        IReadOnlyList<UmbracoFailedItem>? FailedItems = null)
    {
        /// <summary>
        /// The empty body has Gap false and every other member null. This lets callers read it
        /// without null checks on the record itself.
        /// </summary>
        private static readonly ParsedBody Empty = new(
            null, null, null, null, null, null, null, false, null, null, null, null);

        public static ParsedBody Parse(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return Empty;
            }
            try
            {
                // The document is disposed on return. Every value is copied out as a string, Guid
                // or list before that, so no JsonElement outlives this block.
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return Empty;
                }
                // Only a string-valued "reason" counts. A number or object under that name reads
                // as no reason.
                var reason = Str(root, "reason");
                // A package refusal is deserialized whole, once. Any other body's errors are
                // read as a ProblemDetails envelope.
                var package = PackageRefusal(root, reason);
                // Field errors come from the package body only when the reason is in the package
                // vocabulary and the body deserializes. Otherwise they come from the
                // ProblemDetails "errors" member. JournalUnavailable is in that vocabulary but has
                // no arm in FromAnswer, so it is read by status.
                return new ParsedBody(
                    Str(root, "title"), Str(root, "detail"), Str(root, "operationStatus"), reason,
                    package is null ? ProblemErrors(root) : FieldErrors(package.Errors),
                    package?.DocumentKey, package?.CurrentRevision,
                    package?.Gap is true, package?.Cultures,
                    Str(root, "error"), Str(root, "error_description"), Str(root, "error_uri"),
                    Strings(root, "invalidProperties"),
                    FailedBranchItems(root));
            }
            catch (JsonException)
            {
                return Empty;
            }
        }

        /// <summary>
        /// Non-string entries are dropped. An absent or non-array member gives null, while an array
        /// with no strings gives an empty list.
        /// </summary>
        private static IReadOnlyList<string>? Strings(JsonElement root, string name) =>
            root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Array
                ? [.. element.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()!)]
                : null;

        /// <summary>
        /// The reading of `failedBranchItems`. Each object entry with a Guid `id` becomes an
        /// item. Any other entry is skipped rather than failing the whole parse.
        /// </summary>
        private static IReadOnlyList<UmbracoFailedItem>? FailedBranchItems(JsonElement root)
        {
            // An absent or non-array member gives null. A present array whose entries are all
            // skipped gives an empty list, so callers can tell the two apart.
            if (!root.TryGetProperty("failedBranchItems", out var element)
                || element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var items = new List<UmbracoFailedItem>();
            foreach (var entry in element.EnumerateArray())
            {
                // Entries whose "id" is missing, not a string or not a Guid are skipped. Their
                // operation status is lost with them.
                if (entry.ValueKind == JsonValueKind.Object
                    && Str(entry, "id") is { } idText
                    && Guid.TryParse(idText, out var objectId))
                {
                    items.Add(new UmbracoFailedItem(objectId, Str(entry, "operationStatus")));
                }
            }
            return items;
        }

        private static string? Str(JsonElement root, string name) =>
            root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;

        /// <summary>
        /// The package refusal, for a reason from the closed package reason vocabulary only.
        /// Otherwise, or when the body does not deserialize, nothing.
        /// </summary>
        private static IxrovikRefusal? PackageRefusal(JsonElement root, string? reason)
        {
            // The list is closed. A reason outside it is never deserialized, and its errors are
            // read as ProblemDetails.
            if (reason is not ("Changed" or "Validation"
                or "LanguageNotAllowed"
                or "MalformedExpectedRevision"
                or "JournalUnavailable"
                or "LockTimeout"))
            {
                return null;
            }
            try
            {
                // This uses the channel's shared serializer options, so the package body is read
                // with the same naming rules as requests.
                return JsonSerializer.Deserialize<IxrovikRefusal>(root, UmbracoHttpChannel.Json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A missing messages array becomes an empty list, so every field error always has a
        /// non-null message list.
        /// </summary>
        private static IReadOnlyList<UmbracoFieldError>? FieldErrors(
            IReadOnlyList<IxrovikFieldError>? errors) => errors is null
            ? null
            : [.. errors.Select(e => new UmbracoFieldError(
                UmbracoFieldErrors.PathOf(e.Alias, e.Culture, e.Segment),
                e.Alias, e.Culture, e.Segment, e.Messages ?? []))];

        /// <summary>
        /// A `ProblemDetails` body's `errors`. Each member of an `errors` object becomes a field
        /// error addressed by its name. Its messages are the member's string, or the strings of
        /// its array. Any other shape carries no messages.
        /// </summary>
        private static IReadOnlyList<UmbracoFieldError>? ProblemErrors(JsonElement root)
        {
            // An "errors" member that is present but not an object gives an empty list, not null.
            if (!root.TryGetProperty("errors", out var element))
            {
                return null;
            }
            var errors = new List<UmbracoFieldError>();
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    // Problem errors carry only the member name as the path, with no alias,
                    // culture or segment. That null alias is what makes Resolve try to map them
                    // back to sent values.
                    errors.Add(new UmbracoFieldError(prop.Name, null, null, null, Messages(prop.Value)));
                }
            }
            return errors;
        }

        /// <summary>
        /// Non-string array entries are dropped. A number, object or null value gives an empty
        /// message list.
        /// </summary>
        private static IReadOnlyList<string> Messages(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Array => [.. value.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!)],
            JsonValueKind.String => [value.GetString()!],
            _ => [],
        };
    }
}

/// <summary>
/// Field-error paths in the value's alias / culture / segment spelling:
/// <c>/values[alias={alias},culture={culture|null},segment={segment|null}]</c>. Index-addressed
/// paths (<c>$.values[{i}]</c>) are resolved against the values the request itself carried.
/// </summary>
internal static class UmbracoFieldErrors
{
    /// <summary>
    /// A null culture or segment is spelled as the literal "null". For example, PathOf("title",
    /// "en-US", null) gives "/values[alias=title,culture=en-US,segment=null]".
    /// </summary>
    public static string PathOf(string alias, string? culture, string? segment) =>
        $"/values[alias={alias},culture={culture ?? "null"},segment={segment ?? "null"}]";

    /// <summary>
    /// Only errors with a null alias are resolved. Order and count are kept, and errors that cannot
    /// be resolved are returned unchanged.
    /// </summary>
    public static IReadOnlyList<UmbracoFieldError> Resolve(
        IReadOnlyList<UmbracoFieldError> errors,
        IReadOnlyList<(string Alias, string? Culture, string? Segment)> sentValues) =>
        [.. errors
            .Select(error => error.Alias is null ? Index(error, sentValues) : error)];

    private static UmbracoFieldError Index(
        UmbracoFieldError error,
        IReadOnlyList<(string Alias, string? Culture, string? Segment)> sentValues)
    {
        var path = error.Path;
        const string prefix = "$.values[";
        // Ordinal comparison, so the prefix must match exactly, including the "$." start.
        if (!path.StartsWith(prefix, StringComparison.Ordinal))
        {
            return error;
        }
        var close = path.IndexOf(']', prefix.Length);
        // NumberStyles.None rejects signs and whitespace, so "$.values[-1]" or "$.values[ 2]" is
        // kept as is. For "$.values[2].value" with three sent values, index 2 maps to the third
        // value. With two sent values it is out of range and the error is kept.
        if (close < 0
            || !int.TryParse(path.AsSpan(prefix.Length, close - prefix.Length),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var index)
            || index < 0 || index >= sentValues.Count)
        {
            return error;
        }
        var (alias, culture, segment) = sentValues[index];
        // The with-expression keeps the original index-based path and only fills in the address
        // parts taken from the request.
        return error with { Alias = alias, Culture = culture, Segment = segment };
    }
}
