/*
 * Turns the outcome of a TYPO3 connector write into the result an editor sees. Of takes the send
 * result's variants and passes refusals to Refused. Refused switches on the refusal code.
 * Depending on the code it returns a Conflict or a Rejected outcome, or throws
 * ContentWriteUnavailableException. Its messages draw on the optional RefusalAnswer body through
 * the helpers ReadOnlyField, Current, Detail and FileInUseSentence, and Refuse builds the
 * rejection that names no field. The class is static and holds only constant texts, so calls share
 * no state and may come in any order.
 */
using System.Globalization;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Writes;

/// <summary>
/// The mutation outcome machinery shared by both write faces: the record-row face's
/// one-step mutations and the workspace mutator's collect-then-save session.
///
/// One mapping — Of for a send result, Refused for a refusal — is used by both faces so an
/// editor reads one coherent face of every rejection in every editing place.
/// </summary>
internal static class Typo3WriteAnswers
{
    /// <summary>The standard suffix naming that nothing was saved.</summary>
    public const string NothingSaved = "Nothing was saved.";

    /// <summary>Marks the probe handle of a mutation whose outcome is unknown.</summary>
    public const string ProbePrefix = "ty1-mutation:";

    /// <summary>What an editor reads on a file reference the backend user may no longer read or
    /// that names a file that is gone.</summary>
    public const string MissingFileReason =
        "It names a file that no longer exists in TYPO3, or one your backend user may not read.";

    /// <summary>What an editor reads when TYPO3 refuses a file whose content is not of the type
    /// its name says.</summary>
    public const string FileTypeMismatchReason =
        "TYPO3 refused the file: its content is not of the type its name says (TYPO3's file " +
        "extension and MIME type rule). A replaced file keeps its name, so upload a file of " +
        "another type as a new file. Nothing was changed.";

    /// <summary>What an editor reads when the named file is of a type this field does not take.</summary>
    public const string FieldFileTypeReason =
        "It names a file of a type this TYPO3 field does not take (the field's allowed file types).";

    /// <summary>
    /// Maps the waiting send's result to the outcome both faces return: a refusal is mapped by
    /// Refused, a send that was not written is rejected, and a send whose outcome is unknown
    /// becomes uncertain with a probe handle.
    /// </summary>
    public static MutationOutcome Of(
        MutationSendResult<MutationAnswer> result,
        ContentRef exact,
        ContentOperation operation,
        string item = "item") =>
        result switch
        {
            MutationSendResult<MutationAnswer>.Refused refused => Refused(refused.Refusal, item),
            MutationSendResult<MutationAnswer>.NotWritten notWritten => Refuse(
                MutationOutcome.RejectionKind.Validation,
                notWritten.Reason + " " + NothingSaved),
            MutationSendResult<MutationAnswer>.Unknown unknown => new MutationOutcome.Uncertain(
                new MutationReceipt(
                    operation,
                    exact,
                    new UndoAvailability.Unavailable("The change was sent, but TYPO3 never confirmed it: " + unknown.Reason),
                    warnings: [unknown.Reason]),
                MutationProbeHandle.From(ProbePrefix + unknown.MutationId.ToString("D"))),

            var settled => throw new ArgumentException(
                "An answered or committed mutation is the face's own to answer.", nameof(result)),
        };

