using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Kit.Preview;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Preview.Protocol.ReviewScopes;

namespace Ixrovik.Magnolia.Preview;

/// <summary>
/// Reads a review's pages out of Magnolia as the reviewer user the mount names, under a review scope signed
/// over the review's pages.
/// </summary>
internal sealed class MagnoliaReviewGuestPreview : IReviewGuestPreviewExtension
{
    private readonly MagnoliaMount _mount;

    internal MagnoliaReviewGuestPreview(MagnoliaMount mount) =>
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    public async Task<PersonPreviewAnswer> ServeReviewGuestAsync(
        PersonPreviewRead read, PersonPreviewReviewGuest guest, CancellationToken cancellationToken)
    {
        // Shares the person preview's path rule, so a guest may also reach "whoami" as well as
        // delivery paths.
        string? endpoint = MagnoliaPersonPreview.EndpointOf(read.VendorPath);
        if (endpoint == null)
            return Refuse(404, "magnolia.preview-not-served", $"Magnolia serves only /.rest/ixrovik/v1/delivery/{{path}} to a review guest; \"{read.VendorPath}\" is not one of them.");

        (string? user, string? refusal) = Scope(guest);
        // Scope refusals come before the read, so a review with no pages or no reviewer user is
        // refused without asking Magnolia.
        if (refusal != null)
            return Refuse(403, "magnolia.preview-review-guest-not-served", refusal);

        // The null-forgiving operator holds because Scope returns no refusal only for a mount that
        // names its reviewer user; the read is signed for that user.
        ConnectorRawAnswer answer;
        try
        {
            answer = await _mount.Reads.Client.GetRawAsync(endpoint, null, _mount.ReviewUser!, cancellationToken).ConfigureAwait(false);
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
            // Both 401 and 403 from Magnolia become a 403 that points at the reviewer user's
            // setup, since the guest holds no credential of their own; other refusals pass through
            // unchanged.
            return status is 401 or 403
                ? Refuse(403, "magnolia.preview-review-guest-not-served", $"Magnolia refused the reviewer user of mount {_mount.Mount.Key.Value}, so the review's preview cannot be read; check that the user exists, is enabled and holds Ixrovik's person role.")
                : new PersonPreviewAnswer(status, answer.ContentType, answer.Body);
        }

        return new PersonPreviewAnswer(200, answer.ContentType, answer.Body);
    }

    // The review's scope signed for the mount's reviewer user over the review's pages, or why it cannot be signed.
    internal (string? User, string? Refusal) Scope(PersonPreviewReviewGuest guest)
    {
        // An empty review is refused before the reviewer user or key is looked at, so no scope is
        // ever signed over zero pages.
        if (guest.Pages.Count == 0)
            return (null, "The review this preview belongs to holds no page of this Magnolia store.");

        string? user = _mount.ReviewUser;
        if (user == null)
            return (null, $"Magnolia mount {_mount.Mount.Key.Value} names no reviewer user, so it serves no review guest; set its review guest user (a read-only Magnolia user with Ixrovik's person role) in the mount's settings.");

        ReviewScopeSigningKey? key = _mount.ReviewScopeKey();
        if (key == null)
            return (null, "Ixrovik holds no review-scope signing key on this host, so it cannot scope a review guest's reads of Magnolia.");

        // The scope is signed at the mount's clock time, over the guest's documents and an empty
        // second list.
        return (ReviewGuestScopes.Sign(
            guest,
            _mount.StoreId,
            user,
            ReviewGuestScopes.DocumentsOf(guest),
            [],
            key,
            _mount.Time.GetUtcNow()), null);
    }

    /// <summary>
    /// Maps a refused status: any 5xx to 502, 429 kept as 429, anything else to 403.
    /// </summary>
    private PersonPreviewAnswer ServiceRefused(int status) =>
        status >= 500
            ? Refuse(502, "preview-cms-unavailable", "Magnolia could not be read for this preview.")
            : status == 429
                ? Refuse(429, "preview-cms-throttled", "Magnolia throttled the review's preview; it is asked again shortly.")
                : Refuse(403, "preview-review-guest-not-served", $"Magnolia refused the reviewer user of mount {_mount.Mount.Key.Value}, so the review's preview cannot be read; check that the user exists, is enabled and holds Ixrovik's person role.");

    // The user a body was refused for, or null when the body names none.
    private static string? UserOf(byte[] body)
    {
        // Bodies that are not JSON, not an object, or have a missing, non-string or empty "user"
        // all give null.
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(body);
            return parsed.RootElement.ValueKind == JsonValueKind.Object
                && parsed.RootElement.TryGetProperty("user", out JsonElement user)
                && user.ValueKind == JsonValueKind.String
                && user.GetString() is { Length: > 0 } name
                    ? name
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same JSON refusal shape as the person preview, so both guests and people see one format.
    /// </summary>
    private static PersonPreviewAnswer Refuse(int status, string code, string message) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { refusal = code, message }), new PersonPreviewRefusal(code, message));
}
