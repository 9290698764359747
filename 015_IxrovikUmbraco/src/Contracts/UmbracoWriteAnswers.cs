using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Http;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The write-refusal vocabulary every Umbraco write-back track shares: one map of the management
/// API's answer words to Ixrovik's three outcomes, so rejected, refused and uncertain read alike
/// no matter which leaf or which track the write rode. <em>Refused</em> is a definite no (the
/// probe, the permission gate or Umbraco's <c>400</c>, answered before writing, so nothing
/// changed); <em>rejected</em> is a definite no Ixrovik prefers short of the wire (it already
/// holds the refusal) or sent but certainly not applied; <em>uncertain</em> is a write that was
/// sent and never confirmed and must be re-read, never blindly re-sent. A track may hold a word
/// stricter than its leaf's optimistic preflight (a page save demands the property edit the leaf's
/// own edit check does not), so the gate accepts the leaf's verdict and the track keeps the
/// vocabulary.
/// </summary>
internal static class UmbracoWriteAnswers
{
    public const string NothingSaved = "Nothing was saved.";
    public const string Page = "page";

    /// <summary>
    /// A document-or-media refusal raised before any write was sent becomes the write's
    /// <em>rejected</em> or <em>refused</em> outcome: Umbraco is named and nothing was changed.
    /// </summary>
    /// <param name="item">What the write named as a refusal read, for the honest reason: "page" (the default) or "media".</param>
    public static MutationOutcome BeforeWrite(
        UmbracoRefusedException refused,
        string nothing = NothingSaved,
        string item = Page)
    {
        // LinkMissing, LinkBroken, CredentialRejected and Forbidden come out as Refused;
        // PackageMissing and any other kind come out as Unexpected. PackageMissing is the one
        // message with no "nothing saved" suffix and no item name, because the whole mount is
        // read-only and not just this page.
        return refused.Kind switch
        {
            UmbracoRefusalKind.LinkMissing => UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                "There is no linked Umbraco account to write with: sign in to Umbraco to edit this site's content. " + nothing),
            UmbracoRefusalKind.LinkBroken => UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                "Your Umbraco sign-in has expired or was revoked: sign in to Umbraco again. " + nothing),
            UmbracoRefusalKind.CredentialRejected => UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                "Umbraco rejected the mount's API credential: reconnect the Umbraco mount. " + nothing),
            UmbracoRefusalKind.Forbidden => UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                "Your Umbraco account may not read this " + item + ", so it may not change it. " + nothing),
            UmbracoRefusalKind.PackageMissing => UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco."),
            _ => UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                "Umbraco could not be read before the change (" + refused.Refusal.Reason + "). " + nothing),
        };
    }

    /// <summary>The probe token for "read it again, did it land" — the revision, because the Umbraco management API raises no head version it can be polled for.</summary>
    public static string Probe(Guid documentId, long revision) =>
        "umb1-probe:" + documentId.ToString("D") + "@" + revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A management request that was sent and never confirmed becomes the write's
    /// <em>uncertain</em> outcome the track then quiesces before issuing its probe token: a typed
    /// conflict means Umbraco refused the optimistic revision check at the instant it ran, so the
    /// conflict's revision is the document's head after it and must travel back exactly as the
    /// preflight's conflict does, while every transient word stays uncertain so a blind resend
    /// can never follow a write Umbraco is still performing. Every sent-but-unconfirmed word also
    /// drops the cached reads of the named document (its type rides the same lane, so its
    /// branches follow) and bars the seriation lane when it was on hand: the write continued on
    /// Umbraco's side after Ixrovik hung, so everything read before the call was issued is out
    /// of date, and the doubt (like every other) must end only in another write to that same
    /// document. The bad-request words are track-specific and mapped through
    /// <paramref name="badRequest"/> (the default refuses the answer as unexpected — a track that
    /// never patches needs no words for it).
    /// </summary>
    /// <param name="item">What the write names in a body the account may not edit: "page" (the default) or "media".</param>
    /// <param name="exact">The address the write carried (the conflict mapping reports its locale slot).</param>
    public static MutationOutcome AfterSend(
        UmbracoRefusedException refused,
        UmbracoStoreReads reads,
        ItemWriteLanes<Guid>? lanes,
        ContentRef exact,
        Guid documentId,
        ContentOperation operation,
        string probe,
        Guid? bar,
        string nothing = NothingSaved,
        Func<UmbracoRefusal, string>? badRequest = null,
        string item = Page)
    {
        var r = refused.Refusal;
        switch (r.Kind)
        {
            // Only the conflict case hands a revision token back, so the caller can rebase without
            // a fresh read. When Umbraco names no current revision the conflict goes back carrying
            // null.
            case UmbracoRefusalKind.Changed:
                // Umbraco refused the admitted revision at the instant it ran: the document moved
                // after the preflight. The conflict names Umbraco's head by permanent identity and
                // revision, so the caller rebases and retries by that revision on the next call.
                reads.Forget(documentId);
                // The entity key Umbraco reports takes precedence over the document id the write
                // sent, so the token names Umbraco's own identity of the head.
                var moved = r.CurrentRevision is { } headRevision
                    ? UmbracoRevisionTokens.Issue(r.EntityKey ?? documentId, headRevision)
                    : null;
                return new MutationOutcome.Conflict(moved);
            // Case order matters here. With a track mapper present, BadRequest and InvalidPatch
            // both go through it and the InvalidPatch case below is never reached. Without one,
            // BadRequest falls to the default case.
            case UmbracoRefusalKind.BadRequest or UmbracoRefusalKind.InvalidPatch when badRequest is not null:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, badRequest(r));
            case UmbracoRefusalKind.InvalidPatch:
                // A patch path that failed to resolve means the cached shape no longer matches
                // Umbraco's, so the reads are dropped before the refusal.
                reads.Forget(documentId);
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    "Umbraco could not apply this change: a patch path did not resolve (" + r.Reason + "). " + nothing);
            case UmbracoRefusalKind.Validation:
                return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                    "Umbraco refused the values: " + r.Reason + " " + nothing);
            case UmbracoRefusalKind.LanguageNotAllowed:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                    "Umbraco refused the change: your account may not edit " + string.Join(", ", r.Cultures ?? [exact.Locale]) + ". " + nothing);
            case UmbracoRefusalKind.Forbidden:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                    "Umbraco refused the change: your account may not edit this " + item + ". " + nothing);
            // These three are refusals about auth and links, not about the write itself. They
            // reuse the before-write wording so both paths read the same.
            case UmbracoRefusalKind.CredentialRejected:
            case UmbracoRefusalKind.LinkMissing:
            case UmbracoRefusalKind.LinkBroken:
                return UmbracoWriteAnswers.BeforeWrite(refused, nothing, item);
            case UmbracoRefusalKind.NotFound:
                reads.Forget(documentId);
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This " + item + " no longer exists in Umbraco. " + nothing);
            case UmbracoRefusalKind.LockTimeout:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    "Umbraco could not lock its content tree in time (another save held it), so nothing was changed. Try again in a moment.");
            case UmbracoRefusalKind.CancelledByNotification:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    "A handler on the Umbraco site cancelled the change (" + r.Reason + "). " + nothing);
            case UmbracoRefusalKind.RateLimited:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    "The Umbraco site is limiting requests right now, so nothing was changed. Try again in a moment.");
            // This guard must stay ahead of the plain Unreachable case below. Only a
            // name-resolution or connection failure proves nothing reached Umbraco; any other
            // Unreachable is handled as sent.
            case UmbracoRefusalKind.Unreachable when UmbracoWriteAnswers.NotSent(refused):
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "The Umbraco site could not be reached, so nothing was changed.");
            case UmbracoRefusalKind.Unavailable:
            case UmbracoRefusalKind.ServerError:
            case UmbracoRefusalKind.Unreachable:
            case UmbracoRefusalKind.UnexpectedAnswer:
                // bar is only set by callers that also pass lanes, so the null-forgiving operator
                // relies on that pairing.
                if (bar is { } barred)
                {
                    lanes!.Bar(barred);
                }
                // These reads are dropped even though the write may not have landed. Anything read
                // before the send could be out of date once Umbraco finishes.
                reads.Forget(documentId);
                return new MutationOutcome.Uncertain(
                    new MutationReceipt(
                        operation,
                        exact,
                        new UndoAvailability.Unavailable("The write was sent but Umbraco never confirmed it.")),
                    MutationProbeHandle.From(probe));
            default:
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "Umbraco refused the change (" + r.Reason + "). " + nothing);
        }
    }

    /// <summary>True only when THIS process can be sure the management API was never bothered once: a request that did not complete. A call that connected and died reduced to the same kind, so the probe has to draw the line on the inner error.</summary>
    public static bool NotSent(UmbracoRefusedException refused) => refused.InnerException switch
    {
        HttpRequestException
        {
            // Only failures that happen before a connection exists count as not sent. A timeout or
            // a reset after connecting may already have delivered the request.
            HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError,
        } => true,
        _ => false,
    };

    /// <summary>A rejection of the given kind, carrying the reason the person reads.</summary>
    public static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message) =>
        new(kind, message);
}
