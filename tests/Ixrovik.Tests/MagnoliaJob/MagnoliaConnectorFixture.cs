using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ixrovik.Magnolia;
using Ixrovik.Magnolia.Http;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Xunit;

namespace Ixrovik.Tests.MagnoliaJob;

/// <summary>
/// The Magnolia connector stand-in (stubs/MagnoliaConnector, as built with the solution) running on
/// a free 127.0.0.1 port under its own installation and key, for the tests that share it.
/// </summary>
public sealed class MagnoliaConnectorFixture : IDisposable
{
	private readonly Process _process;

	public MagnoliaConnectorFixture()
	{
		var dll = Path.Combine(RepositoryRoot(), "stubs", "MagnoliaConnector", "bin", "Debug", "net10.0", "MagnoliaConnector.dll");
		if (!File.Exists(dll))
			throw new FileNotFoundException("Build the solution first (dotnet build Ixrovik.sln): the Magnolia connector stand-in is not built.", dll);

		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		Origin = "http://127.0.0.1:" + port;

		var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var argument in new[] { dll, "--urls", Origin, "--Connector:Installation", Installation, "--Connector:KeyId", KeyId, "--Connector:Key", Key })
			start.ArgumentList.Add(argument);
		_process = Process.Start(start)!;
		_process.OutputDataReceived += (_, _) => { };
		_process.ErrorDataReceived += (_, _) => { };
		_process.BeginOutputReadLine();
		_process.BeginErrorReadLine();

		using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
		for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
		{
			try
			{
				probe.GetAsync(Origin + "/.rest/health/ready").GetAwaiter().GetResult().Dispose();
				return;
			}
			catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
			{
			}
			catch (TaskCanceledException) when (DateTime.UtcNow < deadline && !_process.HasExited)
			{
			}
		}
	}

	/// <summary>Scheme, host and port of the running stand-in, e.g. http://127.0.0.1:40123.</summary>
	public string Origin { get; }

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

	public void Dispose()
	{
		if (!_process.HasExited)
			_process.Kill(entireProcessTree: true);
		_process.WaitForExit(5000);
		_process.Dispose();
	}

	private static string RepositoryRoot()
	{
		for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
		{
			if (File.Exists(Path.Combine(directory.FullName, "Ixrovik.sln")))
				return directory.FullName;
		}
		throw new DirectoryNotFoundException("Ixrovik.sln is not above " + AppContext.BaseDirectory);
	}
}
