/*
 * Trims a list of search results down to the ones a chat model judges relevant to the query. It
 * first resolves a context item and uses it to look up the configured validation model, builds a
 * client, and then sends the results in batches. Each batch is a JSON payload of the query plus
 * candidate summaries. The approved IDs from all batches are merged, and the original results are
 * kept in their original order when their ID was approved. If configuration is missing, a response
 * is null or has an error, JSON cannot be parsed, or an exception is thrown, the full unfiltered
 * list is returned, even when earlier batches had already succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Services;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;

namespace Ixrovik.Search.Providers
{
	public class AiSearchResultValidator : IAiSearchResultValidator
	{
		/// <summary>
		/// Batch size per model call; for example, 20 results are sent as batches of 8, 8 and 4,
		/// which means three calls.
		/// </summary>
		private const int MaxCandidatesPerBatch = 8;
		/// <summary>
		/// Upper bound on the item text sent for each candidate, applied by TruncateText.
		/// </summary>
		private const int MaxCandidateTextLength = 1500;
		private const int MaxValidationTokens = 800;

		private readonly IxrovikSettings _ixrovikSettings;
		private readonly Ixrovik.Ai.QuotaService _quotaService;
		private readonly IPageEmbeddingTextBuilder _pageEmbeddingTextBuilder;
		private readonly ITraceLog _traceLog;

		public AiSearchResultValidator(
			IxrovikSettings ixrovikSettings,
			Ixrovik.Ai.QuotaService quotaService,
			IPageEmbeddingTextBuilder pageEmbeddingTextBuilder,
			ITraceLog traceLog)
		{
			_ixrovikSettings = ixrovikSettings;
			_quotaService = quotaService;
			_pageEmbeddingTextBuilder = pageEmbeddingTextBuilder;
			_traceLog = traceLog;
		}

		public async Task<IList<SearchResult>> FilterRelevantResultsAsync(SearchContext context, IList<SearchResult> results)
		{
			// A null results list returns a new empty list; an empty list, a null context or
			// SkipValidation returns the input unchanged.
			if (context == null || results == null || results.Count == 0 || context.SkipValidation)
				return results ?? new List<SearchResult>();

			try
			{
				var settingsContext = ResolveSettingsContext(context, results);
				var modelItem = _ixrovikSettings.GetSearchValidationModelItem(settingsContext);
				if (modelItem == null)
				{
					_traceLog.Info<AiSearchResultValidator>("Search validation model is not configured - skipping semantic result validation");
					return results;
				}

				var model = AiModel.FromItem(modelItem);
				if (model == null)
				{
					_traceLog.Warn<AiSearchResultValidator>("Search validation model could not be resolved - returning unvalidated AI search results");
					return results;
				}

				var client = ChatGptApiClient.Create(model, _traceLog, modelItem.Database);
				if (client == null)
				{
					_traceLog.Warn<AiSearchResultValidator>("Could not create validation model client - returning unvalidated AI search results");
					return results;
				}

				// IDs are compared case-insensitively, so an ID the model echoes back in different
				// letter case still matches the result's Guid string.
				var approvedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var batch in Batch(results, MaxCandidatesPerBatch))
				{
					var payload = AiSearchValidationJson.BuildRequestPayload(
						context.Query,
						batch.Select(BuildCandidate));

					var response = await client.GetResponse(
						model,
						BuildMessages(payload),
						null,
						null,
						Math.Min(model.MaxResponseTokens ?? MaxValidationTokens, MaxValidationTokens),
						true,
						false);

					if (response == null)
					{
						_traceLog.Warn<AiSearchResultValidator>("Search validation returned no response - returning unvalidated AI search results");
						return results;
					}

					if (!string.IsNullOrWhiteSpace(response.Error))
					{
						_traceLog.Warn<AiSearchResultValidator>("Search validation failed: " + response.Error);
						return results;
					}

					// Usage is recorded before the reply is parsed, so a batch whose JSON turns
					// out invalid is still counted against the user's quota.
					await RecordUsageAsync(model, response);

					HashSet<string> batchApprovedIds;
					if (!AiSearchValidationJson.TryParseApprovedIds(response.Content, out batchApprovedIds))
					{
						_traceLog.Warn<AiSearchResultValidator>("Search validation returned invalid JSON - returning unvalidated AI search results");
						return results;
					}

					foreach (var id in batchApprovedIds)
						approvedIds.Add(id);
				}

				// Candidate IDs and this check both use Guid.ToString(), so the formats line up;
				// results the model did not approve are dropped.
				var filteredResults = results
					.Where(result => approvedIds.Contains(result.ItemId.ToString()))
					.ToList();

				_traceLog.Info<AiSearchResultValidator>($"AI search validation kept {filteredResults.Count} of {results.Count} semantic results for query: {context.Query}");
				return filteredResults;
			}
			catch (Exception ex)
			{
				_traceLog.Error<AiSearchResultValidator>("Search validation failed unexpectedly: " + ex.Message, ex);
				return results;
			}
		}

		private static List<ChatMessage> BuildMessages(string payload)
		{
			return new List<ChatMessage>
			{
				new ChatMessage
				{
					// This prompt fixes the reply shape that
					// AiSearchValidationJson.TryParseApprovedIds reads back.
					Role = "system",
					Name = "System",
					Content = "You validate semantic search results for a CMS. Keep only candidates that clearly match the user's query intent. " +
						"Reject weak, tangential, or ambiguous matches. Return strict JSON in the form {\"approvedIds\":[\"id1\",\"id2\"]}. Use only IDs from the payload. Return no prose."
				},
				new ChatMessage
				{
					Role = "user",
					Name = "User",
					Content = payload
				}
			};
		}

		/// <summary>
		/// The item's embedding text is truncated and sent as context; a null result or item yields
		/// a candidate with null fields.
		/// </summary>
		private AiSearchValidationCandidate BuildCandidate(SearchResult result)
		{
			var item = result?.Item;
			var text = item == null
				? null
				: EmbeddingTextContentResolver.GetTextForEmbeddingItem(item, _pageEmbeddingTextBuilder, null);

			return new AiSearchValidationCandidate
			{
				Id = result?.ItemId.ToString(),
				Name = item?.DisplayName ?? item?.Name,
				Path = item?.Paths?.Path,
				TemplateName = item?.TemplateName,
				Text = TruncateText(text, MaxCandidateTextLength)
			};
		}

		/// <summary>
		/// Chooses the item for the settings lookup: the context item first, then the root of the
		/// first result's database, then the root of the context database.
		/// </summary>
		private static Sitecore.Data.Items.Item ResolveSettingsContext(SearchContext context, IList<SearchResult> results)
		{
			if (context.ContextItem != null)
				return context.ContextItem;

			var firstItem = results.FirstOrDefault()?.Item;
			if (firstItem?.Database != null)
				return firstItem.Database.GetRootItem();

			return context.Database?.GetRootItem();
		}

		private static string TruncateText(string text, int maxLength)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;

			// Splitting on CR, LF and tab with empty entries removed collapses line breaks into
			// single spaces, so "a\r\n\tb" becomes "a b". A 1600-character text becomes its first
			// 1500 characters plus "...".
			var cleaned = string.Join(" ", text.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
			return cleaned.Length <= maxLength ? cleaned : cleaned.Substring(0, maxLength) + "...";
		}

		private static IEnumerable<IList<SearchResult>> Batch(IList<SearchResult> results, int batchSize)
		{
			// Each batch is materialized with ToList, and batches are produced lazily as the
			// caller's loop asks for them.
			for (var i = 0; i < results.Count; i += batchSize)
				yield return results.Skip(i).Take(batchSize).ToList();
		}

		private async Task RecordUsageAsync(Ixrovik.Ai.AiModel model, GptResponse response)
		{
			var userName = GetCurrentUserName();
			if (string.IsNullOrWhiteSpace(userName) || response == null)
				return;

			try
			{
				var totalTokens = response.NumInputTokens + response.NumOutputTokens + response.NumCachedTokens + response.NumCacheCreationTokens;
				// A total reported cost wins; otherwise the reported input and output costs are
				// added. Only a result of zero or less falls back to computing the cost from the
				// token counts.
				var tokenCost = response.ReportedCost ?? ((response.ReportedInputCost ?? 0m) + (response.ReportedOutputCost ?? 0m));
				if (tokenCost <= 0m)
				{
					tokenCost = TokenCostCalculator.CalculateCost(
						model,
						response.NumInputTokens,
						response.NumOutputTokens,
						response.NumCachedTokens,
						response.NumCacheCreationTokens).TotalCost;
				}
				await _quotaService.AddTokensAsync(userName, totalTokens, tokenCost);
			}
			catch (Exception ex)
			{
				// Quota failures are logged and swallowed so they never change the validation
				// outcome.
				_traceLog.Warn<AiSearchResultValidator>("Failed to record search validation usage: " + ex.Message);
			}
		}

		private static string GetCurrentUserName()
		{
			// A missing, anonymous or unnamed user returns null, which makes RecordUsageAsync skip
			// recording.
			var user = Sitecore.Context.User;
			return user == null || !user.IsAuthenticated || string.IsNullOrWhiteSpace(user.Name)
				? null
				: user.Name;
		}
	}
}
