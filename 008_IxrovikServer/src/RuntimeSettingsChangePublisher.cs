using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Ixrovik.Security;
using Ixrovik.Server.Security;
using Ixrovik.Settings;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.Export;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Server;

/// <summary>
/// Forwards committed settings changes to the in-process
/// <see cref="SettingsInvalidationHub"/>: a change invalidates its areas,
/// a bulk change invalidates without naming any.
/// </summary>
internal sealed class RuntimeSettingsChangePublisher : ISettingsChangePublisher
{
	/// <summary>
	/// Lazy so the hub is not resolved when the publisher is built, only at the first publish.
	/// </summary>
	private readonly Lazy<SettingsInvalidationHub> _hub;

	public void Publish(IReadOnlyList<SettingsDocumentChange> changes)
		=> _hub.Value.PublishInvalidation(changes.Select(change => change.Area));

	/// <summary>
	/// The areas given are ignored; null tells the hub to invalidate everything instead of the
	/// named areas.
	/// </summary>
	public void PublishBulk(IReadOnlyCollection<string> areas)
		=> _hub.Value.PublishInvalidation(null);
}

/// <summary>
/// Composition for the SQL-backed settings subsystem.
/// </summary>
public static class SqlSettingsComposition
{
	public static IServiceCollection AddIxrovikSqlSettings(
		this IServiceCollection serviceCollection,
		IConfiguration? configuration = null,
		string? contentRootPath = null)
	{
		// Without a configured state directory, the backend marker goes under App_Data/ixrovik in
		// the content root, or in the working directory when no root is given.
		var stateDirectory = configuration?["Ixrovik:StateDirectory"];
		if (string.IsNullOrWhiteSpace(stateDirectory))
		{
			stateDirectory = Path.Combine(contentRootPath ?? Environment.CurrentDirectory, "App_Data", "ixrovik");
		}

		// The cutover is fed the connection string and the backend marker
		// file under the state directory.
		serviceCollection.AddIxrovikSettingsCutover<RuntimeSettingsChangePublisher>(
			ServicesConfigurator.GetConnectionString(),
			Path.Combine(stateDirectory, "settings-backend.json"),
			SettingsBackendFloor.Sql,
			forceSql: true);

		// The hub is registered here as a singleton, and the change publisher above resolves it on
		// first use.
		serviceCollection.AddSingleton<SettingsInvalidationHub>();
		serviceCollection.AddSingleton<ShippedDefaultsExporter>();

		serviceCollection.AddSingleton<IAgentSettingsMutationStore, SqlAgentSettingsMutationStore>();
		serviceCollection.AddSingleton<IAgentSettingsRepository, SqlAgentSettingsRepository>();
		serviceCollection.AddSingleton<IAgentSettingsSecurityStampAuthority, RuntimeAgentSettingsSecurityStampAuthority>();
		serviceCollection.AddSingleton<AgentSettingsCapabilityValidator>();
		serviceCollection.AddSingleton<IAgentSettingsCapabilityIssuer, AgentSettingsCapabilityIssuer>();

		// A factory is used so the authorizer is built from exactly these two services.
		serviceCollection.AddSingleton<IAgentSettingsAuthorizer>(sp =>
			new DefaultAgentSettingsAuthorizer(
				sp.GetRequiredService<Users.IUserContext>(),
				sp.GetRequiredService<AgentSettingsCapabilityValidator>()));
		serviceCollection.AddSingleton<IAgentSettingsDocumentService, AgentSettingsDocumentService>();
		serviceCollection.AddSingleton<ISettingsChangeObserverErrorSink, RuntimeAgentSettingsObserverErrorSink>();
		// Both observers are registered under one service type; registering them with Replace or
		// TryAdd would keep only one.
		serviceCollection.AddSingleton<ISettingsChangeObserver, RealtimeAgentSettingsChangeObserver>();
		serviceCollection.AddSingleton<ISettingsChangeObserver, RuntimeAgentSettingsCacheObserver>();

		serviceCollection.AddSingleton<Server.ProjectionRetirement.IProjectionItemGateway,
			Server.ProjectionRetirement.UnavailableProjectionItemGateway>();
		serviceCollection.AddSingleton<Server.ProjectionRetirement.ProjectionRetirementStateStore>();
		serviceCollection.AddSingleton<Server.ProjectionRetirement.ProjectionRetirementService>();
		serviceCollection.AddSingleton<Server.DevSeed.DevSettingsSeeder>();

		// The stores are added first, so that the Replace calls below override whatever these
		// registrations provided.
		SqlSettingsStoreComposition.AddIxrovikSqlSettingsStores(serviceCollection);

		// The public site store is the SQL settings backend itself.
		serviceCollection.Replace(ServiceDescriptor.Singleton<IPublicSiteStore>(
			sp => sp.GetRequiredService<SqlSettingsBackend>()));

		// Setup state is read from the settings document and root stores.
		serviceCollection.Replace(ServiceDescriptor.Singleton<Setup.ISetupStateProvider>(
			sp => new SqlSetupStateProvider(
				sp.GetRequiredService<ISettingsDocumentStore>(),
				sp.GetRequiredService<IRootSettingsStore>())));
		// The setup container wraps the setup state provider that was registered just above.
		serviceCollection.Replace(ServiceDescriptor.Singleton<Setup.ISetupSettingsContainer>(
			sp => new Setup.TypedSetupSettingsContainer(sp.GetRequiredService<Setup.ISetupStateProvider>())));

		// Settings discovery is turned off by replacing it with a null implementation.
		serviceCollection.Replace(ServiceDescriptor.Singleton<ISettingsDiscovery>(_ => new NullSettingsDiscovery()));

		// The manual store is the shipped one.
		serviceCollection.AddSingleton<ShippedManualStore>();
		// IManualStore resolves to the same ShippedManualStore singleton, so both service types
		// share one instance.
		serviceCollection.Replace(ServiceDescriptor.Singleton<IManualStore>(
			sp => sp.GetRequiredService<ShippedManualStore>()));

		return serviceCollection;
	}
}
