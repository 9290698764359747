/*
 * Turns the connector's answer to a TYPO3 publish into the MutationOutcome the content seam
 * returns. Of sorts the send result by kind. A refusal goes through Refused, and a send that wrote
 * nothing becomes an applicability rejection. A send TYPO3 never confirmed becomes an Uncertain
 * outcome, holding a receipt without undo and a probe handle built from the mutation id. Refused
 * maps each known refusal name to a rejection of one kind, a revision conflict, or a thrown
 * ContentWriteUnavailableException, and words any other refusal from its status code.
 * DependencySentence, Named and Detail build the editor-facing text from the refusal body, and
 * each rejection message made here ends by saying nothing was published.
 */
using System.Globalization;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Writes;

/// <summary>
/// TYPO3's answer to a publish, made into what the seam returns: a typed refusal, or an uncertain outcome
/// when the publish was sent but never confirmed.
/// </summary>
internal static class Typo3PublishAnswers
{
    /// <summary>
    /// TYPO3's publish answer meets Ixrovik: a refusal becomes a typed outcome, a publish that was not
    /// written is a refusal, and a publish that was sent but never confirmed is <b>uncertain</b>, returned
    /// with the mutation's probe handle.
    /// </summary>
    public static MutationOutcome Of(MutationSendResult<PublishAnswer> result, ContentRef exact) => result switch
    {
        MutationSendResult<PublishAnswer>.Refused refused => Refused(refused.Refusal),
        MutationSendResult<PublishAnswer>.NotWritten notWritten => Typo3WriteAnswers.Refuse(
            MutationOutcome.RejectionKind.Applicability, notWritten.Reason + " Nothing was published."),
        MutationSendResult<PublishAnswer>.Unknown unknown => new MutationOutcome.Uncertain(
            new MutationReceipt(
                ContentOperation.Publish, exact,
                undo: new UndoAvailability.Unavailable(
                    "The publish was sent, but TYPO3 never confirmed it: " + unknown.Reason),
                warnings: [unknown.Reason]),
            MutationProbeHandle.From("ty1-mutation:" + unknown.MutationId.ToString("D"))),
        _ => throw new ArgumentException("An answered or committed publish is the face's own to answer.", nameof(result)),
    };

    /// <summary>
    /// Appended by Applicability and Authorization, so each rejection built through them closes
    /// with this sentence.
    /// </summary>
    internal const string NothingPublished = "Nothing was published.";

    /// <summary>
    /// Used for the publish-not-allowed refusal; being internal, the same wording can be used
    /// outside this class as well.
    /// </summary>
    internal const string NotAllowedReason =
        "TYPO3's workspace publish rule does not let your backend user publish here "
        + "(in this workspace only its owners publish, or your user lacks the right to edit the live site).";

