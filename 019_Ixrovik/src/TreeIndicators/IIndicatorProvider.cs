using Sitecore.Data.Items;
using Sitecore.Globalization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.TreeIndicators
{
    /// <summary>
    /// Pluggable provider that injects indicator dots on Content Editor tree nodes
    /// and front-end page editor items.
    /// </summary>
    public interface IIndicatorProvider
    {
        /// <summary>Provider type name</summary>
        string ProviderType { get; }

        /// <summary>Create a configured instance from a config item.</summary>
        IIndicatorProvider Create(Item configItem);

        /// <summary>Unique indicator ID (e.g. "comments")</summary>
        string Id { get; }

        /// <summary>Display label (e.g. "Comments")</summary>
        string Label { get; }

        /// <summary>Icon name (e.g. "comment-o")</summary>
        string Icon { get; }

        /// <summary>Execution order (lower = first)</summary>
        int Priority { get; }

        /// <summary>
        /// Fetch indicators for the given items in a language.
        /// Push each result via onResult as soon as it's ready.
        /// </summary>
        Task GetIndicatorsAsync(IEnumerable<Item> items, Language language,
            Func<IndicatorItemResult, Task> onResult, IndicatorContext context = null);
    }
}
