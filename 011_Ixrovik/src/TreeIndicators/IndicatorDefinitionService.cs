/*
 * Turns each stored indicator config into a live provider by matching its provider type against
 * the injected provider catalogue and calling that entry's Create. Configs that are null,
 * disabled, untyped, of an unknown type, or whose creation throws are dropped with a log entry
 * rather than an exception, so one bad definition never hides the others. Each call re-reads the
 * store and builds fresh instances, which are returned ordered by Priority.
 */
#nullable enable
using Ixrovik.Settings;

namespace Ixrovik.TreeIndicators;
/// <summary>
/// Service for discovering available indicator providers.
/// </summary>
public class IndicatorDefinitionService
{
    private readonly ITraceLog _traceLog;
    private readonly ITreeIndicatorStore _indicatorStore;
    private readonly IEnumerable<IIndicatorProvider> _availableProviders;

    public IndicatorDefinitionService(
        ITraceLog traceLog,
        ITreeIndicatorStore indicatorStore,
        IEnumerable<IIndicatorProvider> availableProviders)
    {
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        _indicatorStore = indicatorStore ?? throw new ArgumentNullException(nameof(indicatorStore));
        _availableProviders = availableProviders ?? throw new ArgumentNullException(nameof(availableProviders));
    }

    /// <summary>
    /// Gets configured indicators from JSON store.
    /// </summary>
    public IEnumerable<IIndicatorProvider> GetConfiguredProviders()
    {
        var configuredProviders = new List<IIndicatorProvider>();

        // An exception from the store itself is not caught here and reaches the caller.
        var configs = _indicatorStore.GetAll();
        foreach (var config in configs)
        {
            var provider = CreateProviderFromConfig(config);
            if (provider != null)
            {
                configuredProviders.Add(provider);
            }
        }

        // OrderBy is a stable sort, so providers with equal Priority keep the order the store
        // returned their configs.
        return configuredProviders.OrderBy(p => p.Priority);
    }

    private IIndicatorProvider? CreateProviderFromConfig(TreeIndicatorConfig? config)
    {
        if (config is null || !config.Enabled) return null;

        // Trimming means a type made only of whitespace becomes empty and takes the warning branch
        // below.
        var providerType = config.ProviderType?.ToLowerInvariant()?.Trim();
        if (string.IsNullOrEmpty(providerType))
        {
            _traceLog.Warn<IndicatorDefinitionService>($"Indicator '{config.Key}' has no Provider Type specified");
            return null;
        }

        try
        {
            return CreateProviderByType(providerType, config);
        }
        catch (Exception ex)
        {
            // This catches failures from both the catalogue lookup and the provider's own Create,
            // logging the definition's key so the bad entry can be found.
            _traceLog.Error<IndicatorDefinitionService>($"Failed to create indicator provider '{providerType}' from definition '{config.Key}': {ex.Message}", ex);
            return null;
        }
    }

    private IIndicatorProvider? CreateProviderByType(string providerType, TreeIndicatorConfig config)
    {
        // The match is case-insensitive and the first catalogue entry wins if two share a type, so
        // duplicates later in the sequence are never used.
        var available = _availableProviders.FirstOrDefault(p => 
            string.Equals(p.ProviderType, providerType, StringComparison.OrdinalIgnoreCase));
        
        if (available is null)
        {
            _traceLog.Warn<IndicatorDefinitionService>($"Unknown provider type '{providerType}' in definition '{config.Key}'");
            return null;
        }

        return available.Create(config);
    }
}
