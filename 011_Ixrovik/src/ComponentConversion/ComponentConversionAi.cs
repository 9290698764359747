/*
 * Runs the language-model calls behind converting CMS components from one type to another: a
 * mapping call that decides where each target field's content comes from and writes the values, a
 * call that writes one component's fields in one language, and batched rewrites of single fields.
 * Each public method builds a system prompt and a JSON-serialized user payload, sizes a token
 * budget from that payload, and hands both to CallAsync. CallAsync resolves the model through the
 * catalog, checks the user's cost quota, creates the client and sends the request. It can add the
 * exchange to a caller-supplied debug list, records token usage, and returns either the reply text
 * or an error message. Failures come back as error strings in the returned tuples; only
 * cancellation propagates as an exception.
 */
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Services;

namespace Ixrovik.ComponentConversion;

/// <summary>
/// The model calls behind the component conversion window: one-shot mapping suggestions and per-field writing. They run the
/// agent profile's default model (or the profile's model list the user picks) and count against the AI quotas.
/// </summary>
public class ComponentConversionAi
{
    /// <summary>
    /// The mapping budget is a base amount plus a per-value amount for every value the model must
    /// write, capped by MappingMaxTokens; SuggestMappingAsync traces a worked example.
    /// </summary>
    private const int MappingBaseTokens = 2000;
    private const int MappingTokensPerValue = 500;
    private const int MappingMaxTokens = 32000;

    /// <summary>
    /// The generate budget is 500 tokens plus this amount per target, capped at GenerateMaxTokens.
    /// </summary>
    private const int GenerateTokensPerTarget = 900;
    private const int GenerateMaxTokens = 8000;

    /// <summary>
    /// The rewrite budget is 400 tokens plus this amount per job in a batch, capped at
    /// RewriteMaxTokens; RewriteBatchSize jobs go into each call.
    /// </summary>
    private const int RewriteTokensPerJob = 600;
    private const int RewriteMaxTokens = 6000;
    private const int RewriteBatchSize = 12;

