using System.Net;
using Ixrovik.Tests.StandIns;

namespace Ixrovik.Tests.UmbracoJob;

/// <summary>
/// The Umbraco connector stand-in (stubs/UmbracoConnector, as built with the solution) running on a
/// free 127.0.0.1 port with its seeded content tree, for the tests that share it.
/// </summary>
public sealed class UmbracoConnectorFixture : IDisposable
{
	public const string ClientId = "ixrovik-api";
	public const string ClientSecret = "stand-in-secret";
	private readonly StandInProcess _standIn = new("UmbracoConnector", "/umbraco/ixrovik/status", "--clientId", ClientId, "--clientSecret", ClientSecret, "--Logging:LogLevel:Default", "Warning");

	/// <summary>Scheme, host and port of the running stand-in, e.g. http://127.0.0.1:40123.</summary>
	public string Origin => _standIn.Origin;

	/// <summary>The host's answer to the one mount connection the tests sharing this site make.</summary>
	public Task<(HttpStatusCode Status, Newtonsoft.Json.Linq.JToken? Body)>? Connection { get; set; }

	public void Dispose() => _standIn.Dispose();
}
