using System.Net;
using Ixrovik.Tests.HostJobs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.Typo3Job;

/// <summary>
/// The TYPO3 integration's job on the booted program against the connector stand-in: the
/// administrator connects a mount through the setup routes (the connection test reads the
/// connector's status and schema over signed requests), and a key the connector does not hold
/// is refused.
/// </summary>
[Collection("Sql")]
public sealed class Typo3JobTests : IClassFixture<SignedInHost>, IClassFixture<Typo3ConnectorFixture>
{
	private const string Mount = "/ixrovik/integrations/typo3/mounts/~bWFpbg";
	private readonly SignedInHost _host;
	private readonly Typo3ConnectorFixture _connector;

	public Typo3JobTests(SignedInHost host, Typo3ConnectorFixture connector)
	{
		_host = host;
		_connector = connector;
	}

	[Fact]
	public async Task TheAdministratorConnectsTheMountToTheConnector()
	{
		var (connected, answer) = await ConnectAsync(Mount, Typo3ConnectorFixture.Key);

		Assert.True(connected is HttpStatusCode.OK or HttpStatusCode.Accepted, connected + " " + answer);
		var installation = answer!["installation"]!;
		Assert.Equal(Typo3ConnectorFixture.Installation, (string)installation["id"]!);
		Assert.Equal("13.4.0", (string)installation["typo3"]!);
		Assert.Equal("Ixrovik", (string)installation["workspace"]!["title"]!);
		Assert.Equal("Ixrovik editors", (string)installation["optInGroup"]!);
		Assert.Equal(["en-US"], installation["locales"]!.Select(locale => (string)locale!));
		var (_, setup) = await _host.GetAsync(Mount + "/setup");
		Assert.Equal(_connector.Origin, (string)setup!["mount"]!["baseUrl"]!);
	}

	[Fact]
	public async Task AKeyTheConnectorDoesNotHoldIsRefusedAndNothingIsConnected()
	{
		// "~c2Vjb25k" is the route token of the mount key "second".
		var (refused, answer) = await ConnectAsync("/ixrovik/integrations/typo3/mounts/~c2Vjb25k", "b3RoZXIta2V5LW9mLWF0LWxlYXN0LXRoaXJ0eS10d28tYnl0ZXM");

		Assert.Equal(HttpStatusCode.UnprocessableEntity, refused);
		Assert.Equal("unauthorized", (string)answer!["code"]!);
		var (_, setup) = await _host.GetAsync("/ixrovik/integrations/typo3/mounts/~c2Vjb25k/setup");
		Assert.Equal("notConfigured", (string)setup!["mount"]!["activationStatus"]!);
	}

	private Task<(HttpStatusCode Status, JToken? Body)> ConnectAsync(string mount, string key) =>
		_host.PostAsync(mount + "/connection", new
		{
			baseUrl = _connector.Origin, keyId = Typo3ConnectorFixture.KeyId, key,
			installation = Typo3ConnectorFixture.Installation, workspace = Typo3ConnectorFixture.Workspace,
			name = "TYPO3", expectedMountRevision = 0, mutationId = Guid.NewGuid(),
		});
}
