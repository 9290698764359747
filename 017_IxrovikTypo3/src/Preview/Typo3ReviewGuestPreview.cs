using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Kit.Preview;
using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Preview;

/// <summary>
/// Serves the dashboard area as the TYPO3 backend user this publication's review names —
/// its <c>reviewUser</c> field, and only that one; without it the surface is not served.
/// The read carries a signed review scope for the review's pages.
/// </summary>
internal sealed class Typo3ReviewGuestPreview : IReviewGuestPreviewExtension
{
    private readonly Typo3Mount _mount;

    internal Typo3ReviewGuestPreview (Typo3Mount mount) => _mount = mount ?? throw new ArgumentNullException (nameof (mount));

    /// <inheritdoc />
    public async Task<PersonPreviewAnswer> ServeReviewGuestAsync (
        PersonPreviewRead read,
        PersonPreviewReviewGuest guest,
        CancellationToken cancellationToken)
    {
        (string? scope, string? scopeRefusal) = Scope (guest);
        // Scope returns a null scope only together with a refusal message, so the null-forgiving
        // operator is backed by that pairing.
        if (scope is null)
            return Refuse (503, "preview-review-guest-scope-unavailable", scopeRefusal!);

        // A scope is only made for a mount that names its reviewer, so the read is signed for that
        // backend user.
        ConnectorRawAnswer answer = await _mount.Reads.Client.GetRawAsync (
            ConnectorEndpoints.WhoAmI,
            null,
            _mount.ReviewUser!,
            cancellationToken).ConfigureAwait (false);
        // Any failure is folded by status: 500 and above become 502, 429 stays 429, and everything
        // else becomes 403 naming the reviewer user.
        if ((int) answer.Status is < 200 or > 299)
            return ServiceRefused ((int) answer.Status);

        return new PersonPreviewAnswer (200, "application/json", answer.Body);
    }

    /// <summary>
    /// The review scope for <paramref name="guest"/>:
    /// <c>(scope, null)</c> carrying this store's own signed grant beside the reviewer and the
    /// documents of <paramref name="guest"/>'s pages, or <c>(null, refusal)</c> — no page,
    /// no reviewer on the mount, or no signing key on this host.
    /// </summary>
    internal (string? Scope, string? Refusal) Scope (PersonPreviewReviewGuest guest)
    {
        // A review with no pages in this store is refused before anything else, so no scope is
        // ever signed with an empty page set.
        if (guest.Pages.Count == 0)
            return (null, "The review this preview belongs to holds no page of this TYPO3 store.");

        // Only the EXPLICIT field authorizes.
        string? reviewer = _mount.ReviewUser;
        // No fallback to the reading person or any other user is tried; without the mount's
        // setting the review guest is never served.
        if (reviewer is null)
            return (null, $"TYPO3 mount {_mount.Mount.Key.Value} names no reviewer backend user, so it serves no review guest; set its review guest user (the uid of a read-only backend user opted in for the connector) in the mount's settings.");

        ReviewScopeSigningKey? key = _mount.ReviewScopeKey();
        if (key is null)
            return (null, "Ixrovik holds no review-scope signing key on this host, so it cannot scope a review guest's reads of TYPO3.");

        IReadOnlyList<ReviewScopeDocument> documents = ReviewGuestScopes.DocumentsOf (guest);
        // The signature is stamped with the mount's clock, and the empty list means the scope
        // carries no further grants.
        string scope = ReviewGuestScopes.Sign (guest, _mount.StoreId, reviewer, documents, [], key, _mount.Time.GetUtcNow());
        return (scope, null);
    }

    private PersonPreviewAnswer ServiceRefused (int status)
        => status switch
        {
            >= 500 => Refuse (502, "preview-cms-unavailable", "TYPO3 could not be read for this preview."),
            429 => Refuse (429, "preview-cms-throttled", "TYPO3 throttled the review's preview; it is asked again shortly."),
            _ => Refuse (
                403,
                "preview-review-guest-not-served",
                "TYPO3 refused the reviewer backend user of mount " + _mount.Mount.Key.Value +
                ", so the review's preview cannot be read; check that the user exists, is enabled and is " +
                "opted in for the connector."),
        };

    private static long? UidOf (byte[] body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse (body);
            // Only a JSON object with a "uid" property goes on to be checked; any other root shape
            // gives null.
            if (document.RootElement is not { ValueKind: JsonValueKind.Object } root ||
                !root.TryGetProperty ("uid", out JsonElement uid))
                return null;

            // The uid may come as a number or a numeric string, but it must be above zero; 0, a
            // negative value or a fraction gives null.
            return uid.ValueKind switch
            {
                JsonValueKind.Number when uid.TryGetInt64 (out long number) && number > 0 => number,
                JsonValueKind.String when long.TryParse (uid.GetString(), out long parsed) && parsed > 0 => parsed,
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static PersonPreviewAnswer Refuse (int status, string code, string message)
        => new (
            status,
            "application/json",
            JsonSerializer.SerializeToUtf8Bytes (new { refusal = code, message }),
            new PersonPreviewRefusal (code, message));
}
