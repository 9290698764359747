using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Ixrovik.Server.Host;

/// <summary>
/// The host's bootstrap facts, captured before <c>WebApplication.CreateBuilder(args)</c>.
/// A Web-SDK consumer supplies the builder and the own span of every decision inside its
/// own <c>Program.cs</c>. The framework only takes ownership of what can honestly be
/// shared: argument reading, content composition against the built configuration,
/// environment assembly, and the loaded-assembly report. Everything a consumer would
/// want to do a different way stays in the consumer's file, where it can be seen at a
/// glance, instead of behind a forwarded call that cannot be.
/// </summary>
public sealed class HostBootContext
{
    /// <summary>
    /// No argument is checked here; a null scenario flows through to the burn-down report, which
    /// prints it as "(default)".
    /// </summary>
    internal HostBootContext(string[] args, string scenario, bool testSupportEnabled, IConfiguration configuration)
    {
        Args = args;
        Scenario = scenario;
        TestSupportEnabled = testSupportEnabled;
        Configuration = configuration;
    }

    public string[] Args { get; }

    /// <summary>
    /// The test scenario selector from the command line; <c>null</c> outside tests.
    /// </summary>
    public string? Scenario { get; }

    public bool TestSupportEnabled { get; }

    /// <summary>
    /// The configuration built from the consumer's builder, after the host's baseline
    /// sources. For a Web SDK consumer this is the same configuration whose
    /// <c>Configuration</c> member the builder exposes, so the profile hooks read the
    /// settings and connection strings they always have.
    /// </summary>
    public IConfiguration Configuration { get; }

    /// <summary>
    /// Reads the configuration on every access, so a later change to the underlying sources is seen
    /// here.
    /// </summary>
    public bool AlpacaHeadless => AlpacaGates.Headless(Configuration);

    public bool AlpacaChain => AlpacaGates.Chain(Configuration);
}

/// <summary>
/// Describes the host Program span. Members with a default need not be implemented,
/// and the framework decides nothing a consumer would have chosen itself: which lines
/// are kernel composition and at what point belongs to the host span and to no other.
/// </summary>
public interface IHostIntegrationProfile
{
    string Name { get; }

    /// <summary>
    /// True when a product or module shell owns the long-lived composition for this
    /// process and the host must not add or resolve its own.
    /// </summary>
    bool ComposesContent { get; }

    /// <summary>
    /// True when the content composition supplies the account provider and the home
    /// chain, so the host starts neither and never registers a home session manager.
    /// </summary>
    bool ProviderOwnsChain { get; }

    /// <summary>
    /// Runs before the configuration is built, so the context's configuration still lacks whatever
    /// this adds.
    /// </summary>
    void ConfigureConfiguration(IConfigurationBuilder configuration, HostBootContext context);

    /// <summary>
    /// Adds the content-owned long-lived services to the running builder, with the
    /// built configuration available. Runs on the Host-SDK path only, where a consumer
    /// may want registrations to appear explicitly in its own Program file; the Web SDK
    /// consumes many library services in types such as options validators and
    /// controllers that cannot be wrapped at the call site.
    /// </summary>
    void ComposeContent(WebApplicationBuilder builder, HostBootContext context);

    /// <summary>
    /// Adds MVC and anything host-owned that must not flow through the shared service
    /// registration, then orders the host span's remaining services.
    /// </summary>
    void ConfigureServices(WebApplicationBuilder builder, HostBootContext context);

    /// <summary>
    /// Adds the host services that must follow the content composition.
    /// </summary>
    void ConfigureServicesAfterContent(WebApplicationBuilder builder, HostBootContext context);

    /// <summary>
    /// Shared editor/runtime services beyond what the hosting-extension orchestrator
    /// registers for every host. The default registers the editor's services through
    /// its services configurator.
    /// </summary>
    void ConfigureEditorServices(IServiceCollection services)
        => new Ixrovik.ServicesConfigurator().Configure(services);

    /// <summary>
    /// The host-owned multi-tenant compression profile. A non-empty apex scopes the
    /// reserved set and dynamic lifetime; null keeps the single-tenant product list.
    /// </summary>
    string? AccountDomain => null;

    /// <summary>
    /// The application settings section the editor registers for opt-in persistence.
    /// </summary>
    string SettingsSection => "Ixrovik:Settings";

    /// <summary>
    /// Maps the profile's own routes; test routes come from IContentIntegrationTestSupport
    /// separately.
    /// </summary>
    void MapEndpoints(WebApplication app, HostBootContext context);

    /// <summary>
    /// Assembly families treated as kernel for this scenario; none by default, so a new
    /// consumer's optional dependencies can never satisfy the kernel load assertion.
    /// </summary>
    HostAssemblyFamilies KernelAssemblyFamilies => HostAssemblyFamilies.None;

    /// <summary>
    /// Local-content seams and the MVC assemblies declared by local modules.
    /// </summary>
    IEnumerable<Assembly> MvcAssemblies { get; }
}

/// <summary>
/// Optional test seams, present only when a profile serves real integration traffic.
/// The slot carries nothing weaker than the runtime interface it filled.
/// </summary>
public interface IContentIntegrationTestSupport
{
    /// <summary>
    /// The integration name the test support serves.
    /// </summary>
    string Integration { get; }

    /// <summary>
    /// Null by default, meaning the support brings no fixture of its own.
    /// </summary>
    IContentIntegrationFixture? Fixture => null;

    /// <summary>
    /// Maps the test-only routes, such as the loaded-assemblies snapshot, alongside the profile's
    /// own.
    /// </summary>
    void MapEndpoints(WebApplication app, HostBootContext context);

    /// <summary>
    /// Empty by default, so test support adds no MVC assemblies unless it says so.
    /// </summary>
    IEnumerable<Assembly> MvcAssemblies => [];
}
