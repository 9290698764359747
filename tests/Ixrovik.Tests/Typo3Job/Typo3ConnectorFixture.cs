using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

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

	private readonly Process _process;

	public Typo3ConnectorFixture()
	{
		var dll = Path.Combine(RepositoryRoot(), "stubs", "Typo3Connector", "bin", "Debug", "net10.0", "Typo3Connector.dll");
		if (!File.Exists(dll))
			throw new FileNotFoundException("Build the solution first (dotnet build Ixrovik.sln): the TYPO3 connector stand-in is not built.", dll);

		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		Origin = "http://127.0.0.1:" + port;

		var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var argument in new[] { dll, "--urls", Origin, "--KeyId", KeyId, "--Key", Key, "--Installation", Installation, "--Workspace", Workspace.ToString() })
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
				probe.GetAsync(Origin + "/typo3/").GetAwaiter().GetResult().Dispose();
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
