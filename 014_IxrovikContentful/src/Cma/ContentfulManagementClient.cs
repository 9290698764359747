using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Users;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Talks to the Contentful Management API for one space and environment:
/// entries, assets, comments, tags, scheduled actions, and snapshots.
/// </summary>
public sealed class ContentfulManagementClient :
    ICmaChildEntryGateway, ICmaGateway, IDisposable, ICmaPublishedEntryGateway, ICmaRootRestoreGateway
{
    /// <summary>
    /// Page size for the links_to queries. It is both the limit sent to Contentful and the largest
    /// item count a page may hold before the page is rejected, and skip advances by exactly this
    /// amount.
    /// </summary>
    private const int LinkingPageSize = 1000;
    /// <summary>
    /// Header sent on every comment request so that comment bodies are exchanged in the rich-text
    /// form that CmaCommentDocument reads and writes.
    /// </summary>
    internal const string CommentBodyFormatHeader = "x-contentful-comment-body-format";
    internal const string CommentBodyFormatRichText = "rich-text";
    /// <summary>
    /// Added to a comment create only when the new comment is a reply; its value is the parent
    /// comment's id.
    /// </summary>
    internal const string CommentParentIdHeader = "X-Contentful-Parent-Id";
    /// <summary>
    /// Added to a comment create only when the comment targets a field; its value is the field
    /// reference's string form.
    /// </summary>
    internal const string CommentParentEntityReferenceHeader = "X-Contentful-Parent-Entity-Reference";
    /// <summary>
    /// Only one page of comments is read. GetEntryCommentsAsync reports a listing as incomplete
    /// when the reported total exceeds this page instead of fetching more.
    /// </summary>
    internal const int CommentListLimit = 100;
    /// <summary>
    /// Vendor media type used for JSON request bodies and for Accept headers on raw document reads.
    /// </summary>
    private const string ContentType = "application/vnd.contentful.management.v1+json";
    /// <summary>
    /// Counts every send, the first one included, so a rate-limited read is retried at most three
    /// times.
    /// </summary>
    internal const int MaximumReadAttempts = 4;
    /// <summary>
    /// Scheduled actions are read in a single page of this size; nothing beyond it is fetched.
    /// </summary>
    private const int ScheduledActionPage = 500;
    /// <summary>
    /// Upper bound for the caller's snapshot page size, checked before any request is made.
    /// </summary>
    internal const int MaxSnapshotPage = 1000;
    /// <summary>
    /// The leading minus sorts snapshots by creation time descending, so page zero holds the newest
    /// ones.
    /// </summary>
    internal const string SnapshotOrder = "-sys.createdAt";

    /// <summary>
    /// Longest rate-limit wait a read retry will sit through. When Contentful asks for more, the
    /// 429 answer is handed back instead of waiting.
    /// </summary>
    internal static readonly TimeSpan ReadRetryWaitBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Carries the credential chosen for a request from the authorization step to the health
    /// reporting after the answer arrives. Every path that reads it throws
    /// InvalidOperationException when it is missing.
    /// </summary>
    private static readonly HttpRequestOptionsKey<CredentialRef> CredentialReferenceKey =
        new("Ixrovik.Contentful.CredentialReference");

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor built the HttpClient itself; Dispose relies on this so an
    /// injected client is left to its owner.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Base for all management calls. Request paths start with a slash, so they replace any path
    /// part of this URI.
    /// </summary>
    private readonly Uri _baseUri;
    /// <summary>
    /// Space and environment segments, each escaped, prefixed to every environment-scoped path.
    /// </summary>
    private readonly string _basePath;
    /// <summary>
    /// Escaped space id for calls scoped to the space only, such as users, uploads and scheduled
    /// actions.
    /// </summary>
    private readonly string _spaceId;
    private readonly ICmaTokenSelector _tokenSelector;
    private readonly ILinkedCmsTokenHealthSink? _tokenHealth;
    private readonly Uri _uploadBaseUri;
    /// <summary>
    /// Wait used between rate-limit retries; replaceable so the retry loop can be driven without
    /// real delays.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Optional ledger; when null, SendNotedAsync sends without noting anything.
    /// </summary>
    private readonly ContentfulCmaAnswerLedger? _answers;
    /// <summary>
    /// Unescaped space id, used where the value is written into the ledger or handed to
    /// ContentfulSpaceMembership rather than placed in a path directly.
    /// </summary>
    private readonly string _rawSpaceId;
    /// <summary>
    /// Unescaped environment id. It goes into JSON payloads as is and is escaped at each use in a
    /// query string.
    /// </summary>
    private readonly string _environmentId;

    public ContentfulManagementClient(
        ContentfulOptions options,
        HttpClient? http = null,
        ICmaTokenSelector? tokenSelector = null,
        ILinkedCmsTokenHealthSink? tokenHealth = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ContentfulCmaAnswerLedger? answers = null)
    {
        _delay = delay ?? Task.Delay;
        _answers = answers;
        _rawSpaceId = options.SpaceId;
        _ownsClient = http is null;
        // With no client supplied, the new client sends through the pacing handler, which limits
        // requests per second before handing them to the default handlers.
        _http = http ?? new HttpClient(Paced(options.ManagementRequestsPerSecond));
        // An injected client's BaseAddress takes precedence over the configured management URL;
        // uploads always use the configured upload URL.
        _baseUri = _http.BaseAddress ?? new Uri(options.ManagementApiBaseUrl);
        _uploadBaseUri = new Uri(options.UploadApiBaseUrl);
        _basePath = "/spaces/" + Uri.EscapeDataString(options.SpaceId)
            + "/environments/" + Uri.EscapeDataString(options.Environment);
        _spaceId = Uri.EscapeDataString(options.SpaceId);
        _environmentId = options.Environment;
        // Without an injected selector, credentials come from a ServiceTokenSelector built from
        // the same options.
        _tokenSelector = tokenSelector ?? new ServiceTokenSelector(options);
        _tokenHealth = tokenHealth;
    }

    /// <summary>
    /// Returns every entry that links to the given entry, across all pages. Blank ids are rejected
    /// before any request.
    /// </summary>
    public Task<IReadOnlyList<CmaEntryResource>> GetEntriesLinkingToAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        // The escaped id becomes the links_to_entry filter that LinkingEntriesAsync appends to
        // each page request.
        return LinkingEntriesAsync("links_to_entry=" + Escape(entryId), ct, context);
    }

    /// <summary>
    /// Same enumeration as for entries, filtered by links_to_asset instead.
    /// </summary>
    public Task<IReadOnlyList<CmaEntryResource>> GetEntriesLinkingToAssetAsync(
        string assetId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        return LinkingEntriesAsync("links_to_asset=" + Escape(assetId), ct, context);
    }

    /// <summary>
    /// Pages through the filtered entries in id order until the reported total is reached. For a
    /// total of 2500 it reads skip 0, 1000 and 2000; the last page holds 500 items, 2000 plus 500
    /// reaches 2500, and the list returns. Any page that is not an object, lacks a non-negative
    /// total, holds more items than the page size, or holds an entry without id or content type
    /// throws HttpRequestException.
    /// </summary>
    private async Task<IReadOnlyList<CmaEntryResource>> LinkingEntriesAsync(
        string filter,
        CancellationToken ct,
        CmaCallContext? context)
    {
        var entries = new List<CmaEntryResource>();
        // Ordinal set of ids already taken from earlier pages, so an entry showing up twice across
        // pages is detected instead of being added again.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var skip = 0;
        while (true)
        {
            var path = $"{_basePath}/entries?{filter}"
                + $"&skip={skip.ToString(CultureInfo.InvariantCulture)}"
                + $"&limit={LinkingPageSize.ToString(CultureInfo.InvariantCulture)}"
                + "&order=sys.id";
            using var request = Request(HttpMethod.Get, path);
            // SendAsync retries this GET when rate-limited and throws typed exceptions for error
            // statuses before the body is read.
            using var response = await SendAsync(request, CmaOperation.EntryRead, context, ct).ConfigureAwait(false);
            var page = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject
                ?? throw new HttpRequestException("CMA linking-entries response is not an object.");
            var total = page["total"]?.GetValue<int>();
            // The pattern fails for a missing total as well as a negative one, so null and
            // out-of-range totals are rejected together.
            if (total is not >= 0 || page["items"] is not JsonArray items || items.Count > LinkingPageSize)
            {
                throw new HttpRequestException("CMA linking-entries page has invalid pagination metadata.");
            }

            foreach (var node in items)
            {
                if (node is not JsonObject item)
                {
                    throw new HttpRequestException("CMA linking-entries page contains an invalid entry.");
                }
                var id = item["sys"]?["id"]?.GetValue<string>();
                var contentTypeId = item["sys"]?["contentType"]?["sys"]?["id"]?.GetValue<string>();
                // A failed seen.Add means the id appeared earlier; the whole enumeration is then
                // refused rather than returning a list with duplicates.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(contentTypeId) || !seen.Add(id))
                {
                    throw new HttpRequestException(
                        "CMA linking-entries page contains a missing or duplicate entry identity.");
                }
                entries.Add(new CmaEntryResource(id, contentTypeId, ParseEntry(item)));
            }

            // Ends on reaching the total, or on an empty page, which would otherwise loop forever
            // with the same skip advancing past nothing.
            if (skip + items.Count >= total || items.Count == 0)
            {
                // An empty page while skip is still below the total means the collection shrank or
                // paging broke mid-way, so the partial list is not returned.
                if (items.Count == 0 && skip < total)
                {
                    throw new HttpRequestException(
                        "CMA linking-entries enumeration stopped before its reported total.");
                }
                return entries.AsReadOnly();
            }
            skip += LinkingPageSize;
        }
    }

    /// <summary>
    /// Reads one page of up to 100 comments. Transport, timeout and HTTP failures come back as
    /// Unknown listings rather than exceptions, and only caller cancellation and credential errors
    /// escape. A Complete listing is returned only when the reported total equals the items
    /// received; comments are then ordered by creation time.
    /// </summary>
    public async Task<CmaCommentListing> GetEntryCommentsAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        using var request = CommentRequest(
            HttpMethod.Get,
            CommentsPath(entryId) + "?limit=" + CommentListLimit.ToString(CultureInfo.InvariantCulture));
        // ReadCommentResourceAsync retries rate-limited reads, reports credential health and
        // classifies any failure before this method looks at the body.
        var answer = await ReadCommentResourceAsync(request, context, ct).ConfigureAwait(false);
        if (answer.Failure is { } failure)
        {
            return new CmaCommentListing.Unknown(failure, answer.Reason);
        }

        try
        {
            // Document is always set when Failure is null, by the way ReadAnswer is built.
            var document = answer.Document!;
            var items = (document["items"] as JsonArray ?? throw new FormatException("The listing has no items."))
                .Select(item => item as JsonObject ?? throw new FormatException("A listed comment is not an object."))
                .ToArray();
            if (document["total"] is not JsonValue totalValue || !totalValue.TryGetValue<int>(out var total))
            {
                throw new FormatException("The listing has no total.");
            }
            // A total above the page, such as 130 reported with 100 returned, yields Unknown with
            // a Transient failure instead of a truncated Complete listing.
            if (total != items.Length)
            {
                return new CmaCommentListing.Unknown(
                    CmaCommentReadFailure.Transient,
                    $"Contentful listed {items.Length} of the entry's {total} comments; the listing is not complete.");
            }
            return new CmaCommentListing.Complete(
                items
                    .Select(item => ParseComment(item, entryId))
                    .OrderBy(comment => comment.CreatedAt)
                    .ToArray());
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or JsonException)
        {
            return new CmaCommentListing.Unknown(
                CmaCommentReadFailure.Transient,
                "Contentful answered the entry's comments in a form that cannot be read (" + exception.Message + ").");
        }
    }

    /// <summary>
    /// Posts a new comment. The result is NotCreated when nothing was sent or Contentful refused,
    /// including a 409, Uncertain when the write may have landed without a confirmation, and
    /// Created only when the answer parses as a comment.
    /// </summary>
    public async Task<CmaCommentCreateResult> CreateEntryCommentAsync(
        CmaCommentCreate comment,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentNullException.ThrowIfNull(comment);
        using var request = CommentRequest(HttpMethod.Post, CommentsPath(comment.EntryId));
        // The body is wrapped as {"body": ...}; the rich-text format header added by
        // CommentRequest tells Contentful how to read it.
        request.Content = new StringContent(
            new JsonObject { ["body"] = comment.Body.ToJson() }.ToJsonString(),
            Encoding.UTF8,
            ContentType);
        // Reply and field targeting travel as headers rather than in the JSON body.
        if (comment.ParentId is { } parentId)
        {
            request.Headers.Add(CommentParentIdHeader, parentId);
        }
        if (comment.Field is { } field)
        {
            request.Headers.Add(CommentParentEntityReferenceHeader, field.ToString());
        }

        var answer = await WriteCommentAsync(request, context, ct).ConfigureAwait(false);
        // The checks run from most to least severe; WriteCommentAsync sets only one of NotSent,
        // Uncertain and Refusal per answer.
        if (answer.NotSent is { } notSent)
        {
            return new CmaCommentCreateResult.NotCreated(notSent);
        }
        if (answer.Uncertain is { } uncertain)
        {
            return new CmaCommentCreateResult.Uncertain(uncertain);
        }
        if (answer.Refusal is { } refusal)
        {
            return new CmaCommentCreateResult.NotCreated(refusal);
        }
        // A success whose body is empty, not JSON or not a valid comment leaves the comment's
        // existence unconfirmed, hence Uncertain rather than NotCreated.
        var created = TryParseComment(answer.Document, comment.EntryId);
        if (created is null)
        {
            return new CmaCommentCreateResult.Uncertain(
                "Contentful answered the create with success, but the answer names no readable comment.");
        }
        return new CmaCommentCreateResult.Created(created);
    }

    /// <summary>
    /// Replaces a comment's body and status under optimistic concurrency. The version must be at
    /// least 1, and a mismatch answered with 409 becomes a Conflict result through WriteResultOf.
    /// </summary>
    public async Task<CmaCommentWriteResult> UpdateEntryCommentAsync(
        string entryId,
        string commentId,
        int version,
        CmaCommentDocument body,
        CmaCommentStatus status,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(commentId);
        ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
        ArgumentNullException.ThrowIfNull(body);
        using var request = CommentRequest(HttpMethod.Put, CommentsPath(entryId) + "/" + Escape(commentId));
        request.Content = new StringContent(
            new JsonObject
            {
                ["body"] = body.ToJson(),
                ["status"] = StatusName(status),
            }.ToJsonString(),
            Encoding.UTF8,
            ContentType);
        // X-Contentful-Version carries the version the caller last saw, which is what lets
        // Contentful answer 409 when the comment has changed since.
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        return WriteResultOf(
            await WriteCommentAsync(request, context, ct).ConfigureAwait(false),
            updated =>
            {
                var parsed = TryParseComment(updated, entryId);
                if (parsed is null)
                {
                    return new CmaCommentWriteResult.Uncertain(
                        "Contentful answered the update with success, but the answer names no readable comment.");
                }
                // Done carries the version from Contentful's answer, not the one sent, so the
                // caller can continue with the new version.
                return new CmaCommentWriteResult.Done(parsed.Version, parsed);
            });
    }

    /// <summary>
    /// Deletes a comment under optimistic concurrency, with the same result mapping as an update.
    /// </summary>
    public async Task<CmaCommentWriteResult> DeleteEntryCommentAsync(
        string entryId,
        string commentId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(commentId);
        ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
        using var request = CommentRequest(HttpMethod.Delete, CommentsPath(entryId) + "/" + Escape(commentId));
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        return WriteResultOf(
            await WriteCommentAsync(request, context, ct).ConfigureAwait(false),
            _ => new CmaCommentWriteResult.Done(version, null));
    }

    /// <summary>
    /// Reads a space member's profile through the comment read path, so it shares that path's
    /// retries and non-throwing failure classification. The path is space-scoped and carries no
    /// environment.
    /// </summary>
    public async Task<CmaSpaceUserRead> GetSpaceUserAsync(
        string userId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        using var request = Request(HttpMethod.Get, "/spaces/" + _spaceId + "/users/" + Escape(userId));
        var answer = await ReadCommentResourceAsync(request, context, ct).ConfigureAwait(false);
        if (answer.Failure is { } failure)
        {
            return new CmaSpaceUserRead.Unknown(failure, answer.Reason);
        }
        var document = answer.Document!;
        return new CmaSpaceUserRead.Found(new CmaSpaceUser(
            StringOf(document["sys"]?["id"]) ?? userId,
            StringOf(document["firstName"]),
            StringOf(document["lastName"]),
            StringOf(document["avatarUrl"])));
    }

    private string CommentsPath(string entryId)
    {
        return _basePath + "/entries/" + Escape(entryId) + "/comments";
    }

    /// <summary>
    /// Every comment request, reads included, goes out with the rich-text body format header.
    /// </summary>
    private HttpRequestMessage CommentRequest(HttpMethod method, string path)
    {
        var request = Request(method, path);
        request.Headers.Add(CommentBodyFormatHeader, CommentBodyFormatRichText);
        return request;
    }

    /// <summary>
    /// Sends a read with rate-limit retries and maps every answer to a ReadAnswer. Unreachable
    /// hosts and timeouts not caused by the caller's token become Transient, while the caller's own
    /// cancellation and exceptions from credential selection propagate. A success must parse as a
    /// JSON object; errors map as follows: 5xx and a final 429 are Transient, 401 is Unauthorized,
    /// 404 is NotFoundOrUnreadable, and anything else is Refused.
    /// </summary>
    private async Task<ReadAnswer> ReadCommentResourceAsync(
        HttpRequestMessage request,
        CmaCallContext? context,
        CancellationToken ct)
    {
        // Stops before any credential is selected when the caller has already cancelled.
        ct.ThrowIfCancellationRequested();
        HttpRequestMessage sent;
        HttpResponseMessage response;
        try
        {
            (sent, response) = await SendWithReadRetriesAsync(request, CmaOperation.CommentRead, context, ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is null)
        {
            return new ReadAnswer(
                null,
                CmaCommentReadFailure.Transient,
                "Contentful could not be reached (" + exception.HttpRequestError + ").");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ReadAnswer(null, CmaCommentReadFailure.Transient, "Contentful did not answer in time.");
        }

        try
        {
            using (response)
            {
                // Health is recorded before the body is read, so a 401 marks the credential broken
                // even when reading the body then fails.
                await ObserveCredentialAsync(sent, response, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        return JsonNode.Parse(text) is JsonObject document
                            ? new ReadAnswer(document, null, null)
                            : new ReadAnswer(null, CmaCommentReadFailure.Transient, "Contentful answered no JSON object.");
                    }
                    catch (JsonException)
                    {
                        return new ReadAnswer(null, CmaCommentReadFailure.Transient, "Contentful answered no JSON object.");
                    }
                }

                // A 429 reaching this switch means the retries ran out or the requested wait
                // exceeded the budget.
                var failure = status switch
                {
                    >= 500 or 429 => CmaCommentReadFailure.Transient,
                    401 => CmaCommentReadFailure.Unauthorized,
                    404 => CmaCommentReadFailure.NotFoundOrUnreadable,
                    _ => CmaCommentReadFailure.Refused,
                };
                return new ReadAnswer(null, failure, ReasonOf(status, text));
            }
        }
        finally
        {
            // After a retry the sent message is a copy made by CopyOfRead, owned here and
            // disposed; the caller's original stays with its own using block.
            if (!ReferenceEquals(sent, request))
            {
                sent.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends a comment write exactly once, without retries, so a write is never repeated. Failures
    /// while connecting become NotSent; lost connections and any cancellation after sending become
    /// Uncertain, since the write may have been applied. A 2xx answer gives a document, possibly
    /// null; 5xx is Uncertain; every other status is a Refusal, with Conflict also set for 409.
    /// </summary>
    private async Task<WriteAnswer> WriteCommentAsync(
        HttpRequestMessage request,
        CmaCallContext? context,
        CancellationToken ct)
    {
        // Authorization happens before the cancellation check, so a review-guest credential is
        // refused here by AuthorizeAsync for this write operation.
        await AuthorizeAsync(request, CmaOperation.CommentWrite, context, ct).ConfigureAwait(false);
        // Cancellation before sending throws rather than producing an Uncertain answer, because
        // nothing has reached Contentful yet.
        ct.ThrowIfCancellationRequested();
        HttpResponseMessage response;
        try
        {
            response = await SendNotedAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException exception) when (FailedBeforeSending(exception))
        {
            return new WriteAnswer(
                null,
                null,
                new CmaCommentRefusal(
                    CmaCommentRefusalKind.NotSent,
                    null,
                    "Contentful could not be reached; nothing was sent (" + exception.HttpRequestError + ")."),
                null,
                false);
        }
        catch (HttpRequestException exception)
        {
            return new WriteAnswer(
                null,
                null,
                null,
                "The connection to Contentful was lost after the request was sent ("
                    + exception.HttpRequestError + "); the write may have been applied.",
                false);
        }
        catch (OperationCanceledException)
        {
            return new WriteAnswer(
                null,
                null,
                null,
                "Contentful did not answer before the request was abandoned; the write may have been applied.",
                false);
        }

        using (response)
        {
            await ObserveCredentialAsync(request, response, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            string text;
            try
            {
                text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (exception is HttpRequestException or IOException or OperationCanceledException)
            {
                // If the body was lost on a success or server error, the outcome is unknown; on a
                // 4xx the status alone still proves a refusal, so RefusalOf classifies it without
                // text.
                return response.IsSuccessStatusCode || status >= 500
                    ? new WriteAnswer(
                        null,
                        null,
                        null,
                        "Contentful's answer was lost while it was read; the write may have been applied.",
                        false)
                    : new WriteAnswer(null, RefusalOf(status, null), null, null, false);
            }

            if (response.IsSuccessStatusCode)
            {
                JsonObject? document = null;
                // An empty or unparsable success body still counts as a successful write; callers
                // decide what a null document means.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        document = JsonNode.Parse(text) as JsonObject;
                    }
                    catch (JsonException)
                    {
                        document = null;
                    }
                }
                return new WriteAnswer(document, null, null, null, false);
            }
            if (status >= 500)
            {
                return new WriteAnswer(
                    null,
                    null,
                    null,
                    $"Contentful answered {status}; the write may have been applied.",
                    false);
            }
            // A 409 carries both a Refusal and the Conflict flag, which lets update and delete
            // report Conflict while create reports NotCreated.
            return new WriteAnswer(null, RefusalOf(status, text), null, null, status == 409);
        }
    }

    /// <summary>
    /// Turns a WriteAnswer into a CmaCommentWriteResult, calling done only for a successful answer.
    /// Conflict must be checked before Refusal, because a 409 answer carries both and would
    /// otherwise surface as a plain refusal.
    /// </summary>
    private static CmaCommentWriteResult WriteResultOf(
        WriteAnswer answer,
        Func<JsonObject?, CmaCommentWriteResult> done)
    {
        if (answer.NotSent is { } notSent)
        {
            return new CmaCommentWriteResult.Refused(notSent);
        }
        if (answer.Uncertain is { } uncertain)
        {
            return new CmaCommentWriteResult.Uncertain(uncertain);
        }
        if (answer.Conflict)
        {
            return new CmaCommentWriteResult.Conflict();
        }
        if (answer.Refusal is { } refusal)
        {
            return new CmaCommentWriteResult.Refused(refusal);
        }
        return done(answer.Document);
    }

    /// <summary>
    /// True only for exceptions without a status code whose error kind is name resolution,
    /// connection, or TLS setup, all failures while the connection is being established;
    /// WriteCommentAsync treats these writes as not sent.
    /// </summary>
    internal static bool FailedBeforeSending(HttpRequestException exception)
    {
        return exception.StatusCode is null
            && exception.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError;
    }

    /// <summary>
    /// Records credential health from one answer: 401 marks the credential broken, any 2xx marks it
    /// validated, and other statuses leave its health unchanged. The request must carry the
    /// reference set by AuthorizeAsync.
    /// </summary>
    private async Task ObserveCredentialAsync(
        HttpRequestMessage request,
        HttpResponseMessage response,
        CancellationToken ct)
    {
        if (!request.Options.TryGetValue(CredentialReferenceKey, out var credential))
        {
            throw new InvalidOperationException("CMA request has no credential reference.");
        }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await MarkBrokenAsync(credential, ct).ConfigureAwait(false);
        }
        else if (response.IsSuccessStatusCode)
        {
            await MarkValidatedAsync(credential, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Classifies a refused write by status and by case-insensitive phrases in Contentful's message
    /// and details; the first matching arm wins. A 422 whose details say "maximum of 280
    /// characters" becomes TextTooLong, while one saying "maximum" and "comments" becomes
    /// EntryCommentLimit. A null body, as when it could not be read, leaves only the status to
    /// decide, so a 400 then becomes Invalid.
    /// </summary>
    internal static CmaCommentRefusal RefusalOf(int status, string? answer)
    {
        var (id, details) = WordsOf(answer);
        // The error id and the readable text are joined with a space, skipping blanks, so a body
        // with neither yields an empty string and a message ending at the status.
        var words = string.Join(' ', new[] { id, details }.Where(part => !string.IsNullOrWhiteSpace(part)));
        var kind = status switch
        {
            401 => CmaCommentRefusalKind.Unauthorized,
            403 => Says(details, "enhancedComments")
                ? CmaCommentRefusalKind.FieldCommentsUnavailable
                : CmaCommentRefusalKind.Forbidden,
            404 => CmaCommentRefusalKind.NotFoundOrUnreadable,
            429 => CmaCommentRefusalKind.RateLimited,
            400 when Says(details, "already has a parent") => CmaCommentRefusalKind.ReplyDepth,
            400 or 422 when Says(details, "child comments") => CmaCommentRefusalKind.HasReplies,
            400 or 422 when Says(details, "maximum") && (Says(details, "characters") || Says(details, "chars"))
                => CmaCommentRefusalKind.TextTooLong,
            400 or 422 when Says(details, "maximum") && Says(details, "nodes") => CmaCommentRefusalKind.TooManyNodes,
            400 or 422 when Says(details, "maximum") && Says(details, "comments")
                => CmaCommentRefusalKind.EntryCommentLimit,
            _ => CmaCommentRefusalKind.Invalid,
        };
        // Contentful's words are cut to 300 characters plus an ellipsis so a large error body
        // cannot swell the message.
        var message = $"Contentful answered {status}" + (words.Length == 0 ? "." : ": " + Truncated(words, 300));
        return new CmaCommentRefusal(kind, status, message);
    }

    /// <summary>
    /// Builds the same status-and-words message as RefusalOf for read failures, without assigning a
    /// refusal kind.
    /// </summary>
    private static string ReasonOf(int status, string? answer)
    {
        var (id, details) = WordsOf(answer);
        var words = string.Join(' ', new[] { id, details }.Where(part => !string.IsNullOrWhiteSpace(part)));
        return $"Contentful answered {status}" + (words.Length == 0 ? "." : ": " + Truncated(words, 300));
    }

    /// <summary>
    /// Pulls the error id from sys.id and joins message and details with a dash. Details may be a
    /// plain string value or an object whose reasons member is a string; any other shape
    /// contributes nothing. A blank, non-JSON or non-object body yields two nulls.
    /// </summary>
    private static (string? Id, string? Details) WordsOf(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer))
        {
            return (null, null);
        }
        try
        {
            if (JsonNode.Parse(answer) is not JsonObject document)
            {
                return (null, null);
            }
            var message = StringOf(document["message"]);
            var details = document["details"] switch
            {
                JsonValue value => StringOf(value),
                JsonObject detail => StringOf(detail["reasons"]),
                _ => null,
            };
            var words = string.Join(" — ", new[] { message, details }.Where(part => !string.IsNullOrWhiteSpace(part)));
            return (StringOf(document["sys"]?["id"]), words.Length == 0 ? null : words);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Null-safe, case-insensitive substring test used by the refusal classification.
    /// </summary>
    private static bool Says(string? words, string phrase)
    {
        return words is not null && words.Contains(phrase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: a 350-character value with length 300 becomes its first 300 characters followed by
    /// a single ellipsis character, 301 characters in all.
    /// </summary>
    private static string Truncated(string value, int length)
    {
        if (value.Length > length)
        {
            return value.Substring(0, length) + "…";
        }
        return value;
    }

    /// <summary>
    /// Returns a string only for a JSON string value with visible text; numbers, objects, missing
    /// nodes and blank strings all give null, so callers treat blank as absent.
    /// </summary>
    private static string? StringOf(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        return text;
    }

    /// <summary>
    /// Returns null instead of throwing when the document is absent or is not a readable comment;
    /// used where a success answer should confirm the written comment.
    /// </summary>
    private static CmaComment? TryParseComment(JsonObject? json, string entryId)
    {
        if (json is null)
        {
            return null;
        }
        try
        {
            return ParseComment(json, entryId);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a CmaComment, throwing FormatException when sys, sys.id, a known status, a positive
    /// sys.version, the creator or a readable createdAt is missing. The entry id comes from
    /// sys.parentEntity when present, otherwise from the caller. Parent comment, field reference,
    /// updater and update time are optional; resolver and resolve time are read only for resolved
    /// comments, so an active comment never carries them.
    /// </summary>
    internal static CmaComment ParseComment(JsonObject json, string entryId)
    {
        ArgumentNullException.ThrowIfNull(json);
        var sys = json["sys"] as JsonObject ?? throw new FormatException("The comment has no sys object.");
        var id = StringOf(sys["id"]) ?? throw new FormatException("The comment has no sys.id.");
        var statusName = StringOf(json["status"]);
        var status = statusName switch
        {
            "active" => CmaCommentStatus.Active,
            "resolved" => CmaCommentStatus.Resolved,
            _ => throw new FormatException("The comment has an unknown status '" + statusName + "'."),
        };
        if (sys["version"] is not JsonValue versionValue || !versionValue.TryGetValue<int>(out var version) || version <= 0)
        {
            throw new FormatException("The comment has no sys.version.");
        }
        var createdBy = StringOf(sys["createdBy"]?["sys"]?["id"])
            ?? throw new FormatException("The comment names no creator.");
        var createdAt = DateOf(sys["createdAt"]) ?? throw new FormatException("The comment has no sys.createdAt.");
        var parentEntity = sys["parentEntity"]?["sys"];
        var resolved = status == CmaCommentStatus.Resolved;
        return new CmaComment(
            id,
            StringOf(parentEntity?["id"]) ?? entryId,
            StringOf(sys["parent"]?["sys"]?["id"]),
            CmaCommentFieldReference.TryParse(StringOf(parentEntity?["ref"])),
            CmaCommentDocument.Parse(json["body"]),
            status,
            version,
            createdBy,
            createdAt,
            StringOf(sys["updatedBy"]?["sys"]?["id"]),
            DateOf(sys["updatedAt"]),
            resolved ? StringOf(sys["resolvedBy"]?["sys"]?["id"]) : null,
            resolved ? DateOf(sys["resolvedAt"]) : null);
    }

    /// <summary>
    /// Inverse of the status mapping in ParseComment; values outside the two known statuses throw
    /// instead of sending an unknown status.
    /// </summary>
    internal static string StatusName(CmaCommentStatus status)
    {
        return status switch
        {
            CmaCommentStatus.Active => "active",
            CmaCommentStatus.Resolved => "resolved",
            _ => throw new ArgumentOutOfRangeException(nameof(status)),
        };
    }

    /// <summary>
    /// Blank or missing values give null because StringOf returns null and TryParse fails on it;
    /// text without an offset is taken as UTC and the result is shifted to UTC.
    /// </summary>
    private static DateTimeOffset? DateOf(JsonNode? node)
    {
        if (!DateTimeOffset.TryParse(
                StringOf(node),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Reads one entry through SendAsync, so rate-limited reads are retried and error statuses
    /// throw typed exceptions, including a plain HttpRequestException for 404.
    /// </summary>
    public async Task<CmaEntry> GetEntryAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/entries/" + Escape(entryId));
        using var response = await SendAsync(request, CmaOperation.EntryRead, context, ct);
        return await ParseEntry(response, ct);
    }

    public async Task<CmaEntry> PutEntryAsync(
        string entryId,
        int version,
        JsonObject fields,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        // Fields are deep-cloned because a JsonNode can have only one parent; attaching the
        // caller's object directly would throw if it already had one, and would detach it if it
        // did not.
        var payload = new JsonObject { ["fields"] = fields.DeepClone() };
        using var request = Request(HttpMethod.Put, _basePath + "/entries/" + Escape(entryId));
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        request.Headers.Add("X-Contentful-Version", version.ToString());
        using var response = await SendAsync(request, CmaOperation.EntryWrite, context, ct);
        return await ParseEntry(response, ct);
    }

    /// <summary>
    /// Applies JSON Patch operations under optimistic concurrency and returns the entry as
    /// Contentful answers it.
    /// </summary>
    public async Task<CmaEntry> PatchEntryAsync(
        string entryId,
        int version,
        JsonArray operations,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentNullException.ThrowIfNull(operations);
        using var request = Request(HttpMethod.Patch, _basePath + "/entries/" + Escape(entryId));
        request.Content = new StringContent(operations.ToJsonString(), Encoding.UTF8);
        // StringContent sets a text/plain type by default, so the JSON Patch media type has to be
        // set afterwards.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json-patch+json");
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        using var response = await SendAsync(request, CmaOperation.EntryWrite, context, ct);
        return await ParseEntry(response, ct);
    }

    /// <summary>
    /// Creates an entry under a chosen id. The content type header and the absence of a version
    /// header are what distinguish this PUT from an update.
    /// </summary>
    public async Task<CmaEntry> CreateEntryAsync(
        string entryId,
        string contentTypeId,
        JsonObject fields,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        var payload = new JsonObject { ["fields"] = fields.DeepClone() };
        using var request = Request(HttpMethod.Put, _basePath + "/entries/" + Escape(entryId));
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        request.Headers.Add("X-Contentful-Content-Type", contentTypeId);
        using var response = await SendAsync(request, CmaOperation.EntryWrite, context, ct);
        return await ParseEntry(response, ct);
    }

    /// <summary>
    /// Removes an entry without knowing its version: it first unpublishes, treating 404 as nothing
    /// to unpublish, then deletes. Both requests bypass the read retries, which apply only to GETs.
    /// </summary>
    public async Task DeleteEntryAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using (var unpublish = Request(HttpMethod.Delete, _basePath + "/entries/" + Escape(entryId) + "/published"))
        using (var unpublishResponse = await SendWithoutValidationAsync(unpublish, CmaOperation.EntryDelete, context, ct))
        {
            // A 404 is skipped so a draft or already-unpublished entry still proceeds to the
            // delete; any other error is thrown from ThrowOnError before the delete is attempted.
            if (unpublishResponse.StatusCode != HttpStatusCode.NotFound)
            {
                if (!unpublish.Options.TryGetValue(CredentialReferenceKey, out var credential))
                {
                    throw new InvalidOperationException("CMA request has no credential reference.");
                }
                await ThrowOnError(unpublishResponse, credential, ct);
            }
        }

        using var request = Request(HttpMethod.Delete, _basePath + "/entries/" + Escape(entryId));
        using (await SendAsync(request, CmaOperation.EntryDelete, context, ct))
        {
        }
    }

    /// <summary>
    /// Streams raw bytes to the upload API and returns the new upload's id. The caller keeps owning
    /// the stream, which must hold at least the declared length; its position is wherever the
    /// caller left it.
    /// </summary>
    public async Task<string> UploadBinaryAsync(
        Stream stream,
        long length,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead)
        {
            throw new ArgumentException("The upload stream must be readable.", nameof(stream));
        }
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }
        // Uploads are space-scoped and go to the separate upload base, not the management base.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_uploadBaseUri, "/spaces/" + _spaceId + "/uploads"))
        {
            Content = new LeaveOpenStreamContent(stream, length),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await SendAsync(request, CmaOperation.AssetUpload, context, ct);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject()["sys"]?["id"]?.GetValue<string>()
            ?? throw new HttpRequestException("Upload API response has no sys.id.");
    }

    /// <summary>
    /// Creates a draft asset whose file for one locale links to an earlier upload, and returns the
    /// version from the answer for the follow-up processing call.
    /// </summary>
    public async Task<int> CreateAssetAsync(
        string assetId,
        string title,
        string fileName,
        string contentType,
        string uploadId,
        string locale,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        var payload = AssetPayload(title, fileName, contentType, uploadId, locale);
        using var request = Request(HttpMethod.Put, _basePath + "/assets/" + Escape(assetId));
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        using var response = await SendAsync(request, CmaOperation.AssetUpload, context, ct);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject()["sys"]?["version"]?.GetValue<int>()
            ?? throw new HttpRequestException("CMA asset response has no sys.version.");
    }

    /// <summary>
    /// Asks Contentful to process one locale's file; the version must match the asset's current
    /// version.
    /// </summary>
    public async Task ProcessAssetAsync(
        string assetId,
        string locale,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Put, $"{_basePath}/assets/{Escape(assetId)}/files/{Escape(locale)}/process");
        request.Headers.Add("X-Contentful-Version", version.ToString());
        using (await SendAsync(request, CmaOperation.AssetUpload, context, ct))
        {
        }
    }

    /// <summary>
    /// Returns the locale's file URL, or null when the answer has none for that locale. A missing
    /// asset throws through SendAsync.
    /// </summary>
    public async Task<string?> TryGetAssetUrlAsync(
        string assetId,
        string locale,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/assets/" + Escape(assetId));
        using var response = await SendAsync(request, CmaOperation.AssetRead, context, ct);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject()
            ["fields"]?["file"]?[locale]?["url"]?.GetValue<string>();
    }

    /// <summary>
    /// Same read as TryGetAssetUrlAsync, but also returns sys.version so a caller can publish the
    /// version it just saw.
    /// </summary>
    public async Task<(string? Url, int? Version)> TryGetProcessedAssetAsync(
        string assetId,
        string locale,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/assets/" + Escape(assetId));
        using var response = await SendAsync(request, CmaOperation.AssetRead, context, ct);
        var asset = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject();
        return (asset["fields"]?["file"]?[locale]?["url"]?.GetValue<string>(), ParseSys(asset).Version);
    }

    /// <summary>
    /// Deletes an asset at a known version. A 404 counts as already deleted and still marks the
    /// credential validated, since the credential was accepted.
    /// </summary>
    public async Task DeleteDraftAssetAsync(
        string assetId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Delete, _basePath + "/assets/" + Escape(assetId));
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        using var response = await SendWithoutValidationAsync(request, CmaOperation.AssetDelete, context, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return;
        }
        await ValidateAsync(request, response, ct);
    }

    /// <summary>
    /// Returns the asset's current version, or null when Contentful answers 404. Other errors
    /// throw, and no read retries are made.
    /// </summary>
    public async Task<int?> TryGetAssetVersionAsync(
        string assetId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/assets/" + Escape(assetId));
        using var response = await SendWithoutValidationAsync(request, CmaOperation.AssetRead, context, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!request.Options.TryGetValue(CredentialReferenceKey, out var credential))
        {
            throw new InvalidOperationException("CMA request has no credential reference.");
        }
        await ThrowOnError(response, credential, ct);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject()["sys"]?["version"]?.GetValue<int>();
    }

    /// <summary>
    /// Publishes the given version. With 404 not tolerated, the result is either the published
    /// entry or an exception, never null.
    /// </summary>
    public Task<CmaEntry?> PublishEntryAsync(
        string entryId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateEntryAsync(entryId, "published", HttpMethod.Put, CmaOperation.EntryPublish, version, false, ct, context);
    }

    /// <summary>
    /// Unpublishes without a version header; an entry that is missing or not published answers 404,
    /// which is returned as null.
    /// </summary>
    public Task<CmaEntry?> UnpublishEntryAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateEntryAsync(entryId, "published", HttpMethod.Delete, CmaOperation.EntryPublish, null, true, ct, context);
    }

    public Task<CmaEntry?> ArchiveEntryAsync(
        string entryId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateEntryAsync(entryId, "archived", HttpMethod.Put, CmaOperation.EntryArchive, version, false, ct, context);
    }

    public Task<CmaEntry?> UnarchiveEntryAsync(
        string entryId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateEntryAsync(entryId, "archived", HttpMethod.Delete, CmaOperation.EntryArchive, version, false, ct, context);
    }

    public Task<CmaAsset?> PublishAssetAsync(
        string assetId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateAssetAsync(assetId, "published", HttpMethod.Put, CmaOperation.AssetPublish, version, false, ct, context);
    }

    public Task<CmaAsset?> UnpublishAssetAsync(
        string assetId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateAssetAsync(assetId, "published", HttpMethod.Delete, CmaOperation.AssetPublish, version, false, ct, context);
    }

    public Task<CmaAsset?> ArchiveAssetAsync(
        string assetId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateAssetAsync(assetId, "archived", HttpMethod.Put, CmaOperation.AssetArchive, version, false, ct, context);
    }

    public Task<CmaAsset?> UnarchiveAssetAsync(
        string assetId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return MutateAssetAsync(assetId, "archived", HttpMethod.Delete, CmaOperation.AssetArchive, version, false, ct, context);
    }

    /// <summary>
    /// Deletes an asset whatever its state. Unpublishing first, with 404 tolerated, yields the new
    /// version; when there is nothing to unpublish the version is read instead. A published asset
    /// at version 5 unpublishes to version 6, and the delete is sent with 6. A null version means
    /// the asset is gone, and the method returns without error.
    /// </summary>
    public async Task DeleteAssetAsync(
        string assetId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        var version = (await MutateAssetAsync(
            assetId, "published", HttpMethod.Delete, CmaOperation.AssetDelete, null, true, ct, context))?.Version;
        version ??= await TryGetAssetVersionAsync(assetId, ct, context);
        if (version is not { } current)
        {
            return;
        }

        using var request = Request(HttpMethod.Delete, _basePath + "/assets/" + Escape(assetId));
        request.Headers.Add("X-Contentful-Version", current.ToString(CultureInfo.InvariantCulture));
        using var response = await SendWithoutValidationAsync(request, CmaOperation.AssetDelete, context, ct);
        // A 404 here means the asset vanished between the two calls, which counts as deleted.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return;
        }
        await ValidateAsync(request, response, ct);
    }

    /// <summary>
    /// Points one locale's file at a new upload without disturbing other locales or fields. It
    /// reads the current fields, keeps an existing title for the locale or adds the given one,
    /// replaces that locale's file with the upload link, and PUTs the result under the caller's
    /// version, returning the new version.
    /// </summary>
    public async Task<int> UpdateAssetFileAsync(
        string assetId,
        string title,
        string fileName,
        string contentType,
        string uploadId,
        string locale,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        // The fields are cloned so that edits never touch the CmaAsset returned by the read.
        var fields = (JsonObject)(await GetAssetAsync(assetId, ct, context).ConfigureAwait(false)).Fields.DeepClone();
        var replacement = (JsonObject)AssetPayload(title, fileName, contentType, uploadId, locale)["fields"]!;
        if (fields["title"] is not JsonObject titles)
        {
            titles = new JsonObject();
            fields["title"] = titles;
        }
        // An existing title for the locale is kept; the supplied title is used only when that
        // locale has none.
        if (titles[locale] is null)
        {
            titles[locale] = replacement["title"]![locale]!.DeepClone();
        }
        if (fields["file"] is not JsonObject files)
        {
            files = new JsonObject();
            fields["file"] = files;
        }
        // The file entry for the locale is always replaced, even when one exists, since pointing
        // it at the new upload is the purpose of the call.
        files[locale] = replacement["file"]![locale]!.DeepClone();
        var payload = new JsonObject { ["fields"] = fields };

        using var request = Request(HttpMethod.Put, _basePath + "/assets/" + Escape(assetId));
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        // The caller's version is sent, not the one just read, so a change made since the caller
        // last looked still answers 409.
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        using var response = await SendAsync(request, CmaOperation.AssetUpload, context, ct);
        return ParseSys(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject()).Version;
    }

    public async Task<CmaAsset> GetAssetAsync(
        string assetId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/assets/" + Escape(assetId));
        using var response = await SendAsync(request, CmaOperation.AssetRead, context, ct);
        return ParseAsset(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    public async Task<CmaAsset> PutAssetAsync(
        string assetId,
        int version,
        JsonObject fields,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        var payload = new JsonObject { ["fields"] = fields.DeepClone() };
        using var request = Request(HttpMethod.Put, _basePath + "/assets/" + Escape(assetId));
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        using var response = await SendAsync(request, CmaOperation.AssetWrite, context, ct);
        return ParseAsset(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    /// <summary>
    /// Requires a positive sys.version and a fields object, throwing HttpRequestException
    /// otherwise; the fields are cloned so the result holds no references into the parsed answer.
    /// </summary>
    private static CmaAsset ParseAsset(JsonObject json)
    {
        var sys = ParseSys(json);
        if (sys.Version <= 0)
        {
            throw new HttpRequestException("CMA response has an invalid sys.version.");
        }
        var fields = json["fields"] as JsonObject
            ?? throw new HttpRequestException("CMA response has no complete fields object.");
        return new CmaAsset(sys.Version, (JsonObject)fields.DeepClone())
        {
            SysState = sys,
            UpdatedAt = ParseDate(json["sys"]?["updatedAt"]?.GetValue<string>()),
            TagIds = TagIdsOf(json),
        };
    }

    /// <summary>
    /// Returns only the asset's sys state, or null when Contentful answers 404.
    /// </summary>
    public async Task<CmaSysState?> GetAssetStateAsync(
        string assetId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/assets/" + Escape(assetId));
        using var response = await SendWithoutValidationAsync(request, CmaOperation.AssetRead, context, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return null;
        }
        await ValidateAsync(request, response, ct);
        return ParseSys(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    /// <summary>
    /// Shared by the entry publish and archive endpoints, which differ only in suffix, method,
    /// operation and whether a version is sent. These calls bypass the read retries; with
    /// tolerateNotFound a 404 returns null after marking the credential validated, otherwise it
    /// throws through ValidateAsync.
    /// </summary>
    private async Task<CmaEntry?> MutateEntryAsync(
        string id,
        string suffix,
        HttpMethod method,
        CmaOperation operation,
        int? version,
        bool tolerateNotFound,
        CancellationToken ct,
        CmaCallContext? context)
    {
        using var request = Request(method, $"{_basePath}/entries/{Escape(id)}/{suffix}");
        if (version is { } expected)
        {
            request.Headers.Add("X-Contentful-Version", expected.ToString(CultureInfo.InvariantCulture));
        }
        using var response = await SendWithoutValidationAsync(request, operation, context, ct);
        if (tolerateNotFound && response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return null;
        }
        await ValidateAsync(request, response, ct);
        return await ParseEntry(response, ct);
    }

    /// <summary>
    /// Asset counterpart of MutateEntryAsync. Unlike ParseAsset, a missing fields object becomes an
    /// empty one here instead of throwing.
    /// </summary>
    private async Task<CmaAsset?> MutateAssetAsync(
        string id,
        string suffix,
        HttpMethod method,
        CmaOperation operation,
        int? version,
        bool tolerateNotFound,
        CancellationToken ct,
        CmaCallContext? context)
    {
        using var request = Request(method, $"{_basePath}/assets/{Escape(id)}/{suffix}");
        if (version is { } expected)
        {
            request.Headers.Add("X-Contentful-Version", expected.ToString(CultureInfo.InvariantCulture));
        }
        using var response = await SendWithoutValidationAsync(request, operation, context, ct);
        if (tolerateNotFound && response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return null;
        }
        await ValidateAsync(request, response, ct);
        var asset = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject();
        var fields = asset["fields"] as JsonObject ?? new JsonObject();
        var sys = ParseSys(asset);
        return new CmaAsset(sys.Version, (JsonObject)fields.DeepClone()) { SysState = sys };
    }

    /// <summary>
    /// Builds the fields for a single-locale asset whose title is the given text and whose file
    /// links to the upload by id; other locales are not touched.
    /// </summary>
    private static JsonObject AssetPayload(
        string title,
        string fileName,
        string contentType,
        string uploadId,
        string locale)
    {
        return new JsonObject
        {
            ["fields"] = new JsonObject
            {
                ["title"] = new JsonObject { [locale] = title },
                ["file"] = new JsonObject
                {
                    [locale] = new JsonObject
                    {
                        ["fileName"] = fileName,
                        ["contentType"] = contentType,
                        ["uploadFrom"] = new JsonObject
                        {
                            ["sys"] = new JsonObject
                            {
                                ["type"] = "Link",
                                ["linkType"] = "Upload",
                                ["id"] = uploadId,
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Reads the version, which is required, the optional published version, publication time and
    /// archived version; whether publication is unknown is decided by CmaSysState from the raw sys
    /// object.
    /// </summary>
    private static CmaSysState ParseSys(JsonObject resource)
    {
        var sys = resource["sys"] as JsonObject ?? throw new HttpRequestException("CMA response has no sys object.");
        return new CmaSysState(
            (sys["version"] ?? throw new HttpRequestException("CMA response has no sys.version.")).GetValue<int>(),
            sys["publishedVersion"]?.GetValue<int?>(),
            ParseDate(sys["publishedAt"]?.GetValue<string>()),
            sys["archivedVersion"]?.GetValue<int?>())
        {
            PublicationUnknown = CmaSysState.MarksPublicationUnknown(sys),
        };
    }

    /// <summary>
    /// Same parsing as DateOf, but for a string already extracted: null or unreadable text gives
    /// null, and text without an offset is read as UTC.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
    {
        if (!DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }
        return parsed;
    }

    /// <summary>
    /// Throws a typed exception for any error answer and marks the credential validated only on
    /// success. A 401 marks the credential broken before rethrowing; 403, 409 and other errors
    /// leave its health unchanged.
    /// </summary>
    private async Task ValidateAsync(HttpRequestMessage request, HttpResponseMessage response, CancellationToken ct)
    {
        if (!request.Options.TryGetValue(CredentialReferenceKey, out var credentialRef))
        {
            throw new InvalidOperationException("CMA request has no credential reference.");
        }
        try
        {
            await ThrowOnError(response, credentialRef, ct);
            await MarkValidatedAsync(credentialRef, ct).ConfigureAwait(false);
        }
        catch (CmaUnauthorizedException exception)
        {
            await MarkBrokenAsync(exception.Credential, ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Paths are resolved against the management base; callers escape ids before concatenating
    /// them.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        return new HttpRequestMessage(method, new Uri(_baseUri, path));
    }

    /// <summary>
    /// Sends with read retries, then validates. The request variable is replaced by the message
    /// actually sent, so ValidateAsync reads the credential of the last attempt. If validation
    /// throws, the response is disposed here because the caller never receives it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CmaOperation operation,
        CmaCallContext? context,
        CancellationToken ct)
    {
        (request, var response) = await SendWithReadRetriesAsync(request, operation, context, ct);
        try
        {
            await ValidateAsync(request, response, ct).ConfigureAwait(false);
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Retries only bodiless GETs answered with 429, for at most MaximumReadAttempts sends in all.
    /// Each retry waits the reset time Contentful names and resends a fresh copy; a reset of 2
    /// seconds waits 2 seconds, while 30 seconds exceeds the budget and the 429 is returned as is.
    /// Other methods and statuses return after the first send.
    /// </summary>
    private async Task<(HttpRequestMessage Request, HttpResponseMessage Response)> SendWithReadRetriesAsync(
        HttpRequestMessage request,
        CmaOperation operation,
        CmaCallContext? context,
        CancellationToken ct)
    {
        var response = await SendWithoutValidationAsync(request, operation, context, ct);
        for (var attempt = 1;
            request.Method == HttpMethod.Get
                && request.Content is null
                && response.StatusCode == HttpStatusCode.TooManyRequests
                && attempt < MaximumReadAttempts;
            attempt++)
        {
            var wait = RateLimitReset(response);
            if (wait > ReadRetryWaitBudget)
            {
                break;
            }
            // The rate-limited response is disposed before waiting because it is replaced by the
            // next answer.
            response.Dispose();
            await _delay(wait, ct).ConfigureAwait(false);
            // A sent HttpRequestMessage cannot be sent again, so each retry needs a new message.
            // The copy carries neither Authorization nor options, and SendWithoutValidationAsync
            // authorizes it afresh, which also restores the credential reference and fresh-read
            // mark.
            request = CopyOfRead(request);
            response = await SendWithoutValidationAsync(request, operation, context, ct);
        }
        return (request, response);
    }

    /// <summary>
    /// Puts the pacing handler in front of the default handlers, so every request from an owned
    /// client is paced before being sent.
    /// </summary>
    private static DelegatingHandler Paced(int requestsPerSecond)
    {
        var handler = ContentfulCmaPacingHandler.Create(requestsPerSecond);
        handler.InnerHandler = MountHttpHandlers.Default();
        return handler;
    }

    /// <summary>
    /// Reads the reset seconds from Contentful's rate-limit header, defaulting to 1 second when the
    /// header is missing or unparsable, with a 0.1-second floor; a reset of 0 or a negative value
    /// therefore waits 0.1 seconds.
    /// </summary>
    private static TimeSpan RateLimitReset(HttpResponseMessage response)
    {
        var seconds = response.Headers.TryGetValues("X-Contentful-RateLimit-Reset", out var values)
            && double.TryParse(values.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 1d;
        return TimeSpan.FromSeconds(Math.Max(0.1, seconds));
    }

    /// <summary>
    /// Copies method, URI, HTTP version and headers other than Authorization; content and options
    /// are not copied, which suits the bodiless reads this is used for.
    /// </summary>
    private static HttpRequestMessage CopyOfRead(HttpRequestMessage read)
    {
        var copy = new HttpRequestMessage(read.Method, read.RequestUri) { Version = read.Version };
        foreach (var header in read.Headers)
        {
            if (!string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        return copy;
    }

    /// <summary>
    /// Reports a credential as broken after a 401. Nothing happens without a health sink or a
    /// credential id, and any failure of the sink is swallowed so health reporting never changes
    /// the outcome of the call.
    /// </summary>
    private async Task MarkBrokenAsync(CredentialRef credential, CancellationToken ct)
    {
        if (_tokenHealth is null || credential.CredentialId is not { } credentialId)
        {
            return;
        }
        try
        {
            await _tokenHealth.MarkBrokenAsync(credentialId, "Contentful returned 401 Unauthorized.", ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counterpart of MarkBrokenAsync for accepted credentials, with the same guards and swallowed
    /// failures.
    /// </summary>
    private async Task MarkValidatedAsync(CredentialRef credential, CancellationToken ct)
    {
        if (_tokenHealth is null || credential.CredentialId is not { } credentialId)
        {
            return;
        }
        try
        {
            await _tokenHealth.MarkValidatedAsync(credentialId, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Used where a 404 is an expected answer; the credential was accepted, so it is still marked
    /// validated.
    /// </summary>
    private Task MarkRequestValidatedAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (!request.Options.TryGetValue(CredentialReferenceKey, out var credential))
        {
            throw new InvalidOperationException("CMA request has no credential reference.");
        }
        return MarkValidatedAsync(credential, ct);
    }

    /// <summary>
    /// Authorizes the request, then sends it once without checking the status. Review-guest
    /// credentials that carry guest access are sent through that access; every other request goes
    /// through SendNotedAsync. Both paths run inside ContentfulCmaReadScope.SendAsync, which is
    /// handed the request and a send delegate.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithoutValidationAsync(
        HttpRequestMessage request,
        CmaOperation operation,
        CmaCallContext? context,
        CancellationToken ct)
    {
        var credential = await AuthorizeAsync(request, operation, context, ct);
        if (context is { FreshRead: true })
        {
            // The fresh-read mark is applied after authorization and before sending, so a retry
            // copy gets it again on its own pass through here.
            ContentfulCmaReadScope.MarkFresh(request);
        }
        var guest = credential.ReviewGuest;
        if (guest is not null && credential.GuestAccess is { } guestAccess)
        {
            return await ContentfulCmaReadScope.SendAsync(request, sent => guestAccess.SendAsync(sent, guest, ct));
        }
        return await ContentfulCmaReadScope.SendAsync(request, sent => SendNotedAsync(sent, ct));
    }

    /// <summary>
    /// The final send to Contentful. A request whose bearer parameter is the review-guest marker is
    /// refused before anything leaves the process. With a ledger, the bearer parameter, path,
    /// space, environment, send time and status are noted after the answer arrives, so a send that
    /// throws leaves no note.
    /// </summary>
    private async Task<HttpResponseMessage> SendNotedAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (string.Equals(request.Headers.Authorization?.Parameter, "ixrovik-review-guest", StringComparison.Ordinal))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.NotPermitted,
                "A review guest's credential is never sent to the Contentful Management API.");
        }
        if (_answers is null)
        {
            return await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        // The time is taken before sending, so the note records when the request went out rather
        // than when the answer came back.
        var sentAt = _answers.Now;
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        _answers.Note(
            request.Headers.Authorization?.Parameter,
            request.RequestUri?.AbsolutePath,
            _rawSpaceId,
            _environmentId,
            sentAt,
            (int)response.StatusCode);
        return response;
    }

    /// <summary>
    /// Chooses the credential for one request: a pinned credential in the context wins over the
    /// selector, and a missing subject becomes ActingSubject.Unknown. Person-only and mount-only
    /// demands from the context are checked next, and a review guest may only perform entry and
    /// asset reads. It then sets the bearer header and stores the credential reference that every
    /// health call later requires.
    /// </summary>
    private async Task<CmaCredential> AuthorizeAsync(
        HttpRequestMessage request,
        CmaOperation operation,
        CmaCallContext? context,
        CancellationToken ct)
    {
        var subject = context?.Subject ?? ActingSubject.Unknown;
        var credential = context?.PinnedCredential ?? await _tokenSelector.SelectAsync(subject, operation, ct);
        if (context?.PersonCredentialOnly == true)
        {
            CmaPersonCredential.Require(subject, credential);
        }
        if (context?.MountCredentialOnly == true)
        {
            CmaMountCredential.Require(operation, credential);
        }
        if (credential.ReviewGuest is not null
            && operation is not (CmaOperation.EntryRead or CmaOperation.AssetRead))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.NotPermitted,
                "A review guest only reads; this Contentful call is not a read.");
        }
        // Setting the header replaces any earlier Authorization, so a reused or copied request
        // carries only the credential chosen now.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Token);
        request.Options.Set(CredentialReferenceKey, credential.Reference);
        return credential;
    }

    /// <summary>
    /// Maps error answers to exceptions: 401 and 403 carry the credential, 409 becomes a version
    /// conflict, and 429 carries the reset wait. A 422 that CmaValidationFailedException can read
    /// becomes that exception; everything else, 404 included, becomes an HttpRequestException
    /// holding the status code and the first 500 characters of the body.
    /// </summary>
    private static async Task ThrowOnError(HttpResponseMessage response, CredentialRef credential, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new CmaUnauthorizedException(credential);
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new CmaForbiddenException(credential);
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new CmaVersionConflictException();
        }
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new CmaRateLimitException(RateLimitReset(response));
        }
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity
            && CmaValidationFailedException.TryParse(
                body,
                $"CMA {(int)response.StatusCode} {response.StatusCode}: {Truncate(body)}") is { } validation)
        {
            throw validation;
        }
        throw new HttpRequestException(
            $"CMA {(int)response.StatusCode} {response.StatusCode}: {Truncate(body)}",
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Reads the answer body and parses it as an entry; a body that is not a JSON object throws.
    /// </summary>
    private static async Task<CmaEntry> ParseEntry(HttpResponseMessage response, CancellationToken ct)
    {
        return ParseEntry(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    /// <summary>
    /// Requires a positive sys.version and a fields object. The entry keeps cloned fields, the
    /// parsed sys state, creation and update times, and a clone of the whole answer as its source
    /// document, so later changes to either side stay independent.
    /// </summary>
    private static CmaEntry ParseEntry(JsonObject json)
    {
        var version = json["sys"]?["version"]?.GetValue<int>()
            ?? throw new HttpRequestException("CMA response has no sys.version.");
        if (version <= 0)
        {
            throw new HttpRequestException("CMA response has an invalid sys.version.");
        }
        var updatedAt = ParseDate(json["sys"]?["updatedAt"]?.GetValue<string>());
        var fields = json["fields"] as JsonObject
            ?? throw new HttpRequestException("CMA response has no complete fields object.");
        var sys = ParseSys(json);
        var createdAt = ParseDate(json["sys"]?["createdAt"]?.GetValue<string>());
        return new CmaEntry(version, (JsonObject)fields.DeepClone(), updatedAt)
        {
            SysState = sys,
            CreatedAt = createdAt,
            SourceDocument = (JsonObject)json.DeepClone(),
        };
    }

    private static string Escape(string value)
    {
        return Uri.EscapeDataString(value);
    }

    /// <summary>
    /// Unlike Truncated, cuts error bodies at 500 characters without adding an ellipsis.
    /// </summary>
    private static string Truncate(string value)
    {
        if (value.Length > 500)
        {
            return value.Substring(0, 500);
        }
        return value;
    }

    /// <summary>
    /// Disposes only a client this instance created; an injected HttpClient is left to its owner.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// Deletes at a known version, which must be at least 1, with no unpublish step; Contentful
    /// refuses the delete of a published entry through ThrowOnError.
    /// </summary>
    public async Task DeleteEntryAsync(
        string entryId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
        using var request = Request(HttpMethod.Delete, _basePath + "/entries/" + Escape(entryId));
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        using (await SendAsync(request, CmaOperation.EntryDelete, context, ct))
        {
        }
    }

    /// <summary>
    /// Unpublishes under optimistic concurrency. Unlike the overload without a version, a 404 is
    /// not tolerated and throws.
    /// </summary>
    public async Task<CmaEntry?> UnpublishEntryAsync(
        string entryId,
        int version,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
        return await MutateEntryAsync(entryId, "published", HttpMethod.Delete, CmaOperation.EntryPublish, version, false, ct, context);
    }

    /// <summary>
    /// Reads the editor interfaces in one page of up to 1000. Null means they could not be read in
    /// full: the credential was refused with 403, the collection answered 404, or the page was
    /// incomplete.
    /// </summary>
    public async Task<IReadOnlyList<CmaEditorInterface>?> GetEditorInterfacesAsync(
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        using var request = Request(HttpMethod.Get, _basePath + "/editor_interfaces?skip=0&limit=1000");
        HttpResponseMessage response;
        try
        {
            response = await SendAsync(request, CmaOperation.EntryRead, context, ct).ConfigureAwait(false);
        }
        catch (CmaForbiddenException)
        {
            return null;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        using (response)
        {
            return ParseEditorInterfaces(
                JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject
                    ?? throw new HttpRequestException("CMA editor interfaces response is not a JSON object."));
        }
    }

    /// <summary>
    /// Returns the interfaces when the collection is complete, using the item count when no total
    /// is given. A total that differs from the items returns null. An item that is not an
    /// EditorInterface document, or one that CmaEditorInterface.FromDocument rejects, throws, as
    /// does a content type named twice.
    /// </summary>
    internal static IReadOnlyList<CmaEditorInterface>? ParseEditorInterfaces(JsonObject collection)
    {
        ArgumentNullException.ThrowIfNull(collection);
        if (collection["items"] is not JsonArray items)
        {
            throw new HttpRequestException("CMA editor interfaces response has no items.");
        }
        var total = collection["total"] is JsonValue totalValue && totalValue.TryGetValue<int>(out var counted)
            ? counted
            : items.Count;
        if (total != items.Count)
        {
            return null;
        }

        var interfaces = new List<CmaEditorInterface>(items.Count);
        var contentTypes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in items)
        {
            if (node is not JsonObject document
                || document["sys"] is not JsonObject sys
                || sys["type"] is not JsonValue type
                || !type.TryGetValue<string>(out var typeName)
                || typeName != "EditorInterface"
                || CmaEditorInterface.FromDocument(document) is not { } editorInterface)
            {
                throw new HttpRequestException("CMA editor interfaces response contains an invalid interface.");
            }
            if (!contentTypes.Add(editorInterface.ContentTypeId))
            {
                throw new HttpRequestException("CMA editor interfaces response names one content type twice.");
            }
            interfaces.Add(editorInterface);
        }
        return interfaces;
    }

    /// <summary>
    /// Reads an arbitrary management document. With no collection, the space document itself is
    /// read; otherwise the collection, or one escaped id within it, under the environment path,
    /// with the read's own query string. A 404 returns null; other errors throw typed exceptions,
    /// and no rate-limit retries are made.
    /// </summary>
    public async Task<JsonObject?> ReadDocumentAsync(
        CmaDocumentRead read,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        var path = read.Collection is null
            ? "/spaces/" + _spaceId
            : _basePath + "/" + read.Collection + (read.Id is null ? string.Empty : "/" + Escape(read.Id));
        var query = read.QueryString();
        using var request = Request(HttpMethod.Get, query.Length == 0 ? path : path + "?" + query);
        // Asks for the vendor JSON type explicitly, since these reads return raw documents to the
        // caller.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ContentType));
        using var response = await SendWithoutValidationAsync(request, read.Operation, context, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return null;
        }
        await ValidateAsync(request, response, ct).ConfigureAwait(false);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject
            ?? throw new HttpRequestException("CMA read response is not a JSON object.");
    }

    /// <summary>
    /// Reads the published form of one entry from the environment's public entries collection.
    /// Items are matched against the exact id on this side as well; no match returns null and more
    /// than one match throws.
    /// </summary>
    public async Task<CmaPublishedEntry?> GetPublishedEntryAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        using var request = Request(HttpMethod.Get, _basePath + "/public/entries?sys.id=" + Escape(entryId));
        using var response = await SendAsync(request, CmaOperation.EntryRead, context, ct).ConfigureAwait(false);
        var collection = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject
            ?? throw new HttpRequestException("CMA published-entries response is not an object.");
        var items = collection["items"] as JsonArray ?? new JsonArray();
        var matches = items
            .OfType<JsonObject>()
            .Where(item => item["sys"]?["id"]?.GetValue<string>() == entryId)
            .ToArray();
        if (matches.Length == 0)
        {
            return null;
        }
        if (matches.Length > 1)
        {
            throw new HttpRequestException("CMA answered more than one published resource for one entry id.");
        }
        var match = matches[0];
        if (match["sys"] is not JsonObject sys || match["fields"] is not JsonObject fields)
        {
            throw new HttpRequestException("CMA published-entries response has no complete sys and fields.");
        }
        // Sys and fields are cloned out of the parsed collection so the result does not share
        // nodes with it.
        return new CmaPublishedEntry((JsonObject)sys.DeepClone(), (JsonObject)fields.DeepClone());
    }

    /// <summary>
    /// Creates a root entry from a stored resource; the content type header marks the PUT as a
    /// create.
    /// </summary>
    public Task<CmaEntry> CreateRootAsync(
        string entryId,
        string contentTypeId,
        JsonObject resource,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return WriteRootAsync(entryId, contentTypeId, null, resource, ct, context);
    }

    /// <summary>
    /// Overwrites a root entry at a known version from a stored resource.
    /// </summary>
    public Task<CmaEntry> PutRootAsync(
        string entryId,
        int version,
        JsonObject resource,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        return WriteRootAsync(entryId, null, version, resource, ct, context);
    }

    /// <summary>
    /// PUTs a stored resource, which may hold only a fields object and optional metadata. Any
    /// failure is wrapped in CmaRootRestoreStepException: the flag is false for failures before the
    /// request is sent, and true when no response arrived, when the answer was a success that could
    /// not be parsed, or when Contentful answered 5xx; other error statuses give false.
    /// </summary>
    private async Task<CmaEntry> WriteRootAsync(
        string entryId,
        string? contentTypeId,
        int? version,
        JsonObject resource,
        CancellationToken ct,
        CmaCallContext? context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        if (resource["fields"] is not JsonObject
            || resource.Any(pair => pair.Key is not ("fields" or "metadata")))
        {
            throw new ArgumentException("Only complete writable fields and metadata may be restored.", nameof(resource));
        }
        // The pattern matches only a present version of zero or less; a null version means a
        // create.
        if (version is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        using var request = Request(HttpMethod.Put, _basePath + "/entries/" + Escape(entryId));
        request.Content = new StringContent(resource.ToJsonString(), Encoding.UTF8, ContentType);
        if (version is { } expected)
        {
            request.Headers.Add("X-Contentful-Version", expected.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            request.Headers.Add("X-Contentful-Content-Type", contentTypeId);
        }

        try
        {
            // The credential comes straight from the token selector for an entry write using only
            // the context's subject, and is attached exactly as AuthorizeAsync would attach it, so
            // ValidateAsync can read it back.
            var credential = await _tokenSelector
                .SelectAsync(context?.Subject ?? ActingSubject.Unknown, CmaOperation.EntryWrite, ct)
                .ConfigureAwait(false);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Token);
            request.Options.Set(CredentialReferenceKey, credential.Reference);
            ct.ThrowIfCancellationRequested();
        }
        catch (Exception exception)
        {
            throw new CmaRootRestoreStepException(false, exception);
        }

        HttpResponseMessage? response = null;
        try
        {
            // SendNotedAsync sends once, so a restore write is never retried.
            response = await SendNotedAsync(request, ct).ConfigureAwait(false);
            await ValidateAsync(request, response, ct).ConfigureAwait(false);
            return await ParseEntry(response, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            throw new CmaRootRestoreStepException(
                response is null || response.IsSuccessStatusCode || (int)response.StatusCode >= 500,
                exception);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Schedules a publish or unpublish of one entry in this environment and returns the created
    /// action. The time is sent in UTC with milliseconds, so a value of 14:30:00 at +02:00 goes out
    /// as 12:30:00.000Z with timezone UTC.
    /// </summary>
    public async Task<CmaScheduledAction> CreateScheduledActionAsync(
        string entryId,
        CmaScheduledActionKind action,
        DateTimeOffset scheduledFor,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        var payload = new JsonObject
        {
            ["entity"] = new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Link", ["linkType"] = "Entry", ["id"] = entryId },
            },
            ["environment"] = new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Link", ["linkType"] = "Environment", ["id"] = _environmentId },
            },
            ["scheduledFor"] = new JsonObject
            {
                ["datetime"] = scheduledFor.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["timezone"] = "UTC",
            },
            ["action"] = ActionName(action),
        };
        // Scheduled actions live under the space, not the environment; the environment is named in
        // the payload instead.
        using var request = Request(HttpMethod.Post, "/spaces/" + _spaceId + "/scheduled_actions");
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        using var response = await SendAsync(request, CmaOperation.EntrySchedule, context, ct);
        return ParseScheduledAction(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    /// <summary>
    /// Lists pending actions for one entry, reading a single page of up to 500 ordered by scheduled
    /// time. The results are filtered again here to pending actions whose entity id matches
    /// exactly, so only those are returned.
    /// </summary>
    public async Task<IReadOnlyList<CmaScheduledAction>> GetScheduledActionsAsync(
        string entryId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        var query = "entity.sys.id=" + Escape(entryId)
            + "&environment.sys.id=" + Escape(_environmentId)
            + "&sys.status=scheduled&order=scheduledFor.datetime&limit="
            + ScheduledActionPage.ToString(CultureInfo.InvariantCulture);
        using var request = Request(HttpMethod.Get, "/spaces/" + _spaceId + "/scheduled_actions?" + query);
        using var response = await SendAsync(request, CmaOperation.EntrySchedule, context, ct);
        var items = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject()["items"] as JsonArray
            ?? new JsonArray();
        return items
            .OfType<JsonObject>()
            .Select(ParseScheduledAction)
            .Where(action => action.IsPending && string.Equals(action.EntryId, entryId, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    /// Cancels one scheduled action in this environment and returns the action as Contentful
    /// answers it.
    /// </summary>
    public async Task<CmaScheduledAction> CancelScheduledActionAsync(
        string actionId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionId);
        using var request = Request(
            HttpMethod.Delete,
            $"/spaces/{_spaceId}/scheduled_actions/{Escape(actionId)}?environment.sys.id={Escape(_environmentId)}");
        using var response = await SendAsync(request, CmaOperation.EntrySchedule, context, ct);
        return ParseScheduledAction(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    /// <summary>
    /// Inverse of the action mapping in ParseScheduledAction; unknown kinds throw before any
    /// request is built.
    /// </summary>
    internal static string ActionName(CmaScheduledActionKind action)
    {
        return action switch
        {
            CmaScheduledActionKind.Publish => "publish",
            CmaScheduledActionKind.Unpublish => "unpublish",
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }

    /// <summary>
    /// Requires sys.id, an entity id, a known action and a readable scheduled time, throwing
    /// HttpRequestException otherwise. A missing status becomes an empty string and a missing
    /// version becomes 0.
    /// </summary>
    internal static CmaScheduledAction ParseScheduledAction(JsonObject json)
    {
        var sys = json["sys"] as JsonObject ?? throw new HttpRequestException("CMA scheduled action has no sys object.");
        var id = sys["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new HttpRequestException("CMA scheduled action has no sys.id.");
        }
        var entryId = json["entity"]?["sys"]?["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(entryId))
        {
            throw new HttpRequestException("CMA scheduled action names no entity.");
        }
        var actionName = json["action"]?.GetValue<string>();
        var kind = actionName switch
        {
            "publish" => CmaScheduledActionKind.Publish,
            "unpublish" => CmaScheduledActionKind.Unpublish,
            _ => throw new HttpRequestException("CMA scheduled action has an unknown action '" + actionName + "'."),
        };
        if (!DateTimeOffset.TryParse(
                json["scheduledFor"]?["datetime"]?.GetValue<string>(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var scheduledFor))
        {
            throw new HttpRequestException("CMA scheduled action has no readable scheduledFor.datetime.");
        }
        return new CmaScheduledAction(
            id,
            entryId,
            kind,
            scheduledFor,
            sys["status"]?.GetValue<string>() ?? string.Empty,
            sys["version"]?.GetValue<int>() ?? 0);
    }

    /// <summary>
    /// Reads one page of an entry's snapshots, newest first. Skip must not be negative and limit
    /// must lie between 1 and 1000, both checked before sending. When the answer has no readable
    /// total, the total is taken as skip plus the items received, so skip 20 with 5 snapshots gives
    /// 25.
    /// </summary>
    public async Task<CmaEntrySnapshotPage> GetEntrySnapshotsAsync(
        string entryId,
        int skip,
        int limit,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentOutOfRangeException.ThrowIfNegative(skip);
        if (limit < 1 || limit > MaxSnapshotPage)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), limit, "A snapshot page holds 1 to 1000.");
        }
        var query = "order=" + SnapshotOrder
            + "&skip=" + skip.ToString(CultureInfo.InvariantCulture)
            + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
        using var request = Request(HttpMethod.Get, $"{_basePath}/entries/{Escape(entryId)}/snapshots?{query}");
        using var response = await SendAsync(request, CmaOperation.EntryRead, context, ct);
        if (JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) is not JsonObject collection)
        {
            throw new HttpRequestException("CMA snapshot collection is not a JSON object.");
        }
        var snapshots = (collection["items"] as JsonArray
                ?? throw new HttpRequestException("CMA snapshot collection has no items."))
            .Select(item => ParseSnapshot(item as JsonObject
                ?? throw new HttpRequestException("CMA snapshot is not a JSON object.")))
            .ToArray();
        // The total is read as a long and the fallback is computed in long, so a large skip plus
        // the count cannot overflow.
        var total = collection["total"] is JsonValue totalValue && totalValue.TryGetValue<long>(out var counted)
            ? counted
            : (long)skip + snapshots.Length;
        return new CmaEntrySnapshotPage(total, snapshots) { Skip = skip };
    }

    /// <summary>
    /// Reads one snapshot, returning null when Contentful answers 404. No rate-limit retries are
    /// made.
    /// </summary>
    public async Task<CmaEntrySnapshot?> GetEntrySnapshotAsync(
        string entryId,
        string snapshotId,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotId);
        using var request = Request(HttpMethod.Get, $"{_basePath}/entries/{Escape(entryId)}/snapshots/{Escape(snapshotId)}");
        using var response = await SendWithoutValidationAsync(request, CmaOperation.EntryRead, context, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            await MarkRequestValidatedAsync(request, ct).ConfigureAwait(false);
            return null;
        }
        await ValidateAsync(request, response, ct);
        return ParseSnapshot(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) as JsonObject
            ?? throw new HttpRequestException("CMA snapshot is not a JSON object."));
    }

    /// <summary>
    /// Requires sys, sys.id, a readable creation time, and a snapshot holding entry fields,
    /// throwing HttpRequestException otherwise. The entry version is optional and a blank creator
    /// becomes null; the fields are cloned.
    /// </summary>
    internal static CmaEntrySnapshot ParseSnapshot(JsonObject json)
    {
        if (json["sys"] is not JsonObject sys)
        {
            throw new HttpRequestException("CMA snapshot has no sys object.");
        }
        var id = sys["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new HttpRequestException("CMA snapshot has no sys.id.");
        }
        if (!DateTimeOffset.TryParse(
                sys["createdAt"]?.GetValue<string>(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var createdAt))
        {
            throw new HttpRequestException("CMA snapshot has no readable sys.createdAt.");
        }
        if (json["snapshot"] is not JsonObject snapshot)
        {
            throw new HttpRequestException("CMA snapshot holds no entry.");
        }
        var fields = snapshot["fields"] as JsonObject
            ?? throw new HttpRequestException("CMA snapshot holds no entry fields.");
        int? version = snapshot["sys"]?["version"] is JsonValue versionValue && versionValue.TryGetValue<int>(out var parsed)
            ? parsed
            : null;
        var createdBy = sys["createdBy"]?["sys"]?["id"]?.GetValue<string>();
        return new CmaEntrySnapshot(
            id,
            createdAt,
            string.IsNullOrWhiteSpace(createdBy) ? null : createdBy,
            (JsonObject)fields.DeepClone(),
            version);
    }

    /// <summary>
    /// Tells whether the credential's user administers this space. Null means unknown: the user
    /// lookup did not answer 200, named no user, or the membership answer was neither 200, 403 nor
    /// 404. A 403 or 404 on the membership reads as false, and a 401 on the user lookup throws
    /// after marking the credential broken.
    /// </summary>
    public async Task<bool?> SpaceAdministratorAsync(
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        string? userId;
        // The current-user resource is account-wide, so this path carries neither space nor
        // environment.
        using (var me = Request(HttpMethod.Get, "/users/me"))
        {
            me.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ContentType));
            using var response = await SendWithoutValidationAsync(me, CmaOperation.EntryRead, context, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // ThrowOnError always throws for 401, so this call marks the credential broken and
                // ends the method with CmaUnauthorizedException.
                await ValidateAsync(me, response, ct).ConfigureAwait(false);
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            using var user = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            userId = ContentfulSpaceMembership.UserIdOf(user.RootElement);
        }
        if (userId is null)
        {
            return null;
        }

        // The membership path is built from the unescaped space id by ContentfulSpaceMembership.
        using var members = Request(HttpMethod.Get, "/" + ContentfulSpaceMembership.MemberPath(_rawSpaceId, userId));
        members.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ContentType));
        using var answer = await SendWithoutValidationAsync(members, CmaOperation.EntryRead, context, ct).ConfigureAwait(false);
        if (answer.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return false;
        }
        if (answer.StatusCode != HttpStatusCode.OK)
        {
            return null;
        }
        using var membership = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return ContentfulSpaceMembership.AdminOf(membership.RootElement, userId);
    }

    /// <summary>
    /// Makes sure a private tag exists, returning true only when this call created it. A first read
    /// that finds the tag, or answers an error, which ValidateAsync throws, returns without
    /// writing. A create refused with 409 or 422 is checked by reading again: if the tag now
    /// exists, another writer created it and the result is false; otherwise the refusal is thrown
    /// through ValidateAsync.
    /// </summary>
    public async Task<bool> EnsureTagAsync(
        string tagId,
        string name,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tagId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        using (var read = Request(HttpMethod.Get, _basePath + "/tags/" + Escape(tagId)))
        using (var answer = await SendWithoutValidationAsync(read, CmaOperation.TagRead, context, ct).ConfigureAwait(false))
        {
            if (answer.StatusCode != HttpStatusCode.NotFound)
            {
                await ValidateAsync(read, answer, ct).ConfigureAwait(false);
                return false;
            }
            // The 404 proves the credential was accepted, so it is marked validated before the
            // create is attempted.
            await MarkRequestValidatedAsync(read, ct).ConfigureAwait(false);
        }

        var payload = new JsonObject
        {
            ["name"] = name,
            ["sys"] = new JsonObject
            {
                ["id"] = tagId,
                ["type"] = "Tag",
                ["visibility"] = "private",
            },
        };
        using var create = Request(HttpMethod.Put, _basePath + "/tags/" + Escape(tagId));
        create.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        using var made = await SendWithoutValidationAsync(create, CmaOperation.TagWrite, context, ct).ConfigureAwait(false);
        // These two statuses can mean the tag was created between the read and the write, so they
        // alone trigger the second read.
        var existing = made.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity;
        if (existing)
        {
            existing = await TagExistsAfterRefusalAsync(tagId, context, ct).ConfigureAwait(false);
        }
        if (existing)
        {
            await MarkRequestValidatedAsync(create, ct).ConfigureAwait(false);
            return false;
        }
        await ValidateAsync(create, made, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Re-reads a tag after a refused create: true when it exists, false on 404, and any other
    /// error throws through ValidateAsync.
    /// </summary>
    private async Task<bool> TagExistsAfterRefusalAsync(string tagId, CmaCallContext? context, CancellationToken ct)
    {
        using var read = Request(HttpMethod.Get, _basePath + "/tags/" + Escape(tagId));
        using var answer = await SendWithoutValidationAsync(read, CmaOperation.TagRead, context, ct).ConfigureAwait(false);
        if (answer.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        await ValidateAsync(read, answer, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Writes an asset's fields together with its full tag list under optimistic concurrency. The
    /// metadata sent holds only tags, built from distinct ids, so the given list replaces the
    /// asset's tags as a whole.
    /// </summary>
    public async Task<CmaAsset> PutAssetTagsAsync(
        string assetId,
        int version,
        JsonObject fields,
        IReadOnlyList<string> tagIds,
        CancellationToken ct = default,
        CmaCallContext? context = default)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(tagIds);
        var payload = new JsonObject
        {
            ["fields"] = fields.DeepClone(),
            ["metadata"] = new JsonObject { ["tags"] = TagLinks(tagIds) },
        };
        using var request = Request(HttpMethod.Put, _basePath + "/assets/" + Escape(assetId));
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, ContentType);
        request.Headers.Add("X-Contentful-Version", version.ToString(CultureInfo.InvariantCulture));
        using var response = await SendAsync(request, CmaOperation.AssetWrite, context, ct).ConfigureAwait(false);
        return ParseAsset(JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))!.AsObject());
    }

    /// <summary>
    /// Builds tag links from ids, dropping exact duplicates by ordinal comparison.
    /// </summary>
    internal static JsonArray TagLinks(IEnumerable<string> tagIds)
    {
        return new JsonArray(tagIds
            .Distinct(StringComparer.Ordinal)
            .Select(id => (JsonNode)new JsonObject
            {
                ["sys"] = new JsonObject
                {
                    ["type"] = "Link",
                    ["linkType"] = "Tag",
                    ["id"] = id,
                },
            })
            .ToArray());
    }

    /// <summary>
    /// Reads tag ids from metadata.tags. A missing tag array gives an empty list, and links without
    /// a sys.id are skipped.
    /// </summary>
    internal static IReadOnlyList<string> TagIdsOf(JsonObject resource)
    {
        if (resource["metadata"]?["tags"] is not JsonArray tags)
        {
            return new List<string>();
        }
        return tags
            .Select(tag => tag?["sys"]?["id"]?.GetValue<string>())
            .OfType<string>()
            .ToList();
    }

    /// <summary>
    /// Outcome of a comment read: either a Document, or a Failure with its Reason; both are never
    /// set together.
    /// </summary>
    private sealed record ReadAnswer(JsonObject? Document, CmaCommentReadFailure? Failure, string? Reason);

    /// <summary>
    /// Outcome of a comment write. Exactly one of Document on success, Refusal, NotSent or
    /// Uncertain carries the answer; Conflict is true only together with a Refusal for a 409.
    /// </summary>
    private sealed record WriteAnswer(
        JsonObject? Document,
        CmaCommentRefusal? Refusal,
        CmaCommentRefusal? NotSent,
        string? Uncertain,
        bool Conflict);

    /// <summary>
    /// Sends exactly the declared number of bytes from a stream the caller
    /// keeps owning.
    /// </summary>
    private sealed class LeaveOpenStreamContent : HttpContent
    {
        /// <summary>
        /// The caller's stream; this content never disposes it.
        /// </summary>
        private readonly Stream _source;
        /// <summary>
        /// Declared byte count, reported as Content-Length and copied exactly.
        /// </summary>
        private readonly long _length;

        public LeaveOpenStreamContent(Stream source, long length)
        {
            _source = source;
            _length = length;
        }

        /// <summary>
        /// Reporting the declared length lets the request carry a Content-Length header instead of
        /// being sent chunked.
        /// </summary>
        protected override bool TryComputeLength(out long computedLength)
        {
            computedLength = _length;
            return true;
        }

        /// <summary>
        /// The overload without a token copies without cancellation.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            return CopyExactAsync(stream, CancellationToken.None);
        }

        protected override Task SerializeToStreamAsync(
            Stream stream,
            TransportContext? context,
            CancellationToken cancellationToken)
        {
            return CopyExactAsync(stream, cancellationToken);
        }

        /// <summary>
        /// Copies exactly the declared number of bytes in 81920-byte chunks, stopping at that count
        /// even if the stream holds more. A length of 200000 reads 81920, 81920 and then 36160
        /// bytes, assuming full reads. A stream that ends early throws EndOfStreamException naming
        /// the bytes still owed.
        /// </summary>
        private async Task CopyExactAsync(Stream target, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            var remaining = _length;
            while (remaining > 0)
            {
                // The smaller of the buffer size and the remaining count always fits in an int,
                // since the buffer is 81920 bytes.
                var count = (int)Math.Min(buffer.Length, remaining);
                var read = await _source.ReadAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new EndOfStreamException($"The upload stream ended with {remaining} declared bytes remaining.");
                }
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // The count drops by what was actually read, because ReadAsync may return fewer
                // bytes than requested.
                remaining -= read;
            }
        }
    }
}
