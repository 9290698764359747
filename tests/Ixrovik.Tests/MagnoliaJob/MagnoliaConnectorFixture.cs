using Ixrovik.Magnolia;
using Ixrovik.Magnolia.Http;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Tests.StandIns;
using Xunit;

namespace Ixrovik.Tests.MagnoliaJob;

/// <summary>
/// The Magnolia connector stand-in (stubs/MagnoliaConnector, as built with the solution) running on
/// a free 127.0.0.1 port under its own installation and key, for the tests that share it.
/// </summary>
public sealed class MagnoliaConnectorFixture : IDisposable
{
	private readonly StandInProcess _standIn;

	public MagnoliaConnectorFixture()
	{
		_standIn = new StandInProcess("MagnoliaConnector", "/.rest/health/ready", "--Connector:Installation", Installation, "--Connector:KeyId", KeyId, "--Connector:Key", Key);
	}

	/// <summary>Scheme, host and port of the running stand-in, e.g. http://127.0.0.1:40123.</summary>
	public string Origin => _standIn.Origin;

	/// <summary>The installation the stand-in answers as.</summary>
	public string Installation { get; } = "8b2d4f6a-1c3e-4a5b-9d7f-0e2c4a6b8d1f";

	/// <summary>The connector key's id and its secret (unpadded base64url of 32 bytes).</summary>
	public string KeyId { get; } = "ixrovik-rest";

	public string Key { get; } = "dHJhdmVsLWF1dGhvci1jb25uZWN0b3Ita2V5LTAwMDAwMQ";

	/// <summary>The mount's connection to the stand-in.</summary>
	public MagnoliaConnectionSettings Connection(string? key = null) =>
		new() { BaseUrl = Origin + "/", KeyId = KeyId, Key = key ?? Key, Installation = Installation };

	/// <summary>The title the stand-in holds for the website page <paramref name="uuid"/>, read as its user "editor" through the integration's signed client.</summary>
	public async Task<string?> TitleAsync(string uuid)
	{
		using var http = new HttpClient();
		var client = MagnoliaConnector.Client(http, Connection());
		var answer = await client.PostAsync<NodeReadAnswer>("nodes/batch", new NodeBatchRequest("website", [uuid]), "editor");
		return Assert.Single(answer.Nodes!).Properties!["title"].Value?.GetString();
	}

	public void Dispose() => _standIn.Dispose();
}