    /// <summary>
    /// A publish the connector refuses: a typed refusal the editor can act on, a typed conflict when the
    /// record changed, or an unavailable write when the connector cannot publish at all; nothing was
    /// written.
    /// </summary>
    public static MutationOutcome Refused(ConnectorRefusedException refused)
    {
        // A null refusal fails here, before BodyAs or the switch dereference it.
        ArgumentNullException.ThrowIfNull(refused);
        // The body may be null, so every use below goes through body?. with a fallback, for
        // example Named(null, "a page") gives "a page".
        RefusalAnswer? body = refused.BodyAs<RefusalAnswer>();
        // Matches the connector's refusal name exactly and case-sensitively; a name no case lists,
        // null included, falls through to the status checks after the switch.
        switch (refused.Refusal)
        {
            // Applicability cases are publishes the editor can change in TYPO3 and retry; the
            // Authorization cases depend on the backend user's rights.
            case "stage-not-publishable":
                return Applicability(
                    "This TYPO3 workspace publishes only from its publish stage, and a change this publish would "
                    + "make public is not in it yet: send it to that stage in TYPO3 first.");

            case "nothing-to-publish":
                return Applicability(
                    "Nothing of this page is pending in the TYPO3 workspace in this language: "
                    + "the live site already shows it as it is.");

            case "publish-default-unpublished":
                return Applicability(
                    "The default language of " + Named(body?.Record, "a record")
                    + " was never published, so this language cannot go live alone: "
                    + "publish the default language first.");

            case "publish-page-unpublished":
                return Applicability(
                    "This would go live on " + Named(body?.Record, "a page")
                    + ", which is new in the TYPO3 workspace and not part of this publish: "
                    + "publish that page first, or with this one.");

            // The records and count in the body's detail object become the parenthesis of the
            // sentence, as traced in DependencySentence.
            case "dependency-outside-scope":
                return Applicability(DependencySentence(body));

            // Named falls back to the plural "records" when the body names no record.
            case "publish-record-denied":
                return Authorization(
                    "The publish would delete " + Named(body?.Record, "records")
                    + " from the live site, and your TYPO3 backend user may not delete it there.");

            // Detail inserts TYPO3's own text in parentheses with trailing full stops trimmed, or
            // nothing when the body has no detail text.
            case "implicit-commit-refused":
                return Applicability(
                    "An extension of this TYPO3 site tried to end the publish's database transaction"
                    + Detail(body) + ", so TYPO3 rolled the publish back. Ask a TYPO3 administrator.");

            case "mutation-abandoned":
                return Applicability(
                    "TYPO3 recorded this publish as not made after its answer was lost (mutation-abandoned); "
                    + "publish again.");

            case "page-locked":
                return Authorization(
                    Named(body?.Record, "A page") + " is locked for editing in TYPO3 (editlock), so it cannot be published.");

            case "record-locked":
                return Authorization(
                    Named(body?.Record, "A record") + " is locked for editing in TYPO3 (editlock), so it cannot be published.");

            case "publish-not-allowed":
                return Authorization(NotAllowedReason);

            case "page-permission":
                return Authorization(
                    "Your TYPO3 backend user lacks a page right this publish needs "
                    + "(to edit the page, or its content, on the live site).");

            // All five subject refusals share one message and differ only in the name quoted in
            // parentheses.
            case "subject-malformed":
            case "subject-unknown":
            case "subject-not-member":
            case "subject-privileged":
            case "subject-not-opted-in":
                return Authorization(
                    "TYPO3 does not let Ixrovik act as your linked backend user ("
                    + refused.Refusal + ").");

            case "expect-required":
            case "expect-mismatch":
                return Applicability(
                    "TYPO3's connector did not find the revision this publish was fenced on ("
                    + refused.Refusal + "). Reload and try again.");

            // The one case that returns a Conflict rather than a rejection; its current token is
            // null when the body's Current is missing or not a readable revision token.
            case "Changed":
                return new MutationOutcome.Conflict(Current(body), ContentRevisionConflictKind.Changed);

            case "item-not-found":
                return Applicability(
                    "This page no longer exists in the TYPO3 workspace, or your backend user may no longer read it.");

            // Thrown instead of returned: a save in progress makes the write unavailable rather
            // than refused, and the refusal is passed along with the exception.
            case "locked":
                throw new ContentWriteUnavailableException(
                    "Another change of what this publish makes public is being saved in TYPO3 right now, "
                    + "and still was when Ixrovik tried again, so nothing was published. Try again in a moment.",
                    refused);

            case "mutation-mismatch":
                return Applicability(
                    "TYPO3 already holds another change under this publish's id (mutation-mismatch).");

            case "retry-horizon-passed":
                return Applicability("This publish is older than TYPO3 keeps changes to retry.");

            case "publish-refused":
                return Applicability(
                    "TYPO3 refused the publish" + Detail(body) + " and rolled it back.");

            case "write-refused":
                return Applicability(
                    "Code of this TYPO3 site stopped the publish" + Detail(body)
                    + ", and TYPO3 rolled it back.");

            // Connector-side states the editor cannot change are thrown as unavailable, naming the
            // refusal in the message.
            case "connector-not-configured" or "workspace-not-served" or "persistent-connection"
                or "change-capture-unavailable":
                throw new ContentWriteUnavailableException(
                    "TYPO3's Ixrovik connector cannot publish right now ("
                    + refused.Refusal + "), so nothing was published. Ask a TYPO3 administrator.", refused);

            // A malformed-request refusal points to a mismatch between Ixrovik and the connector,
            // so it is unavailable, not something the editor can fix.
            case "bad-request":
                throw new ContentWriteUnavailableException(
                    "TYPO3's Ixrovik connector could not read the publish Ixrovik sent ("
                    + refused.Refusal + "), so nothing was published. Ask an administrator to check that "
                    + "Ixrovik and the connector are versions made for each other.", refused);
        }

        // Reached only when no case matched. The && sits outside the is-pattern, so this path
        // needs both one of the four status codes and a transport refusal name; a 403 with a
        // non-transport name falls to the generic rejection.
        if (refused.Status is System.Net.HttpStatusCode.BadRequest
            or System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden
            or System.Net.HttpStatusCode.UnsupportedMediaType
            && ConnectorRefusalNames.IsTransport(refused.Refusal))
        {
            throw new ContentWriteUnavailableException(
                "TYPO3's Ixrovik connector did not accept Ixrovik's signed request ("
                + refused.Refusal + "), so nothing was published. Ask an administrator to check the connection.",
                refused);
        }

        // Last resort: quotes the refusal name, or the numeric status when the name is null or
        // empty, e.g. an empty name with status 409 gives "TYPO3 refused the publish (409).
        // Nothing was published."
        return Applicability("TYPO3 refused the publish (" + (!string.IsNullOrEmpty(refused.Refusal)
            ? refused.Refusal
            : ((int)refused.Status).ToString(CultureInfo.InvariantCulture)) + ").");
    }