    /// <summary>
    /// The reply shape spelled out here (fields, children, sources) is the JSON text that
    /// SuggestMappingAsync passes to ParseMappingReply, so the prompt and the parser have to agree
    /// on it.
    /// </summary>
    private const string MappingSystemPrompt =
        "You convert content components of a CMS into a component of another type. For every field of the new component you decide where " +
        "its content comes from, and you write the finished text wherever writing is needed, for every component and language in the " +
        "payload. The user's instructions in the payload take precedence over the defaults below; apply all of them, and where they " +
        "conflict the latest wins. " +
        "The payload's components are the resulting components; each lists, per language to write, its source values by source key " +
        "(sources) and, when the user is refining a result, the values shown so far by target field id (current). One mapping applies to " +
        "all components. Reply with strict JSON only, no prose, in this shape: " +
        "{\"fields\":[{\"target\":\"<target field id>\",\"mode\":\"copy|convert|generate|empty\",\"source\":\"<copy or convert only: source key>\",\"uses\":[\"<generate only: source keys the values are based on>\"],\"values\":{\"<generate only: component key>\":{\"<language>\":\"<the finished field value for that component in that language>\"}},\"reason\":\"<a few words>\"}]," +
        "\"children\":[{\"componentId\":\"<id>\",\"action\":\"move|convert|remove\",\"placeholder\":\"<placeholder name>\",\"targetTypeId\":\"<convert only>\",\"fields\":[<convert only: nested field entries>]}]," +
        "\"sources\":[{\"componentId\":\"<id>\",\"role\":\"merge|child\",\"placeholder\":\"<child only>\",\"targetTypeId\":\"<child only, when it must change type>\",\"fields\":[<with targetTypeId only: nested field entries>]}]}. " +
        "A nested field entry maps one field of the new type (componentTypes lists each type's fields) for that one child: " +
        "{\"target\":\"<field id of the new type>\",\"mode\":\"copy|convert|generate|empty\",\"source\":\"<copy or convert only: a field key of that child>\",\"uses\":[\"<generate only: field keys of that child>\"],\"values\":{\"<language>\":\"<generate only: the finished value in that language>\"}}; " +
        "write values for every language the child lists and use only that child's own content. Fields: include one entry per target field and use only ids and keys from the payload. " +
        "copy and convert take one source value over unchanged (convert only adapts the storage format); use them for images, links, lists and references, and for text that already fits the target as it is, and only with a source the payload lists as compatible for that target. " +
        "generate writes the value of a writable target from the source content: combine several sources, split one, shorten, expand, restructure or rephrase as the target's purpose and the instructions require. " +
        "A generate field needs a value for every component and language listed in the payload; write each from that component's sources in that language and in that language, and keep the structure and style the same across components and languages. " +
        "Leave a value out only when that component has nothing to write it from. Keep facts, names, numbers and links; do not make up facts unless an instruction asks for new content. " +
        "Format generated values for the target type: a single line is one line of plain text, plain text has no markup, rich text uses simple HTML (p, h2, h3, strong, em, ul, ol, li, a, br). " +
        "Every source value with content should end up somewhere sensible in the new component; leave a target empty only when nothing fits it. currentMapping is what the user sees now. " +
        "Keep rows with origin \"user\" unless an instruction asks otherwise; a user row in generate mode still needs its values written. A row's instruction is the user's note for that field; follow it when writing that field. " +
        "When an instruction refines the result (for example shorter, more formal, another structure), start from the current values. " +
        "Children: each lists the component it belongs to (owner), its fields and, per language, its values. Move them into a placeholder that accepts their type; convert them to an accepted type only when no placeholder accepts their current type and a close equivalent exists, and then map and write that child's fields; remove only as a last resort. " +
        "Decide every child on its own; children without listed content still need an action. " +
        "Merge sources (merge mode only): role merge feeds the source's fields into the new component; role child places the source inside it. " +
        "Choose child when the target has a placeholder for repeated items of that kind; when such a child must change type, map and write its fields from its listed content like a converted child.";

    /// <summary>
    /// The model is told to key its values by target key; GenerateAsync passes exactly those keys
    /// to ParseRewriteReply.
    /// </summary>
    private const string GenerateSystemPrompt =
        "You write the field values of a CMS component that replaces a component of another type. For each target, write the value from " +
        "the source content, following the user's instructions and the target's instruction, the user's note for that field (apply all of " +
        "them; where they conflict the latest wins). " +
        "When a target has an example (the value written for a similar component, or for this component in another language), follow its " +
        "structure, length and style, but use this component's content and write in the requested language. " +
        "Keep facts, names, numbers and links; do not make up facts unless an instruction asks for new content. Format each value for its " +
        "target type: a single line is one line of plain text, plain text has no markup, rich text uses simple HTML (p, h2, h3, strong, " +
        "em, ul, ol, li, a, br). Reply with strict JSON only: {\"values\":{\"<target key>\":\"<value>\"}}.";

    /// <summary>
    /// The values are keyed by each rewrite entry's key, the same keys RewriteAsync reads back from
    /// the parsed reply.
    /// </summary>
    private const string RewriteSystemPrompt =
        "You adapt CMS text for a field of a different component type. For each entry, write the value for the target field in the given " +
        "language, using only the source text. Follow the entry's instruction. Keep facts, names, numbers and links; do not invent " +
        "content. Match the target field type: plain-text targets get plain text without markup; single-line targets get one line; " +
        "rich-text targets may use simple HTML. Reply with strict JSON only: {\"values\":{\"<key>\":\"<value>\"}}.";

