using Ixrovik.Content.Contracts;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol.Answers;
using RefusalAnswer = Ixrovik.Typo3.Protocol.Answers.RefusalAnswer;

namespace Ixrovik.Magnolia.Writes;

/// <summary>Reads a write answer into the contract's outcomes, and phrases a refusal.</summary>
internal static class MagnoliaWriteAnswers
{
    /// <summary>The closing words of every refusal: nothing was written.</summary>
    public const string NothingSaved = "Nothing was saved.";

    /// <summary>The mark opening a probe's handle, before the raw mutation id.</summary>
    public const string ProbePrefix = "mg1-mutation:";

    /// <summary>Reads a send's result: a refusal through <see cref="Refused"/>, an unsent write as refused, a commit without an answer as saved, an unconfirmed send as uncertain.</summary>
    /// <param name="statesCurrent">Whether a refusal's stated current revision is carried into its conflict.</param>
    public static MutationOutcome Of(MutationSendResult<MutationAnswer> result,
        ContentRef exact,
        ContentOperation operation,
        string item = "item",
        bool statesCurrent = true)
    {
        // Each kind of send result maps to one outcome. Only a committed send counts as saved, and
        // an unknown one is never reported as saved or as refused. An answered result reaches the
        // default arm and throws, so the caller must read answers itself before calling this.
        return result switch
        {
            MutationSendResult<MutationAnswer>.Refused refusal =>
                Refused(refusal.Refusal, item, statesCurrent),
            MutationSendResult<MutationAnswer>.NotWritten unsent =>
                Refuse(MutationOutcome.RejectionKind.Applicability, unsent.Reason + " " + NothingSaved),
            MutationSendResult<MutationAnswer>.Committed committed =>
                // Saved, but with no record of what changed: nothing to undo with.
                new MutationOutcome.Succeeded(new MutationReceipt(operation, exact,
                    new UndoAvailability.Unavailable("Magnolia confirms the change was saved but kept no record of what it changed, so it cannot be undone."),
                    null, null, true, [committed.Reason, "Reload to see the change as Magnolia saved it."],
                    null, null, null, null, null, null)),
            MutationSendResult<MutationAnswer>.Unknown unconfirmed =>
                // No evidence it was written or not; the handle lets the mutation be looked up by its id.
                new MutationOutcome.Uncertain(new MutationReceipt(operation, exact,
                        new UndoAvailability.Unavailable("The change was sent, but Magnolia never confirmed it: " + unconfirmed.Reason),
                        null, null, false, [unconfirmed.Reason],
                        null, null, null, null, null, null),
                    MutationProbeHandle.From(ProbePrefix + unconfirmed.MutationId.ToString("D"))),
            _ => throw new ArgumentException("An answered mutation is the face's own to answer.", nameof(result))
        };
    }

    /// <summary>Turns a connector refusal into its outcome: a conflict, a rejection in words, or an unavailable write.</summary>
    public static MutationOutcome Refused(ConnectorRefusedException refused, string item = "item", bool statesCurrent = true)
    {
        // A refusal passed in without its exception throws here, before any body is read or any
        // message is built.
        ArgumentNullException.ThrowIfNull(refused);

        // The revision the refusal says is current, when asked for and when it names a plain item revision.
        RevisionToken? current = statesCurrent
            && MagnoliaItemRevision.TryParse(refused.BodyAs<RefusalAnswer>()?.Current, out MagnoliaItemRevision said)
            && said.Composition is null
                ? said.ToToken()
                : null;
        // Refusal codes are matched exactly and case-sensitively, so "ContentChanged" and
        // "content-changed" are different codes. Only the two stamp conflicts carry the stated
        // revision. "change-capture-unavailable" is the only code that throws instead of returning
        // an outcome, and any unlisted code falls to the general message. That message shows the
        // numeric status when the code is null or empty, so a 409 with no code reads "(409)".
        return refused.Refusal switch
        {
            "bad-request" => Refuse(MutationOutcome.RejectionKind.Validation, "Magnolia could not take these values. " + NothingSaved),
            "name-exists" => Refuse(MutationOutcome.RejectionKind.Validation,
                "Another item there already has this name in Magnolia (name-exists). " + NothingSaved),
            "name-invalid" => Refuse(MutationOutcome.RejectionKind.Validation, "Magnolia does not take this name (name-invalid). " + NothingSaved),
            "lock-lost" => Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia could not hold this " + item + " for the whole save (it was moved or removed meanwhile, or the save "
                + "took too long), so nothing was saved. Try again in a moment."),
            "not-found" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "This " + item + " no longer exists in Magnolia, or your Magnolia user may no longer read it. " + NothingSaved),
            "type-not-allowed" => Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia does not allow this change here (type-not-allowed). " + NothingSaved),
            "file-too-large" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "The file is larger than Magnolia's connector copies into an upload field (file-too-large). " + NothingSaved),
            "file-source-missing" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "The file to put into the upload field is not in Magnolia, or your Magnolia user may not read it (file-source-missing). " + NothingSaved),
            "capacity-reached" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "The area already holds as many components as its definition allows in Magnolia (capacity-reached). " + NothingSaved),
            "component-not-offered" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "The area's definition in Magnolia does not offer this component (component-not-offered). " + NothingSaved),
            "evidence-key-missing" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik connector in Magnolia has no evidence key, so it cannot record saves; ask a Magnolia administrator to configure it. "
                + NothingSaved),
            "uuid-exists" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "Magnolia already holds a node with an identifier of what would be put back (uuid-exists). " + NothingSaved),
            // The stamp inside the content no longer matches: a conflict on the stated current revision.
            "ContentChanged" => new MutationOutcome.Conflict(current, ContentRevisionConflictKind.ContentChanged),
            "Changed" => new MutationOutcome.Conflict(current, ContentRevisionConflictKind.Changed),
            // The expected revision was missing or did not match.
            "expect-required" or "expect-mismatch" => new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed),
            // Another change of the same item is being saved right now.
            "locked" => Refuse(MutationOutcome.RejectionKind.Applicability,
                "Another change of this " + item + " is being saved in Magnolia right now, so nothing was saved. Try again in a moment."),
            // The connector is not recording changes (starting or recovering), so it wrote nothing.
            "change-capture-unavailable" => throw new ContentWriteUnavailableException(
                "Magnolia is not recording changes right now (its Ixrovik connector is starting or recovering), so nothing was saved. Try again in a moment.",
                null),
            "evidence-acl-broken" => Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia refuses saves by your Magnolia user: its roles let it read or remove the records "
                + "Ixrovik keeps of its saves. Ask a Magnolia administrator to fix the user's roles. " + NothingSaved),
            "access-denied" => Refuse(MutationOutcome.RejectionKind.Applicability, "Your Magnolia user may not change this " + item + ". " + NothingSaved),
            // Refused by the connector's gates on acting as the linked user.
            "subject-privileged" or "subject-unknown" or "subject-not-enabled" or "subject-disabled" or "subject-required"
                => Refuse(MutationOutcome.RejectionKind.Applicability,
                    "Magnolia does not let Ixrovik act as your linked Magnolia user (" + refused.Refusal + "). " + NothingSaved),
            // Anything else: refused in general words, with the refusal's code or the status.
            _ => Refuse(MutationOutcome.RejectionKind.Applicability, "Magnolia refused the change ("
                + (string.IsNullOrEmpty(refused.Refusal) ? ((int)refused.Status).ToString() : refused.Refusal) + "). " + NothingSaved)
        };
    }

    /// <summary>A rejection of the given kind, stating its cause.</summary>
    public static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message) => new(kind, message, null);
}
