using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;

namespace Ixrovik.Magnolia.Preview;

/// <summary>
/// Reads the signed-in person's own preview of a Magnolia site: <c>/.rest/ixrovik/v1/whoami</c> and
/// <c>/.rest/ixrovik/v1/delivery/…</c>, both as the person's own linked Magnolia user.
/// </summary>
internal sealed class MagnoliaPersonPreview : IPersonPreviewExtension
{
    public const string DeliverySurface = "magnolia.delivery";
    public const string WhoAmISurface = "magnolia.whoami";

    public IReadOnlyList<string> Surfaces { get; } = [DeliverySurface, WhoAmISurface];

    public IReadOnlyList<PersonPreviewCredentialSlot> CredentialSlots { get; } = [PersonPreviewCredentialSlot.BearerAuthorization()];

    private readonly MagnoliaMount _mount;

    internal MagnoliaPersonPreview(MagnoliaMount mount) =>
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <summary>
    /// Returns null when the preview may go ahead, otherwise the reason it cannot.
    /// </summary>
    public string? PreviewRefusalFor(ActingSubject subject) =>
        IsPerson(subject)
            ? _mount.PersonLinkRefusalFor(subject)
            : "This Magnolia site is read as each person's own Magnolia user, and no signed-in person is known for this read.";

    public PersonPreviewAnswer ShapeRefusal(int status, PersonPreviewRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return Refuse(status, refusal.Code, refusal.Message);
    }

    public async Task<PersonPreviewAnswer> ServeAsync(PersonPreviewRead read, ActingSubject person, CancellationToken cancellationToken)
    {
        // The path is checked before the person, so an unserved path is a 404
        // whatever the caller.
        string? endpoint = EndpointOf(read.VendorPath);
        if (endpoint == null)
            return Refuse(404, "magnolia.preview-not-served", $"Magnolia serves only /.rest/ixrovik/v1/{{whoami,delivery/…}} to previews; \"{read.VendorPath}\" is not one of them.");
        if (!IsPerson(person))
            return Refuse(400, "magnolia.preview-without-person", "a preview names the person to view as, and no person identifier");
        // The read carries no credential (the host keeps those), so it is signed for the Magnolia
        // user the person is linked to.
        if (_mount.PersonLinkOf(person) is not { State: MountPersonLinkState.Linked, User: { } user })
            return Refuse(403, PersonPreviewRefusalCodes.PersonRefused, _mount.PersonLinkRefusalFor(person) ?? "This person is not linked to a Magnolia user of this site.");

        ConnectorRawAnswer answer;
        try
        {
            answer = await _mount.Reads.Client.GetRawAsync(endpoint, null, user, cancellationToken).ConfigureAwait(false);
        }
        // The connector client raises an unreachable Magnolia and its own timeout rather than answering them.
        catch (HttpRequestException)
        {
            return Refuse(502, "magnolia.connector-outage", $"mount {_mount.Mount.Key.Value} could not reach Magnolia to serve this preview from");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Refuse(504, "magnolia.connector-timeout", "Magnolia did not answer before the connector gave up");
        }

        if (!answer.Succeeded)
        {
            int status = (int)answer.Status;
            // A 401 whose body carries a "subject-" refusal is turned into a 409, so the preview
            // is never answered as if a shared user had been refused; any other refusal passes
            // through with Magnolia's own status and body.
            return status == 401 && IsSubjectRefusal(answer.Body)
                ? Refuse(409, "magnolia.subject-not-distinct", "Magnolia could not tell this signed-in person apart from others, and a preview is never served as a shared Magnolia user")
                : new PersonPreviewAnswer(status, answer.ContentType, answer.Body);
        }

        return new PersonPreviewAnswer(200, answer.ContentType, answer.Body);
    }

    internal static string? EndpointOf(string vendorPath)
    {
        const string root = "/.rest/ixrovik/v1/";
        const string deliveryPrefix = "delivery/";

        // Null or empty paths, and paths outside the connector root, are not served; the check is
        // ordinal, so case must match.
        if (string.IsNullOrEmpty(vendorPath) || !vendorPath.StartsWith(root, StringComparison.Ordinal))
            return null;

        string endpoint = vendorPath[root.Length..];
        if (endpoint == "whoami")
            return endpoint;

        // A delivery path is served only when something follows "delivery/" and the whole vendor
        // path is in canonical form; "/.rest/ixrovik/v1/delivery/" alone returns null.
        return endpoint.StartsWith(deliveryPrefix, StringComparison.Ordinal)
            && endpoint.Length > deliveryPrefix.Length
            && Ixrovik.Integrations.Kit.Connectors.ConnectorPathForm.IsCanonical(vendorPath)
                ? endpoint
                : null;
    }

    // Whether the connector refused the body for want of a signed-in person.
    private static bool IsSubjectRefusal(byte[] body)
    {
        // A body that is not JSON counts as no subject refusal rather than failing the preview.
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(body);
            // A "refusal" property that is not a string makes GetString throw
            // InvalidOperationException, which is not caught here.
            return parsed.RootElement.TryGetProperty("refusal", out JsonElement refusal)
                && refusal.GetString() is { } code
                && code.StartsWith("subject-", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A person needs a non-blank subject id; a service or anonymous subject is never a person
    /// here.
    /// </summary>
    private static bool IsPerson([NotNullWhen(true)] ActingSubject? subject) =>
        subject is not null && subject.Kind == ActingSubjectKind.Person && !string.IsNullOrWhiteSpace(subject.SubjectId);

    /// <summary>
    /// Refusals carry the same code and message both in the JSON body and in the typed refusal, so
    /// callers can read either.
    /// </summary>
    private static PersonPreviewAnswer Refuse(int status, string code, string message) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { refusal = code, message }), new PersonPreviewRefusal(code, message));
}
