using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Preview;

/// <summary>
/// Serves a signed-in person their own TYPO3 backend dashboard, answered by the
/// <c>typo3-ext</c> connector from that backend user's own point of view.
/// </summary>
internal sealed class Typo3PersonPreview : IPersonPreviewExtension
{
    /// <summary>The request's surface id — the <c>typo3.</c> prefix names the connector.</summary>
    public const string WhoAmISurface = "typo3.whoami";

    /// <summary>The connector's per-person dashboard read.</summary>
    public const string WhoAmIPath = "/typo3/ixrovik/v1/whoami";

    private readonly Typo3Mount _mount;

    /// <inheritdoc />
    public IReadOnlyList<string> Surfaces { get; } = [WhoAmISurface];

    /// <inheritdoc />
    public IReadOnlyList<PersonPreviewCredentialSlot> CredentialSlots { get; } =
        [
            PersonPreviewCredentialSlot.BearerAuthorization(),
        ];

    internal Typo3PersonPreview (Typo3Mount mount) => _mount = mount ?? throw new ArgumentNullException (nameof (mount));

    /// <inheritdoc />
    public string? PreviewRefusalFor (ActingSubject subject)
    {
        // A null subject, a subject that is not a person, or a blank subject ID is refused here,
        // before the mount's own person-link check.
        if (!IsPerson (subject))
            return "This TYPO3 site is read as each person's own TYPO3 backend user, and no signed-in " +
                   "person is known for this read.";

        return _mount.PersonLinkRefusalFor (subject);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Refusals are shaped here with exactly the connector's own code and words.
    /// </remarks>
    public PersonPreviewAnswer ShapeRefusal (int status, PersonPreviewRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull (refusal);
        return Refuse (status, refusal.Code, refusal.Message);
    }

    /// <inheritdoc />
    public async Task<PersonPreviewAnswer> ServeAsync (
        PersonPreviewRead read,
        ActingSubject person,
        CancellationToken cancellationToken)
    {
        // The same person check runs again, because ServeAsync can be called without
        // PreviewRefusalFor having run first, and here it answers 409.
        if (!IsPerson (person))
            return Refuse (
                409,
                "preview-person-required",
                "A TYPO3 site's dashboard area is re-served as the signed-in person's own " +
                "TYPO3 backend user, and this read carries no signed-in person.");

        // The acting person as the connector's own identity.
        Integrations.Kit.MountPersonLink link = _mount.License.MountPersonLink (
            _mount.Mount.Key.Value,
            news: new NoticeTo (
                Severity.Informative,
                message: "Keyed `{kind}` person subject `{subject}` had no named form of its own, so TYPO3 " +
                         "attributes its edits to `person:{subject}`.",
                cause: "The connector's identity vocabulary is named, while a Ixrovik host names one explicitly.",
                because: "A named-principal mount passes a person's own kinded subject (`github:8675309`, `orcid:…`, " +
                         "`oauth:…`), and TYPO3 attributes its own person by `{namespace}:{value}`, assigning a new " +
                         "numeric subject a `person:{subject}` identity.",
                action: "Check the TYPO3 changelog column for the expected value, or key the person by a kind the " +
                        "connector already names (`typo3`, `user`, `uid`, `username`, `email`, `ixrovik`) when it " +
                        "must land as a named identity.",
                subject: new
                {
                    Source = "release-ledger:typo3",
                    Kind = person.Principal.Kind,
                    Subject = person.SubjectId,
                }));

        // The request carries the reader's own bearer credential, so TYPO3 answers as that backend
        // user and not as the mount's signing identity.
        ConnectorRawAnswer answer = await _mount.Client.GetRawAsync (
            WhoAmIPath,
            cancellationToken,
            PersonPreviewRead.Bearer (read.Input)).ConfigureAwait (false);
        // The shared failure shaping chooses between this 502 refusal, the throttled message and
        // whatever else the connector answered.
        if (!answer.Succeeded)
            return this.ShapeConnectorFailure (
                answer,
                serviceRefused: Refuse (
                    502,
                    "preview-cms-unavailable",
                    "TYPO3 could not be read for this established person preview."),
                throttledMessage: "TYPO3 throttled the person preview — please retry shortly.");

        // The connector's body is passed on unchanged, with no parsing or filtering on this side.
        return new PersonPreviewAnswer (200, "application/json", answer.Body);
    }

    private static bool IsPerson ([NotNullWhen (true)] ActingSubject? subject)
        => subject is not null && subject.Kind == ActingSubjectKind.Person && !string.IsNullOrWhiteSpace (subject.SubjectId);

    /// <summary>
    /// The connector's subject refusal code in <paramref name="body"/>, when it names one.
    /// </summary>
    /// <remarks>Anything these do not recognise keeps the neutral sentence.</remarks>
    private static string? SubjectRefusalOf (byte[] body)
    {
        // A body that is not JSON, that has no "refusal" property, or whose refusal is not a
        // subject code gives null. A "refusal" that is not a string makes GetString throw
        // InvalidOperationException, which this catch does not handle.
        try
        {
            using JsonDocument document = JsonDocument.Parse (body);
            string? refusal = document.RootElement.TryGetProperty ("refusal", out JsonElement refusalCode)
                ? refusalCode.GetString()
                : null;
            return refusal is not null && ConnectorRefusals.IsSubjectRefusal (refusal) ? refusal : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The JSON body and the typed refusal carry the same code and message, so both sides can match
    /// on the code.
    /// </summary>
    private static PersonPreviewAnswer Refuse (int status, string code, string message)
        => new (
            status,
            "application/json",
            JsonSerializer.SerializeToUtf8Bytes (new { refusal = code, message }),
            new PersonPreviewRefusal (code, message));
}
