using System.Net;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Tests.HostJobs;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.MagnoliaJob;

/// <summary>
/// The Magnolia integration's job on the booted program against the connector stand-in: the
/// administrator connects the mount, links their own account to a Magnolia user, browses the
/// author's pages and edits a page's field.
/// </summary>
[Collection("Sql")]
public sealed class MagnoliaJobTests : IClassFixture<SignedInHost>, IClassFixture<MagnoliaConnectorFixture>
{
	// "~bWFpbg" is the route token of the mount key "main".
	private const string Mount = "/ixrovik/integrations/magnolia/mounts/~bWFpbg";
	private const string Store = "magnolia:main";
	private readonly SignedInHost _jobs;
	private readonly MagnoliaConnectorFixture _connector;

	public MagnoliaJobTests(SignedInHost jobs, MagnoliaConnectorFixture connector)
	{
		_jobs = jobs;
		_connector = connector;
	}

	[Fact]
	public async Task AMountIsConnectedBrowsedAndAPageFieldEditedThroughTheConnector()
	{
		// Another secret signs every call differently, so the connector refuses the status read and nothing is saved.
		var before = await MountRevisionAsync();
		var (refused, refusal) = await ConnectAsync("b3RoZXItdHJhdmVsLWF1dGhvci1jb25uZWN0b3Ita2V5LTAx");
		Assert.Equal(HttpStatusCode.UnprocessableEntity, refused);
		Assert.Equal("unauthorized", (string)refusal!["code"]!);
		Assert.Equal(before, await MountRevisionAsync());

		var (connected, answer) = await ConnectAsync(_connector.Key);
		Assert.Equal(HttpStatusCode.Accepted, connected);
		Assert.Equal(_connector.Installation, (string)answer!["installation"]!["id"]!);
		Assert.Equal(["en"], answer["installation"]!["locales"]!.Select(locale => (string)locale!));
		Assert.Equal("protected", (string)answer["installation"]!["evidence"]!);
		await ActiveAsync();

		var (_, users) = await _jobs.GetAsync("/ixrovik/security/users");
		var subject = (string)users!["currentSubjectId"]!;
		var (linked, link) = await _jobs.PostAsync($"{Mount}/people/{subject}/link", new { username = "editor" });
		Assert.Equal(HttpStatusCode.OK, linked);
		Assert.Equal("editor", (string)link!["user"]!);

		// The tree: the website root, the home page under it and the pages under the home page.
		var (_, roots) = await _jobs.GetAsync("/ixrovik/browse/roots");
		var root = (string)roots!["roots"]!.Single(candidate => (string)candidate["storeId"]! == Store)["id"]!;
		var (_, rows) = await _jobs.GetAsync($"/ixrovik/browse/entries?database={Store}&root={root}");
		var home = (string)Assert.Single(rows!["rows"]!)["id"]!;
		var (_, pages) = await _jobs.GetAsync($"/ixrovik/Children?database={Store}&itemId={home}&language=en");
		Assert.Equal(["About us", "Tours"], pages!.Select(page => (string)page["displayName"]!));

		var item = await ItemAsync(home);
		Assert.Equal("Travel home", Title(item));

		// The editor's edit route keeps the licence in force: the licence server this host names refuses.
		var (editRefused, _) = await _jobs.PostAsync("/ixrovik/Edit?sessionId=" + Guid.NewGuid(), new { type = "edit-field", itemId = home, fieldName = "title", value = "Travel all year" });
		Assert.Equal(HttpStatusCode.Forbidden, editRefused);

		// The same save the edit route makes past the licence: the mount's editable face, as the linked Magnolia user.
		var owners = _jobs.Host.Services.GetRequiredService<MountOwnerCollectionFactory<MagnoliaMountProvider>>();
		Assert.True((await owners.GetCollectionAsync()).TryGetOwner("main", out var owner));
		var person = new ActingSubject(ActingSubjectKind.Person, subject, "Admin");
		var editable = MagnoliaContractRegistration.ForPerson(owner!.ServingMount!, person, 1, "editor").GetCapability<IEditableContent>();
		var page = new ContentRef(Store, Guid.Parse(home), "en", VersionSelector.Unversioned);
		var expected = RevisionToken.From((string)item["revision"]!);
		var saved = await editable.SaveAsync(page, FieldPatch.Set("title", "Travel all year"), expected);
		Assert.IsType<MutationOutcome.Succeeded>(saved);

		Assert.Equal("Travel all year", Title(await ItemAsync(home)));
		Assert.Equal("Travel all year", await _connector.TitleAsync(Guid.Parse(home).ToString("D")));
	}

	private async Task<JToken> ItemAsync(string id)
	{
		var (_, items) = await _jobs.PostAsync("/ixrovik/Items", new { items = new[] { new { id, language = "en", version = 0, database = Store } } });
		return Assert.Single(items!)!;
	}

	private static string Title(JToken item) => (string)item["fields"]!.Single(field => (string)field["name"]! == "title")["value"]!;

	private async Task<(HttpStatusCode Status, JToken? Body)> ConnectAsync(string key) =>
		await _jobs.PostAsync($"{Mount}/connection", new
		{
			baseUrl = _connector.Origin, keyId = _connector.KeyId, key, installation = _connector.Installation,
			name = "Travel author", expectedMountRevision = await MountRevisionAsync(), mutationId = Guid.CreateVersion7(),
		});

	private async Task<int> MountRevisionAsync() => (int)(await _jobs.GetAsync($"{Mount}/setup")).Body!["mount"]!["mountRevision"]!;

	/// <summary>Waits until this node serves the connected mount.</summary>
	private async Task ActiveAsync()
	{
		for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
		{
			var (_, setup) = await _jobs.GetAsync($"{Mount}/setup");
			var status = (string)setup!["mount"]!["activationStatus"]!;
			if (status == "active")
				return;
			if (DateTime.UtcNow > deadline)
				throw new TimeoutException("The Magnolia mount is " + status + ": " + setup["mount"]);
		}
	}
}
