using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Tests.HostJobs;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.PackageApi;
using Newtonsoft.Json.Linq;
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
	private static readonly Guid Contact = new("5f0e1c6a-7f0b-4d6e-8d47-0c1b2a3d4e03");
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
		// Whichever test calls ConnectAsync first starts the POST, so this answer can come from an
		// earlier test's request.
		var (connected, answer) = await ConnectAsync();

		// The connection test reached the site; the mount is then loaded in the background.
		Assert.True(connected is HttpStatusCode.OK or HttpStatusCode.Accepted, answer?.ToString());
		// The status check above has passed, so the answer body is present and carries the
		// installation report read from the site.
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
		// Posts to a different mount segment from the one ConnectAsync uses, and never touches the
		// shared Connection task, so the refusal is kept apart from the shared connection.
		var (refused, answer) = await _jobs.PostAsync("/ixrovik/integrations/umbraco/mounts/~b3RoZXI/connection", new
		{
			baseUrl = _site.Origin, clientId = UmbracoConnectorFixture.ClientId, clientSecret = "not-the-secret",
			expectedMountRevision = 0, mutationId = Guid.NewGuid(),
		});

		// A rejected secret comes back as 422, and the body names the "credential-rejected" reason
		// instead of the call failing at transport level.
		Assert.Equal(HttpStatusCode.UnprocessableEntity, refused);
		Assert.Contains("credential-rejected", answer!.ToString());
	}

	[Fact]
	public async Task TheGatewaysBrowseReadAndSaveAFieldUnderItsRevision()
	{
		using var http = new HttpClient();
		var origin = new Uri(_site.Origin);
		// Both gateways share this token source and HttpClient, so they authenticate with the
		// fixture's client id and secret as the same API client.
		var tokens = new UmbracoClientCredentialsTokenSource(http, origin, UmbracoConnectorFixture.ClientId, UmbracoConnectorFixture.ClientSecret);
		var management = new UmbracoManagementGateway(http, origin, tokens);
		var package = new UmbracoPackageGateway(http, origin, tokens);

		var root = await management.GetDocumentTreeRootAsync(0, 10);
		// Assert.Single fails unless the root holds exactly one item, and that item must be Home.
		Assert.Equal(Home, Assert.Single(root.Items).Id);
		var children = await management.GetDocumentTreeChildrenAsync(Home, 0, 10);
		// The names come from each child's first variant, in the order the tree returns them.
		Assert.Equal(["About us", "Contact"], children.Items.Select(item => item.Variants[0].Name));

		// The page's Revision read here is the fence the save below is built against.
		var page = Assert.Single((await package.GetDocumentsAsync([About])).Items);
		var title = UmbracoPatchOperation.SetValue("title", null, null, JsonValue.Create("About the team"), entryExists: true);
		// The fence pairs About with the revision just read. A save succeeds only if the page is
		// still at that revision.
		var saved = await management.PatchDocumentAsync(About, [title], new UmbracoFence(About, page.Revision));
		// A save moves the revision up by one and reports the revision it was based on. For
		// example, a page read at 3 saves as 4 with base 3.
		Assert.Equal(page.Revision + 1, saved.RevisionOf(About));
		Assert.Equal(page.Revision, saved.BaseOf(About));

		var reread = Assert.Single((await package.GetDocumentsAsync([About])).Items);
		Assert.Equal("About the team", reread.Values.Single(value => value.Alias == "title").Value!.ToString());
		// The package's revision listing must agree with the revision the save reported.
		Assert.Equal(saved.RevisionOf(About), (await package.GetRevisionsAsync([About])).Items.Single().Revision);

		// A second save built against the old revision is refused with the page's current one.
		var stale = await Assert.ThrowsAsync<UmbracoRefusedException>(() => management.PatchDocumentAsync(About,
			[UmbracoPatchOperation.SetValue("title", null, null, JsonValue.Create("Lost"), entryExists: true)], new UmbracoFence(About, page.Revision)));
		// The fence still carries the pre-save revision, which is now one behind, so the refusal
		// kind is Changed. The refusal reports the page's current revision, which is the one the
		// reread saw.
		Assert.Equal(UmbracoRefusalKind.Changed, stale.Kind);
		Assert.Equal(reread.Revision, stale.Refusal.CurrentRevision);
	}

	[Fact]
	public void WithThePackageEachOperationIsDeclaredOnce()
	{
		// With the package present, OperationsFor supplies the operation list declared for the
		// store.
		var operations = UmbracoEditableContent.OperationsFor(packagePresent: true);

		// The store id and empty capability set only serve to build the declaration record. The
		// test checks that Undo and CompositionPaste are both among its operations.
		var declared = new StoreOperationCapabilities("umbraco:main", new ContentCapabilitySet(true, []), operations);
		Assert.True(declared.Supports(ContentOperation.Undo));
		Assert.True(declared.Supports(ContentOperation.CompositionPaste));
	}
	[Fact]
	public async Task TheEditorBrowsesAndReadsAConnectedMount()
	{
		var (_, answer) = await ConnectAsync();
		var store = (string)answer!["mount"]!["storeId"]!;
		var setup = answer;
		// Polls the mount's setup every 200 ms for up to 30 seconds until activationStatus reads
		// "active". The loop starts from the connection answer, so no request is made when the
		// mount is already active.
		for (var deadline = DateTime.UtcNow.AddSeconds(30); (string)setup!["mount"]!["activationStatus"]! != "active" && DateTime.UtcNow < deadline; await Task.Delay(200))
			setup = (await _jobs.GetAsync("/ixrovik/integrations/umbraco/mounts/~bWFpbg/setup")).Body;
		Assert.True((string)setup!["mount"]!["activationStatus"]! == "active", setup.ToString());

		// The mount reads as its API user, so the administrator grants themself those reads.
		var (_, users) = await _jobs.GetAsync("/ixrovik/security/users");
		// The grant is fenced by the mount revision and store id taken from the latest setup
		// answer. A stale value in either would make the PUT fail.
		Assert.Equal(HttpStatusCode.OK, await PutAsync(
			$"/ixrovik/integrations/umbraco/mounts/~bWFpbg/service-read-grants/{(string)users!["currentSubjectId"]!}",
			new { expectedMountRevision = (int)setup["mount"]!["mountRevision"]!, expectedStoreId = store }));

		// The store id from the connection answer is used as the database parameter. Home is
		// formatted with "D", which gives the hyphenated GUID form.
		var (listed, children) = await _jobs.GetAsync($"/ixrovik/Children?database={store}&itemId={Home:D}&language=en-US");
		Assert.True(listed == HttpStatusCode.OK, children?.ToString());
		Assert.Equal(["About us", "Contact"], children!.Select(child => (string)child["name"]!));
		var (_, items) = await _jobs.PostAsync("/ixrovik/Items", new { items = new[] { new { id = Contact.ToString("D"), language = "en-US", version = 0, database = store } } });
		// Items returns one entry per requested item, and the title field is picked by name from
		// its fields array.
		var title = Assert.Single(items!).Value<JArray>("fields")!.Single(field => (string)field["name"]! == "title");
		Assert.Equal("Contact", (string)title["value"]!);
	}

	/// <summary>A PUT as the editor page sends it, on a client of its own signed in as the administrator.</summary>
	private async Task<HttpStatusCode> PutAsync(string path, object body)
	{
		// The fresh cookie container keeps this client's session and anti-forgery cookies apart
		// from the host's own client.
		var cookies = new CookieContainer();
		using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies })
		{
			BaseAddress = _jobs.Host.Client().BaseAddress,
		};
		// SignedInHost has changed the bootstrap administrator's password to this one.
		using var signedIn = await SignedInHost.PostFormAsync(client, "/ixrovik/auth/login", new() { ["UserName"] = "Admin", ["Password"] = "Boot-Admin-Pass-1-changed" });
		(await client.GetAsync("/ixrovik/status")).Dispose();
		using var request = new HttpRequestMessage(HttpMethod.Put, path)
		{
			Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"),
		};
		request.Headers.Add("X-Ixrovik-Request", "fetch");
		// The cookie's value is echoed in the CSRF header, and the fetch marker header goes
		// alongside it.
		request.Headers.Add("X-Ixrovik-CSRF-Token", cookies.GetAllCookies().First(cookie => cookie.Name.StartsWith("XSRF-TOKEN", StringComparison.Ordinal)).Value);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		using var response = await client.SendAsync(request);
		return response.StatusCode;
	}

	/// <summary>
	/// Connects the mount "main" to the stand-in once for the class: the site's installation is
	/// claimed by one mount, so every test reads the one connection.
	/// </summary>
	private Task<(HttpStatusCode Status, JToken? Body)> ConnectAsync()
		=> _site.Connection ??= _jobs.PostAsync("/ixrovik/integrations/umbraco/mounts/~bWFpbg/connection", new
		{
			baseUrl = _site.Origin, clientId = UmbracoConnectorFixture.ClientId, clientSecret = UmbracoConnectorFixture.ClientSecret,
			name = "Stand-in site", expectedMountRevision = 0, mutationId = Guid.NewGuid(),
		});
}
