using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.TreeIndicators.Providers;

/// <summary>
/// Indicator provider that checks if content has a workflow state.
/// Shows workflow status when an item is in a workflow.
///
/// The "is this item in a workflow" question is a store browse read
/// (IContentBrowse.WorkflowOf).
/// </summary>
public class WorkflowIndicatorProvider : IIndicatorProvider, IStoreScopedIndicatorProvider
{
    /// <summary>
    /// Left null by the public constructor. That instance only serves Create; its Id, Label, Icon
    /// and Priority need a configured instance.
    /// </summary>
    private readonly TreeIndicatorConfig _config;

    public WorkflowIndicatorProvider()
    {
    }

    private WorkflowIndicatorProvider(TreeIndicatorConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public string ProviderType => "workflow";

    public IIndicatorProvider Create(TreeIndicatorConfig config)
        => new WorkflowIndicatorProvider(config);

    public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");

    public string Label => string.IsNullOrEmpty(_config.Label)
        ? "Workflow Status"
        : _config.Label;

    public string Icon => string.IsNullOrEmpty(_config.Icon)
        ? "git-branch"
        : _config.Icon;

    public int Priority => _config.Priority;

    /// <summary>
    /// The tree's fixed-policy pre-filter: a store that states it has no workflow
    /// surface (ContractPublishReads.StatesNoWorkflow) is never asked.
    /// </summary>
    public bool AnswersStore(string storeId) => !ContractPublishReads.StatesNoWorkflow(storeId);

    public async Task GetIndicatorsAsync(
        IEnumerable<ContractRow> items,
        string languageName,
        Func<IndicatorItemResult, Task> onResult,
        IndicatorContext? context = null)
    {
        // Each store answers the item's workflow state (WorkflowOf). A null state
        // means the item is in no workflow; a final state shows no indicator.
        foreach (var item in items)
        {
            var reference = item.Stub.Reference;
            var states = ContractPublishReads.Stores?.Resolve(reference.StoreId);
            var state = states?.Browse?.WorkflowOf(reference);

            // Only a known, non-final state is flagged. A missing state name still gives the
            // tooltip "Workflow: ".
            if (state is { IsFinal: false })
            {
                // Workflow items are always reported as warnings and carry no count.
                await onResult(new IndicatorItemResult
                {
                    ItemId = item.ItemId,
                    Severity = "warning",
                    Tooltip = "Workflow: " + (state.StateName ?? string.Empty)
                });
            }
        }
    }
}
