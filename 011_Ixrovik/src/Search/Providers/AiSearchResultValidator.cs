/*
 * Narrows a list of semantic search results to those an AI model judges relevant to the query, and
 * falls back to local keyword matching when validation fails. FilterRelevantResultsAsync picks one
 * of two paths: a TypeSafe System One scoring service when the configured model resolves to it, or
 * else a chat model that is prompted to return a JSON list of approved IDs. Both paths split the
 * results into batches of up to 32 and turn each result into a candidate with truncated text. They
 * then run the batches in parallel under a semaphore that allows three at a time. Token usage from
 * responses is charged to the user's quota before any filtering. A single failed batch sends the
 * whole call to the local fallback, and kept results stay in their input order.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Services;

namespace Ixrovik.Search.Providers;

public class AiSearchResultValidator : IAiSearchResultValidator
{
    /// <summary>
    /// Sets the batch size: for example, 70 results become batches of 32, 32 and 6.
    /// </summary>
    private const int MaxCandidatesPerBatch = 32;
    private const int MaxParallelBatches = 3;
    /// <summary>
    /// Candidate text longer than this is cut to this length and then gets "..." appended.
    /// </summary>
    private const int MaxCandidateTextLength = 1500;
    /// <summary>
    /// Sets an upper bound on the chat model's response tokens even when the model itself allows
    /// more.
    /// </summary>
    private const int MaxValidationTokens = 1500;
    /// <summary>
    /// Matches runs of ASCII letters and digits; Tokenize lowercases the text before matching.
    /// </summary>
    private static readonly Regex TokenRegex = new("[a-z0-9]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly IxrovikSettings _ixrovikSettings;
    private readonly QuotaService _quotaService;
    private readonly IPageEmbeddingTextBuilder _pageEmbeddingTextBuilder;
    private readonly ITraceLog _traceLog;

    public AiSearchResultValidator(
        IxrovikSettings ixrovikSettings,
        QuotaService quotaService,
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
        // Returns the input unchanged when validation is skipped, and turns a null list into an
        // empty list so callers never receive null.
        if (context == null || results == null || results.Count == 0 || context.SkipValidation)
        {
            return results ?? new List<SearchResult>();
        }

        try
        {
            var model = _ixrovikSettings.GetSearchValidationModel();
            if (model == null)
            {
                _traceLog.Info<AiSearchResultValidator>("Search validation model is not configured - skipping semantic result validation");
                return results;
            }

            // Routes to the scoring service when the model's provider type resolves to System One;
            // every other model goes through the chat path.
            if (TypeSafeSearchValidation.UsesSystemOne(TypeSafeSystemOneClientFactory.ResolveProviderType(model), model.IsDecisionModel))
            {
                return await FilterWithTypeSafeAsync(context, results, model);
            }

            // Creates a client only to test that one can be built, so that the fallback returns
            // unvalidated results rather than local matches; the chat path builds its own client.
            var client = ChatGptApiClient.Create(model, _traceLog);
            if (client == null)
            {
                _traceLog.Warn<AiSearchResultValidator>("Could not create validation model client - returning unvalidated AI search results");
                return results;
            }

            return await FilterWithChatModelAsync(context, results, model);
        }
        catch (Exception ex)
        {
            _traceLog.Error<AiSearchResultValidator>("Search validation failed unexpectedly: " + ex.Message, ex);
            return FilterByLocalRelevanceOrOriginal(context, results);
        }
    }

    /// <summary>
    /// Validates semantic results with a conversational chat model (JSON prompt), batches in parallel.
    /// </summary>
    private async Task<IList<SearchResult>> FilterWithChatModelAsync(SearchContext context, IList<SearchResult> results, AiModel model)
    {
        var client = ChatGptApiClient.Create(model, _traceLog);
        if (client == null)
        {
            _traceLog.Warn<AiSearchResultValidator>("Could not create validation model client - returning unvalidated AI search results");
            return results;
        }

        // If MaxResponseTokens is null, the limit is 1500; a value of 4000 becomes 1500, and a
        // value of 800 stays 800.
        var maxTokens = Math.Min(model.MaxResponseTokens ?? MaxValidationTokens, MaxValidationTokens);
        // ToList builds every payload, and so reads every candidate's text, before any request
        // starts.
        var payloads = Batch(results, MaxCandidatesPerBatch)
            .Select(batch => AiSearchValidationJson.BuildRequestPayload(
                context.Query,
                batch.Select(result => BuildCandidate(context, result))))
            .ToList();

        var clock = Stopwatch.StartNew();
        BatchOutcome[] outcomes;
        // All batch tasks share this semaphore, and it is disposed only after WhenAll, when every
        // task has already released it.
        using (var throttle = new SemaphoreSlim(MaxParallelBatches))
        {
            outcomes = await Task.WhenAll(payloads.Select(payload => ValidateBatchAsync(client, model, payload, maxTokens, throttle)));
        }

        // Usage is recorded after all batches finish, one response at a time, and before the
        // failure check. As a result, calls that completed are charged even when the results fall
        // back.
        foreach (var outcome in outcomes)
        {
            if (outcome.Response != null && string.IsNullOrWhiteSpace(outcome.Response.Error))
            {
                await RecordUsageAsync(context.EffectiveUserName, model, outcome.Response);
            }
        }

        // Only the first failure message is logged, and one failed batch discards the approvals
        // from all the other batches.
        var failure = outcomes.FirstOrDefault(outcome => outcome.FailureMessage != null);
        if (failure != null)
        {
            _traceLog.Warn<AiSearchResultValidator>(failure.FailureMessage);
            return FilterByLocalRelevanceOrOriginal(context, results);
        }

        var approvedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var outcome in outcomes)
        {
            approvedIds.UnionWith(outcome.ApprovedIds);
        }

        // Keeps results in their original order; approved IDs that match no result have no effect.
        var filteredResults = results.Where(result => approvedIds.Contains(result.ItemId.ToString())).ToList();
        _traceLog.Info<AiSearchResultValidator>(
            $"AI search validation kept {filteredResults.Count} of {results.Count} semantic results in {clock.ElapsedMilliseconds} ms ({payloads.Count} batches, up to {MaxParallelBatches} in parallel) for query: {context.Query}");
        return filteredResults;
    }

    /// <summary>
    /// Validates semantic results with the TypeSafe System One service, batches in parallel.
    /// </summary>
    private async Task<IList<SearchResult>> FilterWithTypeSafeAsync(SearchContext context, IList<SearchResult> results, AiModel model)
    {
        var client = TypeSafeSystemOneClientFactory.Create(model, _traceLog);
        // Reads the relevance threshold from the model's AdditionalParameters; SelectApprovedIds
        // applies it to the merged scores below.
        var threshold = TypeSafeSearchValidation.ResolveRelevanceThreshold(model.AdditionalParameters);
        var payloads = Batch(results, MaxCandidatesPerBatch)
            .Select(batch => TypeSafeSearchValidationJson.BuildRequestPayload(
                model.Name,
                context.Query,
                batch.Select(result => BuildCandidate(context, result))))
            .ToList();

        var clock = Stopwatch.StartNew();
        TypeSafeBatchOutcome[] outcomes;
        using (var throttle = new SemaphoreSlim(MaxParallelBatches))
        {
            outcomes = await Task.WhenAll(payloads.Select(payload => ValidateTypeSafeBatchAsync(client, payload, throttle)));
        }

        foreach (var outcome in outcomes)
        {
            if (outcome.Relevance != null)
            {
                await RecordUsageAsync(context.EffectiveUserName, model, outcome.Relevance);
            }
        }

        var failure = outcomes.FirstOrDefault(outcome => outcome.FailureMessage != null);
        if (failure != null)
        {
            _traceLog.Warn<AiSearchResultValidator>(failure.FailureMessage);
            return FilterByLocalRelevanceOrOriginal(context, results);
        }

        // Merges the scores from all batches; if the same ItemId appears in two batches, the later
        // batch's score wins.
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var outcome in outcomes)
        {
            foreach (var score in outcome.Relevance.Scores)
            {
                scores[score.Key] = score.Value;
            }
        }

        var approvedIds = TypeSafeSearchValidationJson.SelectApprovedIds(scores, threshold);
        var filteredResults = results.Where(result => approvedIds.Contains(result.ItemId.ToString())).ToList();
        _traceLog.Info<AiSearchResultValidator>(
            $"System One search validation ({TypeSafeSearchValidation.ServiceName(TypeSafeSystemOneClientFactory.ResolveProviderType(model))}, {model.Name}) kept {filteredResults.Count} of {results.Count} semantic results in {clock.ElapsedMilliseconds} ms ({payloads.Count} batches, up to {MaxParallelBatches} in parallel, threshold {threshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}) for query: {context.Query}");

        // At trace level, logs each result's score, or "n/a" when the service returned none,
        // together with its keep or drop decision.
        _traceLog.IfTracing<AiSearchResultValidator>(log =>
        {
            foreach (var result in results)
            {
                var id = result.ItemId.ToString();
                var score = scores.TryGetValue(id, out var value) ? value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "n/a";
                log.Debug($"TypeSafe relevance {score} {(approvedIds.Contains(id) ? "keep" : "drop")} {result.Item?.Place ?? id}");
            }
        });

        return filteredResults;
    }

    /// <summary>
    /// The system prompt defines the {"approvedIds":[...]} shape that
    /// AiSearchValidationJson.TryParseApprovedIds expects; the user message carries the batch
    /// payload.
    /// </summary>
    private static List<ChatMessage> BuildMessages(string payload)
    {
        return new List<ChatMessage>
        {
            new()
            {
                Role = "system",
                Name = "System",
                Content =
                    "You validate semantic search results for a CMS. " +
                    "Keep only candidates that clearly match the user's query intent. " +
                    "Reject weak, tangential, or ambiguous matches. " +
                    "Return strict JSON in the form {\"approvedIds\":[\"id1\",\"id2\"]}. " +
                    "Use only IDs from the payload. Return no prose."
            },
            new()
            {
                Role = "user",
                Name = "User",
                Content = payload
            }
        };
    }

    /// <summary>
    /// A null result or item gives a candidate whose fields are null. The text is read with the
    /// context's reads and the effective user's read gate, and DisplayName is used before Name.
    /// </summary>
    internal AiSearchValidationCandidate BuildCandidate(SearchContext context, SearchResult result)
    {
        var item = result?.Item;
        var text = item == null
            ? null
            : EmbeddingTextContentResolver.GetTextForEmbeddingItem(item.Stub, _pageEmbeddingTextBuilder, pageSchema: null, reads: context?.Reads, readGate: EmbeddingTextReadGate.As(context?.EffectiveUserName));

        return new AiSearchValidationCandidate
        {
            Id = result?.ItemId.ToString(),
            Name = item?.DisplayName ?? item?.Name,
            Path = item?.Place,
            TemplateName = item?.TypeName,
            Text = TruncateText(text, MaxCandidateTextLength)
        };
    }

    /// <summary>
    /// Keeps only results whose fields contain a query token of three or more characters. If no
    /// result matches, this returns an empty list. When every result matches, or the query has no
    /// usable tokens, the original list instance is returned.
    /// </summary>
    private IList<SearchResult> FilterByLocalRelevanceOrOriginal(SearchContext context, IList<SearchResult> results)
    {
        var queryTokens = Tokenize(context?.Query).ToList();
        if (queryTokens.Count == 0 || results == null || results.Count == 0)
        {
            return results ?? new List<SearchResult>();
        }

        var locallyRelevant = results.Where(result => HasLocalTokenMatch(context, result, queryTokens)).ToList();
        if (locallyRelevant.Count < results.Count)
        {
            _traceLog.Info<AiSearchResultValidator>($"Local search validation kept {locallyRelevant.Count} of {results.Count} semantic results for query: {context?.Query}");
            return locallyRelevant;
        }

        return results;
    }

    /// <summary>
    /// This is a substring test on lowercased text, so the token "car" also matches "scarf" in a
    /// path or name.
    /// </summary>
    private bool HasLocalTokenMatch(SearchContext context, SearchResult result, IList<string> queryTokens)
    {
        var candidate = BuildCandidate(context, result);
        var haystack = string.Join(" ", new[]
            {
                candidate.Name,
                candidate.Path,
                candidate.TemplateName,
                candidate.Text
            }.Where(x => !string.IsNullOrWhiteSpace(x)))
            .ToLowerInvariant();

        return queryTokens.Any(token => haystack.Contains(token));
    }

    /// <summary>
    /// For example, "AI on Web-3 pages" yields "ai", "on", "web", "3" and "pages", and of these
    /// only "web" and "pages" are kept.
    /// </summary>
    private static IEnumerable<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (Match match in TokenRegex.Matches(text.ToLowerInvariant()))
        {
            if (match.Value.Length >= 3)
            {
                yield return match.Value;
            }
        }
    }

    /// <summary>
    /// Each run of CR, LF or tab characters collapses to one space, but spaces are left as they
    /// are. A 2000-character text comes back as its first 1500 characters plus "...", which makes
    /// 1503.
    /// </summary>
    private static string TruncateText(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var compact = string.Join(" ",
            text.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (compact.Length <= maxLength)
        {
            return compact;
        }

        return compact.Substring(0, maxLength) + "...";
    }

    /// <summary>
    /// Each batch is a new list built with Skip and Take over the input, and batches follow the
    /// input order.
    /// </summary>
    private static IEnumerable<IList<SearchResult>> Batch(IList<SearchResult> results, int batchSize)
    {
        for (var offset = 0; offset < results.Count; offset += batchSize)
        {
            yield return results.Skip(offset).Take(batchSize).ToList();
        }
    }

    /// <summary>
    /// Waits for a semaphore slot before calling the model and releases the slot in finally, so an
    /// exception still frees it before it propagates.
    /// </summary>
    private static async Task<BatchOutcome> ValidateBatchAsync(
        ChatGptApiClient client,
        AiModel model,
        string payload,
        int maxTokens,
        SemaphoreSlim throttle)
    {
        await throttle.WaitAsync();
        try
        {
            var response = await client.GetResponse(model, BuildMessages(payload), maxTokens: maxTokens);
            if (response == null)
            {
                return BatchOutcome.Failed("Search validation returned no response - using local relevance fallback");
            }

            if (!string.IsNullOrWhiteSpace(response.Error))
            {
                return BatchOutcome.Failed($"Search validation failed: {response.Error}", response);
            }

            // Invalid JSON fails the batch but keeps the response, so its token usage is still
            // charged.
            if (!AiSearchValidationJson.TryParseApprovedIds(response.Content, out var approvedIds))
            {
                return BatchOutcome.Failed("Search validation returned invalid JSON - using local relevance fallback", response);
            }

            return BatchOutcome.Succeeded(approvedIds, response);
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>
    /// A failed outcome here carries no relevance data, so failed batches are not charged to the
    /// quota.
    /// </summary>
    private static async Task<TypeSafeBatchOutcome> ValidateTypeSafeBatchAsync(
        TypeSafeSystemOneClient client,
        string payload,
        SemaphoreSlim throttle)
    {
        await throttle.WaitAsync();
        try
        {
            var response = await client.EvaluateAsync(payload);
            if (response == null)
            {
                return TypeSafeBatchOutcome.Failed("TypeSafe search validation returned no response - using local relevance fallback");
            }

            // A response that is not successful fails the batch.
            if (!response.IsSuccess)
            {
                return TypeSafeBatchOutcome.Failed($"TypeSafe search validation failed: {response.Error} - using local relevance fallback");
            }

            if (!TypeSafeSearchValidationJson.TryParseRelevance(response.Content, out var relevance))
            {
                return TypeSafeBatchOutcome.Failed("TypeSafe search validation returned an unexpected response - using local relevance fallback");
            }

            return TypeSafeBatchOutcome.Succeeded(relevance);
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>
    /// Anonymous users and null responses are not charged.
    /// </summary>
    private async Task RecordUsageAsync(string userName, AiModel model, GptResponse response)
    {
        if (string.IsNullOrWhiteSpace(userName) || response == null)
        {
            return;
        }

        try
        {
            // Counts input, output, cached and cache-creation tokens together as the charged
            // total.
            var totalTokens = response.NumInputTokens + response.NumOutputTokens +
                              response.NumCachedTokens + response.NumCacheCreationTokens;
            // Uses ReportedCost if it is present, and otherwise the sum of the reported input and
            // output costs. For example, input 0.002 with no output cost gives 0.002. A result of
            // zero or less is recalculated from the token counts.
            var cost = response.ReportedCost
                       ?? ((response.ReportedInputCost ?? decimal.Zero) + (response.ReportedOutputCost ?? decimal.Zero));
            if (cost <= decimal.Zero)
            {
                cost = Services.TokenCostCalculator.CalculateCost(
                        model,
                        response.NumInputTokens,
                        response.NumOutputTokens,
                        response.NumCachedTokens,
                        response.NumCacheCreationTokens,
                        0,
                        0,
                        0,
                        0)
                    .TotalCost;
            }

            await _quotaService.AddTokensAsync(userName, totalTokens, cost);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<AiSearchResultValidator>("Failed to record search validation usage: " + ex.Message);
        }
    }

    private async Task RecordUsageAsync(string userName, AiModel model, TypeSafeRelevanceResponse relevance)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }

        try
        {
            // A null or zero reported Cost fails the greater-than test and is replaced by a cost
            // calculated from the input and output tokens.
            var cost = relevance.Cost > decimal.Zero
                ? relevance.Cost.Value
                : TokenCostCalculator.CalculateCost(
                        model,
                        relevance.InputTokens,
                        relevance.OutputTokens,
                        0,
                        0,
                        0,
                        0,
                        0,
                        0)
                    .TotalCost;
            // Only input and output tokens are charged here, because this response reports no
            // cached token counts.
            await _quotaService.AddTokensAsync(userName, relevance.InputTokens + relevance.OutputTokens, cost);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<AiSearchResultValidator>("Failed to record TypeSafe search validation usage: " + ex.Message);
        }
    }

    /// <summary>
    /// Outcome of validating a single batch, aggregated by <see cref="FilterWithChatModelAsync"/>.
    /// </summary>
    private sealed class BatchOutcome
    {
        /// <summary>
        /// Is never null: a failed outcome gets an empty case-insensitive set.
        /// </summary>
        public HashSet<string> ApprovedIds { get; private set; }
        public GptResponse Response { get; private set; }
        public string FailureMessage { get; private set; }

        public static BatchOutcome Succeeded(HashSet<string> approvedIds, GptResponse response) =>
            new() { ApprovedIds = approvedIds, Response = response };

        /// <summary>
        /// Keeps the response, when there is one, so that FilterWithChatModelAsync can record usage
        /// for failed batches.
        /// </summary>
        public static BatchOutcome Failed(string message, GptResponse response = null) =>
            new() { ApprovedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase), Response = response, FailureMessage = message };
    }

    /// <summary>
    /// Outcome of one TypeSafe validation batch, aggregated by <see cref="FilterWithTypeSafeAsync"/>.
    /// </summary>
    private sealed class TypeSafeBatchOutcome
    {
        /// <summary>
        /// Is null on failed outcomes, which is why usage recording checks it first.
        /// </summary>
        public TypeSafeRelevanceResponse Relevance { get; private set; }
        public string FailureMessage { get; private set; }

        public static TypeSafeBatchOutcome Succeeded(TypeSafeRelevanceResponse relevance) =>
            new() { Relevance = relevance };

        public static TypeSafeBatchOutcome Failed(string message) =>
            new() { FailureMessage = message };
    }
}
