using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Server;

/// <summary>The CMS sign-ins the sign-in page offers: the lead mount's offer, if any, the configured
/// sign-in schemes, and the lead sign-ins whose failures the page can name.</summary>
internal sealed record LoginCmsChoices(
    LeadSignInOffer? Lead,
    IReadOnlyList<ICmsSignInScheme> Schemes,
    IReadOnlyList<ILeadSignIn> Leads)
{
    /// <summary>No CMS sign-in at all: the page offers only its own form and single sign-on.</summary>
    public static LoginCmsChoices None { get; } = new(null, [], []);
}
