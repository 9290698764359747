using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Http;
using Xunit;

namespace Ixrovik.Tests.MagnoliaJob;

/// <summary>The integration's own connection to the connector stand-in, without the host.</summary>
public sealed class MagnoliaConnectionTests : IClassFixture<MagnoliaConnectorFixture>
{
	private readonly MagnoliaConnectorFixture _connector;

	public MagnoliaConnectionTests(MagnoliaConnectorFixture connector) => _connector = connector;

	[Fact]
	public async Task APersonsStoreOverTheConnectedInstallationDeclaresItsSaves()
	{
		using var http = new HttpClient();
		var client = MagnoliaConnector.Client(http, _connector.Connection());
		var installation = await MagnoliaInstallation.ConnectAsync(client, CancellationToken.None);
		var mount = new MagnoliaMount(new MagnoliaStoreSetup
		{
			Mount = MountIdentity.Of("magnolia", "main"), Name = "Travel author", Installation = installation, Client = client,
			IssuedIds = new InMemoryIssuedIdRows(),
		});

		// The editable face describes its capabilities from the faces it is composed with.
		var person = new ActingSubject(ActingSubjectKind.Person, Guid.NewGuid().ToString("D"), "Rita");
		var editable = MagnoliaContractRegistration.ForPerson(mount, person, 1, "editor").GetCapability<IEditableContent>() as IContentBackendDeclaration;

		Assert.Equal(Guid.Parse(_connector.Installation), installation.Identity);
		Assert.True(editable!.Capabilities.Supports(ContentOperation.Save));
	}
}