    /// <summary>
    /// The sentence for a publish that refers to records outside it: the records TYPO3 named, and how many
    /// others it counted that the backend user may not read.
    /// </summary>
    internal static string DependencySentence(RefusalAnswer? body)
    {
        // Collects the readable record names in the order the body lists them.
        var pending = new List<string>();
        // Stays 0 when otherDependencies is absent, not a number, or not a whole number fitting a
        // long, since TryGetInt64 then leaves zero.
        long unreadable = 0;
        // A null body, or a Detail that is not a JSON object, leaves both parts empty and yields
        // the sentence without a parenthesis.
        if (body?.Detail is { ValueKind: JsonValueKind.Object } detail)
        {
            if (detail.TryGetProperty("records", out JsonElement records) && records.ValueKind is JsonValueKind.Array)
            {
                foreach (JsonElement entry in records.EnumerateArray())
                {
                    // An entry counts only as an object with a string table and an integral
                    // numeric uid that fits a long; e.g. {"table":"pages","uid":1.5} is skipped
                    // silently.
                    if (entry.ValueKind is not JsonValueKind.Object
                        || !entry.TryGetProperty("table", out JsonElement table) || table.ValueKind is not JsonValueKind.String
                        || !entry.TryGetProperty("uid", out JsonElement numeral) || numeral.ValueKind is not JsonValueKind.Number
                        || !numeral.TryGetInt64(out long uid))
                    {
                        continue;
                    }
                    // Named never reaches its fallback here, since the record is built non-null.
                    pending.Add(Named(new RefusedRecordName(table.GetString()!, uid), "a record"));
                }
            }
            if (detail.TryGetProperty("otherDependencies", out JsonElement count) && count.ValueKind is JsonValueKind.Number)
            {
                // A zero or negative count is read but later left out by the > 0 check.
                count.TryGetInt64(out unreadable);
            }
        }

        var parts = new List<string>();
        if (pending.Count > 0) parts.Add(string.Join(", ", pending));
        // Singular only for exactly one: 1 gives "1 other record you may not read", 3 gives "3
        // other records you may not read".
        if (unreadable > 0)
        {
            parts.Add(unreadable.ToString(CultureInfo.InvariantCulture) + " other "
                + (unreadable == 1 ? "record" : "records") + " you may not read");
        }

        // Worked example: records [{"table":"pages","uid":12},{"table":"tt_content","uid":7}] with
        // otherDependencies 2 gives "…not part of it (page 12, content element 7, and 2 other
        // records you may not read): publish those first, or remove the references."
        return "This publish refers to records that are new in the TYPO3 workspace and not part of it"
            + (parts.Count == 0 ? "" : " (" + string.Join(", and ", parts) + ")")
            + ": publish those first, or remove the references.";
    }

    /// <summary>A record TYPO3 named, in the editor's words: a page, a content element,
    /// otherwise the table and its number.</summary>
    internal static string Named(RefusedRecordName? record, string fallback) => record switch
    {
        { Table: "pages", Uid: var uid } => "page " + uid.ToString(CultureInfo.InvariantCulture),
        { Table: "tt_content", Uid: var uid } => "content element " + uid.ToString(CultureInfo.InvariantCulture),
        { Table: var table, Uid: var uid } => table + " record " + uid.ToString(CultureInfo.InvariantCulture),
        _ => fallback,
    };

    /// <summary>
    /// Both helpers add a space and NothingPublished, so callers pass a message that already ends
    /// in its own full stop.
    /// </summary>
    private static MutationOutcome.Rejected Applicability(string message) =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, message + " " + NothingPublished);

    /// <summary>
    /// Same wording rule as Applicability, but tagged as an authorization rejection.
    /// </summary>
    private static MutationOutcome.Rejected Authorization(string message) =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, message + " " + NothingPublished);

    /// <summary>The live row's token TYPO3 named — none when it is not a readable token.</summary>
    private static RevisionToken? Current(RefusalAnswer? body) =>
        RevisionTokens.Read(body?.Current) is null ? null : RevisionToken.From(body!.Current!);

    /// <summary>TYPO3's own English, inlined, when it said more than the name.</summary>
    private static string Detail(RefusalAnswer? body) => body?.DetailText is { Length: > 0 } text
        ? " (" + text.TrimEnd('.') + ")"
        : "";
}
