using Ixrovik.Ai;
using Ixrovik.Services;
using Ixrovik.Agents.Execution;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Copies a run's cumulative cost figures onto a response in the shape the
    /// agents page's cost box reads, with the reported cost alongside the
    /// computed cost.
    /// </summary>
    public static class CostSnapshot
    {
        /// <summary>
        /// Copies the run's cumulative cost figures onto a response, with the
        /// reported cost alongside the computed cost. The optional model and
        /// context figures let a UI render the context-window percentage from
        /// the response alone; when the breakdown of the prompt was captured it
        /// is placed on the response too.
        /// <para>
        /// The optional <paramref name="inProgress"/> breakdown folds in a
        /// call still streaming; its costs join both the per-category row and
        /// the total, and its tokens the token figures.
        /// </para>
        /// </summary>
        public static void Apply(EditorAiResponse target, CostTracker tracker, AiModel aiModel = null, int? contextUsedTokens = null, TokenCostBreakdown inProgress = null)
        {
            // A missing response or tracker leaves the response untouched, with no figures set at
            // all.
            if (target == null || tracker == null)
            {
                return;
            }

            decimal input = tracker.InputCost + (inProgress?.InputCost ?? 0m);
            decimal output = tracker.OutputCost + (inProgress?.OutputCost ?? 0m);
            decimal cached = tracker.CachedCost + (inProgress?.CachedInputCost ?? 0m);
            decimal cacheWrite = tracker.CacheWriteCost + (inProgress?.CacheWriteCost ?? 0m);
            decimal inputAudio = tracker.InputAudioCost + (inProgress?.InputAudioCost ?? 0m);
            decimal outputAudio = tracker.OutputAudioCost + (inProgress?.OutputAudioCost ?? 0m);
            decimal outputImage = tracker.OutputImageCost + (inProgress?.OutputImageCost ?? 0m);
            decimal markup = tracker.MarkupCost + (inProgress?.MarkupCost ?? 0m);
            // Image and review costs are taken from the tracker alone, because the in-progress
            // breakdown has no field for them.
            decimal image = tracker.ImageCost;
            decimal review = tracker.ReviewCost;
            decimal reportedCost = tracker.ReportedCost + (inProgress?.ReportedCost ?? 0m);
            decimal computedTotal = tracker.TotalCost + (inProgress?.TotalCost ?? 0m);
            // The breakdown sum uses the same folded figures as the rows it is shown beside. The
            // reported cost is left out, because it is a separate figure and not a category.
            decimal breakdownSum = input + output + cached + cacheWrite + inputAudio + outputAudio + outputImage + image + review + markup;

            // The computed total and the sum of the rows are passed in together, so the total
            // shown can be reconciled with the rows beneath it.
            var total = ProviderCostReconciler.ReconcileCumulativeTotal(
                computedTotal,
                breakdownSum);

            target.TotalCost = total;
            target.TotalInputTokenCost = input;
            target.TotalOutputTokenCost = output;
            target.TotalCachedTokenCost = cached;
            target.TotalCacheWriteTokenCost = cacheWrite;
            target.TotalInputAudioCost = inputAudio;
            target.TotalOutputAudioCost = outputAudio;
            target.TotalOutputImageCost = outputImage;
            target.TotalImageCost = image;
            target.TotalReviewCost = review;
            target.TotalMarkupCost = markup;
            // Zero means no cost was reported, and it is sent as null rather than 0.
            target.TotalReportedCost = reportedCost > 0m ? reportedCost : (decimal?)null;
            target.TotalInputTokens = tracker.InputTokens + (inProgress?.InputTokens ?? 0);
            target.TotalOutputTokens = tracker.OutputTokens + (inProgress?.OutputTokens ?? 0);
            target.TotalCachedTokens = tracker.CachedTokens + (inProgress?.CachedInputTokens ?? 0);
            target.TotalCacheWriteTokens = tracker.CacheWriteTokens + (inProgress?.CacheWriteTokens ?? 0);
            target.TotalInputAudioTokens = tracker.InputAudioTokens + (inProgress?.InputAudioTokens ?? 0);
            target.TotalOutputAudioTokens = tracker.OutputAudioTokens + (inProgress?.OutputAudioTokens ?? 0);
            target.TotalOutputImageTokens = tracker.OutputImageTokens + (inProgress?.OutputImageTokens ?? 0);
            target.TotalReasoningTokens = tracker.ReasoningTokens + (inProgress?.ReasoningTokens ?? 0);
            // Reasoning and audio or image tokens are not in TotalTokens. Only input, output,
            // cached and cache-write tokens are added.
            target.TotalTokens =
                (target.TotalInputTokens ?? 0) + (target.TotalOutputTokens ?? 0) +
                (target.TotalCachedTokens ?? 0) + (target.TotalCacheWriteTokens ?? 0);

            if (aiModel != null)
            {
                target.ContextWindow = aiModel.MaxContextWindowTokens;
            }

            if (contextUsedTokens.HasValue)
            {
                // The context fields are set only when a value is given. Without one, whatever the
                // response already holds stays.
                target.ContextUsed = contextUsedTokens;

                // A breakdown is placed only alongside a context-used figure, because scaling it
                // needs that figure.
                if (tracker.ContextBreakdown != null && tracker.ContextBreakdown.Count > 0)
                {
                    // Scaled onto the actual prompt size, so the rows sum to the
                    // figure the measure is drawn from.
                    target.ContextBreakdown = ContextBreakdownEstimator.ScaleToActual(tracker.ContextBreakdown, contextUsedTokens.Value);
                }
            }
        }
    }
}
