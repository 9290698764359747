/*
 * Checks two settings helpers for CMS mounts. The first is the rule deciding whether a signed-in
 * principal may link an account and as which subject. The second is the set of builders for JSON
 * refusal answers to settings changes. Principals are built from bare claims, and each answer is
 * read back as a JSON dictionary to compare its status, code, summary and extra fields.
 */
using System.Security.Claims;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Xunit;

namespace Ixrovik.Tests.ServerModules;

public class MountSettingsRuleTests
{
    private static ClaimsPrincipal Principal(bool authenticated, string? subject, string? limitedPreview)
    {
        var claims = new List<Claim>();
        if (subject is not null)
            claims.Add(new Claim("ixrovik:subject_id", subject));
        if (limitedPreview is not null)
            claims.Add(new Claim("ixrovik:is_limited_preview", limitedPreview));
        // A ClaimsIdentity with a null authentication type reports IsAuthenticated as false, which
        // is how the anonymous case is made.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, authenticated ? "Cookies" : null));
    }

    private static (int? Status, IReadOnlyDictionary<string, object?> Body) Read(IResult result)
    {
        var json = Assert.IsType<JsonHttpResult<Dictionary<string, object?>>>(result);
        return (json.StatusCode, json.Value!);
    }

    [Fact]
    public void APersonWithASubjectMayLinkAsThatSubject()
    {
        var subject = Guid.NewGuid();

        // An authenticated principal whose subject claim is a GUID and whose limited-preview claim
        // is false may link, and the out value is that GUID.
        Assert.True(MountAccountLinkRule.MayLink(Principal(true, subject.ToString("D"), "false"), out var linked));
        Assert.Equal(subject, linked);
    }

    /// <summary>
    /// Refused cases are: not authenticated; limited preview given as TRUE, which the rule treats
    /// as set despite the upper case; no subject claim; a subject that is not a GUID; and the empty
    /// GUID. Each also leaves the out value as Guid.Empty.
    /// </summary>
    [Theory]
    [InlineData(false, "3f2504e0-4f89-11d3-9a0c-0305e82c3301", null)]
    [InlineData(true, "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "TRUE")]
    [InlineData(true, null, null)]
    [InlineData(true, "not-a-guid", null)]
    [InlineData(true, "00000000-0000-0000-0000-000000000000", null)]
    public void AnonymousLimitedPreviewAndSubjectlessPrincipalsMayNotLink(bool authenticated, string? subject, string? limitedPreview)
    {
        Assert.False(MountAccountLinkRule.MayLink(Principal(authenticated, subject, limitedPreview), out var linked));
        Assert.Equal(Guid.Empty, linked);
    }

    [Theory]
    [InlineData(StatusCodes.Status409Conflict, "The Typo3 mount changed")]
    [InlineData(StatusCodes.Status422UnprocessableEntity, "Typo3 refused the connection")]
    [InlineData(StatusCodes.Status400BadRequest, "The Typo3 connection is not valid")]
    public void ARefusedSettingsChangeIsSummarisedByItsStatus(int status, string summary)
    {
        // The summary is chosen by status and names the CMS; for example, 409 with Typo3 gives
        // "The Typo3 mount changed". Code and error pass through, and each extra name-value pair
        // becomes its own body field.
        var (answered, body) = Read(MountSettingsAnswers.Refused("Typo3", status, "some-code", "Because.", ("extra", 7)));

        Assert.Equal(status, answered);
        Assert.Equal(summary, body["summary"]);
        Assert.Equal("some-code", body["code"]);
        Assert.Equal("Because.", body["error"]);
        Assert.Equal(7, body["extra"]);
    }

    [Fact]
    public void AStaleMountRevisionAnswersMountChangedWithTheCurrentRevision()
    {
        // A MountRevisionConflictException carrying revision 5 becomes a 409 with the
        // mount-changed code and currentMountRevision 5, so the caller learns the revision now
        // stored.
        var result = MountSettingsAnswers.Failure(new DefaultHttpContext(), "Magnolia", "main", new MountRevisionConflictException(5), "stored");

        // IsAssignableFrom checks that the returned value is an IResult before it is read.
        var (status, body) = Read(Assert.IsAssignableFrom<IResult>(result));
        Assert.Equal(StatusCodes.Status409Conflict, status);
        Assert.Equal(MountSettingsAnswers.MountChangedCode, body["code"]);
        Assert.Equal(5, body["currentMountRevision"]);
    }

    [Fact]
    public void AServiceReadGrantOnAChangedMountIsSummarisedAsAMountChange()
    {
        // A refused read grant that uses the mount-changed code under 409 gets the same
        // mount-changed summary as a settings change.
        var (status, body) = Read(MountSettingsAnswers.GrantRefused(
            "Umbraco", StatusCodes.Status409Conflict, MountSettingsAnswers.MountChangedCode, "Changed."));

        Assert.Equal(StatusCodes.Status409Conflict, status);
        Assert.Equal("The Umbraco mount changed", body["summary"]);
    }
}
