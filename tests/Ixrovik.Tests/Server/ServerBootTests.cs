/*
 * Boots the full server the way the host does, on a temporary content root and a free loopback
 * port, against the test database. It checks the composed services, then sends an anonymous API
 * call carrying the script marker and expects 401 with the login path in a header, and fetches the
 * public sign-in config. AmbientState captures the process-wide statics before the boot and puts
 * them back on dispose, so later tests see the values they had before.
 */
using System.Net;
using System.Net.Http;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Providers;
using Ixrovik.Server;
using Ixrovik.Server.Content;
using Ixrovik.Server.Host;
using Ixrovik.Server.Media;
using Ixrovik.Server.Security;
using Ixrovik.Tests.Sql;
using Ixrovik.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.Server;

/// <summary>The server composed and started the way the host boot does it, against the test database.</summary>
[Collection("Sql")]
public sealed class ServerBootTests
{
	private readonly SqlDatabaseFixture _db;

	public ServerBootTests(SqlDatabaseFixture db)
	{
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		_db = db;
	}

	[Fact]
	public async Task TheComposedServerStartsServesItsSignInLinksAndTurnsAnAnonymousScriptCallAwayWithItsLoginPage()
	{
		// A fresh temporary content root, deleted in the finally block.
		var root = Directory.CreateTempSubdirectory("ixrovik-boot").FullName;
		// Declared before the app, so it is disposed after the app and restores the statics only
		// once the server is gone.
		using var ambient = new AmbientState();
		var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Development", ContentRootPath = root });
		builder.Configuration["ConnectionStrings:ixrovik"] = _db.ConnectionString;
		// Static files are not required, since the temporary root holds none.
		builder.Configuration["IxrovikFrontend:RequireStaticFiles"] = "false";
		// Port 0 lets the operating system pick a free port; the real address is read from the
		// server after start.
		builder.Configuration["urls"] = "http://127.0.0.1:0";
		builder.AddIxrovikServer();
		HostCoreSeamComposition.AddIxrovikHostCoreSeams(builder);
		HostCoreContentStackComposition.AddIxrovikHostCoreContentStack(builder);
		builder.AddIxrovikServerInit();
		builder.Services.AddIxrovikRequestReadOperations();
		await using var app = builder.Build();
		app.UseIxrovikServer();
		app.MapIxrovikMedia();

		Assert.IsType<RuntimeUserContext>(app.Services.GetRequiredService<IUserContext>());
		Assert.NotNull(app.Services.GetRequiredService<IContentStoreRegistry>());
		// Throws when the request read operations were not fully composed.
		RequestReadOperationComposition.AssertComposed(app.Services);

		await app.StartAsync();
		try
		{
			// The address actually bound, taken from the server's address feature.
			var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
			using var client = new HttpClient { BaseAddress = new Uri(address) };
			using var request = new HttpRequestMessage(HttpMethod.Get, "/ixrovik/api/agents");
			// With the marker header the request is a script call, and the test expects 401 plus
			// the login path in the login URL header.
			request.Headers.Add("X-Ixrovik-Request", "fetch");
			using var response = await client.SendAsync(request);
			Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
			Assert.Equal(IxrovikAuthPaths.Login, response.Headers.GetValues(IxrovikAuthPaths.LoginUrlHeader).Single());

			// The editor's own routes answer through the MVC dispatcher: the public sign-in links.
			var config = await client.GetStringAsync(IxrovikAuthPaths.Config);
			Assert.Contains(IxrovikAuthPaths.Login, config);
		}
		finally
		{
			// The server is stopped before its content root is deleted.
			await app.StopAsync();
			Directory.Delete(root, recursive: true);
		}
	}

	/// <summary>The process-wide state the server's start installs, put back for the other tests.</summary>
	private sealed class AmbientState : IDisposable
	{
		/// <summary>
		/// The field initializers read each static when the object is constructed, which happens
		/// before the builder changes them.
		/// </summary>
		private readonly IServiceProvider _locator = ServiceLocator.ServiceProvider;
		private readonly IHostSettings _settings = HostSettings.Current;
		private readonly string _contentRoot = System.Web.Hosting.HostingEnvironment.ContentRootPath;
		private readonly Func<string?>? _origin = RequestOrigin.Source;
		private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _accessor = System.Web.IxrovikHttpContext.Accessor;
		private readonly bool _kernel = KernelAvailability.IsComposed;

		public void Dispose()
		{
			ServiceLocator.ServiceProvider = _locator;
			HostSettings.Current = _settings;
			System.Web.Hosting.HostingEnvironment.ContentRootPath = _contentRoot;
			RequestOrigin.Source = _origin;
			System.Web.IxrovikHttpContext.Accessor = _accessor;
			// The kernel flag is installed back to its old value, while the user directory and
			// account ids are reset instead of restored.
			KernelAvailability.Install(_kernel);
			AmbientUserDirectory.Reset();
			AccountIds.Reset();
		}
	}
}
