using Ixrovik.Tests.StandIns;

namespace Ixrovik.Tests.Typo3Job;

/// <summary>
/// The TYPO3 connector stand-in (stubs/Typo3Connector, as built with the solution) running on a
/// free 127.0.0.1 port under a known key, installation and workspace.
/// </summary>
public sealed class Typo3ConnectorFixture : IDisposable
{
	public const string KeyId = "ixrovik-test";
	/// <summary>"typo3-connector-stand-in-test-key" as unpadded base64url: 33 bytes.</summary>
	public const string Key = "dHlwbzMtY29ubmVjdG9yLXN0YW5kLWluLXRlc3Qta2V5";
	public const string Installation = "7d2b8f14-3c5e-4a61-9e0f-1b2c3d4e5f60";
	public const long Workspace = 1;

	private readonly StandInProcess _standIn;

	public Typo3ConnectorFixture()
	{
		_standIn = new StandInProcess("Typo3Connector", "/typo3/", "--KeyId", KeyId, "--Key", Key, "--Installation", Installation, "--Workspace", Workspace.ToString());
	}

	/// <summary>Scheme, host and port of the running stand-in, e.g. http://127.0.0.1:40123.</summary>
	public string Origin => _standIn.Origin;

	public void Dispose() => _standIn.Dispose();
}
