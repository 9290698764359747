using System.Net;
using Ixrovik.Umbraco.Http;
using Xunit;

namespace Ixrovik.Tests.Umbraco;

public class UmbracoRefusalReadingTests
{
    private static UmbracoRefusal Read(UmbracoApi api, HttpStatusCode status, string body, UmbracoCredentialKind credential = UmbracoCredentialKind.Service) =>
        UmbracoRefusals.FromAnswer(api, "PATCH", "/doc", status, body, credential);

    [Fact]
    public void PackageChangedRefusalCarriesTheDocumentAndItsCurrentRevision()
    {
        var key = Guid.NewGuid();
        var refusal = Read(UmbracoApi.Package, HttpStatusCode.Conflict,
            $$"""{"reason":"Changed","detail":"moved on","documentKey":"{{key}}","currentRevision":42}""");

        Assert.Equal(UmbracoRefusalKind.Changed, refusal.Kind);
        Assert.Equal(key, refusal.EntityKey);
        Assert.Equal(42, refusal.CurrentRevision);
        Assert.Equal("moved on", refusal.Reason);
    }

    [Theory]
    [InlineData(UmbracoCredentialKind.Person, UmbracoRefusalKind.LinkBroken)]
    [InlineData(UmbracoCredentialKind.Service, UmbracoRefusalKind.CredentialRejected)]
    public void UnauthorizedIsReadByTheCredentialThatWasSent(UmbracoCredentialKind credential, UmbracoRefusalKind expected) =>
        Assert.Equal(expected, Read(UmbracoApi.Management, HttpStatusCode.Unauthorized, "", credential).Kind);

    [Fact]
    public void PackageRouteMissWithoutAReasonMeansThePackageIsMissing()
    {
        Assert.Equal(UmbracoRefusalKind.PackageMissing, Read(UmbracoApi.Package, HttpStatusCode.NotFound, "").Kind);
        Assert.Equal(UmbracoRefusalKind.NotFound, Read(UmbracoApi.Package, HttpStatusCode.NotFound, """{"reason":"NotFound"}""").Kind);
    }

    [Fact]
    public void PackageValidationCarriesTheFieldErrorsOfTheBody()
    {
        var refusal = Read(UmbracoApi.Package, (HttpStatusCode)422,
            """{"reason":"Validation","errors":[{"alias":"title","culture":"da","segment":null,"messages":["Required"]}]}""");

        Assert.Equal(UmbracoRefusalKind.Validation, refusal.Kind);
        var error = Assert.Single(refusal.Errors!);
        Assert.Equal("title", error.Alias);
        Assert.Equal("da", error.Culture);
    }

    [Fact]
    public void ServiceUnavailableIsUnavailable() =>
        Assert.Equal(UmbracoRefusalKind.Unavailable, Read(UmbracoApi.Management, HttpStatusCode.ServiceUnavailable, "").Kind);
}
