using Ixrovik.Tests.StandIns;

namespace Ixrovik.Tests.LlmClients;

/// <summary>
/// The LLM provider stand-in (stubs/LlmApi, as built with the solution) running on a free
/// 127.0.0.1 port for the tests that share it.
/// </summary>
public sealed class LlmApiFixture : IDisposable
{
	private readonly StandInProcess _standIn = new("LlmApi", "/v1/models");

	/// <summary>Scheme, host and port of the running stand-in, e.g. http://127.0.0.1:40123.</summary>
	public string Origin => _standIn.Origin;

	public void Dispose() => _standIn.Dispose();
}
