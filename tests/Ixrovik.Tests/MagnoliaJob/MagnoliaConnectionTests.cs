using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Http;
using Xunit;

namespace Ixrovik.Tests.MagnoliaJob;

/// <summary>The integration's own connection to the connector stand-in, without the host.</summary>
public sealed class MagnoliaConnectionTests : IClassFixture<MagnoliaConnectorFixture>, IDisposable
{
	private readonly MagnoliaConnectorFixture _connector;

	public MagnoliaConnectionTests(MagnoliaConnectorFixture connector) => _connector = connector;

	// The stand-in's seeded "About us" page.
	private static readonly Guid About = Guid.Parse("2e8d7c41-5a6b-4f3e-8d2c-7b1a0e9f8d71");
	private readonly HttpClient _http = new();

	[Fact]
	public async Task APersonsStoreOverTheConnectedInstallationDeclaresItsSaves()
	{
		var (installation, mount) = await MountAsync();

		// The editable face describes its capabilities from the faces it is composed with.
		var editable = Editable(mount) as IContentBackendDeclaration;

		Assert.Equal(Guid.Parse(_connector.Installation), installation.Identity);
		Assert.True(editable!.Capabilities.Supports(ContentOperation.Save));
	}

	[Fact]
	public async Task ASaveFromARevisionAnotherSaveOvertookIsAConflictAndWritesNothing()
	{
		var (_, mount) = await MountAsync();
		var rita = Editable(mount);
		var page = new ContentRef(mount.StoreId, About, "en", VersionSelector.Unversioned);
		var read = (await rita.LoadForEditingAsync(page))!.Revision!;

		// Another person's save moves the page on, so the connector no longer takes Rita's revision.
		Assert.IsType<MutationOutcome.Succeeded>(await Editable(mount).SaveAsync(page, FieldPatch.Set("title", "About our guides"), read));
		var late = await rita.SaveAsync(page, FieldPatch.Set("title", "About the team"), read);

		Assert.IsType<MutationOutcome.Conflict>(late);
		Assert.Equal("About our guides", await _connector.TitleAsync(About.ToString("D")));
	}

	public void Dispose() => _http.Dispose();

	private async Task<(MagnoliaInstallation Installation, MagnoliaMount Mount)> MountAsync()
	{
		var client = MagnoliaConnector.Client(_http, _connector.Connection());
		var installation = await MagnoliaInstallation.ConnectAsync(client, CancellationToken.None);
		return (installation, new MagnoliaMount(new MagnoliaStoreSetup
		{
			Mount = MountIdentity.Of("magnolia", "main"), Name = "Travel author", Installation = installation, Client = client,
			IssuedIds = new InMemoryIssuedIdRows(),
		}));
	}

	/// <summary>A new person's editable face over the mount, acting as the Magnolia user "editor".</summary>
	private static IEditableContent Editable(MagnoliaMount mount) =>
		MagnoliaContractRegistration.ForPerson(mount, new ActingSubject(ActingSubjectKind.Person, Guid.NewGuid().ToString("D"), "Rita"), 1, "editor")
			.GetCapability<IEditableContent>();
}
