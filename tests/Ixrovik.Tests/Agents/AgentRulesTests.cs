/*
 * Covers small, separate rules used during an agent run: how provider-reported costs replace
 * computed ones, how target items are pulled from tool arguments with their store, how held-back
 * trigger changes are summarized, how reasoning levels are parsed, and how the prompt context and
 * the model identity line are built.
 */
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Triggers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// Rules of the agent run's pieces: cost reconciliation, target extraction, the trigger digest,
/// reasoning level lists, and what the prompt is built from.
/// </summary>
public class AgentRulesTests
{
	[Fact]
	public void AReportedTotalIsChargedAndTheDifferenceBecomesTheAdjustment()
	{
		// The reported total 0.50 is charged and the reported input 0.15 replaces the computed
		// 0.10. The adjustment is what the parts don't explain: 0.50 − (0.15 + 0.20 + 0.05 cached)
		// = 0.10.
		var reconciled = ProviderCostReconciler.Reconcile(new ProviderCostReconciliationInput
		{
			InputCost = 0.10m, OutputCost = 0.20m, CachedInputCost = 0.05m, TotalCost = 0.35m,
			ReportedTotalCost = 0.50m, ReportedInputCost = 0.15m
		});

		Assert.Equal((0.15m, 0.20m, 0.50m, 0.50m), (reconciled.InputCost, reconciled.OutputCost, reconciled.TotalCost, reconciled.ReportedCost));
		Assert.Equal(0.10m, reconciled.AdjustmentCost);

		// With no reported total, a reported input cost of 9 is ignored: the computed figures
		// stand and there is no adjustment.
		var unreported = ProviderCostReconciler.Reconcile(new ProviderCostReconciliationInput { InputCost = 0.10m, TotalCost = 0.10m, ReportedInputCost = 9m });
		Assert.Equal((0.10m, 0.10m, 0m), (unreported.InputCost, unreported.TotalCost, unreported.AdjustmentCost));
		// A reported cumulative 1.5 wins over the running 1.4, while a reported 0 leaves 1.4 in
		// place.
		Assert.Equal(1.5m, ProviderCostReconciler.ReconcileCumulativeTotal(1.4m, 1.5m));
		Assert.Equal(1.4m, ProviderCostReconciler.ReconcileCumulativeTotal(1.4m, 0m));
	}

	[Fact]
	public void TargetsAreScopedToTheStoreNamedBesideThem()
	{
		// The top-level store "master" applies to itemId, to each itemIds entry and to each item
		// that names no store of its own; "web" applies only to the object that carries it. Bare
		// strings in items count as references.
		var args = JObject.Parse("""
			{ "store": "master", "itemId": "home", "itemIds": ["a", "home", " "],
			  "items": [ { "store": "web", "itemPath": "/news" }, { "itemId": "b" }, "c" ] }
			""");

		var candidates = AutoTargetCandidates.ExtractScoped(args)
			.Select(candidate => candidate.Store + ":" + candidate.Reference).ToList();

		// The expected list has five entries: the blank " " is dropped, and "home" appears once
		// even though it is given twice.
		Assert.Equal(new[] { "master:home", "master:a", "web:/news", "master:b", "master:c" }, candidates);
		Assert.Empty(AutoTargetCandidates.ExtractScoped(null));
	}

	[Fact]
	public void TheTriggerDigestNamesTheHeldBackChanges()
	{
		var data = new TriggerEventData { ItemId = Guid.NewGuid(), ItemPath = "/home/news" };
		data.Metadata["templateId"] = "0f8fad5b-d9cb-469f-a165-70867728950e";
		// The type is read from the "templateId" metadata entry, and the item path wins over the
		// fallback text passed to LineOf.
		Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), TriggerSummaryPrompt.TypeOf(data));
		Assert.Equal("/home/news", TriggerSummaryPrompt.LineOf(data, "prompt"));
		// With no path, the 1200-character fallback is cut to 1000 characters.
		Assert.Equal(1000, TriggerSummaryPrompt.LineOf(new TriggerEventData(), new string('x', 1200)).Length);

		// Three changes were coalesced but only one is listed, so the prompt must give both the
		// total and how many are named.
		var window = new TriggerWindowSummary
		{
			Key = new TriggerWindowKey(Guid.NewGuid(), "item-modified", new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc)),
			WindowEndUtc = new DateTime(2026, 1, 1, 11, 0, 0, DateTimeKind.Utc),
			Limit = 2,
			CoalescedCount = 3,
			Listed = { new TriggerCoalescedChange { Line = "/home/news", Store = "master", ItemId = data.ItemId } }
		};
		var prompt = TriggerSummaryPrompt.Build(window);
		Assert.Contains("'item-modified' matched 3 more change(s)", prompt);
		Assert.Contains("1 of them:", prompt);
		Assert.Contains($"- /home/news (id {data.ItemId:D}, store 'master')", prompt);
	}

	[Fact]
	public void ReasoningLevelsReadBackInLadderOrder()
	{
		// Unknown levels are dropped, the rest are trimmed and lower-cased, and they come back in
		// ladder order, so "low" comes before "high" whatever order they were written in. The
		// unsupported marker gives an empty list, while blank input gives null, meaning the levels
		// are not known.
		Assert.Equal(new[] { "low", "high" }, ReasoningEffortLevels.Parse("HIGH|foo| low"));
		Assert.Empty(ReasoningEffortLevels.Parse(ReasoningEffortLevels.UnsupportedMarker));
		Assert.Null(ReasoningEffortLevels.Parse(" "));
	}

	[Fact]
	public void ThePromptContextDropsTheEditorSourcesOnlyWhenTheProfileExcludesThem()
	{
		var context = new AgentContextData { CurrentItemId = "1", EditorContext = new AgentEditorContextSources() };

		// When editor sources are allowed the same instance comes back. Otherwise a copy without
		// EditorContext comes back, keeping the other fields and leaving the original's
		// EditorContext in place.
		Assert.Same(context, AgentEditorContextPromptFilter.Apply(context, true));
		var filtered = AgentEditorContextPromptFilter.Apply(context, false);
		Assert.Null(filtered.EditorContext);
		Assert.Equal("1", filtered.CurrentItemId);
		Assert.NotNull(context.EditorContext);

		// A blank display name gives no identity line at all.
		Assert.Null(AgentModelIdentityFormatter.Format(" ", null, "openai"));
		Assert.Contains("Claude (model id claude-x), served by anthropic", AgentModelIdentityFormatter.Format("Claude", "claude-x", "anthropic"));
	}
}
