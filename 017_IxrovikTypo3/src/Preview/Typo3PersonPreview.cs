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
using Ixrovik.Integrations.Kit.Preview;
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

        // The acting person as the connector's own identity: the backend user they are linked to.
        Integrations.Kit.MountPersonLink? link = _mount.PersonLinkOf (person);
        if (link is not { State: MountPersonLinkState.Linked, User: { } user })
            return Refuse (409, "preview-person-required", _mount.PersonLinkRefusalFor (person)
                ?? "This person is not linked to a TYPO3 backend user of this site.");

        // The request is signed for the person's own backend user, so TYPO3 answers as that
        // backend user and not as the mount's signing identity.
        ConnectorRawAnswer answer = await _mount.Reads.Client.GetRawAsync (
            ConnectorEndpoints.WhoAmI,
            null,
            user,
            cancellationToken).ConfigureAwait (false);
        // The failure shaping chooses between this 502 refusal, the throttled message and
        // whatever else the connector answered.
        if ((int) answer.Status is < 200 or > 299)
            return (int) answer.Status switch
            {
                429 => Refuse (429, "preview-cms-throttled", "TYPO3 throttled the person preview — please retry shortly."),
                >= 500 => Refuse (
                    502,
                    "preview-cms-unavailable",
                    "TYPO3 could not be read for this established person preview."),
                var status => new PersonPreviewAnswer (status, answer.ContentType, answer.Body),
            };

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
