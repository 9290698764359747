using System.Text.Json.Serialization;
using Ixrovik.Hosting;

namespace Ixrovik.Settings;

/// <summary>
/// The review settings in effect: the comment-resolution agent profile and the four invitation settings.
/// </summary>
public class ReviewsSettings
{
    /// <summary>Agent profile that answers review conversations; absent uses the configured default.</summary>
    public SettingsId? CommentResolveProfileId { get; set; }

    /// <summary>Subject of the review invitation email.</summary>
    public string InvitationEmailSubject { get; set; } = string.Empty;

    /// <summary>Text of the review invitation email.</summary>
    public string InvitationEmailBody { get; set; } = string.Empty;

    /// <summary>Sender address of the review invitation email.</summary>
    public string InvitationFromEmailAddress { get; set; } = string.Empty;

    /// <summary>Base address of the links in the review invitation email.</summary>
    public string InvitationBaseUrl { get; set; } = string.Empty;

    /// <summary>Makes a shallow copy of the value.</summary>
    public ReviewsSettings Clone() => (ReviewsSettings)this.MemberwiseClone();
}

/// <summary>
/// The administrator's review settings stored over the shipped ones. Each field is either specified or unspecified;
/// an unspecified field reads the shipped value.
/// </summary>
public class ReviewsSettingsPatch
{
    /// <summary>Agent profile that answers review conversations.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> CommentResolveProfileId { get; set; }

    /// <summary>Subject of the invitation email.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<string> InvitationEmailSubject { get; set; }

    /// <summary>Text of the invitation email.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<string> InvitationEmailBody { get; set; }

    /// <summary>Sender address of the invitation email.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<string> InvitationFromEmailAddress { get; set; }

    /// <summary>Base address of the links in the invitation email.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<string> InvitationBaseUrl { get; set; }
}

/// <summary>Builds the review settings an administrator sees from the shipped values and their own.</summary>
public static class ReviewsSettingsMerge
{
    /// <summary>The shipped values with the administrator's set fields over them.</summary>
    public static ReviewsSettings Apply(ReviewsSettings defaults, ReviewsSettingsPatch overrides)
    {
        // The shallow copy means the returned settings never share later field changes with the
        // defaults; SettingsId values are still shared as they are.
        var settings = defaults.Clone();
        if (overrides == null)
        {
            return settings;
        }

        // A field without a value keeps the shipped value; one with a value replaces it.
        if (overrides.CommentResolveProfileId.Value is { } setCommentResolveProfileId) settings.CommentResolveProfileId = setCommentResolveProfileId;
        if (overrides.InvitationEmailSubject.Value is { } setInvitationEmailSubject) settings.InvitationEmailSubject = setInvitationEmailSubject;
        if (overrides.InvitationEmailBody.Value is { } setInvitationEmailBody) settings.InvitationEmailBody = setInvitationEmailBody;
        if (overrides.InvitationFromEmailAddress.Value is { } setInvitationFromEmailAddress) settings.InvitationFromEmailAddress = setInvitationFromEmailAddress;
        if (overrides.InvitationBaseUrl.Value is { } setInvitationBaseUrl) settings.InvitationBaseUrl = setInvitationBaseUrl;
        return settings;
    }

    /// <summary>
    /// The patch the setter stores after applying one update to what is stored already.
    /// An unspecified update keeps what is stored; a set or cleared one replaces it, so a
    /// setter that sends only the fields it handles never clears what another setter stored.
    /// </summary>
    public static ReviewsSettingsPatch Overlay(ReviewsSettingsPatch stored, ReviewsSettingsPatch update)
    {
        // With nothing stored yet, every field starts unspecified, so the result holds only what
        // the update sets.
        var current = stored ?? new ReviewsSettingsPatch();
        return new ReviewsSettingsPatch
        {
            CommentResolveProfileId = Fold(current.CommentResolveProfileId, update.CommentResolveProfileId),
            InvitationEmailSubject = Fold(current.InvitationEmailSubject, update.InvitationEmailSubject),
            InvitationEmailBody = Fold(current.InvitationEmailBody, update.InvitationEmailBody),
            InvitationFromEmailAddress = Fold(current.InvitationFromEmailAddress, update.InvitationFromEmailAddress),
            InvitationBaseUrl = Fold(current.InvitationBaseUrl, update.InvitationBaseUrl),
        };
    }

    private static PatchValue<T> Fold<T>(PatchValue<T> stored, PatchValue<T> update)
    {
        // An unspecified field keeps what is stored, so a setter that sends only its own fields
        // leaves the others alone.
        if (!update.IsSpecified)
        {
            return stored;
        }

        // A cleared field becomes unspecified rather than a stored null, so the shipped value is
        // read again and the field is left out when written.
        return update.IsClear ? PatchValue<T>.Unspecified : update;
    }
}