    /// <summary>
    /// A null quota service is tolerated: the quota check and usage recording are then skipped.
    /// </summary>
    private readonly QuotaService _quotaService;
    /// <summary>
    /// A null catalog is tolerated: IsAvailable returns false, GetModels returns an empty list and
    /// every call fails with a configuration message.
    /// </summary>
    private readonly IConversionModelCatalog _models;
    private readonly ITraceLog _traceLog;

    /// <summary>
    /// Wraps the resolver in an AgentProfileConversionModelCatalog, so models come from the agent
    /// profile.
    /// </summary>
    public ComponentConversionAi(QuotaService quotaService, IAiModelResolver modelResolver, ITraceLog traceLog)
        : this(quotaService, new AgentProfileConversionModelCatalog(modelResolver, traceLog), traceLog)
    {
    }

    public ComponentConversionAi(QuotaService quotaService, IConversionModelCatalog models, ITraceLog traceLog)
    {
        _quotaService = quotaService;
        _models = models;
        _traceLog = traceLog;
    }

    /// <summary>True when the agent profile can run a model for these conversions.</summary>
    public virtual bool IsAvailable()
    {
        try
        {
            // A null modelId asks the catalog for the default model; with no catalog, null != null
            // gives false.
            return _models?.Resolve(null, out _) != null;
        }
        catch
        {
            // Any exception while resolving counts as "not available" and is not passed on to the
            // caller.
            return false;
        }
    }

    /// <summary>The models the user may choose for a run (the agent profile's list) and the profile's default model's id.</summary>
    public virtual (List<ConversionModelOption> options, Guid? defaultId) GetModels()
    {
        // With no catalog there are no options and no default id.
        return _models?.GetModels() ?? (new List<ConversionModelOption>(), null);
    }

    /// <summary>Ask the model for a mapping of the source components onto the target type, with the values written.</summary>
    public virtual async Task<(AiMappingReply reply, string error)> SuggestMappingAsync(ConversionAiMappingInput input, AiMappingContext context, string userName, Guid? modelId, List<ConversionAiCall> debug, CancellationToken cancellationToken)
    {
        // The whole mapping input goes to the model as one compact JSON user message after the
        // fixed system prompt.
        var messages = new List<ChatMessage>
        {
            new() { Role = "system", Name = "System", Content = MappingSystemPrompt },
            new() { Role = "user", Name = "User", Content = JsonConvert.SerializeObject(input, Formatting.None) }
        };

        // Budget by the values the call fills: every slot for each of its languages, every type field for each component's languages (capped).
        var slotValues = Math.Max(1, context.Slots.Values.Sum(languages => languages.Count));
        // At least one target is counted, so the slot term never drops to zero.
        var targetCount = Math.Max(1, input.TargetFields.Count);
        var sourceLanguages = context.ComponentLanguages.Values.Sum(languages => languages.Count);
        // The largest field list of any type is used, capped at 8. An empty TypeFields gives 0
        // without calling Max, which would throw on an empty sequence.
        var fieldCount = context.TypeFields.Count == 0 ? 0 : Math.Min(8, context.TypeFields.Values.Max(fields => fields.Count));
        var generatedValues = slotValues * targetCount + sourceLanguages * fieldCount;
        // Example: slots with 2 and 1 languages give slotValues 3. With 4 targets that is 12. Five
        // source languages times a fieldCount of 3 add 15, so generatedValues is 27 and the budget
        // is 2000 + 27 * 500 = 15500. From 60 values upward, the result is held at 32000.
        var maxTokens = Math.Min(MappingMaxTokens, MappingBaseTokens + generatedValues * MappingTokensPerValue);

        // The title only labels the captured call in the debug list.
        var debugTitle = input.SourceTypeName != null ? "Mapping: " + input.SourceTypeName + " to " + input.TargetTypeName : "Mapping";
        // Only the mapping call passes the debug list, so only it can be captured; GenerateAsync
        // and RewriteAsync pass null.
        var (content, callError) = await CallAsync(messages, maxTokens, userName, modelId, debug, debugTitle, cancellationToken);
        if (callError != null)
        {
            return (null, callError);
        }

        // The parser gets the context so it can check the model's entries against it; the rejected
        // ones end up in reply.Rejected.
        var reply = ConversionAiParsing.ParseMappingReply(content, context);
        if (reply.Rejected.Count > 0)
        {
            // An unusable child/move/convert entry is dropped (the model misread the payload); say so in the trace.
            _traceLog.Info<ComponentConversionAi>("Component conversion mapping: dropped model entries: " + string.Join("; ", reply.Rejected.Take(10)));
        }
        // Rejected entries do not fail the call: the rest of the reply is returned without an
        // error.
        return (reply, null);
    }

