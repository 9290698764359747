/*
 * Fixed names shared by runtime authentication: cookie and OIDC scheme names, development and
 * production cookie names, custom claim types, and the administrators role with its fixed id.
 */
namespace Ixrovik.Server.Security;

internal static class RuntimeAuthenticationDefaults
{
    public const string Scheme = "Ixrovik.RuntimeCookie";
    public const string OidcScheme = "Ixrovik.Oidc";
    public const string DevelopmentCookieName = "Ixrovik.RuntimeAuth.Dev";
    /// <summary>
    /// The __Host- prefix makes browsers accept the cookie only when it is Secure, has Path=/ and
    /// carries no Domain.
    /// </summary>
    public const string ProductionCookieName = "__Host-Ixrovik.RuntimeAuth";
    public const string SubjectIdClaim = "ixrovik:subject_id";
    public const string SubjectIdProfileKey = "Ixrovik.SubjectId";
    public const string SecurityStampClaim = "ixrovik:security_stamp";
    public const string AdministratorClaim = "ixrovik:is_administrator";
    public const string LimitedPreviewClaim = "ixrovik:is_limited_preview";
    public const string MustChangePasswordClaim = "ixrovik:must_change_password";
    public const string AdministratorsRole = @"ixrovik\Administrators";
    public static readonly Guid AdministratorsRoleId = Guid.Parse("7f45bf43-0380-4b0a-88ee-5b9b115b771f");
}
