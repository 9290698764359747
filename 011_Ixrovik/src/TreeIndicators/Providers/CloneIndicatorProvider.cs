using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.TreeIndicators.Providers;

/// <summary>
/// Badges items that are clones of another item, so a marker appears in the content tree.
/// </summary>
/// <remarks>
/// Reads <see cref="ContractPublishReads.SourceOf"/> and <see cref="ContractPublishReads.Describe"/>.
/// The <see cref="IStoreScopedIndicatorProvider"/> gate skips items whose source store can't ever carry a
/// source, so a non-clone-capable item costs no backend call at all.
/// </remarks>
public class CloneIndicatorProvider : IIndicatorProvider, IStoreScopedIndicatorProvider
{
    private readonly TreeIndicatorConfig _config;

    /// <summary>Prototype constructor. Holds no state.</summary>
    public CloneIndicatorProvider()
    {
    }

    /// <summary>
    /// Only instances built through Create carry a configuration; the public prototype constructor
    /// leaves it null, so Id and the other settings properties work only on created instances.
    /// </summary>
    private CloneIndicatorProvider(TreeIndicatorConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>The provider-type name used in the <c>TreeIndicators</c> config to bind this provider.</summary>
    public string ProviderType => "clone";

    /// <summary>Stamps out an instance bound to the given configuration row.</summary>
    public IIndicatorProvider Create(TreeIndicatorConfig config)
    {
        return new CloneIndicatorProvider(config);
    }

    /// <inheritdoc />
    public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");

    /// <inheritdoc />
    public string Label => string.IsNullOrEmpty(_config.Label) ? "Clone" : _config.Label;

    /// <inheritdoc />
    public string Icon => string.IsNullOrEmpty(_config.Icon) ? "copy" : _config.Icon;

    /// <inheritdoc />
    public int Priority => _config.Priority;

    /// <summary>
    /// Only backends that declare <c>Clone</c> can ever record a source — asks the store's
    /// capabilities; unknown stores are answered.
    /// </summary>
    public bool AnswersStore(string storeId)
    {
        // Without a store id the capabilities cannot be asked, so the item is answered instead of
        // being skipped.
        if (string.IsNullOrWhiteSpace(storeId))
            return true;
        try
        {
            // Both the store registry and its capability record may be absent; either case answers
            // the store rather than hiding possible clones.
            var caps = ContractPublishReads.Stores?.CapabilitiesOf(storeId)?.Capabilities;
            return caps == null || caps.Clone != Ixrovik.Content.CapabilitySupport.None;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>Badges each item that reports a clone source, using the source stub as the "Clone of" headline.</summary>
    public async Task GetIndicatorsAsync(
        IEnumerable<ContractRow> items,
        string languageName,
        Func<IndicatorItemResult, Task> onResult,
        IndicatorContext? context = null)
    {
        foreach (var item in items)
        {
            // Null rows in the sequence are skipped rather than failing the whole batch.
            if (item == null)
                continue;

            var tooltip = DescribeClone(item);
            if (tooltip == null)
                continue;

            await onResult(new IndicatorItemResult
            {
                ItemId = item.ItemId,
                Severity = "info",
                Tooltip = tooltip
            });
        }
    }

    internal static string? DescribeClone(ContractRow? item)
    {
        if (item == null)
            return null;

        // Non-positive versions are passed as 0.
        var source = ContractPublishReads.SourceOf(item.StoreId, item.ItemId, item.Locale, item.Version > 0 ? item.Version : 0);
        if (source == null)
            return null;

        // Name the original, not the raw ref.
        var original = ContractPublishReads.Describe(source);
        // When the source cannot be described, the badge still shows with the plain "Clone"
        // tooltip.
        return original != null ? "Clone of " + original.DisplayName : "Clone";
    }
}
