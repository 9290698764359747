/*
 * Builds and checks two signed cookie values from one shared secret, passing the signing and
 * comparison to Ixrovik.Security.SignedTokenHelper. The assignment cookie carries its fields and
 * expiry as plain text followed by a signature, so validation can rebuild the signed text from the
 * cookie alone. The unlock token is only a signature and is checked by recomputing it from known
 * ids. Neither keeps state: callers supply the secret and, for validation, the current time.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Ixrovik.Reviews;

/// <summary>
/// A validated, decoded review assignment cookie token.
/// </summary>
public sealed class SignedReviewAssignmentCookie
{
    public Guid AssignmentId { get; set; }
    public Guid ReviewId { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

/// <summary>
/// Signing helpers for review cookies.
///
/// Assignment cookie value format:
///   "v1|<reviewId>|<assignmentId>|<expiresUtcTicks>|<signature>"
/// where signature is computed over "v1|<reviewId>|<assignmentId>|<expiresUtcTicks>"
///
/// Unlock cookie value format:
///   signature computed over reviewId + ":" + assignmentId
/// </summary>
public static class SignedReviewCookieHelper
{
    private const string Version = "v1";

    // ------------------------------------------------------------------ //
    //  Assignment cookie                                                   //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Produces a signed, version-prefixed, expiration-bearing cookie value
    /// binding both reviewId and assignmentId.
    /// </summary>
    public static string GenerateAssignmentCookie(Guid reviewId, Guid assignmentId, DateTime expiresUtc, string secret)
    {
        if (reviewId == Guid.Empty)
            throw new ArgumentException("Review id is required.", nameof(reviewId));
        if (assignmentId == Guid.Empty)
            throw new ArgumentException("Assignment id is required.", nameof(assignmentId));
        if (string.IsNullOrWhiteSpace(secret))
            throw new ArgumentException("Secret is required.", nameof(secret));

        // ToUniversalTime treats an Unspecified DateTime as local time and converts it. The ticks
        // are written as invariant digits, giving a payload like
        // v1|<reviewId>|<assignmentId>|<ticks>.
        var ticks = expiresUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        var payload = $"{Version}|{reviewId:D}|{assignmentId:D}|{ticks}";
        var sig = ComputeSignature(payload, secret);
        return $"{payload}|{sig}";
    }

    /// <summary>
    /// Validates a cookie value produced by <see cref="GenerateAssignmentCookie"/>.
    /// Parses the embedded reviewId and assignmentId, verifies the signature, and checks expiry.
    /// </summary>
    public static bool TryValidateAssignmentCookie(
        string? value,
        string secret,
        DateTime nowUtc,
        out SignedReviewAssignmentCookie? cookie)
    {
        cookie = null;

        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(secret))
            return false;

        // Split on '|' – expect exactly 5 segments: "v1", reviewId, assignmentId, ticks, sig
        var parts = value.Split('|');
        // Exactly five parts are required, so any extra or missing '|' rejects the value before
        // any field is parsed.
        if (parts.Length != 5)
            return false;

        if (!string.Equals(parts[0], Version, StringComparison.Ordinal))
            return false;

        if (!Guid.TryParse(parts[1], out var reviewId))
            return false;

        if (!Guid.TryParse(parts[2], out var assignmentId))
            return false;

        // NumberStyles.None accepts digits only, so signs, spaces and group separators make
        // parsing fail and negative ticks cannot be read.
        if (!long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks))
            return false;

        // The signed text is rebuilt from the raw parts, not from the parsed Guids. It therefore
        // matches the generated payload only when the cookie text is unchanged, letter case and
        // hyphens included.
        var payload = $"{parts[0]}|{parts[1]}|{parts[2]}|{parts[3]}";
        if (!ConstantTimeEquals(ComputeSignature(payload, secret), parts[4]))
            return false;

        // The signature is checked before expiry, so an unsigned value never reaches the date
        // check; an expiry equal to nowUtc already counts as expired.
        var expiresUtc = new DateTime(ticks, DateTimeKind.Utc);
        if (expiresUtc <= nowUtc.ToUniversalTime())
            return false;

        cookie = new SignedReviewAssignmentCookie
        {
            ReviewId = reviewId,
            AssignmentId = assignmentId,
            ExpiresUtc = expiresUtc
        };
        return true;
    }

    // ------------------------------------------------------------------ //
    //  Unlock cookie                                                       //
    // ------------------------------------------------------------------ //

    public static string GenerateUnlockToken(Guid reviewId, Guid assignmentId, string secret)
    {
        if (reviewId == Guid.Empty)
            throw new ArgumentException("Review id is required.", nameof(reviewId));
        if (assignmentId == Guid.Empty)
            throw new ArgumentException("Assignment id is required.", nameof(assignmentId));
        if (string.IsNullOrWhiteSpace(secret))
            throw new ArgumentException("Secret is required.", nameof(secret));

        // No expiry is included: the same review and assignment ids with the same secret give the
        // same token every time.
        var payload = $"{reviewId:D}:{assignmentId:D}";
        return ComputeSignature(payload, secret);
    }

    // ------------------------------------------------------------------ //
    //  Shared helpers                                                      //
    // ------------------------------------------------------------------ //

    private static string ComputeSignature(string payload, string secret)
    {
        return Ixrovik.Security.SignedTokenHelper.ComputeSignature(payload, secret);
    }

    private static bool ConstantTimeEquals(string? a, string? b)
    {
        return Ixrovik.Security.SignedTokenHelper.ConstantTimeEquals(a, b);
    }
}