    /// <summary>Write the target field values of one component in one language from its source content.</summary>
    public virtual async Task<(Dictionary<string, string> values, string error)> GenerateAsync(ConversionGenerateJob job, string language, IList<string> instructions, string userName, Guid? modelId, CancellationToken cancellationToken)
    {
        // The case-insensitive comparer makes target keys that differ only in letter case share
        // one entry.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no targets nothing is sent to the model, and the empty result counts as success.
        if (job?.Targets == null || job.Targets.Count == 0)
        {
            return (values, null);
        }

        var payload = new ConversionGeneratePayload
        {
            Language = language,
            Instructions = instructions?.Where(i => !string.IsNullOrWhiteSpace(i)).ToList() ?? new List<string>(),
            SourceComponentType = job.SourceTypeName,
            TargetComponentType = job.TargetTypeName,
            Component = job.ComponentName,
            Sources = job.Sources,
            Targets = job.Targets
        };
        var messages = new List<ChatMessage>
        {
            new() { Role = "system", Name = "System", Content = GenerateSystemPrompt },
            new() { Role = "user", Name = "User", Content = JsonConvert.SerializeObject(payload, Formatting.None) }
        };
        // Example: 3 targets give 500 + 3 * 900 = 3200 tokens; 9 targets would give 8600, which is
        // capped at 8000.
        var maxTokens = Math.Min(GenerateMaxTokens, 500 + job.Targets.Count * GenerateTokensPerTarget);

        var (content, error) = await CallAsync(messages, maxTokens, userName, modelId, null, null, cancellationToken);
        if (error != null)
        {
            return (values, error);
        }

        // Only the job's target keys are asked for, so extra keys in the reply are not taken.
        var parsed = ConversionAiParsing.ParseRewriteReply(content, job.Targets.Select(t => t.Key));
        foreach (var target in job.Targets)
        {
            // Missing or blank values are left out instead of being stored as empty, and each kept
            // value is shaped for its target's field type.
            if (parsed.TryGetValue(target.Key, out var raw) && !string.IsNullOrWhiteSpace(raw))
            {
                values[target.Key] = ConversionAiParsing.ShapeRewrite(raw, target.Type);
            }
        }

        // A partial result is a success; the error is set only when not one target got a value.
        return (values, values.Count == 0 ? "The model returned no values." : null);
    }

