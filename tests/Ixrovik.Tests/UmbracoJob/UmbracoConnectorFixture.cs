using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Ixrovik.Tests.UmbracoJob;

/// <summary>
/// The Umbraco connector stand-in (stubs/UmbracoConnector, as built with the solution) running on a
/// free 127.0.0.1 port with its seeded content tree, for the tests that share it.
/// </summary>
public sealed class UmbracoConnectorFixture : IDisposable
{
	public const string ClientId = "ixrovik-api";
	public const string ClientSecret = "stand-in-secret";
	private readonly Process _process;

	public UmbracoConnectorFixture()
	{
		var dll = Path.Combine(RepositoryRoot(), "stubs", "UmbracoConnector", "bin", "Debug", "net10.0", "UmbracoConnector.dll");
		if (!File.Exists(dll))
			throw new FileNotFoundException("Build the solution first (dotnet build Ixrovik.sln): the Umbraco connector stand-in is not built.", dll);

		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		Origin = "http://127.0.0.1:" + port;

		var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var argument in new[] { dll, "--urls", Origin, "--clientId", ClientId, "--clientSecret", ClientSecret, "--Logging:LogLevel:Default", "Warning" })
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
				// Unsigned, the status answers 401: the site is up.
				probe.GetAsync(Origin + "/umbraco/ixrovik/status").GetAwaiter().GetResult().Dispose();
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

	/// <summary>The host's answer to the one mount connection the tests sharing this site make.</summary>
	public Task<(HttpStatusCode Status, Newtonsoft.Json.Linq.JToken? Body)>? Connection { get; set; }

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
