using Newtonsoft.Json.Linq;
using Ixrovik.Settings;

namespace Ixrovik.TreeIndicators;

/// <summary>
/// Each provider serves as a prototype: ProviderType matches it to config, and Create gives back a
/// configured instance for each indicator bag.
/// </summary>
public interface IIndicatorProvider
{
    /// <summary>The provider implementation type (e.g., "workflow", "languageversion", "field"). Used to match provider bags to implementations.</summary>
    string ProviderType { get; }

    /// <summary>Create a new instance configured from a tree indicator def.</summary>
    IIndicatorProvider Create(TreeIndicatorConfig config);

    /// <summary>Id of the provider forming the indicator bag (e.g., "workflow", "language", "media", "layout").</summary>
    string Id { get; }

    /// <summary>Display label associated with the indicator bag.</summary>
    string Label { get; }

    /// <summary>Icon URI associated with the indicator bag. E.g. "icon:true" or "user" to get self icon</summary>
    string Icon { get; }

    /// <summary>Relative order in which the items are resolved (and resulting indicator list sorted).</summary>
    int Priority { get; }

    /// <summary>
    /// Results are pushed through onResult as they resolve instead of being returned at the end.
    /// Context may be null.
    /// </summary>
    Task GetIndicatorsAsync(
        IEnumerable<Ixrovik.Operations.ContractRow> items,
        string languageName,
        Func<IndicatorItemResult, Task> onResult,
        IndicatorContext context = null);
}
