/*
 * Boots the program from a temporary copy of its host folder on a new database, with no bootstrap
 * administrator password, and drives the one-time setup form. A made-up code is refused with 400,
 * and the code read from the file the host writes creates the first administrator. After that the
 * file is gone and the setup page redirects. The fixture sets the database variable, the
 * resolver's sources and the process-wide container and settings before it builds the host, and
 * gives back the variable and the captured state on disposal.
 */
using System.Net;
using System.Text.RegularExpressions;
using Ixrovik.Server.Host;
using Ixrovik.Services;
using Ixrovik.Tests.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Ixrovik.Tests.HostJobs;

/// <summary>
/// The first administrator, created with the one-time setup code a host started without a
/// bootstrap password writes beside its settings.
/// </summary>
[Collection("Sql")]
public sealed class AdministratorSetupJobTests : IClassFixture<AdministratorSetupJobTests.HostWithoutAdministrator>
{
	private readonly HostWithoutAdministrator _host;

	public AdministratorSetupJobTests(HostWithoutAdministrator host) => _host = host;

	[Fact]
	public async Task TheSetupCodeCreatesTheFirstAdministratorOnceAndAWrongCodeIsRefused()
	{
		// The pattern picks five groups of five characters from A–Z and 2–9, joined by hyphens,
		// out of the file's text; any other text in the file is ignored.
		var code = Regex.Match(await File.ReadAllTextAsync(_host.CodeFile), "[A-Z2-9]{5}(-[A-Z2-9]{5}){4}").Value;
		using var client = _host.Client();
		// A code with the same shape as a real one is tried first and must be refused with 400
		// before the code from the file is posted.
		using var wrong = await SignedInHost.PostFormAsync(client, "/ixrovik/auth/setup", Fields("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE"));
		Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);

		using var created = await SignedInHost.PostFormAsync(client, "/ixrovik/auth/setup", Fields(code));
		Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
		Assert.Contains("\"setupState\"", await client.GetStringAsync("/ixrovik/status"));
		// On success the host deletes the code file, and a later GET of the setup page redirects
		// instead of showing the form, so the code works once.
		Assert.False(File.Exists(_host.CodeFile));
		using var again = await client.GetAsync("/ixrovik/auth/setup");
		Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
	}

	/// <summary>
	/// The same user details go with each code, and the password matches its confirmation, so only
	/// the code differs between the two posts.
	/// </summary>
	private static Dictionary<string, string> Fields(string code) => new()
	{
		["Code"] = code,
		["UserName"] = "owner",
		["DisplayName"] = "Site Owner",
		["Password"] = "Owner-Pass-12345",
		["ConfirmPassword"] = "Owner-Pass-12345",
	};

	/// <summary>
	/// The program booted from a copy of its folder (the setup code file goes under the content
	/// root) on a fresh database, with no bootstrap administrator password.
	/// </summary>
	public sealed class HostWithoutAdministrator : IAsyncLifetime
	{
		private const string DatabaseVariable = "IXROVIK_TEST_SQL_DATABASE";
		private readonly string _server = Environment.GetEnvironmentVariable("IXROVIK_TEST_SQL") is { Length: > 0 } configured
			? configured
			: "Server=127.0.0.1,55432;Database=ixrovik;User ID=ixrovik;Password=ixrovik";
		private readonly string _name = "ixrovik_h" + Guid.NewGuid().ToString("N")[..10];
		/// <summary>
		/// A fresh temporary content root per fixture; CodeFile sits under its App_Data, which
		/// CopyHostFolder skips, so no code file is carried over from the source folder.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), "ixrovik_host_" + Guid.NewGuid().ToString("N")[..10]);
		private string? _previousDatabase;
		private WebApplication? _app;
		private Action _restore = () => { };

		public string CodeFile => Path.Combine(_root, "App_Data", "ixrovik", "administrator-setup-code.txt");

		public HttpClient Client() =>
			new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
			{
				BaseAddress = new Uri(_app!.Urls.First()),
			};

		public async Task InitializeAsync()
		{
			// The copy must exist before Build uses _root as content root, and the database must
			// exist before the boot runs its migrations against it.
			CopyHostFolder(HostBootTests.BootedHost.HostFolder(), _root);
			Admin($"CREATE DATABASE [{_name}]");
			var connectionString = new SqlConnectionStringBuilder(_server) { InitialCatalog = _name }.ConnectionString;
			_previousDatabase = Environment.GetEnvironmentVariable(DatabaseVariable);
			Environment.SetEnvironmentVariable(DatabaseVariable, connectionString);
			IxrovikConnectionStringResolver.UseHostSources([DatabaseVariable], null);
			// The process-wide container and settings are captured before Build replaces them;
			// _restore gives them back in DisposeAsync.
			_restore = HostBootTests.BootedHost.KeepProcessState();
			// Unlike BootedHost.Args, these arguments pass no bootstrap administrator password,
			// and the state directory lives under the temporary root so deleting it removes both.
			_app = IxrovikHostBootstrap.Build(
				[
					"--contentRoot", _root,
					"--environment", "Development",
					"--urls", "http://127.0.0.1:0",
					"--ConnectionStrings:ixrovik", connectionString,
					"--Ixrovik:StateDirectory", Path.Combine(_root, "state"),
					"--Logging:LogLevel:Default", "Warning",
				],
				null, HostBootTests.BootedHost.Modules, null, out _);
			await _app.StartAsync();
		}

		public async Task DisposeAsync()
		{
			if (_app != null)
			{
				await _app.StopAsync();
				await _app.DisposeAsync();
			}
			_restore();
			Environment.SetEnvironmentVariable(DatabaseVariable, _previousDatabase);
			// Pooled connections are cleared before the drop, since SQL Server will not drop a
			// database that still has open connections; failures of the drop or the folder delete
			// are swallowed.
			SqlConnection.ClearAllPools();
			try { Admin($"DROP DATABASE IF EXISTS [{_name}]"); } catch (SqlException) { }
			try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
		}

		/// <summary>Its settings files and pages, without its build output and state.</summary>
		private static void CopyHostFolder(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (var directory in Directory.GetDirectories(from))
			{
				var name = Path.GetFileName(directory);
				// The same filter applies at every level of the recursion, so bin, obj and
				// App_Data are skipped in subfolders too; File.Copy without overwrite throws if a
				// target already exists.
				if (name is not ("bin" or "obj" or "App_Data"))
					CopyHostFolder(directory, Path.Combine(to, name));
			}
		}

		private void Admin(string sql) => HostBootTests.BootedHost.Admin(_server, sql);
	}
}
