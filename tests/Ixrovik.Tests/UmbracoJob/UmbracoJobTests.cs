using System.Net;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Tests.HostJobs;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.PackageApi;
using Xunit;

namespace Ixrovik.Tests.UmbracoJob;

/// <summary>
/// The Umbraco integration against the connector stand-in: the administrator connects a mount
/// through the setup routes, and the integration's own gateways browse the site's tree, read a
/// page and save one of its fields under the page's revision.
/// </summary>
[Collection("Sql")]
public sealed class UmbracoJobTests : IClassFixture<SignedInHost>, IClassFixture<UmbracoConnectorFixture>
{
	private static readonly Guid Home = new("5f0e1c6a-7f0b-4d6e-8d47-0c1b2a3d4e01");
	private static readonly Guid About = new("5f0e1c6a-7f0b-4d6e-8d47-0c1b2a3d4e02");
	private readonly SignedInHost _jobs;
	private readonly UmbracoConnectorFixture _site;

	public UmbracoJobTests(SignedInHost jobs, UmbracoConnectorFixture site)
	{
		_jobs = jobs;
		_site = site;
	}

	[Fact]
	public async Task TheAdministratorConnectsAMountToTheSite()
	{
		// "~bWFpbg" is the route token of the mount key "main".
		var (connected, answer) = await _jobs.PostAsync("/ixrovik/integrations/umbraco/mounts/~bWFpbg/connection", new
		{
			baseUrl = _site.Origin, clientId = UmbracoConnectorFixture.ClientId, clientSecret = UmbracoConnectorFixture.ClientSecret,
			name = "Stand-in site", expectedMountRevision = 0, mutationId = Guid.NewGuid(),
		});

		// The connection test reached the site; the mount is then loaded in the background.
		Assert.True(connected is HttpStatusCode.OK or HttpStatusCode.Accepted, answer?.ToString());
		var installation = answer!["installation"]!;
		Assert.Equal("17.7.1", (string)installation["umbraco"]!);
		Assert.Equal("Ready", (string)installation["package"]!);
		Assert.Equal("Ixrovik API", (string)installation["serviceUser"]!);
		Assert.Equal("en-US", (string)installation["languages"]![0]!);
		Assert.True((bool)answer["connection"]!["clientSecretSet"]!);
	}

	[Fact]
	public async Task AWrongSecretIsRefusedAsARejectedCredential()
	{
		var (refused, answer) = await _jobs.PostAsync("/ixrovik/integrations/umbraco/mounts/~b3RoZXI/connection", new
		{
			baseUrl = _site.Origin, clientId = UmbracoConnectorFixture.ClientId, clientSecret = "not-the-secret",
			expectedMountRevision = 0, mutationId = Guid.NewGuid(),
		});

		Assert.Equal(HttpStatusCode.UnprocessableEntity, refused);
		Assert.Contains("credential-rejected", answer!.ToString());
	}

	[Fact]
	public async Task TheGatewaysBrowseReadAndSaveAFieldUnderItsRevision()
	{
		using var http = new HttpClient();
		var origin = new Uri(_site.Origin);
		var tokens = new UmbracoClientCredentialsTokenSource(http, origin, UmbracoConnectorFixture.ClientId, UmbracoConnectorFixture.ClientSecret);
		var management = new UmbracoManagementGateway(http, origin, tokens);
		var package = new UmbracoPackageGateway(http, origin, tokens);

		var root = await management.GetDocumentTreeRootAsync(0, 10);
		Assert.Equal(Home, Assert.Single(root.Items).Id);
		var children = await management.GetDocumentTreeChildrenAsync(Home, 0, 10);
		Assert.Equal(["About us", "Contact"], children.Items.Select(item => item.Variants[0].Name));

		var page = Assert.Single((await package.GetDocumentsAsync([About])).Items);
		var title = UmbracoPatchOperation.SetValue("title", null, null, JsonValue.Create("About the team"), entryExists: true);
		var saved = await management.PatchDocumentAsync(About, [title], new UmbracoFence(About, page.Revision));
		Assert.Equal(page.Revision + 1, saved.RevisionOf(About));
		Assert.Equal(page.Revision, saved.BaseOf(About));

		var reread = Assert.Single((await package.GetDocumentsAsync([About])).Items);
		Assert.Equal("About the team", reread.Values.Single(value => value.Alias == "title").Value!.ToString());
		Assert.Equal(saved.RevisionOf(About), (await package.GetRevisionsAsync([About])).Items.Single().Revision);

		// A second save built against the old revision is refused with the page's current one.
		var stale = await Assert.ThrowsAsync<UmbracoRefusedException>(() => management.PatchDocumentAsync(About,
			[UmbracoPatchOperation.SetValue("title", null, null, JsonValue.Create("Lost"), entryExists: true)], new UmbracoFence(About, page.Revision)));
		Assert.Equal(UmbracoRefusalKind.Changed, stale.Kind);
		Assert.Equal(reread.Revision, stale.Refusal.CurrentRevision);
	}

	[Fact]
	public void WithThePackageEachOperationIsDeclaredOnce()
	{
		var operations = UmbracoEditableContent.OperationsFor(packagePresent: true);

		var declared = new StoreOperationCapabilities("umbraco:main", new ContentCapabilitySet(true, []), operations);
		Assert.True(declared.Supports(ContentOperation.Undo));
		Assert.True(declared.Supports(ContentOperation.CompositionPaste));
	}
}