    /// <summary>Rewrite text for a target field type (plain text, a link, ...) from generated content, for suggestions and refinements.</summary>
    public virtual async Task<(Dictionary<string, string> values, string error)> RewriteAsync(IList<ConversionRewriteJob> jobs, string language, string userName, Guid? modelId, CancellationToken cancellationToken)
    {
        // As in GenerateAsync, keys are compared without regard to letter case.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (jobs == null || jobs.Count == 0)
        {
            return (values, null);
        }

        // One call per batch of fields; a failed batch is skipped, and its error is reported only when no values were written.
        string lastError = null;
        // Example: 30 jobs give batches starting at 0, 12 and 24, that is three calls with 12, 12
        // and 6 jobs.
        for (var start = 0; start < jobs.Count; start += RewriteBatchSize)
        {
            // Cancellation is checked before each batch and throws, so values from finished
            // batches are not returned.
            cancellationToken.ThrowIfCancellationRequested();
            // Skip and Take re-enumerate the list for each batch.
            var batch = jobs.Skip(start).Take(RewriteBatchSize).ToList();
            var payload = new
            {
                language,
                rewrites = batch.Select(job => new
                {
                    key = job.Key,
                    component = job.ComponentName,
                    targetComponentType = job.TargetTypeName,
                    targetField = job.TargetFieldName,
                    targetFieldType = ConversionGenerateTarget.DescribeType(job.TargetType),
                    sourceField = job.SourceFieldName,
                    text = job.SourceText,
                    instruction = string.IsNullOrWhiteSpace(job.Instruction) ? "Adapt the text so it fits the target field." : job.Instruction
                })
            };
            var messages = new List<ChatMessage>
            {
                new() { Role = "system", Name = "System", Content = RewriteSystemPrompt },
                new() { Role = "user", Name = "User", Content = JsonConvert.SerializeObject(payload, Formatting.None) }
            };
            // Example: a full batch of 12 gives 400 + 7200 = 7600, capped at 6000; a batch of 5
            // gets 3400.
            var maxTokens = Math.Min(RewriteMaxTokens, 400 + batch.Count * RewriteTokensPerJob);
            var (content, callError) = await CallAsync(messages, maxTokens, userName, modelId, null, null, cancellationToken);
            // A failed batch is skipped and its message kept; a later failure replaces it.
            if (callError != null)
            {
                lastError = callError;
                continue;
            }

            var parsed = ConversionAiParsing.ParseRewriteReply(content, batch.Select(j => j.Key));
            foreach (var job in batch)
            {
                // Unlike GenerateAsync, a key that is present is stored even when its value is
                // blank, after shaping.
                if (parsed.TryGetValue(job.Key, out var raw))
                {
                    values[job.Key] = ConversionAiParsing.ShapeRewrite(raw, job.TargetType);
                }
            }
        }

        // Errors from failed batches are dropped once any batch wrote a value; with nothing
        // written, the last call error or a generic message is returned.
        return (values, values.Count == 0 ? (lastError ?? "The model returned no rewritten values.") : null);
    }

    // ---- Model call --------------------------------------------------------------------------------------------

