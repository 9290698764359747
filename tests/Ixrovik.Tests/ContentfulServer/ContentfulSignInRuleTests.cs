using System.Text.Json;
using Ixrovik.Contentful.Server.SignIn;
using Ixrovik.Server.Security.SignIn;
using Xunit;

namespace Ixrovik.Tests.ContentfulServer;

public class ContentfulSignInRuleTests
{
    private static JsonElement Members(string json) => JsonDocument.Parse(json).RootElement;

    [Theory]
    [InlineData(true, CmsAdministratorRole.Held)]
    [InlineData(false, CmsAdministratorRole.NotHeld)]
    public void SpaceAdminFlagOfTheSigningInPersonDecidesTheRole(bool admin, CmsAdministratorRole expected)
    {
        var root = Members("""{"total":1,"items":[{"admin":""" + (admin ? "true" : "false") + ""","sys":{"user":{"sys":{"id":"u-1"}}}}]}""");

        Assert.Equal(expected, ContentfulSpaceAdministrator.RoleOf(root, "u-1"));
    }

    [Fact]
    public void MembershipOfAnotherPersonLeavesTheRoleUnknown()
    {
        var root = Members("""{"total":1,"items":[{"admin":true,"sys":{"user":{"sys":{"id":"someone-else"}}}}]}""");

        Assert.Equal(CmsAdministratorRole.Unknown, ContentfulSpaceAdministrator.RoleOf(root, "u-1"));
    }

    [Fact]
    public void FailureMessagesNameTheNotMemberCaseAndLeaveUnknownCodesToTheCaller()
    {
        var scheme = new ContentfulSignInScheme();

        Assert.Equal(ContentfulSignInScheme.GenericFailureReason, scheme.FailureMessage(ContentfulSignInScheme.ProviderName));
        Assert.Equal(ContentfulSignInScheme.NotMemberReason, scheme.FailureMessage(ContentfulSignInScheme.NotMemberCode));
        Assert.Null(scheme.FailureMessage("other"));
    }

    [Fact]
    public void UserWithoutStableIdIsNotIdentifiedAndNamesFallBackToEmailThenId()
    {
        Assert.Null(ContentfulLoginPipeline.ParseUserInfo(Members("""{"email":"a@b.c"}""")));

        var named = ContentfulLoginPipeline.BuildProfile(ContentfulLoginPipeline.ParseUserInfo(
            Members("""{"sys":{"id":"u-1"},"firstName":" Ada ","lastName":"","email":"ada@example.com"}"""))!);
        var bare = ContentfulLoginPipeline.BuildProfile(ContentfulLoginPipeline.ParseUserInfo(Members("""{"sys":{"id":"u-2"}}"""))!);

        Assert.Equal(("ada@example.com", "Ada"), (named.SuggestedUserName, named.DisplayName));
        Assert.Equal(("u-2", "u-2"), (bare.SuggestedUserName, bare.DisplayName));
    }
}
