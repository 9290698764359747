namespace Ixrovik.Server.ContentMounts.Settings;

using System.Security.Claims;
using Ixrovik.Server.Security;

/// <summary>Who may connect their identity to a CMS mount.</summary>
public static class MountAccountLinkRule
{
   /// <summary>Whether a person may connect their identity to a mount, and as whom.</summary>
   /// <param name="user">The person.</param>
   /// <param name="subjectId">Their subject.</param>
   /// <returns>Yes when they may.</returns>
   public static bool MayLink(ClaimsPrincipal user, out Guid subjectId)
   {
      ArgumentNullException.ThrowIfNull(user);
      // Set before the check so a false result always leaves the subject empty.
      subjectId = Guid.Empty;
      // An authenticated session is not enough: limited-preview sessions and an empty or missing
      // subject are refused.
      return (user.Identity?.IsAuthenticated ?? false) && !IxrovikSession.IsLimitedPreview(user) && IxrovikSession.TryGetSubjectId(user, out subjectId) && subjectId != Guid.Empty;
   }
}
