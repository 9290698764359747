#nullable enable
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.TreeIndicators;
/// <summary>
/// Service for retrieving tree indicator data.
/// Coordinates the helper, discovery, and active indicator providers.
/// </summary>
public class IndicatorService
{
    private const string DefaultDatabaseName = "master";
    private const string DefaultLanguageName = "en";

    private readonly IndicatorDefinitionService _definitionService;
    private readonly ITraceLog? _traceLog;

    public IndicatorService(
        IndicatorDefinitionService definitionService,
        ITraceLog? traceLog)
    {
        _definitionService = definitionService ?? throw new ArgumentNullException(nameof(definitionService));
        _traceLog = traceLog;
    }

    /// <summary>
    /// Returns all built-in and custom indicator providers.
    /// </summary>
    private IEnumerable<IIndicatorProvider> GetProviderInstances()
    {
        return _definitionService.GetConfiguredProviders();
    }

    /// <summary>
    /// Gets metadata about all available indicator providers without executing them.
    /// When a store name is supplied, providers that know scope — the schema and validation
    /// validators are scoped to their own store template — are asked about that store, and
    /// providers with nothing in it are left out of the list.
    /// </summary>
    public IEnumerable<IndicatorProviderInfo> GetProviders(string? storeName = null)
    {
        // A blank store name turns off store filtering and lists every provider.
        var storeId = string.IsNullOrWhiteSpace(storeName) ? null : ContractPublishReads.StoreIdNamed(storeName);

        // Providers that are not store-scoped are always kept; scoped ones are kept only when they
        // answer for the store.
        return GetProviderInstances()
            .Where(p => storeId is null || !(p is IStoreScopedIndicatorProvider scoped) || AnswersStore(scoped, storeId))
            .OrderBy(p => p.Priority)
            .Select(p => new IndicatorProviderInfo
            {
                Id = p.Id,
                Label = p.Label,
                Icon = p.Icon,
                Priority = p.Priority
            });
    }

    /// <summary>
    /// A provider's store scope; one that cannot decide (a validation failure, say) is shown.
    /// </summary>
    private static bool AnswersStore(IStoreScopedIndicatorProvider provider, string storeId)
    {
        // A scoped provider that throws is treated as answering, so it stays visible rather than
        // vanishing.
        try
        {
            return provider.AnswersStore(storeId);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Gets the providers to use based on the requested provider IDs.
    /// If providerIds is null or empty, returns all providers.
    /// </summary>
    public IEnumerable<IIndicatorProvider> GetActiveProviders(string[]? providerIds)
    {
        // Rebuilds providers from the store on every call; nothing is cached between requests.
        var allProviders = GetProviderInstances();

        if (providerIds == null || providerIds.Length == 0)
        {
            return allProviders.OrderBy(p => p.Priority);
        }

        // Ids match ignoring case; unknown ids are ignored, so a list of only unknown ids gives no
        // providers.
        var idSet = new HashSet<string>(providerIds, StringComparer.OrdinalIgnoreCase);
        return allProviders.Where(p => idSet.Contains(p.Id)).OrderBy(p => p.Priority);
    }

    /// <summary>
    /// Streams indicator data via a callback as each provider completes.
    /// First sends provider metadata, then streams results per item as each provider finishes.
    /// </summary>
    /// <param name="items">The resolved items.</param>
    /// <param name="providerIds">Optional array of provider IDs to use. If null/empty, uses all.</param>
    /// <param name="languageName">The language name.</param>
    /// <param name="writeChunk">Callback to write each chunk to the output stream.</param>
    /// <param name="context">Optional context with session info for validation.</param>
    public async Task GetIndicatorsStreamAsync(
        IEnumerable<ContractRow> items,
        string[]? providerIds,
        string languageName,
        Func<object, Task> writeChunk,
        IndicatorContext? context = null)
    {
        // Materialized once so every provider gets the same list and the input is enumerated only
        // once.
        var itemList = items.ToList();
        var activeProviders = GetActiveProviders(providerIds).ToList();

        // First, send provider metadata
        await writeChunk(new IndicatorProvidersChunk
        {
            Type = "providers",
            Data = activeProviders.Select(p => new IndicatorProviderInfo
            {
                Id = p.Id,
                Label = p.Label,
                Icon = p.Icon,
                Priority = p.Priority
            }).ToList()
        });

        // Even with nothing to run, the client always gets a providers chunk and then a complete
        // chunk.
        if (itemList.Count == 0 || activeProviders.Count == 0)
        {
            await writeChunk(new IndicatorCompleteChunk { Type = "complete" });
            return;
        }

        // Semaphore to ensure thread-safe writing
        var writeLock = new SemaphoreSlim(1, 1);

        // Stream results as each provider completes (not after all complete)
        await Task.WhenAll(activeProviders.Select(async provider =>
        {
            try
            {
                await provider.GetIndicatorsAsync(itemList, languageName, async result =>
                {
                    // Results without a severity are skipped and never counted as indicators.
                    if (result is null || result.Severity is null) return;

                    await writeLock.WaitAsync();
                    try
                    {
                        await writeChunk(new IndicatorResultChunk
                        {
                            Type = "indicator",
                            ProviderId = provider.Id,
                            ItemId = result.ItemId.ToString(),
                            Data = new IndicatorResultData
                            {
                                Severity = result.Severity,
                                Tooltip = result.Tooltip,
                                CustomIcon = result.CustomIcon,
                                Count = result.Count
                            }
                        });
                    }
                    finally
                    {
                        writeLock.Release();
                    }
                }, context);
            }
            catch (Exception ex)
            {
                // One failing provider is logged and does not cancel the others or the final
                // complete chunk.
                _traceLog.Error<IndicatorService>($"Error in indicator provider {provider.Id}: {ex.Message}", ex);
            }
        }));

        // Signal completion
        await writeChunk(new IndicatorCompleteChunk { Type = "complete" });
    }

    /// <summary>
    /// Loads items from the named content store.
    /// </summary>
    public IEnumerable<ContractRow> LoadItems(IEnumerable<string> itemIds, string? languageCode, string? storeName = null)
    {
        // The store is always a content store; resolution goes through its store name.
        var storeId = ContractPublishReads.StoreIdNamed(string.IsNullOrWhiteSpace(storeName) ? DefaultDatabaseName : storeName);
        // A store name that does not resolve yields no items at all.
        if (string.IsNullOrWhiteSpace(storeId)) yield break;

        var language = languageCode ?? DefaultLanguageName;

        foreach (var idStr in itemIds)
        {
            // Ids that cannot be parsed, and the empty guid, are skipped silently.
            if (Guid.TryParse(idStr, out var id) && id != Guid.Empty)
            {
                var row = Describe(storeId, id, language);
                if (row is not null)
                {
                    yield return row;
                }
            }
        }
    }

    /// <summary>
    /// The whole tree routinely indicates items the current language does not have yet; they
    /// are simply left out — the tree already renders them without their language's dot.
    /// </summary>
    private static ContractRow? Describe(string storeId, Guid itemId, string language)
    {
        try
        {
            var stub = ContractPublishReads.Describe(storeId, itemId, language, 0);
            if (stub is null)
                return null;

            // An item whose version is still moving is shown at version 0; otherwise a missing
            // persisted version leaves the item out.
            var version = stub.Version.IsMoving ? 0 : ContractPublishReads.PersistedVersionOf(stub);
            return version.HasValue ? new ContractRow(stub, version.Value) : null;
        }
        catch (Exception)
        {
            // A lookup that throws is treated like a missing item, so one bad id cannot end the
            // sequence.
            return null;
        }
    }
}
