using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Preview;
using Ixrovik.Users;

namespace Ixrovik.PersonPreview;

/// <summary>
/// The preview gateway's flow: how one credential-free read is
/// authorised, run, and answered, as a function of its collaborators,
/// with no ASP.NET in it.
///
/// <para>The order is: the store named by the target first, the
/// ticket's authorisation against that store second, then the method,
/// the body cap (refused before the body is used), the person's own
/// refusal where no review guest reads, and the throttle LAST,
/// immediately before the pass-through.</para>
/// </summary>
internal static class PreviewGatewayFlow
{
    /// <summary>The methods the gateway serves.</summary>
    internal const string ReadMethods = "GET, HEAD, POST";

    private const string NamesNoStoreMessage =
        "The preview read names no content store.";

    /// <summary>
    /// Authorises and serves one credential-free read.
    /// </summary>
    /// <param name="service">The preview authority (ticket service).</param>
    /// <param name="request">The request as the transport saw it.</param>
    /// <param name="cancellationToken">The request's cancellation.</param>
    /// <returns>The refusal, answer or pass-through outcome.</returns>
    internal static async Task<PreviewGatewayOutcome> ServeAsync(
        PreviewTicketService service,
        PreviewGatewayRequest request,
        CancellationToken cancellationToken)
    {
        // The target: a valid store identity first (a path that names
        // none is not ours to answer, whatever else it carries).
        if (!PreviewGatewayReads.TryParseTarget(
                request.Target, out string storeSegment, out string vendorPath, out string query))
            return new PreviewGatewayOutcome(null, new PreviewRefusal(404, "preview-surface-not-served",
                NamesNoStoreMessage), null, null);

        // The store's identity; the authorisation matches the ticket
        // against IT.
        string presentedStore = request.StoreIdOf == null ? storeSegment : request.StoreIdOf(storeSegment);
        // A store id mapper that returns null or empty is treated like a path naming no store:
        // 404, before any ticket is checked.
        if (string.IsNullOrEmpty(presentedStore))
            return new PreviewGatewayOutcome(null, new PreviewRefusal(404, "preview-surface-not-served",
                NamesNoStoreMessage), null, null);

        // The ticket is checked before the method, so a non-read with no valid ticket gets the
        // authorisation refusal, not 405.
        PreviewGatewayDecision decision = await service.AuthorizeAsync(
            request.Header(ClassicProxyPreviewPolicy.TicketHeader), presentedStore,
            slots => PreviewGatewayReads.PresentedKey(request.Header, query, slots),
            request.SourceAddress, cancellationToken);
        // Refusals before a grant exist are not recorded, since there is no ticket to record them
        // against.
        if (decision.Grant is null)
            return Refuse(decision.Shaper,
                decision.Refusal.Status, decision.Refusal.Code, decision.Refusal.Message);
        PreviewGatewayGrant grant = decision.Grant;
        IPersonPreviewExtension extension = grant.Extension;

        // Only reads are served; anything else is refused before the
        // body is buffered.
        string method = request.Method.ToUpperInvariant();
        // The method is upper-cased first, so "get" is served as GET.
        if (method != "GET" && method != "HEAD" && method != "POST")
            return await RefuseRecordedAsync(service, grant, presentedStore, 405,
                "preview-method-not-read", "The preview gateway serves reads only.", cancellationToken,
                OneHeader("Allow", ReadMethods));

        // The body is buffered under the cap before the throttle, so
        // the slot is held only across the pass-through.
        byte[] body = Array.Empty<byte>();
        if (method == "POST")
        {
            // A null from ReadBody means the body exceeded the cap.
            byte[] read = await request.ReadBody(service.Options.MaxReadBodyBytes, cancellationToken);
            if (read == null)
                return await RefuseRecordedAsync(service, grant, presentedStore, 413,
                    "preview-read-too-large", "The preview read is too large.", cancellationToken);
            body = read;
        }

        // The extension may refuse the person; a review guest with its
        // own extension is not asked, and a check that fails is a refusal.
        ActingSubject person = grant.Person;
        PersonPreviewReviewGuest guest = grant.ReviewGuest;
        IReviewGuestPreviewExtension guestExtension = grant.GuestExtension;
        (PersonPreviewReviewGuest, IReviewGuestPreviewExtension)? guest2 =
            guest is not null && guestExtension is not null
                ? (guest, guestExtension)
                : ((PersonPreviewReviewGuest, IReviewGuestPreviewExtension)?)null;
        string refusal = null;
        // A review guest is served only when both guest and guest extension are present; otherwise
        // the person check runs.
        if (!guest2.HasValue)
        {
            // A throwing check is turned into a refusal message, so a faulty extension denies the
            // read rather than serving it.
            try { refusal = extension.PreviewRefusalFor(person); }
            catch (Exception) { refusal = "The content store could not say whether it can serve this person."; }
        }
        if (!string.IsNullOrWhiteSpace(refusal))
            return await RefuseRecordedAsync(service, grant, presentedStore, 403, "preview-person-refused", refusal, cancellationToken);

        PreviewOptions options = service.Options;
        // A negative wait setting is clamped to zero, meaning no waiting for a slot.
        IDisposable lease = await service.Throttle.EnterAsync(
            grant.TicketId, options.ConcurrentReadsPerTicket,
            TimeSpan.FromSeconds(Math.Max(0, options.ConcurrentReadWaitSeconds)),
            cancellationToken);
        // A null lease means no slot freed in time; the answer asks for a retry after 1 second.
        if (lease is null)
            return await RefuseRecordedAsync(service, grant, presentedStore, 429,
                "preview-ticket-busy", "Too many preview reads of this ticket at once.", cancellationToken,
                OneHeader("Retry-After", "1"));

        // From here the lease belongs to the outcome; this outer block disposes it only if
        // something throws before an outcome is returned.
        try
        {
        // The extension sees the read without the credential slots:
        // the extension serves the CONTENT, the gateway is the only
        // thing that ever authenticates.
        PersonPreviewRead previewRead = new PersonPreviewRead(
            method, vendorPath, PreviewGatewayReads.WithoutSlots(query, extension.CredentialSlots), body,
            request.ContentType, AllowedHeaders(request.Header));
        PersonPreviewAnswer answer;
        try
        {
            if (guest2.HasValue)
            {
                (PersonPreviewReviewGuest guestValue, IReviewGuestPreviewExtension guestExtensionValue) = guest2.GetValueOrDefault();
                answer = await RunAsPersonAsync(request, person,
                    () => guestExtensionValue.ServeReviewGuestAsync(
                        previewRead, guestValue, cancellationToken), cancellationToken);
            }
            else
            {
                answer = await RunAsPersonAsync(request, person,
                    () => extension.ServeAsync(previewRead, person, cancellationToken), cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The lease goes out with the outcome so its holder releases it; cancellation by the
            // caller gets no refusal recorded.
            return new PreviewGatewayOutcome(null, null, null, lease);
        }
        catch (Exception exception)
        {
            // Any other fault is reported, then answered as 502 with the lease handed over so the
            // slot is freed.
            request.ReadFailed(exception, presentedStore, grant.TicketId);
            return await RefuseRecordedAsync(service, grant, presentedStore, 502, "preview-cms-unavailable",
                "The content store could not answer the preview read.", cancellationToken, null, lease);
        }

        // A refusal the extension answered itself is recorded before
        // the answer is passed back.
        if (answer.Refusal is PersonPreviewRefusal served)
            await service.RecordRefusalAsync(grant.TicketId, presentedStore, answer.Status,
                served.Code, served.Message, cancellationToken);

        return new PreviewGatewayOutcome(answer, null, null, lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    // The read runs as the person for its whole duration, inside the
    // request's read scope, and an empty answer is a fault.
    private static async Task<PersonPreviewAnswer> RunAsPersonAsync(
        PreviewGatewayRequest request, ActingSubject person,
        Func<Task<PersonPreviewAnswer>> call,
        CancellationToken cancellationToken)
    {
        // EnterRead may be null; using a null disposable is allowed in C#.
        using (request.EnterRead?.Invoke())
        using (new ActingSubjectOverrideScope(person))
        {
            return await PersonReadRoute.RunInOwnScopeAsync(
                       person, request.Stores, call, null, cancellationToken)
                ?? throw new InvalidOperationException("The preview extension answered nothing.");
        }
    }

    // A refusal after authorisation is recorded against the ticket
    // before it is answered.
    private static async Task<PreviewGatewayOutcome> RefuseRecordedAsync(
        PreviewTicketService service, PreviewGatewayGrant grant, string storeId,
        int status, string code, string message, CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string> headers = null,
        IDisposable lease = null)
    {
        // Recording comes first, so a refusal that fails to record throws instead of being
        // answered.
        await service.RecordRefusalAsync(grant.TicketId, storeId, status, code, message, cancellationToken);
        return Refuse(grant.Extension, status, code, message, headers, lease);
    }

    /// <summary>
    /// A refused read, through the shaping seam: the gateway builds the
    /// contract refusal FIRST and lets the extension shape a body on
    /// that fixed status. A shaper that throws or shapes nothing leaves
    /// the plain refusal.
    ///
    /// <para>Status, code and message are NEVER shaper-owned.</para>
    /// </summary>
    private static PreviewGatewayOutcome Refuse(IPersonPreviewExtension shaper,
        int status, string code, string message,
        IReadOnlyDictionary<string, string> headers = null,
        IDisposable lease = null)
    {
        PersonPreviewRefusal contract = new PersonPreviewRefusal(code, message);
        PersonPreviewAnswer shaped = null;
        if (shaper is not null)
        {
            // A faulty shaper must not turn a refusal into a fault:
            // the fall back is the plain refusal.
            try { shaped = shaper.ShapeRefusal(status, contract); }
            catch (Exception) { shaped = null; }
        }

        // With no shaper, or one that throws or returns null, the plain refusal stands.
        if (shaped is null)
            return new PreviewGatewayOutcome(null, new PreviewRefusal(status, code, message), headers, lease);

        // A shaped 429 that carries no Retry-After header of its own
        // is given one of 60 seconds.
        TimeSpan? retryAfter = status == 429
            && (headers is null || !headers.ContainsKey("Retry-After"))
                ? TimeSpan.FromSeconds(60)
                : null;

        // Status and contract come from the gateway; the shaper supplies only content type and
        // body.
        return new PreviewGatewayOutcome(new PersonPreviewAnswer(
            status, shaped.ContentType, shaped.Body, contract,
            retryAfter, null), null, headers, lease);
    }

    private static IReadOnlyDictionary<string, string> OneHeader(string name, string value)
    {
        // Case-insensitive, so the ContainsKey check for Retry-After above matches any casing.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [name] = value };
    }

    // Only the headers the read contract allows reach the extension,
    // and only those the request actually carries.
    private static IReadOnlyDictionary<string, string> AllowedHeaders(Func<string, string> header)
    {
        var allowed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in PersonPreviewRead.AllowedHeaders)
        {
            string value = header(name);
            // A header that is absent or empty is left out rather than passed as empty.
            if (!string.IsNullOrEmpty(value))
                allowed[name] = value;
        }

        return allowed;
    }
}
