using System;
using System.Collections.Generic;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Workflows;
using Sitecore.Workflows.Simple;

namespace Ixrovik.TreeIndicators.Providers
{
    /// <summary>
    /// Provides workflow state indicators for tree items.
    /// Shows items that are not in a final/published workflow state (awaiting approval, in progress, etc.)
    /// </summary>
    public class WorkflowIndicatorProvider : IIndicatorProvider
    {
        /// <summary>
        /// Null on the template instance. The configuration properties need an instance made by
        /// Create.
        /// </summary>
        private readonly Item _configItem;

        #region Field Names

        private const string LabelFieldName = "Label";
        private const string IconFieldName = "Icon";
        private const string PriorityFieldName = "Priority";

        #endregion

        /// <summary>
        /// Template constructor - creates unconfigured instance for factory.
        /// </summary>
        public WorkflowIndicatorProvider()
        {
        }

        /// <summary>
        /// Runtime constructor - creates configured instance.
        /// </summary>
        private WorkflowIndicatorProvider(Item configItem)
        {
            _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
        }

        /// <inheritdoc />
        public string ProviderType => "workflow";

        /// <inheritdoc />
        public IIndicatorProvider Create(Item configItem)
        {
            return new WorkflowIndicatorProvider(configItem);
        }

        #region Configuration Properties

        /// <inheritdoc />
        public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");

        /// <inheritdoc />
        public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName])
            ? _configItem[LabelFieldName]
            : "Workflow Status";

        /// <inheritdoc />
        public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName])
            ? _configItem[IconFieldName]
            : "git-branch";

        /// <inheritdoc />
        public int Priority
        {
            get
            {
                // A blank or non-numeric Priority field falls back to 50.
                return int.TryParse(_configItem[PriorityFieldName], out var priority)
                    ? priority
                    : 50;
            }
        }

        #endregion

        /// <inheritdoc />
        public async System.Threading.Tasks.Task GetIndicatorsAsync(
            IEnumerable<Item> items,
            Language language,
            Func<IndicatorItemResult, System.Threading.Tasks.Task> onResult,
            IndicatorContext context = null)
        {
            foreach (var item in items)
            {
                // Get workflow for this item via the database's workflow provider
                var workflow = GetWorkflow(item);
                // Items without a workflow, or whose state cannot be resolved, get no indicator.
                if (workflow == null)
                    continue;

                // Get current workflow state
                var state = workflow.GetState(item);
                if (state == null)
                    continue;

                // Skip items in a final/published state - these are normal and don't need indicators
                if (state.FinalState)
                    continue;

                // Every non-final state is a warning, labelled with the state's display name.
                await onResult(new IndicatorItemResult
                {
                    ItemId = item.ID,
                    Severity = "warning",
                    Tooltip = $"Workflow: {state.DisplayName}"
                });
            }
        }

        private static IWorkflow GetWorkflow(Item item)
        {
            if (item == null)
                return null;

            // A null item, database or workflow provider each yields null rather than throwing.
            var provider = item.Database?.WorkflowProvider;
            if (provider == null)
                return null;

            return provider.GetWorkflow(item);
        }
    }
}
