using System.Net;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Http;
using Ixrovik.Typo3.Writes;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3RefusalTests
{
    private static ConnectorRefusedException Refusal(string name, string? body = null) =>
        new(HttpStatusCode.Conflict, name, null, "POST write",
            body is null ? null : JsonSerializer.Deserialize<JsonElement>(body));

    [Theory]
    [InlineData("subject-not-opted-in", MutationOutcome.RejectionKind.Authorization)]
    [InlineData("page-locked", MutationOutcome.RejectionKind.Authorization)]
    [InlineData("item-not-found", MutationOutcome.RejectionKind.Validation)]
    public void ConnectorRefusalsBecomeTheEditorsRejections(string refusal, MutationOutcome.RejectionKind kind)
    {
        var outcome = Typo3WriteAnswers.Refused(Refusal(refusal));

        var rejected = Assert.IsType<MutationOutcome.Rejected>(outcome);
        Assert.Equal(kind, rejected.Kind);
        Assert.EndsWith("Nothing was saved.", rejected.Message);
    }

    [Fact]
    public void AFieldTheBackendUserMayNotChangeIsRefusedOnThatField()
    {
        var outcome = Typo3WriteAnswers.Refused(Refusal("field-excluded", """{"refusal":"field-excluded","field":"bodytext"}"""));

        var rejected = Assert.IsType<MutationOutcome.Rejected>(outcome);
        Assert.Equal("bodytext", Assert.Single(rejected.Details).Field);
    }

    [Fact]
    public void AChangedRevisionIsAConflictAndALockIsUnavailable()
    {
        Assert.IsType<MutationOutcome.Conflict>(Typo3WriteAnswers.Refused(Refusal("Changed")));
        Assert.Throws<ContentWriteUnavailableException>(() => Typo3WriteAnswers.Refused(Refusal("locked")));
    }

    [Fact]
    public void APublishTheWorkspaceCannotMakeNamesWhatMustGoLiveFirst()
    {
        var unpublished = Typo3PublishAnswers.Refused(Refusal("publish-page-unpublished",
            """{"refusal":"publish-page-unpublished","record":{"table":"pages","uid":4}}"""));
        var denied = Typo3PublishAnswers.Refused(Refusal("publish-record-denied"));

        var applicability = Assert.IsType<MutationOutcome.Rejected>(unpublished);
        Assert.Equal(MutationOutcome.RejectionKind.Applicability, applicability.Kind);
        Assert.Contains("publish that page first", applicability.Message);
        Assert.Equal(MutationOutcome.RejectionKind.Authorization, Assert.IsType<MutationOutcome.Rejected>(denied).Kind);
    }

    private static Typo3ConnectionSettings Connection() => new()
    {
        BaseUrl = "https://cms.example.org",
        KeyId = "ixrovik",
        Key = new string('A', 43),
        Installation = "0f8fad5b-d9cb-469f-a165-70867728950e",
        Workspace = 1,
    };

    [Fact]
    public void AValidConnectionHasNoProblemsAndNamesItsInstallation()
    {
        var connection = Connection();

        Assert.Empty(connection.Validate("Ixrovik:Typo3:Mounts:main:"));
        Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), connection.NamedInstallation);
    }

    [Fact]
    public void AConnectionToLiveOrWithoutAKeyIsRefusedBeforeAClientIsBuilt()
    {
        var connection = Connection();
        connection.Workspace = 0;
        connection.Key = "";
        connection.Installation = "not-an-id";

        var problems = connection.Validate("m:");

        Assert.Equal(["KeyMissing", "InstallationInvalid", "WorkspaceInvalid"], problems.Select(problem => problem.Code));
        Assert.Equal("m:Workspace", problems[2].Path);
        Assert.Throws<ArgumentException>(() => Typo3Connector.Client(new HttpClient(), connection));
    }
}
