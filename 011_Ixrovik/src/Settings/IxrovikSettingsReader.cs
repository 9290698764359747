/*
 * Adapts the IxrovikSettings object to the IIxrovikSettingsReader interface. Each member forwards
 * to the same-named method on the wrapped instance with no caching or conversion, so every call
 * returns whatever that instance returns at that moment.
 */
namespace Ixrovik.Settings;

/// <summary>
/// Production adapter that exposes the <see cref="Ixrovik.IxrovikSettings"/> values through
/// <see cref="IIxrovikSettingsReader"/>.
/// </summary>
internal sealed class IxrovikSettingsReader : IIxrovikSettingsReader
{
    /// <summary>
    /// Held for the adapter's lifetime. The constructor stores it without a null check, so a null
    /// instance fails only on the first member call.
    /// </summary>
    private readonly Ixrovik.IxrovikSettings _settings;

    public IxrovikSettingsReader(Ixrovik.IxrovikSettings settings)
    {
        _settings = settings;
    }

    /// <inheritdoc />
    public bool IsAgentTaskboardLoggingEnabled() => _settings.IsAgentTaskboardLoggingEnabled();

    /// <inheritdoc />
    public int GetAgentTaskboardLogRetentionDays() => _settings.GetAgentTaskboardLogRetentionDays();

    /// <inheritdoc />
    public int GetMaxRunningAgents() => _settings.GetMaxRunningAgents();

    /// <inheritdoc />
    public int GetMaxConcurrentAgentOperations() => _settings.GetMaxConcurrentAgentOperations();

    /// <inheritdoc />
    public int? GetEmbeddingsDimensions() => _settings.GetEmbeddingsDimensions();

    /// <inheritdoc />
    public int GetConcurrentEmbeddingsRequests() => _settings.GetConcurrentEmbeddingsRequests();

    /// <inheritdoc />
    public int GetInputsPerEmbeddingsRequest() => _settings.GetInputsPerEmbeddingsRequest();

    /// <inheritdoc />
    public int GetEmbeddingsMaxInputTokens() => _settings.GetEmbeddingsMaxInputTokens();
}
