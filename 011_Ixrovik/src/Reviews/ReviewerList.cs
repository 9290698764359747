using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Ixrovik.Users;

namespace Ixrovik.Reviews;

/// <summary>One reviewer to invite — an email, an optional name for the invitation text, and,
/// for a site-local login, the login account whose identity the address confirms.</summary>
public sealed class ReviewerCandidate
{
    public string Name { get; set; }
    public string Email { get; set; }
    /// <summary>
    /// Null when the reviewer is invited by address alone.
    /// </summary>
    public string UserName { get; set; }
}

/// <summary>
/// Validates and normalises an incoming reviewer list down to the rules request and command composition need:
/// list present, at most <see cref="DefaultMaxReviewers"/> entries, well-formed
/// and de-duplicated addresses, no address already assigned to the review, and — under a delivery restriction —
/// only the resolved login's one confirmed address. Pure, so the rules are provable without a database.
/// </summary>
public static class ReviewerListValidator
{
    /// <summary>A sane per-review ceiling; comfortably above any plausible hand-picked reviewer list.</summary>
    public const int DefaultMaxReviewers = 50;

    /// <summary>The practical ceiling on an email address.</summary>
    public const int MaxEmailLength = 320;

    public const int MaxNameLength = 200;

    /// <summary>The single shared address-format gate for a reviewer or notification address. Returns the
    /// canonical lower-cased form, or null when the address is absent, over-long, or malformed.</summary>
    public static string NormalizeEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var trimmed = email.Trim();
        if (trimmed.Length > MaxEmailLength) return null;
        try
        {
            var parsed = new MailAddress(trimmed);
            return string.Equals(parsed.Address, trimmed, StringComparison.OrdinalIgnoreCase)
                ? parsed.Address.ToLowerInvariant()
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Throws ArgumentException on the first broken rule; returns the accepted reviewers in input
    /// order with duplicates dropped.
    /// </summary>
    public static IReadOnlyList<ReviewerCandidate> Validate(
        IEnumerable<ReviewerCandidate> reviewers,
        ReviewInvitationRestriction restriction,
        IEnumerable<string> alreadyAssignedEmails = null,
        int maxReviewers = DefaultMaxReviewers)
    {
        // Zero or negative limits fall back to the default rather than rejecting every list.
        if (maxReviewers <= 0) maxReviewers = DefaultMaxReviewers;

        var incoming = (reviewers ?? Enumerable.Empty<ReviewerCandidate>()).Where(r => r != null).ToList();
        if (incoming.Count == 0)
            throw new ArgumentException("At least one reviewer is required");

        string restrictedTo = null;
        if (restriction != null)
        {
            restrictedTo = NormalizeEmail(restriction.Email);
            if (restrictedTo == null)
                throw new ArgumentException(
                    "This account has no email address on file, so it cannot invite reviewers.");
        }

        // Unparseable existing addresses are ignored, so they count neither as duplicates nor
        // toward the reviewer ceiling.
        var alreadyAssigned = new HashSet<string>(
            (alreadyAssignedEmails ?? Enumerable.Empty<string>())
                .Select(NormalizeEmail)
                .Where(e => e != null),
            StringComparer.OrdinalIgnoreCase);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var accepted = new List<ReviewerCandidate>();

        foreach (var reviewer in incoming)
        {
            var email = NormalizeEmail(reviewer.Email);
            if (email == null)
                throw new ArgumentException("Invalid reviewer email address: '" + Truncate(reviewer.Email, 64) + "'");

            // When restricted, the resolved login's confirmed address is the only one accepted.
            if (restrictedTo != null && !string.Equals(email, restrictedTo, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "Review invitations from this account can only be sent to " + restrictedTo + ".");

            // An address can appear once per request even if it arrives twice.
            if (!seen.Add(email)) continue;

            if (alreadyAssigned.Contains(email))
                throw new ArgumentException("Reviewer " + email + " is already assigned to this review");

            // Under a restriction the invitee is always the restricted account, so its name and
            // login replace what the request sent.
            var name = restriction != null && !string.IsNullOrWhiteSpace(restriction.Name)
                ? restriction.Name.Trim()
                : (reviewer.Name ?? string.Empty).Trim();
            if (name.Length == 0)
                name = email.Substring(0, email.IndexOf('@'));
            if (name.Length > MaxNameLength)
                name = name.Substring(0, MaxNameLength);

            var userName = restriction != null
                ? restriction.UserName
                : NullIfBlank(reviewer.UserName);

            accepted.Add(new ReviewerCandidate { Name = name, Email = email, UserName = userName });
        }

        // Checked after de-duplication: with 45 already assigned and the limit at 50, six new
        // distinct addresses fail while five pass.
        if (alreadyAssigned.Count + accepted.Count > maxReviewers)
            throw new ArgumentException($"A review can have at most {maxReviewers} reviewers");

        return accepted;
    }

    private static string NullIfBlank(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string Truncate(string value, int max)
    {
        if (value == null) return string.Empty;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed.Substring(0, max) + "…";
    }
}
