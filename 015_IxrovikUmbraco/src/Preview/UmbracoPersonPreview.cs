/*
 * Answers one preview surface by reading the signed-in person's current Umbraco user through
 * gateways built for that person's own link, and returns it as JSON with status 200.
 * PreviewRefusalFor lets the host refuse early, and ServeAsync repeats the person and link checks,
 * so a read can't skip them. Umbraco failures and missing links become typed refusals. Refuse
 * builds every refusal, putting the same code and message in the JSON body and in the typed
 * refusal.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Extensions.Preview;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Preview;

/// <summary>
/// Serves a signed-in person their own Umbraco back-office account, read through that person's
/// own linked connection, so the site answers as that user and not as the mount's.
/// </summary>
internal sealed class UmbracoPersonPreview : IPersonPreviewExtension
{
    /// <summary>The request's surface id; the <c>umbraco.</c> prefix names the site.</summary>
    public const string WhoAmISurface = "umbraco.whoami";

    /// <summary>
    /// Supplies the person links, their refusal text and the per-person preview gateways.
    /// </summary>
    private readonly UmbracoMount _mount;

    internal UmbracoPersonPreview(UmbracoMount mount) => _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <inheritdoc />
    public IReadOnlyList<string> Surfaces { get; } = [WhoAmISurface];

    /// <inheritdoc />
    public IReadOnlyList<PersonPreviewCredentialSlot> CredentialSlots { get; } = [PersonPreviewCredentialSlot.BearerAuthorization()];

    /// <inheritdoc />
    public string? PreviewRefusalFor(ActingSubject subject) =>
        IsPerson(subject)
            ? _mount.PersonLinkRefusalFor(subject)
            : "This Umbraco site is read as each person's own back-office user, and no signed-in person is known for this read.";

    /// <inheritdoc />
    public PersonPreviewAnswer ShapeRefusal(int status, PersonPreviewRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return Refuse(status, refusal.Code, refusal.Message);
    }

    /// <inheritdoc />
    public async Task<PersonPreviewAnswer> ServeAsync(PersonPreviewRead read, ActingSubject person, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Served without the refusal check having run first, the person is checked again.
        if (!IsPerson(person))
            return Refuse(409, "preview-person-required", "An Umbraco site's account area is served as the signed-in person's own back-office user, and this read carries no signed-in person.");
        // Only a link in the Linked state with a non-null Incarnation passes. That incarnation
        // picks the gateways below. Any other state answers 409, using the mount's refusal text or
        // a fallback message when the mount gives none.
        if (_mount.PersonLinkOf(person) is not { State: UmbracoPersonLinkState.Linked, Incarnation: { } incarnation })
            return Refuse(409, "preview-person-required", _mount.PersonLinkRefusalFor(person) ?? "This person is not linked to a back-office user of this Umbraco site.");

        UmbracoCurrentUser user;
        try
        {
            // UmbracoPreviewExtensions.For builds this extension only for a mount whose Preview is
            // set.
            var gateways = _mount.Preview.PersonGateways(person, incarnation);
            user = await gateways.Management.GetCurrentUserAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // Throttling maps to 429 so the caller can retry. Credential, token and link problems
            // map to 409 and pass on Umbraco's own reason. Any other refusal kind maps to 502.
            // Exceptions other than UmbracoRefusedException are not caught here.
            return refused.Kind switch
            {
                UmbracoRefusalKind.RateLimited => Refuse(429, PersonPreviewRefusalCodes.CmsThrottled, "Umbraco throttled the person preview; please retry shortly."),
                UmbracoRefusalKind.CredentialRejected or UmbracoRefusalKind.TokenRefused or UmbracoRefusalKind.LinkMissing or UmbracoRefusalKind.LinkBroken
                    => Refuse(409, "preview-person-required", refused.Refusal.Reason),
                _ => Refuse(502, PersonPreviewRefusalCodes.CmsUnavailable, "Umbraco could not be read for this person preview."),
            };
        }

        // The user is serialized with the default JsonSerializer options.
        return new PersonPreviewAnswer(200, "application/json", JsonSerializer.SerializeToUtf8Bytes(user));
    }

    /// <summary>
    /// NotNullWhen lets callers use subject without further null checks once this returns true. A
    /// blank SubjectId counts as no person.
    /// </summary>
    private static bool IsPerson([NotNullWhen(true)] ActingSubject? subject) =>
        subject is { Kind: ActingSubjectKind.Person } && !string.IsNullOrWhiteSpace(subject.SubjectId);

    /// <summary>The body and the typed refusal carry the same code and message.</summary>
    private static PersonPreviewAnswer Refuse(int status, string code, string message) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { refusal = code, message }), new PersonPreviewRefusal(code, message));
}
