using System.Net;
using System.Text.RegularExpressions;
using Ixrovik.Contentful.Server;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Magnolia.Server;
using Ixrovik.Server.Host;
using Ixrovik.Services;
using Ixrovik.Typo3.Server;
using Ixrovik.Umbraco.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.Host;

/// <summary>
/// The program's start as <c>host/Ixrovik.Server.Host</c> joins it: its settings files, on a free
/// loopback port, against a database of its own that the boot's migrations fill.
/// </summary>
[Collection("Sql")]
public sealed class HostBootTests : IClassFixture<HostBootTests.BootedHost>
{
	private const string AdminPassword = "Boot-Admin-Pass-1";
	private readonly BootedHost _host;

	public HostBootTests(BootedHost host) => _host = host;

	[Fact]
	public async Task TheHostBootsMigratesItsDatabaseAndAnswersHealth()
	{
		using var client = _host.Client();

		Assert.Equal("ok", await client.GetStringAsync("/runtime/health"));
		var migrations = _host.Services.GetRequiredService<IDatabaseMigrationService>().GetMigrationStatus();
		Assert.False(migrations.HasPendingMigrations);
		Assert.NotEmpty(migrations.AppliedMigrations);
	}

	[Fact]
	public async Task TheBootstrapAdministratorIsRefusedAWrongPasswordThenSignsInAndReadsStatus()
	{
		using var client = _host.Client();

		using var refused = await SignInAsync(client, "Admin", "not-the-password");
		Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

		using var accepted = await SignInAsync(client, "Admin", AdminPassword);
		Assert.Equal(HttpStatusCode.Redirect, accepted.StatusCode);
		// The bootstrap administrator changes its password before anything else answers.
		using var beforeChange = await client.GetAsync("/ixrovik/status");
		Assert.Equal(HttpStatusCode.Forbidden, beforeChange.StatusCode);
		using var changed = await PostFormAsync(client, "/ixrovik/auth/change-password", new()
		{
			["CurrentPassword"] = AdminPassword,
			["NewPassword"] = AdminPassword + "-changed",
			["ConfirmPassword"] = AdminPassword + "-changed",
		});
		Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);

