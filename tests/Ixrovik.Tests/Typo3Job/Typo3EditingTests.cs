using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Http;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Xunit;

namespace Ixrovik.Tests.Typo3Job;

/// <summary>
/// The TYPO3 integration's faces over a mount connected to the connector stand-in, as a linked
/// person's projection sees them: the page tree is browsed to a content element, one field is
/// saved against the revision read, and the save is read back from the mount and from the
/// connector; a save against the revision it replaced is a conflict.
/// </summary>
public sealed class Typo3EditingTests : IClassFixture<Typo3ConnectorFixture>
{
	private readonly Typo3ConnectorFixture _connector;

	public Typo3EditingTests(Typo3ConnectorFixture connector) => _connector = connector;

	[Fact]
	public async Task APersonBrowsesToAnElementSavesItsHeaderAndReadsItBack()
	{
		using var http = new HttpClient();
		var client = Typo3Connector.Client(http, new Typo3ConnectionSettings
		{
			BaseUrl = _connector.Origin, KeyId = Typo3ConnectorFixture.KeyId, Key = Typo3ConnectorFixture.Key,
			Installation = Typo3ConnectorFixture.Installation, Workspace = Typo3ConnectorFixture.Workspace,
		});
		var installation = await Typo3Installation.ConnectAsync(client, Typo3ConnectorFixture.Workspace, CancellationToken.None);
		var mount = new Typo3Mount(new Typo3StoreSetup
		{
			Mount = new MountIdentity("typo3", MountKey.Parse("main")),
			Name = "TYPO3",
			Installation = installation,
			Client = client,
			IssuedIds = new InMemoryIssuedIdRows(),
		});
		var person = new ActingSubject(ActingSubjectKind.Person, Guid.NewGuid().ToString("D"), "editor");
		var faces = Typo3ContractRegistration.PersonFaces(mount, person, 1, "3");

		var root = new ContentRef(mount.StoreId, Typo3ItemIds.PagesRoot(Typo3ConnectorFixture.Installation, Typo3ConnectorFixture.Workspace), "en-US", VersionSelector.Unversioned);
		var home = Assert.Single((await faces.Browse!.RootChildrenAsync(root, new ContentPageRequest()))!.Rows);
		Assert.Equal("Home", home.DisplayName);
		var children = (await faces.Browse.ChildrenAsync(home.Reference, new ContentPageRequest()))!.Rows;
		Assert.Equal(["About us", "Welcome"], children.Select(child => child.DisplayName));
		var welcome = children[1].Reference;

		var before = (await faces.Editable.LoadForEditingAsync(welcome))!;
		Assert.Equal("Welcome", before.Fields.Single(field => field.Name == "header").CanonicalValue);
		var saved = await faces.Editable.SaveAsync(welcome, FieldPatch.Set("header", "Welcome home"), before.Revision!);
		Assert.IsType<MutationOutcome.Succeeded>(saved);

		var after = (await faces.Editable.LoadForEditingAsync(welcome))!;
		Assert.Equal("Welcome home", after.Fields.Single(field => field.Name == "header").CanonicalValue);
		Assert.NotEqual(before.Revision, after.Revision);
		var stored = await client.PostAsync<RecordsAnswer>("records/batch", new RecordsRequest([new RecordRequest("tt_content", 10)]), "3");
		Assert.Equal("Welcome home", stored.Records.Single().Fields["header"].GetString());

		var stale = await faces.Editable.SaveAsync(welcome, FieldPatch.Set("header", "Hello"), before.Revision!);
		Assert.IsType<MutationOutcome.Conflict>(stale);
	}
}