    private async Task<(string content, string error)> CallAsync(List<ChatMessage> messages, int maxTokens, string userName, Guid? modelId, List<ConversionAiCall> debug, string debugTitle, CancellationToken cancellationToken)
    {
        string resolveError = null;
        // The catalog can report why no model was found through resolveError; that message wins
        // over the generic one.
        var model = _models == null ? null : _models.Resolve(modelId, out resolveError);
        if (model == null)
        {
            return (null, resolveError ?? "No AI model is configured for the default agent profile.");
        }

        // The quota is checked only when a user name is given and a quota service exists; without
        // a user name the call goes ahead unchecked.
        if (!string.IsNullOrWhiteSpace(userName) && _quotaService != null && await _quotaService.CostQuotaExceeded(userName))
        {
            return (null, "Your AI cost quota is used up.");
        }

        ChatGptApiClient client;
        try
        {
            // An exception while creating the client becomes an error message instead of
            // propagating.
            client = ChatGptApiClient.Create(model, _traceLog);
        }
        catch (Exception exc)
        {
            return (null, "The AI model client could not be created: " + exc.Message);
        }
        if (client == null)
        {
            return (null, "The AI model client could not be created.");
        }

        // The model's own response limit wins when it is lower: a model capped at 4096 with a
        // requested 15500 gets 4096.
        var effectiveMax = model.MaxResponseTokens.HasValue ? Math.Min(model.MaxResponseTokens.Value, maxTokens) : maxTokens;
        // A call record is built only when the caller passed a debug list.
        var call = debug != null
            ? new ConversionAiCall { Title = debugTitle ?? "AI call", Model = model.Name, MaxTokens = effectiveMax }
            : null;
        // The fresh key ties this call's stored payload and raw response to its record; it has a
        // value exactly when call is not null.
        var debugKey = call != null ? Guid.NewGuid() : (Guid?)null;
        var started = DateTime.UtcNow;
        GptResponse response = null;
        try
        {
            response = await client.GetResponse(model, messages, null, null, effectiveMax, true, false, cancellationToken, debugKey);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on unchanged; the finally block still records the call first.
            throw;
        }
        catch (Exception exc)
        {
            // Other exceptions are logged, stored on the call record and returned as an error
            // message.
            _traceLog.Warn<ComponentConversionAi>("Component conversion model call failed: " + exc.Message);
            if (call != null)
            {
                call.Error = exc.Message;
            }
            return (null, "The AI model call failed: " + exc.Message);
        }
        finally
        {
            // Record the captured call even when the call failed: the failed exchange is what is needed to debug it.
            if (call != null)
            {
                call.DurationMs = (long)(DateTime.UtcNow - started).TotalMilliseconds;
                // When the store holds no payload for this key, the indented chat messages are
                // recorded instead.
                call.Payload = PayloadDebugStore.GetLastPayload(debugKey.Value) ?? JsonConvert.SerializeObject(messages, Formatting.Indented);
                call.RawResponse = PayloadDebugStore.GetLastResponse(debugKey.Value);
                call.Content = response?.Content;
                // An exception's message, set in the catch block, takes precedence over an error
                // reported in the response.
                call.Error = call.Error ?? (string.IsNullOrWhiteSpace(response?.Error) ? null : response.Error);
                call.InputTokens = response?.NumInputTokens ?? 0;
                call.OutputTokens = response?.NumOutputTokens ?? 0;
                // The stored entries for this key are cleared once they are copied into the
                // record.
                PayloadDebugStore.Clear(debugKey.Value);
                // The list is locked because several calls may add to the same debug list at once.
                lock (debug)
                {
                    debug.Add(call);
                }
            }
        }

        if (response == null)
        {
            // A null response here means the client returned none, since an exception would
            // already have returned.
            return (null, "The AI model returned no response.");
        }

        // Usage is recorded before the response error is checked, so a response that carries an
        // error still counts against the quota.
        await RecordUsageAsync(userName, model, response);

        if (!string.IsNullOrWhiteSpace(response.Error))
        {
            return (null, "The AI model returned an error: " + response.Error);
        }

        // The raw content goes back unparsed; each caller parses it for its own reply shape.
        return (response.Content, null);
    }

    private async Task RecordUsageAsync(string userName, AiModel model, GptResponse response)
    {
        // Nothing is recorded without a user name, a response or a quota service.
        if (string.IsNullOrWhiteSpace(userName) || response == null || _quotaService == null)
        {
            return;
        }

        try
        {
            // The token count adds input, output, cached and cache-creation tokens.
            var tokens = response.NumInputTokens + response.NumOutputTokens + response.NumCachedTokens + response.NumCacheCreationTokens;
            // A reported total cost wins; otherwise reported input and output costs are added,
            // with a missing one counted as 0.
            var cost = response.ReportedCost ?? (response.ReportedInputCost.GetValueOrDefault() + response.ReportedOutputCost.GetValueOrDefault());
            if (cost <= 0)
            {
                // When no positive cost was reported, the cost is computed from the model and the
                // four token counts.
                cost = TokenCostCalculator.CalculateCost(model, response.NumInputTokens, response.NumOutputTokens, response.NumCachedTokens, response.NumCacheCreationTokens, 0, 0, 0, 0).TotalCost;
            }
            await _quotaService.AddTokensAsync(userName, tokens, cost);
        }
        catch (Exception exc)
        {
            // A recording failure is only logged, so the model's result is still returned to the
            // caller.
            _traceLog.Warn<ComponentConversionAi>("Failed to record component conversion usage: " + exc.Message);
        }
    }
}