		Assert.Contains("\"setupState\"", await client.GetStringAsync("/ixrovik/status"));
		Assert.Contains("<h1>Ixrovik</h1>", await client.GetStringAsync("/ixrovik"));
	}

	[Theory]
	[InlineData("--settings-import", "status", 0, "\"Phase\"")]
	[InlineData("--projection-retirement", "status", 0, "phase:")]
	[InlineData("--settings-export", "verify", 0, "ok   root-settings")]
	[InlineData("--settings-import", "no-such-verb", 2, "usage: --settings-import")]
	public async Task EachCommandPrintsItsReportAndExitsWithItsCode(string command, string verb, int exitCode, string report)
	{
		var output = new StringWriter();
		var console = Console.Out;
		var restore = BootedHost.KeepProcessState();
		Console.SetOut(output);
		try
		{
			Assert.Equal(exitCode, await IxrovikHostBootstrap.RunAsync(_host.Args(command, verb), null, BootedHost.Modules, null));
		}
		finally
		{
			Console.SetOut(console);
			restore();
		}

		Assert.Contains(report, output.ToString());
	}

	private static Task<HttpResponseMessage> SignInAsync(HttpClient client, string userName, string password)
		=> PostFormAsync(client, "/ixrovik/auth/login", new() { ["UserName"] = userName, ["Password"] = password });

	/// <summary>Posts a form with the antiforgery token that the same page's GET hands out.</summary>
	private static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string path, Dictionary<string, string> fields)
	{
		var page = await client.GetStringAsync(path);
		var token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
		fields["__RequestVerificationToken"] = WebUtility.HtmlDecode(token);
		return await client.PostAsync(path, new FormUrlEncodedContent(fields));
	}

	/// <summary>
	/// One host started through <see cref="IxrovikHostBootstrap.Build"/> on a fresh database. The
	/// program finds its database through the resolver the SQL tests register, so that variable
	/// names this database while the host runs.
	/// </summary>
	public sealed class BootedHost : IAsyncLifetime
	{
		private const string DatabaseVariable = "IXROVIK_TEST_SQL_DATABASE";
		private readonly string _server = Environment.GetEnvironmentVariable("IXROVIK_TEST_SQL") is { Length: > 0 } configured
			? configured
			: "Server=127.0.0.1,55432;Database=ixrovik;User ID=ixrovik;Password=ixrovik";
		private readonly string _name = "ixrovik_h" + Guid.NewGuid().ToString("N")[..10];
		private string? _previousDatabase;
		private string _connectionString = "";
		private WebApplication? _app;
		private Action _restore = () => { };

		/// <summary>The program's four modules, in its order.</summary>
		public static IReadOnlyList<IContentIntegrationModule> Modules =>
			[new ContentfulIntegrationModule(), new UmbracoIntegrationModule(), new Typo3IntegrationModule(), new MagnoliaIntegrationModule()];

		public string[] Args(params string[] command) =>
		[
			"--contentRoot", HostFolder(),
			"--environment", "Development",
			"--urls", "http://127.0.0.1:0",
			"--ConnectionStrings:ixrovik", _connectionString,
			"--Ixrovik:Security:BootstrapAdmin:Password", AdminPassword,
			"--Ixrovik:StateDirectory", Path.Combine(Path.GetTempPath(), _name),
			"--Logging:LogLevel:Default", "Warning",
			.. command,
		];

		public IServiceProvider Services => _app!.Services;

		public HttpClient Client() =>
			new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
			{
				BaseAddress = new Uri(_app!.Urls.First()),
			};

		public async Task InitializeAsync()
		{
			Admin($"CREATE DATABASE [{_name}]");
			_connectionString = new SqlConnectionStringBuilder(_server) { InitialCatalog = _name }.ConnectionString;
			_previousDatabase = Environment.GetEnvironmentVariable(DatabaseVariable);
			Environment.SetEnvironmentVariable(DatabaseVariable, _connectionString);
			IxrovikConnectionStringResolver.UseHostSources([DatabaseVariable], null);
			_restore = KeepProcessState();
			_app = IxrovikHostBootstrap.Build(Args(), null, Modules, null, out _);
			await _app.StartAsync();
		}

		public async Task DisposeAsync()
		{
			if (_app != null)
			{
				// The content broadcaster's pending change notices would fire after the container
				// is given back; detaching drops them with the host.
				_app.Services.GetService<Ixrovik.Operations.EventBroadcaster>()?.Detach();
				await _app.StopAsync();
				await _app.DisposeAsync();
			}
			_restore();
			Environment.SetEnvironmentVariable(DatabaseVariable, _previousDatabase);
			SqlConnection.ClearAllPools();
			try { Admin($"DROP DATABASE IF EXISTS [{_name}]"); } catch (SqlException) { }
		}

		/// <summary>
		/// The boot installs its container and settings process-wide; other tests read them after
		/// this host is gone, so each boot here gives back the ones it found.
		/// </summary>
		public static Action KeepProcessState()
		{
			var services = ServiceLocator.ServiceProvider;
			var settings = HostSettings.Current;
			ForgetLocatedServices();
			return () =>
			{
				ServiceLocator.ServiceProvider = services;
				HostSettings.Current = settings;
				ForgetLocatedServices();
			};
		}

		/// <summary>
		/// The static facades keep the services they first located (LocatedOnce); each host here
		/// has its own container, so they locate again from the one that is current.
		/// </summary>
		private static void ForgetLocatedServices()
		{
			const System.Reflection.BindingFlags statics = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetName().Name!.StartsWith("Ixrovik", StringComparison.Ordinal)))
				foreach (var type in assembly.GetTypes().Where(type => !type.ContainsGenericParameters))
					foreach (var field in type.GetFields(statics).Where(field => field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(LocatedOnce<>)))
						field.FieldType.GetProperty("Value")!.SetValue(field.GetValue(null), null);
		}

		/// <summary>The host project's folder: its appsettings, scenario overlay and editor page.</summary>
		internal static string HostFolder()
		{
			for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
			{
				var candidate = Path.Combine(directory.FullName, "host", "Ixrovik.Server.Host");
				if (File.Exists(Path.Combine(candidate, "appsettings.json")))
					return candidate;
			}
			throw new DirectoryNotFoundException("host/Ixrovik.Server.Host is not above " + AppContext.BaseDirectory);
		}

		private void Admin(string sql) => Admin(_server, sql);

		/// <summary>Runs one statement against the test server's own database.</summary>
		internal static void Admin(string server, string sql)
		{
			using var connection = new SqlConnection(server);
			connection.Open();
			using var command = new SqlCommand(sql, connection);
			command.ExecuteNonQuery();
		}
	}
}
