using System;
using Ixrovik.Content;

namespace Ixrovik.Reviews;

/// <summary>
/// The one blocked-page text a reviewer-guest sees, wherever the block happens — the item page itself, or a
/// relation the page is built from (its children, its data sources).
/// </summary>
public static class ReviewGuestRefusal
{
    public const string Code = "preview-review-guest-not-served";

    public const string Words = "Only the pages of your review are available to you.";

    public const string HeaderName = "Ixrovik-Read-Refusal";

    /// <summary>
    /// Header values must be ASCII-safe, so the words are percent-encoded.
    /// </summary>
    public static string HeaderValue => Uri.EscapeDataString(Words);

    public static bool IsPreviewIdentityName(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName)) return false;
        var backslash = userName.LastIndexOf('\\');
        var name = backslash < 0 ? userName : userName[(backslash + 1)..];
        // Mirrors the preview-name rule used elsewhere: the bare name or the name with a "_"
        // suffix, after any domain prefix.
        return string.Equals(name, PreviewIdentityName, StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Preview_Links_", StringComparison.OrdinalIgnoreCase);
    }

    public const string PreviewIdentityName = "Preview_Links";

    public const string WriteWords = "A review guest can read and comment on the pages of the review, but cannot change content. Nothing was saved.";

    /// <summary>Whether the reading account is the review-only Preview_Links guest.</summary>
    public static bool Of(ActingSubject person) => person is not null && IsPreviewIdentityName(person.UserName);

    /// <summary>The refusal words to say instead: the one plain line for a reviewer-guest, otherwise the page's own words.</summary>
    public static string For(ActingSubject person, string stated)
    {
        // An empty stated refusal stays empty, so the guest text only replaces an existing
        // refusal.
        if (!Of(person) || string.IsNullOrWhiteSpace(stated)) return stated;
        return Words;
    }

    /// <summary>The write refusal for a review guest: the one plain line instead of the operation's own text.</summary>
    public static string WriteRefusalFor(ActingSubject person, string stated)
    {
        // Unlike For, any stated text, even empty, becomes the guest line.
        if (!Of(person)) return stated;
        return WriteWords;
    }
}
