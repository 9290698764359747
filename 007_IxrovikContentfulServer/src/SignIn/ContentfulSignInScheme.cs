using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// Contentful's <see cref="ICmsSignInScheme"/>: the provider and scheme names, the CMS's display
/// name, its administrator role name and the failure messages of its sign-in.
/// </summary>
internal sealed class ContentfulSignInScheme : ICmsSignInScheme
{
    /// <summary>
    /// Also serves as an error code: FailureMessage maps it to the generic failure text.
    /// </summary>
    public const string ProviderName = "contentful";
    public const string SchemeName = "Ixrovik.Contentful";
    public const string GenericFailureReason = "Contentful sign-in could not be completed.";

    /// <summary>Failure code the callback attaches when the account has no access to the sign-in space — configuration, not identity, is at fault, and the message says so.</summary>
    public const string NotMemberCode = "contentful-not-member";

    public const string NotMemberReason = "Your Contentful account has no access to the space people sign in with.";

    public string Provider => ProviderName;

    /// <summary>The CMS's human-readable name on the sign-in screen (<see cref="ICmsSignInScheme.CmsName"/>).</summary>
    public string CmsName => "Contentful";

    /// <summary>
    /// This CMS's own vocabulary for a space administrator (<see cref="ICmsSignInScheme.AdministratorRoleName"/>).
    /// </summary>
    public string AdministratorRoleName => ContentfulSpaceAdministrator.RoleName;

    /// <inheritdoc cref="ICmsSignInScheme.AuthenticationScheme"/>
    public string AuthenticationScheme => SchemeName;

    /// <summary>
    /// Unknown codes answer null, leaving the message to the caller.
    /// </summary>
    public string? FailureMessage(string errorCode) => errorCode switch
    {
        ProviderName => GenericFailureReason,
        NotMemberCode => NotMemberReason,
        _ => null,
    };
}
