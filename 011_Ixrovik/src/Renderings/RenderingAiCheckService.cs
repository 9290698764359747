/*
 * Runs the AI review of a rendering's code and tells the caller whether approval may go ahead.
 * GetOrRunAsync answers from the store under the approval hash unless a rerun is asked for;
 * otherwise concurrent callers share one running check per hash and prompt version through a
 * static dictionary of lazy tasks. RunAsync resolves the reviewer model, checks the user's cost
 * quota and calls the model at most twice within one shared deadline, each call holding one of two
 * host-wide slots. Usage is booked after each call, and a parsed report is stored and returned as
 * Checked. The outcome's Blocks and BlockingFindings turn a failure or any high finding into a
 * stop for approval.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Extensions.DynamicRenderings;
using Ixrovik.Services;

namespace Ixrovik.Renderings
{
    /// <summary>Whether the answer is at hand or the check is still running in the background.</summary>
    public enum RenderingAiCheckStatus
    {
        /// <summary>A report is available in <see cref="RenderingAiCheckOutcome.Check"/>.</summary>
        Checked,

        /// <summary>The check keeps running; the caller asks again a little later.</summary>
        Checking,

        /// <summary>The check is not available, for example because no reviewer model is configured. It does not block.</summary>
        Unavailable,

        /// <summary>The check could not be done; a person reviews the code. Not stored, so it is tried again.</summary>
        Failed
    }

    /// <summary>
    /// Result of one request for a check; Check is set for Checked outcomes, and Message explains
    /// the other statuses.
    /// </summary>
    public sealed class RenderingAiCheckOutcome
    {
        public RenderingAiCheckStatus Status { get; set; }

        public StoredRenderingAiCheck Check { get; set; }

        /// <summary>What happened when the check did not answer.</summary>
        public string Message { get; set; }

        /// <summary>
        /// Unavailable never blocks, Failed always does, and Checked blocks only when the report
        /// has a high finding.
        /// </summary>
        public bool Blocks => Status == RenderingAiCheckStatus.Failed || (Status == RenderingAiCheckStatus.Checked && RenderingAiCheckProtocol.Blocks(Check?.Report));

        /// <summary>What blocks the approval: the failure itself, or the high findings of the report.</summary>
        public List<RenderingAiCheckFinding> BlockingFindings()
        {
            if (Status == RenderingAiCheckStatus.Failed)
            {
                // A failure is shown as a single high finding carrying the failure message, so
                // callers can list it and record an override the same way as for model findings.
                return new List<RenderingAiCheckFinding>
                {
                    new RenderingAiCheckFinding
                    {
                        Severity = RenderingAiCheckProtocol.High,
                        Title = "The AI check could not check this code",
                        Detail = Message
                    }
                };
            }

            // FindAll gives a new list, so the caller may change it without touching the stored
            // report; a missing check or report gives an empty list.
            return (Check?.Report?.Findings ?? new List<RenderingAiCheckFinding>())
                .FindAll(f => f.Severity == RenderingAiCheckProtocol.High);
        }

        public static RenderingAiCheckOutcome Unavailable(string message) => new RenderingAiCheckOutcome { Status = RenderingAiCheckStatus.Unavailable, Message = message };

        public static RenderingAiCheckOutcome Failed(string message) => new RenderingAiCheckOutcome { Status = RenderingAiCheckStatus.Failed, Message = message };
    }

    /// <summary>
    /// Reviews a rendering's code with the Reviewer Model before an administrator approves it.
    /// A report stored under the approval hash is answered from the store unless a rerun is asked for.
    /// </summary>
    public class RenderingAiCheckService
    {
        /// <summary>One check per code at a time: concurrent reviews of the same code would cost twice for one answer.</summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<RenderingAiCheckOutcome>>> Running = new ConcurrentDictionary<string, Lazy<Task<RenderingAiCheckOutcome>>>(StringComparer.Ordinal);

        /// <summary>Limits how many model calls run at once, over every rendering of the host.</summary>
        private static readonly SemaphoreSlim HostChecks = new SemaphoreSlim(2, 2);

        /// <summary>
        /// Holds stored reports and overrides, keyed by approval hash.
        /// </summary>
        private readonly RenderingAiCheckStore _store;
        private readonly IxrovikSettings _settings;
        private readonly QuotaService _quota;
        private readonly ITraceLog _traceLog;

        public RenderingAiCheckService(RenderingAiCheckStore store, IxrovikSettings settings, QuotaService quota, ITraceLog traceLog)
        {
            _store = store;
            _settings = settings;
            _quota = quota;
            _traceLog = traceLog;
        }

        /// <summary>Reviews the code under this approval hash, or answers from the store when it was reviewed before.</summary>
        public async Task<RenderingAiCheckOutcome> GetOrRunAsync(DynamicRenderingSource source, string approvalHash, string userName, bool rerun)
        {
            // Without a source or hash nothing can be stored or looked up, so the request is
            // answered as unavailable, which does not block.
            if (source == null || string.IsNullOrWhiteSpace(approvalHash))
            {
                return RenderingAiCheckOutcome.Unavailable("The rendering has no code to check.");
            }

            if (!rerun)
            {
                // A read failure counts as no stored report, so the check runs instead of failing.
                var stored = await TryGetStoredAsync(approvalHash);
                if (stored != null)
                {
                    return new RenderingAiCheckOutcome { Status = RenderingAiCheckStatus.Checked, Check = stored };
                }
            }

            // Rerun waits for an in-flight check instead of starting a second one for the same code.
            string key = approvalHash + "|" + RenderingAiCheckProtocol.PromptVersion;
            // GetOrAdd may run the factory more than once when callers race, but only the Lazy
            // that ends up in the dictionary is evaluated, so RunAsync starts once per key. The
            // prompt version is part of the key, so a check under a changed prompt never joins one
            // under the old prompt.
            var gate = Running.GetOrAdd(key, _ => new Lazy<Task<RenderingAiCheckOutcome>>(() => RunAsync(source, approvalHash, userName)));
            RenderingAiCheckOutcome outcome;
            try
            {
                outcome = await gate.Value;
            }
            finally
            {
                // Every waiter removes the key once the task ends, so the next call starts anew;
                // later calls without rerun then find the report in the store if it was saved.
                Running.TryRemove(key, out _);
            }

            // A rerun that fails or is unavailable falls back to the earlier stored report, with
            // the new message attached, rather than losing a result already at hand.
            if (rerun && outcome.Status != RenderingAiCheckStatus.Checked)
            {
                var stored = await TryGetStoredAsync(approvalHash);
                if (stored != null)
                {
                    return new RenderingAiCheckOutcome { Status = RenderingAiCheckStatus.Checked, Check = stored, Message = outcome.Message };
                }
            }

            return outcome;
        }

        public Task<List<RenderingAiCheckOverride>> GetOverridesAsync(string approvalHash)
        {
            return _store.GetOverridesAsync(approvalHash);
        }

        public Task RecordOverrideAsync(string approvalHash, Guid renderingId, string userName, string reason, IReadOnlyList<RenderingAiCheckFinding> findings)
        {
            // Persists who approved despite the findings, why, and which findings were overridden.
            return _store.AddOverrideAsync(approvalHash, renderingId, userName, reason, findings);
        }

        private async Task<StoredRenderingAiCheck> TryGetStoredAsync(string approvalHash)
        {
            try
            {
                return await _store.GetAsync(approvalHash);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<RenderingAiCheckService>("Could not read a stored rendering check: " + ex.Message);
                return null;
            }
        }

        private async Task<RenderingAiCheckOutcome> RunAsync(DynamicRenderingSource source, string approvalHash, string userName)
        {
            // Oversized code fails, and so blocks, instead of being sent in part or skipped.
            if (RenderingAiCheckProtocol.TooLarge(source.Code, source.ClientCode))
            {
                return RenderingAiCheckOutcome.Failed("The code is too large for the AI check.");
            }

            // Only the exact text for a missing model is swapped for a message naming the Ixrovik
            // settings; any other reason is passed on as it stands.
            var model = ModelAutoApprovalReviewer.ResolveReviewerModel(_settings, out var modelItem, out string reason);
            if (model == null)
            {
                return RenderingAiCheckOutcome.Unavailable(reason == "No Reviewer Model is configured, so a person decides."
                    ? "No Reviewer Model is configured in the Ixrovik settings, so the code is not checked by AI."
                    : reason);
            }

            // The quota is checked only for a named user; with an empty user name the check runs
            // and RecordUsageAsync books no tokens.
            if (!string.IsNullOrWhiteSpace(userName) && await _quota.CostQuotaExceeded(userName))
            {
                return RenderingAiCheckOutcome.Unavailable("Your AI cost quota is used up, so the code is not checked by AI.");
            }

            var client = ChatGptApiClient.Create(model, _traceLog);
            if (client == null)
            {
                return RenderingAiCheckOutcome.Failed("The Reviewer Model client could not be created.");
            }

            // The system message carries the fixed instruction and the user message the numbered
            // code; client code is sent only when the rendering state says it has some, whatever
            // ClientCode holds.
            var messages = new List<ChatMessage>
            {
                new ChatMessage { Role = "system", Name = "System", Content = RenderingAiCheckProtocol.Instruction },
                new ChatMessage
                {
                    Role = "user",
                    Name = "User",
                    Content = RenderingAiCheckProtocol.BuildPayload(source.State.Name, source.State.Kind,
                        source.Code, source.State.HasClientCode ? source.ClientCode : null)
                }
            };

            // The output is capped by both the model and the protocol: a model allowing 16000
            // tokens gets 4000, and one allowing 2000 keeps 2000.
            int maxTokens = model.MaxResponseTokens.HasValue
                ? Math.Min(model.MaxResponseTokens.Value, RenderingAiCheckProtocol.MaxOutputTokens)
                : RenderingAiCheckProtocol.MaxOutputTokens;

            var clock = Stopwatch.StartNew();
            RenderingAiCheckReport report = null;
            decimal? cost = null;
            int inputTokens = 0;
            int outputTokens = 0;

            // One deadline, counted from here, covers both attempts and every wait for a slot.
            using var deadline = new CancellationTokenSource(RenderingAiCheckProtocol.Deadline);
            // The loop ends when a report is parsed; a second unusable answer returns from inside
            // the loop, so there are at most two model calls.
            for (int attempt = 1; report == null; attempt++)
            {
                // The slot is released only after a successful wait, or the semaphore would be
                // released past its maximum of two and throw.
                bool entered = false;
                GptResponse response;
                try
                {
                    // A slot wait that times out returns false and gives the busy message; one
                    // cancelled by the shared deadline throws and ends in the time-out message.
                    entered = await HostChecks.WaitAsync(RenderingAiCheckProtocol.Deadline, deadline.Token);
                    if (!entered)
                    {
                        return RenderingAiCheckOutcome.Failed("The AI check is busy. Open the review again in a moment.");
                    }

                    // The slot is held only during the model call and is freed in the finally
                    // block before the answer is parsed.
                    response = await client.GetResponse(model, messages, maxTokens: maxTokens, forceJsonResponse: true, stream: false, cancellationToken: deadline.Token);
                }
                catch (OperationCanceledException)
                {
                    return RenderingAiCheckOutcome.Failed("The AI check did not answer in time.");
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<RenderingAiCheckService>($"AI check of rendering {source.State.Id} failed: {ex.Message}");
                    return RenderingAiCheckOutcome.Failed("The AI check failed: " + ex.Message);
                }
                finally
                {
                    if (entered)
                    {
                        HostChecks.Release();
                    }
                }

                if (response == null)
                {
                    return RenderingAiCheckOutcome.Failed("The AI check returned no answer.");
                }

                // Usage is booked before the error and parse checks, so a failed or unparseable
                // answer still counts against the quota; costs add up over both attempts, and an
                // unrecorded cost counts as zero.
                cost = (cost ?? 0) + (await RecordUsageAsync(userName, model, response) ?? 0);
                inputTokens += response.NumInputTokens;
                outputTokens += response.NumOutputTokens;

                if (!string.IsNullOrWhiteSpace(response.Error))
                {
                    return RenderingAiCheckOutcome.Failed("The AI check returned an error: " + response.Error);
                }

                string error;
                // A content-filter stop is not parsed, so report stays null: the loop asks once
                // more and, if the filter stops that answer too, fails with this message.
                if (string.Equals(response.FinishReason, "content_filter", StringComparison.OrdinalIgnoreCase))
                {
                    _traceLog.Warn<RenderingAiCheckService>(
                        $"AI check of rendering {source.State.Id}, attempt {attempt}: the provider's content filter stopped the answer after {response.NumOutputTokens} tokens.");
                    error = "The AI provider's content filter stopped the check. Harmful code often causes that, so read the code closely.";
                }
                else
                {
                    if (!RenderingAiCheckProtocol.TryParse(response.Content, out report, out error))
                    {
                        string answer = response.Content ?? string.Empty;
                        // The log keeps the first 1500 characters of the answer, so a long
                        // malformed reply stays readable.
                        _traceLog.Warn<RenderingAiCheckService>($"AI check of rendering {source.State.Id}, attempt {attempt}: {error} Finish reason {response.FinishReason}, {response.NumOutputTokens} of {maxTokens} output tokens. Answer ({answer.Length} chars): {(answer.Length > 1500 ? answer.Substring(0, 1500) : answer)}");
                    }
                }

                // After the first unusable answer the same messages are sent again; after the
                // second, the last error becomes the failure message.
                if (report == null && attempt >= 2)
                {
                    return RenderingAiCheckOutcome.Failed(error);
                }
            }

            // The model's display name is stored, or its key when no display name is set.
            var check = new StoredRenderingAiCheck
            {
                ApprovalHash = approvalHash,
                RenderingId = source.State.Id,
                ModelName = string.IsNullOrWhiteSpace(modelItem.DisplayName) ? modelItem.Key : modelItem.DisplayName,
                Report = report,
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                Cost = cost,
                DurationMs = (int)clock.ElapsedMilliseconds,
                CheckedBy = userName ?? string.Empty,
                CheckedAtUtc = DateTime.UtcNow
            };

            // A save failure is only logged: the outcome is still Checked, but the next request
            // finds nothing stored and runs the check again.
            try
            {
                await _store.SaveAsync(check);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<RenderingAiCheckService>($"Could not store the AI check of rendering {source.State.Id}: {ex.Message}");
            }

            return new RenderingAiCheckOutcome { Status = RenderingAiCheckStatus.Checked, Check = check };
        }

        private async Task<decimal?> RecordUsageAsync(string userName, AiModel model, GptResponse response)
        {
            try
            {
                // Quota units are all four token counts added together, including cached and
                // cache-creation tokens.
                int units = response.NumInputTokens + response.NumOutputTokens + response.NumCachedTokens + response.NumCacheCreationTokens;
                // The provider's total cost wins; otherwise its input and output costs are added,
                // so 0.01 and 0.03 give 0.04, and missing values count as zero.
                decimal cost = response.ReportedCost ?? (response.ReportedInputCost ?? 0) + (response.ReportedOutputCost ?? 0);
                // A zero or negative reported cost is replaced by the cost worked out from the
                // model and the token counts.
                if (cost <= 0)
                {
                    cost = TokenCostCalculator.CalculateCost(model, response.NumInputTokens, response.NumOutputTokens, response.NumCachedTokens, response.NumCacheCreationTokens).TotalCost;
                }

                if (!string.IsNullOrWhiteSpace(userName))
                {
                    await _quota.AddTokensAsync(userName, units, cost);
                }

                return cost;
            }
            catch (Exception ex)
            {
                _traceLog.Warn<RenderingAiCheckService>("Could not record the AI check's usage: " + ex.Message);
                // Null tells RunAsync that no cost is known, and it adds zero for this attempt.
                return null;
            }
        }
    }
}
