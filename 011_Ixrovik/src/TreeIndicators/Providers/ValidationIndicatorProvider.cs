using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Validation;

namespace Ixrovik.TreeIndicators.Providers;

/// <summary>
/// Indicator provider that checks if a content item is valid.
/// Shows error/warning count for invalid items.
///
/// Stores that list inside pages (for example a file library with one entry per
/// media item) are never validated here; see <see cref="AnswersStore"/>.
/// The remaining stores recycle contract results per item and row version.
/// </summary>
public class ValidationIndicatorProvider : IIndicatorProvider, IStoreScopedIndicatorProvider
{
    /// <summary>
    /// Only the private constructor assigns this. Instances built by the public or internal
    /// constructors serve as factories through Create; reading Id, Label, Icon or Priority on them
    /// dereferences a null config.
    /// </summary>
    private readonly TreeIndicatorConfig _config;
    private readonly ValidationResultCache _cache;
    private readonly IContentStores _stores;

    public ValidationIndicatorProvider(ValidationResultCache cache)
        : this(cache ?? throw new ArgumentNullException(nameof(cache)), null)
    {
    }

    internal ValidationIndicatorProvider(
        ValidationResultCache cache,
        IContentStores? stores)
    {
        _cache = cache;
        // Store access is wrapped by PersonReadRoute.ScopeAware here, and Create passes the
        // wrapped instance on unchanged, so every configured provider shares it.
        _stores = PersonReadRoute.ScopeAware(stores);
    }

    private ValidationIndicatorProvider(
        TreeIndicatorConfig config,
        ValidationResultCache cache,
        IContentStores? stores)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _cache = cache;
        _stores = stores;
    }

    public string ProviderType => "validation";

    public IIndicatorProvider Create(TreeIndicatorConfig config)
        => new ValidationIndicatorProvider(config, _cache, _stores);

    /// <summary>
    /// Config key normalised to an id, e.g. "Missing Fields" becomes "missing-fields".
    /// </summary>
    public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");

    public string Label => string.IsNullOrEmpty(_config.Label)
        ? "Validation Errors"
        : _config.Label;

    public string Icon => string.IsNullOrEmpty(_config.Icon)
        ? "alert-circle"
        : _config.Icon;

    public int Priority => _config.Priority;

    public async Task GetIndicatorsAsync(
        IEnumerable<ContractRow> items,
        string languageName,
        Func<IndicatorItemResult, Task> onResult,
        IndicatorContext? context = null)
    {
        // Materialised once so the items sequence is enumerated a single time.
        var pending = items.ToList();
        if (pending.Count == 0)
            return;

        foreach (var item in pending)
        {
            try
            {
                var itemId = item.ItemId;
                // Stores that list inside pages answer no indicator at all:
                // validating them would cost one validator run per media item.
                if (ListsInPages(item.StoreId))
                    continue;

                // Cache key is (store, item, locale, row version). Requests read
                // as a person skip the cache both ways.
                var cacheable = _cache != null && !PersonReadRoute.ReadsAsPerson(item.StoreId);
                // A hit stored as null means the item was validated clean at this version; it
                // reports nothing and skips revalidation.
                if (cacheable && _cache!.TryGet(
                    item.StoreId, itemId, item.Locale, item.Version,
                    out var cachedResult))
                {
                    if (cachedResult != null)
                        await onResult(cachedResult);
                    continue;
                }

                // Validation runs off the caller's context; items are still processed one at a
                // time, each awaited before the next.
                var result = await Task.Run(() => ValidateItemAsync(item));

                // Null results are cached too, so clean items are not revalidated until their
                // version changes.
                if (cacheable)
                    _cache!.Set(item.StoreId, itemId, item.Locale, item.Version, result);

                if (result != null)
                    await onResult(result);
            }
            catch (Exception)
            {
                // Skip items that fail validation - don't break indicators for entire tree
            }
        }
    }

    /// <summary>
    /// A blank store id is always answered, because only a known Pages reach excludes a store.
    /// </summary>
    public bool AnswersStore(string storeId)
        => string.IsNullOrWhiteSpace(storeId) || !ListsInPages(storeId);

    /// <summary>
    /// The backend's own listing reach: Pages stores list inside pages per
    /// folder, so validating them here would cost one validator run per media
    /// item. Without a store set, the fixed-policy reach by id is used.
    /// </summary>
    private bool ListsInPages(string storeId)
    {
        // Without a store set, the fixed policy decides by store id alone.
        if (_stores == null)
            return ContractBrowseTree.ListsInPages(storeId);

        try
        {
            return _stores.Resolve(storeId)?.ListingReach
                is ContentListingReach.Paged;
        }
        catch (Exception)
        {
            // A store that cannot be resolved counts as not listing in pages, so its items are
            // validated.
            return false;
        }
    }

    private async Task<IndicatorItemResult?> ValidateItemAsync(ContractRow item)
    {
        // Run the item's contract validation and surface its findings.
        var answer = await ContractValidation.RunAsync(
            _stores, item.StoreId, item.ItemId, item.Locale, item.Version,
            ContentValidationMoment.Explicit);

        // No answer or no findings gives no indicator, and that null is what gets cached.
        return answer != null && answer.Findings.Count > 0
            ? BuildIndicatorResult(item.ItemId, answer)
            : null;
    }

    /// <summary>
    /// Converts a validation answer's findings into an indicator result: counts
    /// errors and more severe findings vs warnings, takes the first messages for
    /// the tooltip.
    /// </summary>
    private static IndicatorItemResult? BuildIndicatorResult(
        Guid itemId,
        ContentValidationAnswer answer)
    {
        var errorCount = 0;
        var warningCount = 0;
        var messages = new List<string>();

        foreach (var item in answer.Findings)
        {
            switch (item.Severity)
            {
                case ContentFindingSeverity.Warning:
                    warningCount++;
                    break;
                case ContentFindingSeverity.Error:
                // Critical and Blocking findings count as errors. Only error messages are kept, at
                // most three.
                case ContentFindingSeverity.CriticalError:
                case ContentFindingSeverity.FatalError:
                    errorCount++;
                    if (messages.Count < 3)
                        messages.Add(item.Message);
                    break;
            }
        }

        // Findings of any other severity leave both counts at zero, so no indicator is shown.
        if (errorCount == 0 && warningCount == 0)
            return null;

        var severity = errorCount > 0 ? "error" : "warning";
        // A single error shows its own message; several show a count, e.g. 4 errors give "4
        // validation errors". Warnings always show a count.
        var tooltip = errorCount > 0
            ? (errorCount == 1 && messages.Count > 0
                ? messages[0]
                : $"{errorCount} validation error{(errorCount > 1 ? "s" : "")}")
            : $"{warningCount} validation warning{(warningCount > 1 ? "s" : "")}";

        return new IndicatorItemResult
        {
            ItemId = itemId,
            Severity = severity,
            Count = errorCount > 0 ? errorCount : (warningCount > 0 ? warningCount : null),
            Tooltip = tooltip
        };
    }
}
