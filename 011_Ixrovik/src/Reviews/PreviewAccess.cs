/*
 * Issues and checks the two review cookies by reading a signing secret and passing it to
 * SignedReviewCookieHelper, which does the signing and parsing. Each public call resolves the
 * secret again, so nothing is cached between calls. Generating throws when no secret can be had,
 * while validating logs the problem and returns false. A missing secret therefore blocks new
 * cookies and rejects existing ones. PreviewScopeLookup is a separate holder that pairs an
 * assignment and a review with item-match data.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;

namespace Ixrovik.Reviews;

public sealed class PreviewScopeLookup
{
    public PreviewScopeLookup()
    {
        SubtreeMemberships = new List<Ixrovik.Services.CollectionItem>();
    }

    public ReviewAssignment? Assignment { get; set; }
    public Review? Review { get; set; }
    public bool ExactItemMatch { get; set; }
    /// <summary>
    /// Getter-only and created empty in the constructor, so it is never null and callers add
    /// entries instead of replacing the list.
    /// </summary>
    public List<Ixrovik.Services.CollectionItem> SubtreeMemberships { get; }
}

public static class ReviewUnlockCookieHelper
{
    private const string SecretSettingName = "Ixrovik.ReviewUnlockSecret";
    private const string CookieNamePrefix = "ixrovik-review-unlocked-";
    public const string AssignmentCookieName = "ixrovik-review-assignment";

    private static string ResolveKey()
    {
        // Falls back to a settings-based key object built with no settings when no service
        // provider is set or it has no IReviewLinkSigningKey registered.
        var resolver = ServiceLocator.ServiceProvider?.GetService<IReviewLinkSigningKey>()
                       ?? new HostSettingReviewLinkSigningKey((IHostSettings?)null);
        return resolver.Get();
    }

    private static string GetRequiredSecret()
    {
        var secret = ResolveKey();
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException($"Required setting '{SecretSettingName}' is not configured.");
        }

        return secret;
    }

    /// <summary>
    /// An exception while reading the key and a blank key are both logged and turned into false, so
    /// validation callers never see the exception.
    /// </summary>
    private static bool TryGetRequiredSecret(out string secret)
    {
        try
        {
            secret = ResolveKey();
        }
        catch (Exception ex)
        {
            Ixrovik.TraceLogResolver.Resolve().Error(
                "Review unlock cookies are rejected because the review link signing key could not be read.",
                ex);
            secret = null!;
            return false;
        }

        if (string.IsNullOrWhiteSpace(secret))
        {
            Ixrovik.TraceLogResolver.Resolve().Error(
                $"Review unlock cookies are disabled because required setting '{SecretSettingName}' is not configured.",
                new InvalidOperationException($"Required setting '{SecretSettingName}' is not configured."));
            secret = null!;
            return false;
        }

        return true;
    }

    public static string GenerateUnlockToken(Guid reviewId, Guid assignmentId)
    {
        return SignedReviewCookieHelper.GenerateUnlockToken(reviewId, assignmentId, GetRequiredSecret());
    }

    public static bool ValidateUnlockToken(Guid reviewId, Guid assignmentId, string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        if (!TryGetRequiredSecret(out var secret))
            return false;

        var expected = SignedReviewCookieHelper.GenerateUnlockToken(reviewId, assignmentId, secret);
        return ConstantTimeEquals(expected, token);
    }

    public static string GenerateAssignmentCookie(Guid reviewId, Guid assignmentId, DateTime expiresUtc)
    {
        return SignedReviewCookieHelper.GenerateAssignmentCookie(reviewId, assignmentId, expiresUtc, GetRequiredSecret());
    }

    public static bool TryValidateAssignmentCookie(string? value, out SignedReviewAssignmentCookie? cookie)
    {
        if (!TryGetRequiredSecret(out var secret))
        {
            cookie = null;
            return false;
        }

        return SignedReviewCookieHelper.TryValidateAssignmentCookie(value, secret, DateTime.UtcNow, out cookie);
    }

    /// <summary>
    /// Gives one unlock cookie per review: the name is the prefix followed by the review id in
    /// default Guid format.
    /// </summary>
    public static string GetCookieName(Guid reviewId)
    {
        return $"{CookieNamePrefix}{reviewId}";
    }

    private static bool ConstantTimeEquals(string? a, string? b)
    {
        if (a is null || b is null)
            return a == b;

        // The shorter string is padded with zeros and the length difference is folded into diff,
        // so every position up to the longer length is read. As a result, "ab" against "abc" still
        // differs.
        var maxLength = Math.Max(a.Length, b.Length);
        var diff = a.Length ^ b.Length;

        for (var i = 0; i < maxLength; i++)
        {
            var ca = i < a.Length ? a[i] : 0;
            var cb = i < b.Length ? b[i] : 0;
            diff |= ca ^ cb;
        }

        return diff == 0;
    }
}