    /// <summary>
    /// Maps a contract refusal to an editor rejection. Unrecognised refusals degrade to a plain
    /// refusal naming the code, a broken request names the version mismatch, and a connector
    /// that cannot take changes throws.
    /// </summary>
    public static MutationOutcome Refused(
        ConnectorRefusedException refused,
        string item = "item")
    {
        // A null refusal throws here, before any body is read.
        ArgumentNullException.ThrowIfNull(refused);
        // BodyAs is declared to return a nullable answer, so every later use of the body goes
        // through null-conditional access and has a fallback for a missing body.
        RefusalAnswer? body = refused.BodyAs<RefusalAnswer>();
        // Only the read-only cases and type-not-allowed use the field. When it is null, they build
        // a message that names no field.
        string? field = body?.Field;

        // C# string switches compare ordinally and case-sensitively. A code not listed here falls
        // through to the transport check and then to the generic rejection after the switch.
        switch (refused.Refusal)
        {
            // Both conflict kinds carry TYPO3's current revision when the body holds one that
            // RevisionTokens can read. Otherwise they carry null, so a Conflict is still returned
            // without a fence.
            case "ContentChanged":
                return new MutationOutcome.Conflict(Current(body), ContentRevisionConflictKind.ContentChanged);
            case "Changed":
                return new MutationOutcome.Conflict(Current(body), ContentRevisionConflictKind.Changed);
            // This guarded case must come before the plain item-not-found. A non-empty DetailField
            // turns the missing file into a field rejection keyed by that name. For example,
            // DetailField "image" gives "'image' cannot be saved: ..." with one FieldRejection for
            // "image".
            case "item-not-found" when body?.DetailField is { Length: > 0 } reference:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation,
                    $"'{reference}' cannot be saved: {MissingFileReason} {NothingSaved}",
                    new[] { new FieldRejection(reference, MissingFileReason) });
            // With no detail field, the refusal concerns the item itself, named by the item
            // argument, which defaults to "item".
            case "item-not-found":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"This {item} no longer exists in the TYPO3 workspace, or your backend user may "
                    + "no longer read it. Nothing was saved.");
            // This is thrown rather than returned, so callers see it as the write being
            // unavailable rather than a content rejection. The refusal is kept as the inner
            // exception.
            case "locked":
                throw new ContentWriteUnavailableException(
                    $"Another change of this {item} is being saved in TYPO3 right now, and still was "
                    + "when Ixrovik tried again, so nothing was saved. Try again in a moment.", refused);
            // DetailText picks the reason. "shared" gives the language sentence, and any other
            // non-null text is taken as a field kind name for Typo3FieldKinds. Null falls back to
            // a generic read-only sentence.
            case "field-read-only":
                return ReadOnlyField(
                    field,
                    body?.DetailText switch
                    {
                        "shared" =>
                            "TYPO3 shares this field across languages: it holds the default "
                            + "language's value. Change it in the default language.",
                        { } kindName => Typo3FieldKinds.ReasonOfName(kindName),
                        _ => "TYPO3's connector states this field read-only.",
                    });
            // Like field-excluded below, the reason is fixed, and ReadOnlyField adds the field
            // name when the body gives one.
            case "field-excluded":
                return ReadOnlyField(
                    field,
                    $"TYPO3 does not let your backend user change this field (it is an exclude field your groups give no right to).");
            case "field-admin-only":
                return ReadOnlyField(
                    field,
                    $"TYPO3 lets only administrators change this field.");
            // These five subject codes share one authorization rejection. The raw code is shown in
            // parentheses, so the exact cause stays visible to the editor.
            case "subject-unknown":
            case "subject-malformed":
            case "subject-privileged":
            case "subject-not-member":
            case "subject-not-opted-in":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    $"TYPO3 does not let Ixrovik act as your linked backend user ({refused.Refusal}). "
                    + "Nothing was saved.");
            case "page-permission":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "Your TYPO3 backend user lacks the page right this change needs. Nothing was saved.");
            case "table-not-modifiable":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "Your TYPO3 backend user may not change records of this kind. Nothing was saved.");
            // A field, when present, is quoted after "type". For example, field "list" gives "may
            // not use this type ('list')"; with no field, the sentence ends at "type".
            case "type-not-allowed":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    $"Your TYPO3 backend user may not use this type{(field is { } name ? $" ('{name}')" : "")}. "
                    + "Nothing was saved.");
            case "page-type-not-allowed":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "Your TYPO3 backend user may not use this page type. Nothing was saved.");
            case "language-not-allowed":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "Your TYPO3 backend user may not edit this language. Nothing was saved.");
            // The page editlock and the record editlock below differ only in wording: the second
            // names the item.
            case "page-locked":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "The page is locked for editing in TYPO3 (editlock). Nothing was saved.");
            case "record-locked":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    $"This {item} is locked for editing in TYPO3 (editlock). Nothing was saved.");
            case "delete-denied":
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "TYPO3 does not let your backend user delete everything this change would remove. "
                    + "Nothing was saved.");
            // The remaining content codes are validation rejections, not authorization ones,
            // because they concern the shape of the change rather than the user's rights.
            case "capacity-reached":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "The container or collection already holds as many elements as TYPO3 allows. Nothing was saved.");
            // Detail appends the body's text in parentheses, or nothing when that text is missing
            // or empty.
            case "column-restriction":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"The column does not allow this content type in TYPO3{Detail(body)}. Nothing was saved.");
            case "restriction-broken":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "This content element is of a type its column no longer allows, so TYPO3 keeps it "
                    + "read-only; move it out of the column or change it in TYPO3. Nothing was saved.");
            case "write-refused":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"TYPO3 refused the change{Detail(body)}, and rolled it back. Nothing was saved.");
            // The order is the same as for item-not-found. A named field makes this a field-level
            // structural rejection using the allowed-types reason.
            case "file-type-mismatch" when body?.DetailField is { Length: > 0 } contested:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Structural,
                    $"'{contested}' cannot be saved: {FieldFileTypeReason} {NothingSaved}",
                    new[] { new FieldRejection(contested, FieldFileTypeReason) });
            // FileTypeMismatchReason already ends with its own nothing-changed sentence, so it is
            // used as is, without the NothingSaved suffix.
            case "file-type-mismatch":
                return Refuse(MutationOutcome.RejectionKind.Structural, FileTypeMismatchReason);
            case "name-taken":
                return Refuse(
                    MutationOutcome.RejectionKind.Structural,
                    "A file of that name already exists there in TYPO3. Nothing was saved.");
            // FileInUseSentence builds the message from the structured detail when the body has
            // one.
            case "file-in-use":
                return Refuse(MutationOutcome.RejectionKind.Validation, FileInUseSentence(body));
            case "retry-horizon-passed":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "This change is older than TYPO3 keeps changes to retry. Nothing was saved.");
            // This names the code in the message, like mutation-mismatch and restore-not-offered
            // below, so the editor can quote it.
            case "mutation-abandoned":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "TYPO3 recorded this change as not made after its answer was lost (mutation-abandoned); "
                    + "save again. Nothing was saved.");
            case "table-not-versioned":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "TYPO3 does not keep this record's table in workspaces, so a change would be live at "
                    + "once; Ixrovik edits TYPO3 only inside the workspace. Edit it in TYPO3. Nothing was "
                    + "saved.");
            case "language-version-exists":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"This {item} already has a version in that language in TYPO3. Nothing was saved.");
            case "language-mismatch":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "TYPO3 made the language version in another language than asked, so the change was "
                    + "rolled back. Nothing was saved.");
            // Thrown because the connector could not read the request at all. The code is named so
            // an administrator can match it.
            case "bad-request":
                throw new ContentWriteUnavailableException(
                    $"TYPO3's Ixrovik connector could not read the request Ixrovik sent ({refused.Refusal}), "
                    + "so nothing was saved. Ask an administrator to check that Ixrovik and the connector "
                    + "are versions made for each other.", refused);
            // These four connector-side states are grouped into one unavailability error naming
            // the raw code. Nothing about the content is judged.
            case "preserve-failed":
            case "persistent-connection":
            case "workspace-not-served":
            case "connector-not-configured":
                throw new ContentWriteUnavailableException(
                    $"TYPO3's Ixrovik connector cannot take changes right now ({refused.Refusal}), so "
                    + "nothing was saved. Ask a TYPO3 administrator.", refused);
            // This is also thrown, but with a retry hint and no raw code, since it describes the
            // journal being off.
            case "change-capture-unavailable":
                throw new ContentWriteUnavailableException(
                    "TYPO3 is not recording changes right now (its Ixrovik connector's journal is off "
                    + "or not set up), so nothing was saved. Try again in a moment.", refused);
            // Detail puts any extension detail right after "transaction", before the sentence's
            // comma.
            case "implicit-commit-refused":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"An extension of this TYPO3 site tried to end the save's database transaction"
                    + $"{Detail(body)}, so TYPO3 rolled the save back. Ask a TYPO3 administrator. "
                    + "Nothing was saved.");
            case "mutation-mismatch":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "TYPO3 already holds another change under this change's id (mutation-mismatch). "
                    + "Nothing was saved.");
            case "restore-not-offered":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"TYPO3 cannot put this back (restore-not-offered). Nothing was saved.");
            // Both expectation codes mean the revision the change was fenced on did not match.
            // Unlike ContentChanged, they give a Rejected and not a Conflict, so no current
            // revision is passed back.
            case "expect-required":
            case "expect-mismatch":
                return Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    $"TYPO3's connector did not find the revision this change was fenced on for this "
                    + $"{item} ({refused.Refusal}). {NothingSaved} Reload and try again.");
        }

        // A refusal this client did not expect, on a transport status, is read against the
        // connector library's transport vocabulary.
        if ((int)refused.Status is 400 or 401 or 403 or 415
            && ConnectorRefusalNames.IsTransport(refused.Refusal))
            throw new ContentWriteUnavailableException(
                $"TYPO3's Ixrovik connector did not accept Ixrovik's signed request ({refused.Refusal}), "
                + "so nothing was saved. Ask an administrator to check the connection.", refused);

        // As a last resort, the raw code is named, or the numeric status when the code is null or
        // empty. For example, an empty code on status 409 gives "TYPO3 refused the change (409).
        // Nothing was saved."
        return Refuse(
            MutationOutcome.RejectionKind.Validation,
            $"TYPO3 refused the change ({(string.IsNullOrEmpty(refused.Refusal) ? ((int)refused.Status).ToString(CultureInfo.InvariantCulture) : refused.Refusal)}). "
            + NothingSaved);
    }

    /// <summary>
    /// The plain rejection shape, naming no field.
    /// </summary>
    public static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message) =>
        new(kind, message);

    /// <summary>
    /// With a null field, the reason is the whole message. With a field, the message names it and
    /// carries a single FieldRejection, so the editor can mark that field.
    /// </summary>
    private static MutationOutcome.Rejected ReadOnlyField(string? field, string reason) =>
        field is null
            ? Refuse(MutationOutcome.RejectionKind.Validation, reason + " " + NothingSaved)
            : new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Validation,
                $"'{field}' cannot be saved: {reason} {NothingSaved}",
                new[] { new FieldRejection(field, reason) });

    /// <summary>TYPO3's current fence, when the body carries one in the shared revision grammar.</summary>
    private static RevisionToken? Current(RefusalAnswer? body) =>
        RevisionTokens.Read(body?.Current) is not null ? RevisionToken.From(body!.Current)! : null;

    /// <summary>
    /// Trailing periods are trimmed so the text fits inside the parentheses before the caller's own
    /// sentence end. For example, "Column 0 only." becomes " (Column 0 only)".
    /// </summary>
    private static string Detail(RefusalAnswer? body) =>
        body?.DetailText is { Length: > 0 } text ? $" ({text.TrimEnd('.')})" : "";

    /// <summary>
    /// Names where a file is still used — the pages by their uid, then how many other records
    /// may not be read there — when the refusal carries the detail; degrades to the plain
    /// sentence when it does not.
    /// </summary>
    internal static string FileInUseSentence(RefusalAnswer? body)
    {
        // Page uids keep the array's order and any duplicates. Entries that are not numbers, or
        // that do not fit in a long, are skipped.
        List<long> pages = [];
        // This stays 0 when the property is missing or not a number. TryGetInt64 also writes 0
        // when the number is not an integer that fits in a long.
        long otherReferences = 0;
        // Only an object-valued detail is read. Any other shape, or a missing body, leaves both
        // values empty, so the plain sentence comes out.
        if (body?.Detail is { ValueKind: JsonValueKind.Object } detail)
        {
            if (detail.TryGetProperty("pages", out JsonElement list)
                && list.ValueKind == JsonValueKind.Array)
            {
                // Each element is checked on its own, so one bad entry does not drop the rest.
                foreach (JsonElement item in list.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out long value))
                        pages.Add(value);
            }

            if (detail.TryGetProperty("otherReferences", out JsonElement others)
                && others.ValueKind == JsonValueKind.Number)
                others.TryGetInt64(out otherReferences);
        }

        // This collects at most two phrases, pages first, joined with ", and ".
        List<string> named = [];

        // "page" or "pages" is chosen by the count, and uids are formatted invariantly, so no
        // culture adds separators.
        if (pages.Count > 0)
            named.Add((pages.Count == 1 ? "on page " : "on pages ")
                + string.Join(", ", pages.Select(uid => uid.ToString(CultureInfo.InvariantCulture))));

        // A zero or negative count adds no phrase. String.Create with the invariant culture keeps
        // the number free of culture-specific formatting.
        if (otherReferences > 0)
            named.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"by {otherReferences} other {(otherReferences == 1 ? "record" : "records")} you may not read"));

        // For example, pages [12, 40] and otherReferences 1 give "The file is still used in TYPO3
        // (on pages 12, 40, and by 1 other record you may not read), in this workspace or another,
        // ...". With neither value, the parentheses are left out.
        return "The file is still used in TYPO3"
            + (named.Count == 0 ? "" : $" ({string.Join(", and ", named)})")
            + ", in this workspace or another, so it was not deleted. Remove it there first. Nothing was deleted.";
    }
}
