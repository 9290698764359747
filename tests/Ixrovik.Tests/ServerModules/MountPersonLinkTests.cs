/*
 * Exercises the endpoint that links a person subject to a user account on a CMS mount by calling
 * MountPersonLinkEndpoints.LinkAsync directly with a stub mount whose check returns one fixed
 * verdict. The stub records which users it was asked about and which subjects it was told to
 * forget. That lets the tests show when the CMS is consulted and which cached persons are dropped.
 * Links land in a real token store over the shared SQL fixture, and each stub's random link scope
 * keeps one test's links out of another's listings.
 */
using Ixrovik.Magnolia.Server.People;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security;
using Ixrovik.Tests.Sql;
using Ixrovik.Typo3.Server.People;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.ServerModules;

[Collection("Sql")]
public sealed class MountPersonLinkTests
{
    /// <summary>
    /// Store the endpoint writes links into; the tests read it back by CMS name and link scope to
    /// see which links are active.
    /// </summary>
    private readonly RuntimeLinkedCmsTokenStore _vault;

    public MountPersonLinkTests(SqlDatabaseFixture db)
    {
        // Fails every test in the class with the migration's own error message if the shared
        // database schema could not be built.
        Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
        // The ephemeral data protection provider keeps its keys in memory for this test instance
        // only.
        _vault = new RuntimeLinkedCmsTokenStore(new EphemeralDataProtectionProvider(), NullLogger<RuntimeLinkedCmsTokenStore>.Instance);
    }

    /// <summary>A live mount as the CMS answers for it: a fixed verdict on every user.</summary>
    private sealed class Mount(MountPersonCheck verdict) : IMountPersonLinkTarget
    {
        /// <summary>
        /// A random eight-character suffix means a listing of this scope in the shared database
        /// returns only this stub's links.
        /// </summary>
        public string LinkScope { get; } = "site-" + Guid.NewGuid().ToString("N")[..8];
        public List<string> Asked { get; } = [];
        public List<string> Forgotten { get; } = [];

        public Task<MountPersonCheck> CheckAsync(string user, CancellationToken cancellationToken)
        {
            Asked.Add(user);
            return Task.FromResult(verdict);
        }

        public void ForgetPerson(string subjectId) => Forgotten.Add(subjectId);
    }

    /// <summary>
    /// Calls the link endpoint with a resolver that hands back the given mount, or null, which the
    /// endpoint answers as mount-not-serving. It also passes the route key for a mount named main
    /// and the subject as a hyphenated GUID string.
    /// </summary>
    private Task<IResult> Link(MountPersonLinkRules rules, Mount? mount, Guid subject, string user, bool replace = false) =>
        MountPersonLinkEndpoints.LinkAsync(rules, _ => Task.FromResult<IMountPersonLinkTarget?>(mount), _vault,
            Guid.NewGuid(), MountRouteKey.Encode("main"), subject.ToString("D"), user, replace, default);

    private static (int? Status, IReadOnlyDictionary<string, object?> Body) Refusal(IResult result)
    {
        // IsType fails the test unless the result is exactly a JSON result carrying a dictionary,
        // so this also asserts that a refusal has that shape.
        var json = Assert.IsType<JsonHttpResult<Dictionary<string, object?>>>(result);
        return (json.StatusCode, json.Value!);
    }

    [Theory]
    [InlineData("typo3", "42", true)]
    [InlineData("typo3", "042", false)]
    [InlineData("typo3", "editor", false)]
    [InlineData("magnolia", "jane.doe@example.org", true)]
    [InlineData("magnolia", "jane doe", false)]
    public async Task ANameOutsideTheCmsRuleIsRefusedBeforeTheCmsIsAsked(string cms, string user, bool valid)
    {
        // Each case picks the rule set of its CMS: the typo3 rule accepts 42 but refuses 042 and
        // editor, and the magnolia rule accepts an email address but not a name with a space.
        var rules = cms == "typo3" ? Typo3PersonLinkEndpoints.Rules : MagnoliaPersonLinkEndpoints.Rules;
        var mount = new Mount(new MountPersonCheck.Answered(user, null));

        var result = await Link(rules, mount, Guid.NewGuid(), user);

        if (valid)
        {
            Assert.IsAssignableFrom<IStatusCodeHttpResult>(result);
            Assert.Equal(StatusCodes.Status200OK, ((IStatusCodeHttpResult)result).StatusCode);
            Assert.Equal([user], mount.Asked);
        }
        else
        {
            var (status, body) = Refusal(result);
            Assert.Equal(StatusCodes.Status400BadRequest, status);
            Assert.Equal("invalid-user", body["code"]);
            Assert.Equal(rules.UserRule, body["error"]);
            // An empty Asked list shows the name was checked before the mount was consulted, so a
            // refused name never reaches the CMS.
            Assert.Empty(mount.Asked);
        }
    }

    [Fact]
    public async Task AMountNotServingOrACmsRefusalLinksNobody()
    {
        var rules = MagnoliaPersonLinkEndpoints.Rules;

        var (status, body) = Refusal(await Link(rules, null, Guid.NewGuid(), "jane"));
        Assert.Equal(StatusCodes.Status409Conflict, status);
        Assert.Equal("mount-not-serving", body["code"]);

        // A mount that answers with a refusal passes its own code through under 422.
        var refusing = new Mount(new MountPersonCheck.Refused("subject-disabled", "The Magnolia user 'jane' is disabled."));
        (status, body) = Refusal(await Link(rules, refusing, Guid.NewGuid(), "jane"));
        Assert.Equal(StatusCodes.Status422UnprocessableEntity, status);
        Assert.Equal("subject-disabled", body["code"]);
        // The empty listing for the stub's scope shows that no link was stored for the refused
        // user.
        Assert.Empty(await _vault.ListActiveAsync("magnolia", refusing.LinkScope));
    }

    [Fact]
    public async Task AUserHeldByAnotherPersonMovesOnlyWithReplaceAndBothAreForgotten()
    {
        var rules = Typo3PersonLinkEndpoints.Rules;
        var mount = new Mount(new MountPersonCheck.Answered("7", null));
        var holder = Guid.NewGuid();
        var other = Guid.NewGuid();
        await Link(rules, mount, holder, "7");
        // Linking the first holder may already record forgotten subjects, so the list is cleared
        // to leave only what the later calls cause.
        mount.Forgotten.Clear();

        var (status, body) = Refusal(await Link(rules, mount, other, "7"));
        Assert.Equal(StatusCodes.Status409Conflict, status);
        Assert.Equal("held-by-others", body["code"]);
        // The conflict names the current holder, and nothing is forgotten because no link changed.
        Assert.Equal([holder], Assert.IsAssignableFrom<IReadOnlyList<Guid>>(body["heldBy"]));
        Assert.Empty(mount.Forgotten);

        var moved = await Link(rules, mount, other, "7", replace: true);
        Assert.Equal(StatusCodes.Status200OK, ((IStatusCodeHttpResult)moved).StatusCode);
        // After the move exactly one active link remains: the new subject's admin link. The stub
        // was told to forget the new subject first and then the previous holder.
        var link = Assert.Single(await _vault.ListActiveAsync("typo3", mount.LinkScope));
        Assert.Equal((other, "7", LinkedAccountOrigin.AdminLink), (link.SubjectId, link.CmsUserId, link.Origin));
        Assert.Equal([other.ToString("D"), holder.ToString("D")], mount.Forgotten);
    }
}
