using System.Security.Claims;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>What an Ixrovik sign-in principal says about the person behind it.</summary>
public static class IxrovikSession
{
    private const string SubjectIdClaim = "ixrovik:subject_id";
    private const string LimitedPreviewClaim = "ixrovik:is_limited_preview";

    /// <summary>
    /// The subject the principal carries; false, with an empty id, when it carries none or one that
    /// does not parse.
    /// </summary>
    public static bool TryGetSubjectId(ClaimsPrincipal principal, out Guid subjectId)
    {
        subjectId = Guid.Empty;
        return principal is not null && Guid.TryParse(principal.FindFirstValue(SubjectIdClaim), out subjectId);
    }

    /// <summary>Whether the principal is a limited-preview session; the flag matches "true" in any letter case.</summary>
    public static bool IsLimitedPreview(ClaimsPrincipal principal) =>
        principal is not null
        && string.Equals(principal.FindFirstValue(LimitedPreviewClaim), "true", StringComparison.OrdinalIgnoreCase);
}
