using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.UserFavorites;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Builds the full message array for an agent run: system instructions, agent instructions, skills,
    /// Managed Todo mode (when applicable), document/context injection, compressed history (when present),
    /// and remaining chat messages.
    /// </summary>
    public class MessageBuilder : IMessageBuilder
    {
        /// <summary>
        /// Source of the stored chat history and of the serialized rich tool-result content used
        /// during rehydration.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Read synchronously when the profile asks for browse history; failures are caught and
        /// logged in BuildUserDataContextAsync.
        /// </summary>
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        /// <summary>
        /// Supplies favorites asynchronously; like browse history, any exception is logged and the
        /// favorites section is left out.
        /// </summary>
        private readonly UserFavoritesService _userFavoritesService;
        /// <summary>
        /// Queried both for the text listing of uploaded documents and, separately, for image
        /// bytes, and also for the cheap existence check that gates document tools.
        /// </summary>
        private readonly IAgentDocumentRepository _documentRepository;
        /// <summary>
        /// May be null; it is only handed on to the task-attachment helper that decides whether
        /// attachment tools are offered.
        /// </summary>
        private readonly Tasks.ITaskService _taskService;
        /// <summary>
        /// Never null and holds no null entries; builders run in the order given and each sees the
        /// previous builder's result.
        /// </summary>
        private readonly List<IAgentDynamicContextBuilder> _dynamicContextBuilders;
        /// <summary>
        /// Receives warnings for every optional step that fails, so a missing section in the prompt
        /// can be traced here.
        /// </summary>
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Four collaborators are mandatory and throw ArgumentNullException when null; the dynamic
        /// context builders and the task service are optional and default to an empty list and
        /// null.
        /// </summary>
        public MessageBuilder(
            IAgentRepository agentRepository,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserFavoritesService userFavoritesService,
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            IEnumerable<IAgentDynamicContextBuilder> dynamicContextBuilders = null,
            Tasks.ITaskService taskService = null)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _userBrowseHistoryStore = userBrowseHistoryStore ?? throw new ArgumentNullException(nameof(userBrowseHistoryStore));
            _userFavoritesService = userFavoritesService ?? throw new ArgumentNullException(nameof(userFavoritesService));
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
            _taskService = taskService;
            // Null entries are removed up front so the enrichment loop can call every builder
            // without a null check; a null sequence becomes an empty list.
            _dynamicContextBuilders = dynamicContextBuilders?.Where(builder => builder != null).ToList()
                ?? new List<IAgentDynamicContextBuilder>();
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        private static bool IsManagedTodoEnabled(AgentProfile profile)
        {
            return !string.IsNullOrWhiteSpace(profile?.ManagedTodoInstructions);
        }

        /// <summary>
        /// Resolves an item id string against the master database and returns its template id and
        /// name, or (null, null) when the id is blank, not parseable, the database or item is
        /// missing, or the item has no template. Each call is a database read, and the context
        /// renderer calls it once for the current item and once per other item.
        /// </summary>
        private static (string TemplateId, string TemplateName) GetTemplateInfo(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return (null, null);
            if (!Sitecore.Data.ID.TryParse(itemId, out var id)) return (null, null);
            // The master database is named explicitly, so template lookups do not follow any
            // context database of the request.
            var db = Sitecore.Configuration.Factory.GetDatabase("master");
            var item = db?.GetItem(id);
            if (item?.Template == null) return (null, null);
            return (item.TemplateID.ToString(), item.TemplateName);
        }

        /// <summary>
        /// Blank input yields null rather than an empty list, which leaves ReasoningDetails unset
        /// on the outgoing message.
        /// </summary>
        private static List<ReasoningDetail> DeserializeReasoningDetails(string serializedReasoningDetails)
        {
            if (string.IsNullOrWhiteSpace(serializedReasoningDetails)) return null;
            // Malformed JSON makes JsonConvert throw; nothing here or in the history conversion
            // catches it, so one bad stored value stops the whole build.
            return JsonConvert.DeserializeObject<List<ReasoningDetail>>(serializedReasoningDetails);
        }

        /// <summary>
        /// Finds the reasoning detail whose Id equals the tool call id and returns its Signature
        /// for the replayed function call. Example: id "c1" with details [{Id:"c1", Signature:"s"}]
        /// gives "s"; a blank id, a null or empty list, or no match gives null.
        /// </summary>
        private static string GetThoughtSignatureForReplay(string toolCallId, List<ReasoningDetail> reasoningDetails)
        {
            if (string.IsNullOrWhiteSpace(toolCallId) || reasoningDetails == null || !reasoningDetails.Any())
            {
                return null;
            }

            // The comparison is ordinal and case-sensitive, so ids must match exactly.
            var detail = reasoningDetails.FirstOrDefault(detail => detail.Id == toolCallId);
            return detail?.Signature;
        }

        public async Task<List<ChatMessage>> BuildMessagesAsync(Models.Agent agent, AgentExecutionContext context, AgentProfile profile, bool useManagedTodoMode = false, bool skipInteractiveInstructions = false, string systemPromptOverride = null)
        {
            var messages = new List<ChatMessage>();
            bool managedTodoEnabled = IsManagedTodoEnabled(profile);

            // 1) System instructions: Only use ManagedTodoInstructions if managed todo mode is active
            var instructions = useManagedTodoMode && !string.IsNullOrWhiteSpace(profile.ManagedTodoInstructions)
                ? profile.ManagedTodoInstructions
                : !string.IsNullOrEmpty(systemPromptOverride)
                    ? systemPromptOverride
                    : profile.Instructions;
            if (!string.IsNullOrWhiteSpace(instructions))
            {
                // Named "System" like the built-in guidance, so both appear to the provider with
                // the same name.
                messages.Add(new ChatMessage { Role = "system", Content = instructions, Name = "System" });
            }

            // 2) Built-in system guidance plus ordered Agent Skills from the profile.
            var availableToolNames = await GetAvailableToolNamesAsync(agent, context, profile);
            var systemInstructions = BuildAgentSystemInstructionMessages(
                null,
                availableToolNames,
                skipTodoInstructions: useManagedTodoMode || skipInteractiveInstructions || !managedTodoEnabled,
                skipQuickActionInstructions: skipInteractiveInstructions || !profile.EnableQuickActions,
                disableToolCallPruning: profile.DisableToolCallPruning);
            // The built-in messages always follow the instruction message, if any, and precede the
            // skills block.
            messages.AddRange(systemInstructions);

            // The skills are looked up twice per build: here for their instructions and again in
            // GetAvailableToolNamesAsync for their extra tools.
            var selectedSkillIds = AgentSkillHelper.GetEffectiveSkillIds(agent);
            var allowedSkills = AgentSkillHelper.GetSkillsByIds(profile, selectedSkillIds);
            // The skills block is built only when the agent selects at least one skill; allowed
            // skills that the agent did not select are ignored.
            if (selectedSkillIds.Any())
            {
                // Only skills with non-blank instructions are kept; ToDictionary throws
                // ArgumentException if two returned skills share an Id.
                var skillsById = allowedSkills
                    .Where(s => !string.IsNullOrWhiteSpace(s.Instructions))
                    .ToDictionary(s => s.Id, s => s);
                // One lookup from allowed profile id to display name is built for all kept skills,
                // so each skill's list below needs no further lookups.
                var allowedProfileLookup = AgentSkillHelper.GetAllowedProfileNameLookup(
                    skillsById.Values.SelectMany(s => s.AllowedAgentProfileIds ?? new List<Guid>()));

                // Preserves the agent's selection order and silently drops ids with no matching
                // skill or with blank instructions. Example: selected [B, X, A] where X has no
                // instructions gives the skills B then A.
                var selectedSkills = selectedSkillIds
                    .Where(id => skillsById.ContainsKey(id))
                    .Select(id => skillsById[id])
                    .ToList();

                // All selected skills share one system message named "Skills" rather than one
                // message each.
                if (selectedSkills.Any())
                {
                    // Text shape: "Enabled skills:", a blank line, then per skill "Skill: name",
                    // its trimmed instructions, and optionally "Allowed agent profiles for
                    // assignment:" with "- name" lines.
                    var sbSkills = new StringBuilder();
                    sbSkills.AppendLine("Enabled skills:");
                    sbSkills.AppendLine();
                    for (var i = 0; i < selectedSkills.Count; i++)
                    {
                        var skill = selectedSkills[i];
                        sbSkills.AppendLine($"Skill: {skill.Name}");
                        sbSkills.AppendLine(skill.Instructions.Trim());
                        // Ids missing from the lookup are dropped; names are de-duplicated and
                        // sorted case-insensitively, so "Editor" and "editor" appear once.
                        var allowedProfiles = (skill.AllowedAgentProfileIds ?? new List<Guid>())
                            .Where(id => allowedProfileLookup.ContainsKey(id))
                            .Select(id => allowedProfileLookup[id])
                            .Distinct(StringComparer.InvariantCultureIgnoreCase)
                            .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                            .ToList();
                        if (allowedProfiles.Any())
                        {
                            sbSkills.AppendLine();
                            sbSkills.AppendLine("Allowed agent profiles for assignment:");
                            foreach (var profileName in allowedProfiles)
                            {
                                sbSkills.AppendLine("- " + profileName);
                            }
                        }
                        // A blank line separates consecutive skills but none follows the last one.
                        if (i < selectedSkills.Count - 1)
                        {
                            sbSkills.AppendLine();
                        }
                    }

                    // Added even when the enabled skills are all that was selected; if none
                    // survive filtering, no Skills message appears.
                    messages.Add(new ChatMessage { Role = "system", Content = sbSkills.ToString(), Name = "Skills" });
                }
            }

            // 3) Managed Todo mode instructions (when enabled)
            if (useManagedTodoMode)
            {
                // Sent in addition to ManagedTodoInstructions, which were already chosen as the
                // first system message when this mode is on.
                var managedModeMsg = "IMPORTANT: You are in managed todo mode. Do NOT create or output todo lists. " +
                    "Focus only on completing the specific todo item you've been given. The todo list is being managed externally.";
                messages.Add(new ChatMessage { Role = "system", Content = managedModeMsg, Name = "System" });
            }

            // 4) Agent document IDs
            var documentsMessage = await BuildDocumentsMessageAsync(agent.Id, profile?.EnableDocumentUpload == true);
            if (!string.IsNullOrWhiteSpace(documentsMessage))
            {
                messages.Add(new ChatMessage { Role = "system", Content = documentsMessage, Name = "Documents" });
            }

            // 5) Agent image documents as messages with image URLs
            var imageDocumentsMessage = await BuildImageDocumentsMessageAsync(agent.Id);
            // Null means no image documents or every image failed to encode.
            if (imageDocumentsMessage != null)
            {
                messages.Add(imageDocumentsMessage);
            }

            // 6) History: compressed summary + replaced prefix, or full history when no marker
            var history = await _agentRepository.GetChatMessagesForAiAsync(agent.Id, 100, 0);
            // Messages without a role are removed before pair limiting, pruning and compression,
            // so they never count toward the marker.
            var validHistory = history.Where(h => !string.IsNullOrWhiteSpace(h.Role)).ToList();

            // Apply ConversationHistoryPairs limit if configured
            int historyPairLimit = profile?.ConversationHistoryPairs ?? 0;
            // A null profile or a non-positive ConversationHistoryPairs leaves history untouched.
            if (historyPairLimit > 0)
            {
                validHistory = LimitConversationToRecentPairs(validHistory, historyPairLimit);
            }

            // Build set of pruned tool call IDs for filtering related tool messages
            var prunedToolCallIds = new HashSet<string>();
            // Collects ids of every pruned tool call on any history message; tool-role replies
            // carrying those ids are removed from both branches below before conversion.
            foreach (var msg in validHistory)
            {
                if (msg.ToolCalls != null)
                {
                    foreach (var tc in msg.ToolCalls)
                    {
                        if (IsToolCallPruned(tc))
                        {
                            prunedToolCallIds.Add(tc.ToolCallId);
                        }
                    }
                }
            }

            // The marker counts converted messages, not stored rows, so it is applied after pruned
            // and orphaned tool messages have been removed.
            var compressionMarkerIndex = agent.CompressionMarkerIndex;
            var compressedSummary = agent.CompressedSummary;

            // Convert history helper function (used in both branches)
            async Task<List<ChatMessage>> ConvertHistoryToChatMessagesAsync(List<AgentChatMessage> historyMessages)
            {
                // Maps each stored message to a ChatMessage: parses reasoning details, keeps only
                // replayable tool calls, unwraps error JSON in tool replies, sanitizes assistant
                // text, then rehydrates rich tool content and drops tool replies whose call did
                // not survive.
                var converted = historyMessages.Select(h =>
                {
                    // Parsed once per message and reused both for ReasoningDetails and for looking
                    // up thought signatures of its tool calls.
                    var parsedReasoningDetails = DeserializeReasoningDetails(h.ReasoningDetails);

                    List<ToolCall> toolCallsList = null;
                    // A tool call is kept only if not pruned and it has a result or an error.
                    // Example: three calls where one is pruned and one has neither result nor
                    // error leave a single call on the message.
                    if (h.ToolCalls != null && h.ToolCalls.Any())
                    {
                        toolCallsList = h.ToolCalls
                            .Where(tc => !IsToolCallPruned(tc)) // Exclude pruned tool calls
                            .Where(tc => !(string.IsNullOrEmpty(tc.FunctionResult) && string.IsNullOrEmpty(tc.FunctionError))) // Ensure tool calls have results
                            .Select(tc => new ToolCall
                            {
                                Id = tc.ToolCallId,
                                Type = "function",
                                Function = new FunctionCall
                                {
                                    Name = tc.FunctionName,
                                    Arguments = tc.FunctionArguments,
                                    ThoughtSignature = GetThoughtSignatureForReplay(tc.ToolCallId, parsedReasoningDetails)
                                }
                            })
                            .ToList();

                        // An empty list becomes null so the message carries no tool_calls array at
                        // all.
                        if (!toolCallsList.Any())
                        {
                            toolCallsList = null;
                        }
                    }

                    // Filter out pruned tool call results from content
                    var content = h.Content;
                    // Tool replies that look like a JSON object containing "Error" are replaced by
                    // the error text. Example: {"Error":"Timed out"} becomes "Timed out"; if
                    // parsing throws or Error is empty, the original text stays.
                    if (h.Role == "tool" && !string.IsNullOrEmpty(content))
                    {
                        // Check if this is a pruned tool result
                        if (content.TrimStart().StartsWith("{") && content.Contains("\"Error\""))
                        {
                            try
                            {
                                var errorResult = JsonConvert.DeserializeObject<ErrorResult>(content);
                                if (errorResult != null && !string.IsNullOrEmpty(errorResult.Error))
                                {
                                    content = errorResult.Error; // Use the error message instead
                                }
                            }
                            catch
                            {
                                // If parsing fails, keep original content
                            }
                        }
                    }

                    // Assistant text is passed through the profile-aware sanitizer; user, system
                    // and tool text is not.
                    if (h.Role == "assistant")
                    {
                        content = AgentMessageSanitizer.SanitizeAssistantContent(content, profile);
                    }

                    // The stored tool_call_id is copied as-is, so tool replies pair with the
                    // ToolCall.Id values built above.
                    var chatMessage = new ChatMessage
                    {
                        Role = h.Role,
                        Content = content,
                        Name = h.Name,
                        Reasoning = h.Reasoning,
                        ReasoningDetails = parsedReasoningDetails,
                        tool_call_id = h.ToolCallId,
                        tool_calls = toolCallsList
                    };

                    return chatMessage;
                }).ToList();

                // Rehydration runs on the converted list and replaces Content in place before the
                // orphan filter, so it only affects tool messages that existed after conversion.
                await RehydrateRichToolContentAsync(agent.Id, converted);

                // Filter out tool messages that don't have corresponding tool calls in the history
                var includedToolCallIds = new HashSet<string>();
                // Collects ids of tool calls that survived on assistant messages; only these can
                // have a reply in the output.
                foreach (var msg in converted)
                {
                    if (msg.Role == "assistant" && msg.tool_calls != null)
                    {
                        foreach (var tc in msg.tool_calls)
                        {
                            if (!string.IsNullOrEmpty(tc.Id))
                            {
                                includedToolCallIds.Add(tc.Id);
                            }
                        }
                    }
                }

                // Remove tool messages that don't have corresponding tool calls
                converted = converted.Where(m =>
                {
                    // A tool reply with an id but no surviving call is dropped; one without an id
                    // is kept. Example: a call removed because it had no result also loses its
                    // tool reply here.
                    if (m.Role == "tool" && !string.IsNullOrEmpty(m.tool_call_id))
                    {
                        return includedToolCallIds.Contains(m.tool_call_id);
                    }
                    return true;
                }).ToList();

                // The returned order is the stored order after filtering, which the compression
                // branch relies on when it skips a count of leading messages.
                return converted;
            }

            // Only apply compression if both marker and summary are present
            if (compressionMarkerIndex.HasValue && !string.IsNullOrWhiteSpace(compressedSummary))
            {
                // Compression: replace first N messages with compressed summary, send remaining messages
                var chatHistory = await ConvertHistoryToChatMessagesAsync(validHistory
                    .Where(h => !(h.Role == "tool" && !string.IsNullOrEmpty(h.ToolCallId) && prunedToolCallIds.Contains(h.ToolCallId))).ToList());

                // Convert marker (count) to index: replace first N messages where N = marker value
                var messagesToReplaceCount = compressionMarkerIndex.Value;

                // Only apply compression if marker is valid (greater than 0 and within bounds)
                if (messagesToReplaceCount > 0 && messagesToReplaceCount <= chatHistory.Count)
                {
                    // Add compressed summary as a system message
                    messages.Add(new ChatMessage
                    {
                        Role = "system",
                        Content = $"Compressed conversation history (first {messagesToReplaceCount} messages):\n\n{compressedSummary}",
                        Name = "CompressedHistory"
                    });

                    // Skip the first N messages and send the remaining ones
                    var remainingMessages = chatHistory.Skip(messagesToReplaceCount);
                    // The first N converted messages are replaced by one "CompressedHistory"
                    // system message. Example: marker 10 with 25 converted messages gives the
                    // summary plus the last 15; a marker of 0 or above 25 sends all 25 and no
                    // summary.
                    messages.AddRange(remainingMessages);
                }
                else
                {
                    // If marker is invalid, just send full history
                    messages.AddRange(chatHistory);
                }
            }
            else
            {
                // No compression: send full history (with pruning applied)
                var convertedMessages = validHistory
                    .Where(h => !(h.Role == "tool" && !string.IsNullOrEmpty(h.ToolCallId) && prunedToolCallIds.Contains(h.ToolCallId)))
                    .Select(h =>
                    {
                        // Same conversion as the local helper, written inline for the uncompressed
                        // branch; a change to one must be made to the other or the two branches
                        // will format history differently.
                        var parsedReasoningDetails = DeserializeReasoningDetails(h.ReasoningDetails);

                        List<ToolCall> toolCallsList = null;
                        // Identical tool-call filter: drop pruned calls and calls with neither
                        // result nor error, and use null instead of an empty list.
                        if (h.ToolCalls != null && h.ToolCalls.Any())
                        {
                            toolCallsList = h.ToolCalls
                                .Where(tc => !IsToolCallPruned(tc)) // Exclude pruned tool calls
                                .Where(tc => !(string.IsNullOrEmpty(tc.FunctionResult) && string.IsNullOrEmpty(tc.FunctionError))) // Ensure tool calls have results
                                .Select(tc => new ToolCall
                                {
                                    Id = tc.ToolCallId,
                                    Type = "function",
                                    Function = new FunctionCall
                                    {
                                        Name = tc.FunctionName,
                                        Arguments = tc.FunctionArguments,
                                        ThoughtSignature = GetThoughtSignatureForReplay(tc.ToolCallId, parsedReasoningDetails)
                                    }
                                })
                                .ToList();

                            if (!toolCallsList.Any())
                            {
                                toolCallsList = null;
                            }
                        }

                        // Filter out pruned tool call results from content
                        var content = h.Content;
                        // Identical error unwrapping for tool replies that contain a JSON object
                        // with an "Error" property.
                        if (h.Role == "tool" && !string.IsNullOrEmpty(content))
                        {
                            // Check if this is a pruned tool result
                            if (content.TrimStart().StartsWith("{") && content.Contains("\"Error\""))
                            {
                                try
                                {
                                    var errorResult = JsonConvert.DeserializeObject<ErrorResult>(content);
                                    if (errorResult != null && !string.IsNullOrEmpty(errorResult.Error))
                                    {
                                        content = errorResult.Error; // Use the error message instead
                                    }
                                }
                                catch
                                {
                                    // If parsing fails, keep original content
                                }
                            }
                        }

                        // Assistant text is sanitized here too, so both branches send the same
                        // cleaned content.
                        if (h.Role == "assistant")
                        {
                            content = AgentMessageSanitizer.SanitizeAssistantContent(content, profile);
                        }

                        var chatMessage = new ChatMessage
                        {
                            Role = h.Role,
                            Content = content,
                            Name = h.Name,
                            Reasoning = h.Reasoning,
                            ReasoningDetails = parsedReasoningDetails,
                            tool_call_id = h.ToolCallId,
                            tool_calls = toolCallsList
                        };

                        return chatMessage;
                    }).ToList();

                // Rich content is restored before the orphan filter, exactly as in the helper.
                await RehydrateRichToolContentAsync(agent.Id, convertedMessages);

                // Filter out tool messages that don't have corresponding tool calls in the history
                var includedToolCallIds = new HashSet<string>();
                // Same collection of surviving tool-call ids, used to discard tool replies without
                // a matching call.
                foreach (var msg in convertedMessages)
                {
                    if (msg.Role == "assistant" && msg.tool_calls != null)
                    {
                        foreach (var tc in msg.tool_calls)
                        {
                            if (!string.IsNullOrEmpty(tc.Id))
                            {
                                includedToolCallIds.Add(tc.Id);
                            }
                        }
                    }
                }

                // Tool replies without an id pass through; those whose id is not in the surviving
                // set are left out.
                messages.AddRange(convertedMessages.Where(m =>
                {
                    if (m.Role == "tool" && !string.IsNullOrEmpty(m.tool_call_id))
                    {
                        return includedToolCallIds.Contains(m.tool_call_id);
                    }
                    return true;
                }));
            }

            // 7) Always last: context
            var effectiveContext = await BuildEffectiveContextAsync(agent, context, profile);
            // User data is built from the unstripped context so browse-history entries for the
            // current item are still removed even when the editor context is omitted from the
            // prompt.
            var userContextData = await BuildUserDataContextAsync(agent, profile, effectiveContext);
            // EditorContextMode "none" removes editor fields but keeps child agents and additional
            // data, including the project and task ids added earlier.
            var contextForPrompt = ShouldOmitEditorUiContext(profile)
                ? StripEditorUiContext(effectiveContext)
                : effectiveContext;
            // Null when there is nothing to render, in which case no Context message is added and
            // the prompt ends with history.
            var contextMessage = BuildAgentContextMessage(contextForPrompt, userContextData);
            if (!string.IsNullOrWhiteSpace(contextMessage))
            {
                messages.Add(new ChatMessage { Role = "system", Content = contextMessage, Name = "Context" });
            }

            // Remove any assistant messages with no meaningful content or tool_calls,
            // which can cause provider validation errors.
            messages = ChatMessageSanitizer.RemoveEmptyAssistantMessages(messages, out _);
            // The empty-assistant cleanup runs last over every section, so it also sees assistant
            // messages that lost all their tool calls during filtering.
            return messages;
        }

        /// <summary>
        /// Starts from the request context plus agent linkage, then passes it through each dynamic
        /// builder in order. A builder returning null keeps the previous context; a builder that
        /// throws is logged and skipped, so later builders see the result of the last success.
        /// </summary>
        private async Task<AgentContextData> BuildEffectiveContextAsync(
            Models.Agent agent,
            AgentExecutionContext executionContext,
            AgentProfile profile)
        {
            // Linkage is applied before any dynamic builder, so builders can read projectId and
            // taskId from AdditionalData.
            var effectiveContext = EnrichContextWithAgentLinkage(agent, executionContext?.Context);

            // With no builders the linkage result is returned directly, which may be the caller's
            // own instance.
            if (!_dynamicContextBuilders.Any())
            {
                return effectiveContext;
            }

            foreach (var dynamicContextBuilder in _dynamicContextBuilders)
            {
                try
                {
                    // Each builder receives the previous builder's output, so order in the
                    // injected sequence decides which builder sees whose changes.
                    effectiveContext = await dynamicContextBuilder.EnrichContextAsync(agent, executionContext, profile, effectiveContext)
                        ?? effectiveContext;
                }
                catch (Exception ex)
                {
                    // The agent id in the message may be empty when the agent is null.
                    _traceLog.Warn<MessageBuilder>(
                        $"Dynamic context builder {dynamicContextBuilder.GetType().Name} failed for agent {agent?.Id}: {ex.Message}");
                }
            }

            return effectiveContext;
        }

        /// <summary>
        /// True only for a non-null profile whose EditorContextMode equals "none" in any letter
        /// case.
        /// </summary>
        private static bool ShouldOmitEditorUiContext(AgentProfile profile)
        {
            return profile != null && string.Equals(profile.EditorContextMode, "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a new context with all editor fields cleared; ChildAgents is shared with the
        /// source, and AdditionalData is copied into a new dictionary so later changes do not reach
        /// the source. Null input gives null.
        /// </summary>
        private static AgentContextData StripEditorUiContext(AgentContextData source)
        {
            if (source == null)
            {
                return null;
            }

            // HasPageLoaded is nulled as well, so the editor-state section cannot appear for a
            // stripped context.
            return new AgentContextData
            {
                SelectedText = null,
                Items = null,
                CurrentItemId = null,
                Components = null,
                Field = null,
                Comment = null,
                ActiveWorkspace = null,
                HasPageLoaded = null,
                ChildAgents = source.ChildAgents,
                AdditionalData = source.AdditionalData != null
                    ? new Dictionary<string, object>(source.AdditionalData)
                    : null
            };
        }

        /// <summary>
        /// Replaces the text content of tool replies with stored rich content when the repository
        /// has any for their tool_call_id. One repository call covers all ids; each message is
        /// updated in place, and a failure to deserialize one entry is logged without affecting the
        /// others.
        /// </summary>
        private async Task RehydrateRichToolContentAsync(Guid agentId, List<ChatMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            // Role matching here ignores case and ids are de-duplicated case-insensitively before
            // the single repository request.
            var toolCallIds = messages
                .Where(message => message != null && string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(message.tool_call_id))
                .Select(message => message.tool_call_id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!toolCallIds.Any())
            {
                return;
            }

            // A null or empty result means no tool reply has rich content and nothing changes.
            var richContentByToolCallId = await _agentRepository.GetToolCallRichContentAsync(agentId, toolCallIds);
            if (richContentByToolCallId == null || richContentByToolCallId.Count == 0)
            {
                return;
            }

            // Messages are matched against the returned dictionary using that dictionary's own key
            // comparison.
            foreach (var message in messages)
            {
                if (message == null
                    || !string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(message.tool_call_id)
                    || !richContentByToolCallId.TryGetValue(message.tool_call_id, out var serializedRichContent))
                {
                    continue;
                }

                // Content is replaced only when the deserialized value actually holds rich
                // content; otherwise the text form stays.
                try
                {
                    var richContent = ToolResultContentSerializer.Deserialize(serializedRichContent);
                    if (ToolResultContentSerializer.HasRichContent(richContent))
                    {
                        // Content changes from text to the deserialized object, so later code must
                        // not assume tool replies carry strings.
                        message.Content = richContent;
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>($"Failed to rehydrate rich tool content for {message.tool_call_id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Caps the chat messages sent to the AI at the most recent <paramref name="pairLimit"/> user/assistant pairs,
        /// pulling in any linked tool-call messages so assistant/tool-call pairings remain valid.
        /// Storage is not affected — this is a presentation-time filter only.
        /// </summary>
        private static List<AgentChatMessage> LimitConversationToRecentPairs(List<AgentChatMessage> history, int pairLimit)
        {
            // Null history yields an empty list; a non-positive limit returns the input list
            // unchanged and unsorted.
            if (history == null || history.Count == 0 || pairLimit <= 0)
            {
                return history ?? new List<AgentChatMessage>();
            }

            // Nulls are dropped and messages ordered by MessageIndex then CreatedDate; this sorted
            // copy is returned even when no trimming is needed.
            var orderedHistory = history
                .Where(m => m != null)
                .OrderBy(m => m.MessageIndex)
                .ThenBy(m => m.CreatedDate)
                .ToList();

            // Count user/assistant exchanges only (tool messages ride with their parent assistant turn)
            var pairedMessages = orderedHistory
                .Where(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The limit counts user and assistant messages, not strict exchanges. Example: limit 3
            // allows 6 such messages; two assistant messages in a row count as two.
            int maxMessages = pairLimit * 2;
            // At or under the cap, every message is kept, including system and tool messages.
            if (pairedMessages.Count <= maxMessages)
            {
                return orderedHistory;
            }

            // Keeps the last maxMessages user/assistant messages. Example: 10 such messages with a
            // cap of 6 skip the first 4.
            var trimmedPaired = pairedMessages
                .Skip(pairedMessages.Count - maxMessages)
                .ToList();

            // Retention is by message Id, so messages sharing an Id with a retained message are
            // also kept.
            var retainedMessageIds = trimmedPaired.Select(message => message.Id).ToHashSet();
            var retainedToolCallIds = trimmedPaired
                .Where(message => string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                               && message.ToolCalls != null)
                .SelectMany(message => message.ToolCalls)
                .Where(toolCall => toolCall != null && !string.IsNullOrWhiteSpace(toolCall.ToolCallId))
                .Select(toolCall => toolCall.ToolCallId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The result keeps retained user/assistant messages plus tool replies linked to a
            // retained assistant's tool calls; system messages and replies to dropped turns are
            // removed. Original order is preserved.
            return orderedHistory
                .Where(message =>
                    retainedMessageIds.Contains(message.Id)
                    || (string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(message.ToolCallId)
                        && retainedToolCallIds.Contains(message.ToolCallId)))
                .ToList();
        }

        /// <summary>
        /// Convenience overload for callers without user data; equivalent to passing null.
        /// </summary>
        public string BuildAgentContextMessage(AgentContextData contextData)
        {
            return BuildAgentContextMessage(contextData, null);
        }

        /// <summary>
        /// Renders the user section, then editor state, current item, selected text, focused field,
        /// comment, components, other items, child agents and additional data, ending with "=== END
        /// CONTEXT ===". Returns null when there is no context and no user data, or when the
        /// context has no content and no user data.
        /// </summary>
        public string BuildAgentContextMessage(AgentContextData contextData, UserContextData userData)
        {
            // Non-null BrowseHistory or Favorites count as user data even when empty, which then
            // yields only the "--- USER CONTEXT ---" header.
            bool hasUserData = !string.IsNullOrWhiteSpace(userData?.UserName) || userData?.BrowseHistory != null || userData?.Favorites != null;
            if (contextData == null && !hasUserData)
            {
                return null;
            }

            // Set to false below when the context carries nothing to show, so editor sections are
            // skipped while user data still renders.
            bool hasEditorData = contextData != null;

            // Also check if there's actual content to display
            if (hasEditorData &&
                string.IsNullOrWhiteSpace(contextData.SelectedText) &&
                (contextData.Items == null || !contextData.Items.Any()) &&
                (contextData.Components == null || !contextData.Components.Any()) &&
                contextData.Field == null &&
                contextData.Comment == null &&
                (contextData.AdditionalData == null || !contextData.AdditionalData.Any()) &&
                string.IsNullOrWhiteSpace(contextData.ActiveWorkspace) &&
                contextData.HasPageLoaded == null)
            {
                // ChildAgents and CurrentItemId are not part of this emptiness check, so a context
                // holding only child agents returns null when there is no user data.
                if (!hasUserData)
                {
                    return null;
                }

                // From here on only the user section and the end marker can be produced.
                hasEditorData = false;
            }

            var sb = new StringBuilder();

            // Find current item
            AgentItemDescriptor currentItem = contextData?.Items?.FirstOrDefault(i => i.Id == contextData.CurrentItemId);

            // User data from browse history, favorites, and username
            if (hasUserData)
            {
                // The lists are read through "as" casts; a value of any other type becomes null
                // and its section is skipped.
                var browseHistoryList = userData.BrowseHistory as IEnumerable<BrowseHistoryItem>;
                var browseHistory = browseHistoryList?.ToList();
                var favoritesList = userData.Favorites as IEnumerable<FavoriteItem>;
                var favorites = favoritesList?.ToList();

                sb.AppendLine("--- USER CONTEXT ---");

                // Username (for @mentions and personalization)
                if (!string.IsNullOrWhiteSpace(userData.UserName))
                {
                    sb.AppendLine($"  User Name: {userData.UserName}");
                }

                // Browse History
                if (browseHistory?.Any() == true)
                {
                    // Entries are numbered from 1 in the order supplied, each with name, path and
                    // language, using fallbacks for missing values.
                    sb.AppendLine($"  Recent Browse History:");
                    for (int i = 0; i < browseHistory.Count; i++)
                    {
                        var h = browseHistory[i];
                        sb.AppendLine($"    {i + 1}. {h.ItemName ?? "(unnamed)"}");
                        sb.AppendLine($"       Path: {h.Path ?? "N/A"}");
                        sb.AppendLine($"       Language: {h.Language ?? "N/A"}");
                        // VisitedAt uses the round-trip "O" format, an ISO 8601 timestamp.
                        sb.AppendLine($"       Visited At: {h.VisitedAt:O}");
                    }
                }

                // Favorites
                if (favorites?.Any() == true)
                {
                    // Favorites use the same numbered layout as browse history, with Priority in
                    // place of the visit time.
                    sb.AppendLine($"  Favorite Items:");
                    for (int i = 0; i < favorites.Count; i++)
                    {
                        var f = favorites[i];
                        sb.AppendLine($"    {i + 1}. {f.ItemName ?? "(unnamed)"}");
                        sb.AppendLine($"       Path: {f.Path ?? "N/A"}");
                        sb.AppendLine($"       Language: {f.Language ?? "N/A"}");
                        sb.AppendLine($"       Priority: {f.Priority}");
                    }
                }

                // The blank line separates the user section from whatever editor section follows.
                sb.AppendLine();
            }

            if (hasEditorData)
            {
                // Workspace / shell state (from editor context)
                if (!string.IsNullOrWhiteSpace(contextData.ActiveWorkspace) || contextData.HasPageLoaded.HasValue)
                {
                    // Shown only when a workspace name is present or the page-loaded flag has a
                    // value; false prints "No".
                    sb.AppendLine(">>> EDITOR STATE <<<");
                    if (!string.IsNullOrWhiteSpace(contextData.ActiveWorkspace))
                        sb.AppendLine($"  Active Workspace: {contextData.ActiveWorkspace}");
                    if (contextData.HasPageLoaded.HasValue)
                        sb.AppendLine($"  Page Loaded: {(contextData.HasPageLoaded.Value ? "Yes" : "No")}");
                    sb.AppendLine();
                }

                // Current item prominently featured
                if (currentItem != null)
                {
                    // Each rendering of the current item costs one master database read to fetch
                    // its template.
                    var (templateId, templateName) = GetTemplateInfo(currentItem.Id);
                    sb.AppendLine(">>> CURRENTLY LOADED ITEM (Primary focus) <<<");
                    sb.AppendLine($"  Name: {currentItem.Name ?? "(unnamed)"}");
                    // The triple braces emit literal braces around the id, so "abc" prints as
                    // "{abc}".
                    sb.AppendLine($"  ID: {{{currentItem.Id}}}");
                    sb.AppendLine($"  Path: {currentItem.Path ?? "N/A"}");
                    if (!string.IsNullOrWhiteSpace(templateName))
                        sb.AppendLine($"  Template: {templateName} (ID: {{{templateId}}})");
                    sb.AppendLine($"  Language: {currentItem.Language ?? "N/A"}, Version: {currentItem.Version}");
                    if (currentItem.CreatedByAgent)
                        sb.AppendLine($"  Note: This item was created by the AI agent");
                    sb.AppendLine();
                }

                // Context Section 1: Selected Text
                if (!string.IsNullOrWhiteSpace(contextData.SelectedText))
                {
                    sb.AppendLine($"--- SELECTED TEXT ---");
                    sb.AppendLine($"\"{contextData.SelectedText}\"");
                    sb.AppendLine();
                }

                // Context Section 2: Field (when focused)
                if (contextData.Field != null)
                {
                    var fieldName = contextData.Field.FieldName;
                    var fieldType = contextData.Field.FieldType;

                    // When the field's name or type is missing and its FieldId parses as an id,
                    // the field definition item is read from master to fill the gaps. Values
                    // already supplied are never overwritten.
                    if ((string.IsNullOrWhiteSpace(fieldName) || string.IsNullOrWhiteSpace(fieldType)) &&
                        !string.IsNullOrWhiteSpace(contextData.Field.FieldId) &&
                        Sitecore.Data.ID.TryParse(contextData.Field.FieldId, out var fieldTemplateId))
                    {
                        var db = Sitecore.Configuration.Factory.GetDatabase("master");
                        var fieldTemplateItem = db?.GetItem(fieldTemplateId);
                        if (fieldTemplateItem != null)
                        {
                            if (string.IsNullOrWhiteSpace(fieldName)) fieldName = fieldTemplateItem.Name;
                            // The type is read from the definition item's "Type" field; if that is
                            // blank too, "(unknown)" is printed.
                            if (string.IsNullOrWhiteSpace(fieldType)) fieldType = fieldTemplateItem["Type"];
                        }
                    }

                    sb.AppendLine($"--- FOCUSED FIELD ---");
                    sb.AppendLine($"  Field Name: {fieldName ?? "(unknown)"}");
                    // The field id is printed in braces even when blank, producing "{}".
                    sb.AppendLine($"  Field ID: {{{contextData.Field.FieldId}}}");
                    sb.AppendLine($"  Field Type: {fieldType ?? "(unknown)"}");
                    if (contextData.Field.Item != null)
                    {
                        sb.AppendLine($"  On Item: {contextData.Field.Item.Name ?? "(unnamed)"} (ID: {{{contextData.Field.Item.Id}}})");
                        if (!string.IsNullOrWhiteSpace(contextData.Field.Item.Path))
                            sb.AppendLine($"  Item Path: {contextData.Field.Item.Path}");
                    }
                    sb.AppendLine();
                }

                // Context Section 2.5: Comment (when focused)
                if (contextData.Comment != null)
                {
                    sb.AppendLine($"--- COMMENT CONTEXT ---");
                    sb.AppendLine($"  Comment ID: {contextData.Comment.Id}");
                    // Comment text is quoted without escaping, so quotes inside the text appear
                    // as-is.
                    sb.AppendLine($"  Comment Text: \"{contextData.Comment.Text}\"");
                    if (!string.IsNullOrWhiteSpace(contextData.Comment.Author))
                        sb.AppendLine($"  Author: {contextData.Comment.Author}");
                    if (!string.IsNullOrWhiteSpace(contextData.Comment.FieldName))
                        sb.AppendLine($"  On Field: {contextData.Comment.FieldName}");
                    if (!string.IsNullOrWhiteSpace(contextData.Comment.ItemName))
                        sb.AppendLine($"  On Item: {contextData.Comment.ItemName}");
                    if (!string.IsNullOrWhiteSpace(contextData.Comment.SelectedText))
                        sb.AppendLine($"  Selected Text: \"{contextData.Comment.SelectedText}\"");
                    sb.AppendLine();
                }

                // Context Section 3: Components
                if (contextData.Components != null && contextData.Components.Any())
                {
                    // Components are numbered from 1 in list order; rendering item id and page
                    // details appear only when present.
                    sb.AppendLine($"--- COMPONENTS IN CONTEXT ---");
                    for (int i = 0; i < contextData.Components.Count; i++)
                    {
                        var c = contextData.Components[i];
                        sb.AppendLine($"  Component #{i + 1}:");
                        sb.AppendLine($"    Name: {c.ComponentName ?? "(unnamed)"}");
                        sb.AppendLine($"    Type: {c.ComponentType ?? "(unknown)"}");
                        sb.AppendLine($"    Component ID: {{{c.ComponentId}}}");
                        if (!string.IsNullOrWhiteSpace(c.RenderingItemId))
                            sb.AppendLine($"    Rendering Item ID: {{{c.RenderingItemId}}}");
                        if (c.PageItem != null)
                        {
                            sb.AppendLine($"    On Page: {c.PageItem.Name ?? "(unnamed)"} (ID: {{{c.PageItem.Id}}})");
                            if (!string.IsNullOrWhiteSpace(c.PageItem.Path))
                                sb.AppendLine($"    Page Path: {c.PageItem.Path}");
                        }
                        if (c.CreatedByAgent)
                            sb.AppendLine($"    Note: This component was created by the AI agent");
                    }
                    sb.AppendLine();
                }

                // Context Section 4: Current Loaded Items (other than current)
                if (contextData.Items != null && contextData.Items.Any())
                {
                    // Items whose id equals CurrentItemId are excluded because the current item
                    // was already shown in its own section.
                    var otherItems = contextData.Items.Where(i => i.Id != contextData.CurrentItemId).ToList();
                    if (otherItems.Any())
                    {
                        sb.AppendLine($"--- OTHER ITEMS IN CONTEXT ---");
                        for (int i = 0; i < otherItems.Count; i++)
                        {
                            var item = otherItems[i];
                            // Each other item costs one master database read for its template.
                            var (otherTemplateId, otherTemplateName) = GetTemplateInfo(item.Id);

                            sb.AppendLine($"  Item #{i + 1}:");
                            sb.AppendLine($"    Name: {item.Name ?? "(unnamed)"}");
                            sb.AppendLine($"    ID: {{{item.Id}}}");
                            sb.AppendLine($"    Path: {item.Path ?? "N/A"}");
                            if (!string.IsNullOrWhiteSpace(otherTemplateName))
                                sb.AppendLine($"    Template: {otherTemplateName} (ID: {{{otherTemplateId}}})");
                            sb.AppendLine($"    Language: {item.Language ?? "N/A"}, Version: {item.Version}");
                            if (item.CreatedByAgent)
                                sb.AppendLine($"    Note: This item was created by the AI agent");
                        }
                        sb.AppendLine();
                    }
                }

                // Context Section 5: Child Agents
                if (contextData.ChildAgents != null && contextData.ChildAgents.Any())
                {
                    sb.AppendLine($"--- CHILD AGENTS ---");
                    foreach (var child in contextData.ChildAgents)
                    {
                        // Child agents are listed without numbering, with "N/A" for missing
                        // profile, status or task.
                        sb.AppendLine($"  Agent: {child.Name ?? "(unnamed)"} (ID: {child.AgentId})");
                        sb.AppendLine($"    Profile: {child.ProfileName ?? "N/A"}");
                        sb.AppendLine($"    Status: {child.Status ?? "N/A"}");
                        sb.AppendLine($"    Task: {child.Task ?? "N/A"}");
                    }
                    sb.AppendLine();
                }

                // Context Section 6: Additional Data
                if (contextData.AdditionalData != null && contextData.AdditionalData.Any())
                {
                    // Nested "additionalData" entries are flattened and keys that only repeat the
                    // current item's name or id are removed before printing.
                    var normalizedAdditionalData = NormalizeAdditionalData(
                        contextData.AdditionalData,
                        currentItem?.Id,
                        currentItem?.Name);

                    if (normalizedAdditionalData.Any())
                    {
                        sb.AppendLine($"--- ADDITIONAL DATA ---");
                        foreach (var kvp in normalizedAdditionalData)
                        {
                            var value = kvp.Value?.ToString() ?? "(null)";
                            // Non-string reference values are written as compact JSON, falling
                            // back to ToString if serialization throws; strings and value types
                            // use ToString. Example: a dictionary {"a":1} prints as {"a":1}, the
                            // number 5 as 5, null as (null).
                            if (kvp.Value != null && !(kvp.Value is string) && !kvp.Value.GetType().IsValueType)
                            {
                                try { value = JsonConvert.SerializeObject(kvp.Value, Formatting.None); }
                                catch { value = kvp.Value.ToString(); }
                            }
                            sb.AppendLine($"  {kvp.Key}: {value}");
                        }
                        sb.AppendLine();
                    }
                }
            }

            // Every non-null result ends with this marker.
            sb.AppendLine("=== END CONTEXT ===");
            return sb.ToString();
        }

        /// <summary>
        /// Adds the agent's ProjectId and TaskId to AdditionalData under "projectId" and "taskId"
        /// when the agent has them and the context lacks a usable value. The input is returned
        /// unchanged when nothing needs adding; otherwise a copy is made so the caller's context
        /// and dictionary are not modified.
        /// </summary>
        private static AgentContextData EnrichContextWithAgentLinkage(Models.Agent agent, AgentContextData contextData)
        {
            if (agent == null || (!agent.ProjectId.HasValue && !agent.TaskId.HasValue))
            {
                return contextData;
            }

            // Existing values win: a key present with a non-blank value is kept even if it differs
            // from the agent's id.
            var hasProjectId = HasAdditionalDataValue(contextData?.AdditionalData, "projectId");
            var hasTaskId = HasAdditionalDataValue(contextData?.AdditionalData, "taskId");
            // Example: agent with only ProjectId and context already holding projectId returns the
            // same instance.
            if ((!agent.ProjectId.HasValue || hasProjectId) && (!agent.TaskId.HasValue || hasTaskId))
            {
                return contextData;
            }

            // A null context becomes a fresh context holding only the linkage values.
            var effectiveContext = contextData != null
                ? new AgentContextData
                {
                    SelectedText = contextData.SelectedText,
                    Items = contextData.Items,
                    CurrentItemId = contextData.CurrentItemId,
                    Components = contextData.Components,
                    Field = contextData.Field,
                    Comment = contextData.Comment,
                    ActiveWorkspace = contextData.ActiveWorkspace,
                    HasPageLoaded = contextData.HasPageLoaded,
                    ChildAgents = contextData.ChildAgents,
                    AdditionalData = contextData.AdditionalData != null
                        ? new Dictionary<string, object>(contextData.AdditionalData)
                        : null
                }
                : new AgentContextData();

            // Ensures there is a dictionary to write into when the copied context had none.
            effectiveContext.AdditionalData ??= new Dictionary<string, object>();

            if (agent.ProjectId.HasValue && !hasProjectId)
            {
                // Ids are stored as strings, so consumers see the same type a client would send.
                effectiveContext.AdditionalData["projectId"] = agent.ProjectId.Value.ToString();
            }

            if (agent.TaskId.HasValue && !hasTaskId)
            {
                effectiveContext.AdditionalData["taskId"] = agent.TaskId.Value.ToString();
            }

            return effectiveContext;
        }

        /// <summary>
        /// Finds a key case-insensitively; the first matching entry decides: a null value or blank
        /// string counts as missing, anything else as present. Null dictionary or blank key gives
        /// false.
        /// </summary>
        private static bool HasAdditionalDataValue(IDictionary<string, object> additionalData, string key)
        {
            if (additionalData == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // A dictionary may hold "projectId" and "ProjectId" as separate keys, and whichever
            // enumerates first decides the answer.
            foreach (var entry in additionalData)
            {
                if (!string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (entry.Value == null)
                {
                    return false;
                }

                if (entry.Value is string text)
                {
                    return !string.IsNullOrWhiteSpace(text);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a case-insensitive set of tool names for this run: the profile's tools for the
        /// current mode, tools added by selected skills, and document or attachment tools when the
        /// data exists. A null profile yields an empty set.
        /// </summary>
        private async Task<ISet<string>> GetAvailableToolNamesAsync(Models.Agent agent, AgentExecutionContext context, AgentProfile profile)
        {
            var toolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            if (profile == null)
            {
                return toolNames;
            }

            // A null context passes a null mode to the profile lookup.
            var tools = profile.GetToolsByName(context?.Mode);
            foreach (var toolName in tools.Keys)
            {
                if (!string.IsNullOrWhiteSpace(toolName))
                {
                    toolNames.Add(toolName);
                }
            }

            // Same skill selection as in the skills message, so tool additions follow exactly the
            // skills the agent selected.
            var selectedSkillIds = AgentSkillHelper.GetEffectiveSkillIds(agent);
            if (selectedSkillIds.Any())
            {
                // ToDictionary throws ArgumentException if the profile returns two skills with the
                // same Id.
                var skillsById = AgentSkillHelper.GetSkillsByIds(profile, selectedSkillIds)
                    .ToDictionary(x => x.Id, x => x);
                var additionalToolNames = selectedSkillIds
                    .Where(id => skillsById.ContainsKey(id))
                    .SelectMany(id => skillsById[id].AdditionalAllowedTools ?? new List<string>())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.InvariantCultureIgnoreCase)
                    .ToList();

                if (additionalToolNames.Any())
                {
                    // Only names that the helper resolves to tools are added, so a skill listing
                    // an unknown tool name adds nothing.
                    foreach (var toolName in AgentSkillHelper.GetToolsByName(profile.Database, profile.Language, additionalToolNames).Keys)
                    {
                        toolNames.Add(toolName);
                    }
                }
            }

            // A null agent skips the attachment check and counts as having no attachments.
            var hasTaskAttachments = agent != null
                && await TaskFunctionUserContextHelper.HasAccessibleTaskAttachmentsAsync(agent, _taskService, _traceLog);
            var shouldExposeGrepTool = hasTaskAttachments;

            if (profile.EnableDocumentUpload)
            {
                // Starts as true so a failing existence check leaves the document tools offered.
                var hasDocuments = true;
                if (_documentRepository != null && agent != null)
                {
                    try
                    {
                        hasDocuments = await _documentRepository.HasDocumentsForAgentAsync(agent.Id);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Warn<MessageBuilder>($"Failed to check uploaded documents for agent {agent.Id}; leaving document tools enabled. {ex.Message}");
                    }
                }

                if (hasDocuments)
                {
                    toolNames.Add("read-agent-document");
                }

                // Grep is offered when there are task attachments or uploaded documents. Example:
                // attachments only gives grep and read-task-attachment; documents only gives
                // read-agent-document and grep.
                shouldExposeGrepTool |= hasDocuments;
            }

            if (shouldExposeGrepTool)
            {
                toolNames.Add("grep-agent-document");
            }

            // read-task-attachment depends only on attachments, not on the document-upload
            // setting.
            if (hasTaskAttachments)
            {
                toolNames.Add("read-task-attachment");
            }

            return toolNames;
        }

        /// <summary>
        /// Returns the built-in guidance messages: two fixed messages about the CMS and tool use,
        /// optional quick-action guidance, the media-item guidance, and optional pruning guidance,
        /// so three to five messages in that order.
        /// </summary>
        public IEnumerable<ChatMessage> BuildAgentSystemInstructionMessages(Sitecore.Data.Items.Item pageItem, ISet<string> availableToolNames = null, bool skipTodoInstructions = false, bool skipQuickActionInstructions = false, bool disableToolCallPruning = false)
        {
            // Contains uses the set's own comparer; the set built by GetAvailableToolNamesAsync
            // ignores case. A null set selects the wording without the schema tool.
            bool hasGetComponentSchemaFunction = availableToolNames?.Contains("get-component-schema-with-placeholders") ?? false;
            var systemMessages = new List<ChatMessage>
            {
                new() {
                    Role = "system",
                    Content = hasGetComponentSchemaFunction
                        ? "The CMS is Sitecore. When you want to edit a field and you are not sure about the field name, use the get-component-schema-with-placeholders function first. Always write GUIDs with curly braces into item field values."
                        : "The CMS is Sitecore. Always write GUIDs with curly braces into item field values. If you need tool help for field names, only use a tool that is explicitly available in this run.",
                    Name = "System"
                },
                new() {
                    Role = "system",
                    Content = "Tool Usage: Only call tools that are explicitly available in the current run. Never invent or guess tool names. If a needed tool is unavailable, say so and choose the best available alternative.",
                    Name = "System"
                }
            };

            // Quick-action guidance defines the quick_action_buttons fenced block format, compose
            // behavior and typed placeholders that clients parse from assistant replies.
            if (!skipQuickActionInstructions)
            {
                systemMessages.Add(new()
                {
                    Role = "system",
                    Content = @"Quick Action Buttons: When helpful, add a fenced code block at the end of your message using the language tag quick_action_buttons with valid JSON.

```quick_action_buttons
{ ""actions"": [
  { ""label"": ""Yes"", ""prompt"": ""yes"" },
  { ""label"": ""No"", ""prompt"": ""no"", ""style"": ""secondary"" }
] }
```

Use buttons for choices, confirmations, and always for yes / no questions.

If the user should edit text before sending, use behavior: ""compose"" and optionally placeholder:

```quick_action_buttons
{ ""actions"": [
  { ""label"": ""Review email draft..."", ""prompt"": ""Write an email to <<recipient>> about <<topic>>. Keep it under 120 words."", ""behavior"": ""compose"", ""placeholder"": ""Customize the draft, then press Enter to send"" }
] }
```

Typed placeholders in prompt:
- Syntax: {{label|type|params}}
- text (default): {{name}} or {{name|text}}
- item: {{page|item|root=GUID}} opens an item picker and returns item name + ID
- Common root values:
  - Templates: {3C1715FE-6A13-4FCF-845F-DE308BA9741D}
  - Content: {0DE95AE4-41AB-4D01-9EB0-67441B7C2450}
  - Media: {3D6658D8-A0BF-4E75-B3E2-D050FABCF4E1}

Example with typed placeholders:
```quick_action_buttons
{ ""actions"": [
  { ""label"": ""Create Page"", ""prompt"": ""Create a page named {{page name}} under {{parent|item|root=0DE95AE4-41AB-4D01-9EB0-67441B7C2450}}"", ""behavior"": ""compose"" }
] }
```

Rules:
- Use the language tag quick_action_buttons exactly.
- JSON root must be { ""actions"": [...] }.
- Each action requires label and either prompt or value.
- Optional fields: style (primary | secondary | outline | destructive), behavior (submit | compose, default submit), placeholder.
- Keep the code block valid JSON with no other text inside it.
- Only include buttons when they help the user move forward.",
                    Name = "System"
                });
            }

            // Media-item guidance is always included, regardless of flags.
            systemMessages.Add(new()
            {
                Role = "system",
                Content = @"Media Item Display: When you want to display images, use a fenced code block with the media_item language tag.

Single image:
```media_item
{GUID}
```

With label:
```media_item
{GUID}|Product Image
```

Multiple images:
```media_item
{GUID1}|First Image
{GUID2}|Second Image
{GUID3}
```

Rules:
- Each line: {GUID} or {GUID}|Label
- GUID must include braces
- Label is optional text after pipe
- System resolves URLs automatically
- Only use media_item for real Sitecore media item GUIDs
- Do not use media_item for screenshots returned inline by screenshot tools; analyze those screenshots directly in normal text",
                Name = "System"
            });

            // Pruning guidance explains the "prune" command; calls marked pruned are what
            // IsToolCallPruned detects when history is rebuilt.
            if (!disableToolCallPruning)
            {
                systemMessages.Add(new()
                {
                    Role = "system",
                    Content = "Pruning Guidance: When a tool call produces a result that you no longer need for future reasoning or actions, free context by emitting a single line command: prune [reference]. A prune target is exactly one prior tool invocation, never an item, row, child, field, or other entry inside a tool result. The reference can be the tool_call_id or a 1-based index into the chronological list of completed tool calls in this conversation (for example, 'prune 1' means the first tool call, 'prune 2' means the second). Do not emit one prune command per returned result item. Example: if a single get-children call returns 842 children, that is still only one prunable tool call, not 842. Before emitting prune commands, count the actual tool calls you made, never emit more prune commands than that, and never prune the same tool call twice. Prefer pruning by tool_call_id when available. If you are unsure which reference is correct, do not guess and do not emit a prune command. If a tool returns a large dataset, first summarize and explicitly repeat the small set of details you will need later (for example IDs, counts, selected fields) in your assistant message, then prune only the specific tool calls whose full results you no longer need.",
                    Name = "System"
                });
            }

            return systemMessages;
        }

        /// <summary>
        /// Gathers the user's display name, browse history and favorites as enabled by the profile.
        /// Returns null when the profile or agent is null, when nothing is enabled, or when every
        /// enabled source produced nothing.
        /// </summary>
        private async Task<UserContextData> BuildUserDataContextAsync(Models.Agent agent, AgentProfile profile, AgentContextData currentContext = null)
        {
            if (profile == null || agent == null)
                return null;

            // IncludeUserBrowseHistory acts both as the on switch (above zero) and as the value
            // passed through to the store.
            bool includeHistory = profile.IncludeUserBrowseHistory > 0;
            bool includeFavorites = profile.IncludeUserFavorites;
            bool includeUserName = profile.IncludeUserName;
            bool hasUserName = includeUserName && !string.IsNullOrWhiteSpace(agent.UserDisplayName);

            if (!includeHistory && !includeFavorites && !hasUserName)
                return null;

            // Each successful fetch creates a new UserContextData carrying the earlier values
            // forward rather than changing this instance.
            var userData = new UserContextData { UserName = hasUserName ? agent.UserDisplayName : null, BrowseHistory = null, Favorites = null };

            if (includeHistory && !string.IsNullOrWhiteSpace(agent.UserId))
            {
                try
                {
                    // History is fetched only when the agent has a user id; this call is
                    // synchronous.
                    var historyItems = _userBrowseHistoryStore.GetUserBrowseHistory(agent.UserId, profile.IncludeUserBrowseHistory);
                    if (historyItems != null && historyItems.Any())
                    {
                        // Entries for the item currently shown in the editor are removed so it is
                        // not listed twice.
                        var browseHistoryList = historyItems.Select(h => new BrowseHistoryItem
                        {
                            ItemId = h.ItemId.ToString(),
                            Language = h.ItemLanguage,
                            Path = h.ItemPath,
                            ItemName = h.ItemName,
                            VisitedAt = h.VisitedAt
                        })
                        .Where(h => !IsCurrentContextHistoryItem(h, currentContext))
                        .ToList();

                        // If filtering removes every entry, BrowseHistory stays null instead of
                        // becoming an empty list.
                        if (browseHistoryList.Any())
                            userData = new UserContextData { UserName = userData.UserName, BrowseHistory = browseHistoryList, Favorites = userData.Favorites };
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>($"Failed to fetch user browse history: {ex.Message}");
                }
            }

            if (includeFavorites && !string.IsNullOrWhiteSpace(agent.UserId))
            {
                try
                {
                    // Favorites are not filtered against the current item, unlike browse history.
                    var favoriteItems = await _userFavoritesService.GetUserFavoritesAsync(agent.UserId);
                    if (favoriteItems != null && favoriteItems.Any())
                    {
                        var favoritesList = favoriteItems.Select(f => new FavoriteItem
                        {
                            ItemId = f.ItemId.ToString(),
                            Language = f.Language,
                            Path = f.ItemPath,
                            ItemName = f.ItemName,
                            Priority = f.Priority,
                            CreatedDate = f.CreatedDate
                        }).ToList();

                        // An empty favorites result leaves Favorites null, matching the
                        // browse-history handling.
                        userData = new UserContextData { UserName = userData.UserName, BrowseHistory = userData.BrowseHistory, Favorites = favoritesList };
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>($"Failed to fetch user favorites: {ex.Message}");
                }
            }

            // Example: name disabled, history empty after filtering and favorites failing to load
            // all lead to null here.
            if (userData.UserName == null && userData.BrowseHistory == null && userData.Favorites == null)
                return null;

            return userData;
        }

        /// <summary>
        /// A history entry matches the current item when their ids are equal after trimming
        /// whitespace and braces, ignoring case, or when its path equals the current item's path
        /// ignoring case. Example: "{ABC}" and "abc" match.
        /// </summary>
        private static bool IsCurrentContextHistoryItem(BrowseHistoryItem historyItem, AgentContextData currentContext)
        {
            if (historyItem == null || currentContext == null)
                return false;

            if (!string.IsNullOrWhiteSpace(currentContext.CurrentItemId) &&
                string.Equals(
                    NormalizeGuidLikeString(historyItem.ItemId),
                    NormalizeGuidLikeString(currentContext.CurrentItemId),
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The path comes from the context item whose id equals CurrentItemId; without such an
            // item only the id test applies.
            var currentItemPath = currentContext.Items
                ?.FirstOrDefault(i => i.Id == currentContext.CurrentItemId)
                ?.Path;

            return !string.IsNullOrWhiteSpace(currentItemPath) &&
                   string.Equals(historyItem.Path, currentItemPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether an additional-data entry only repeats the current item: "profile" and
        /// "profileName" are compared with the item name, "profileId" with the item id. Other keys
        /// and blank keys are never redundant.
        /// </summary>
        private static bool IsRedundantAdditionalData(KeyValuePair<string, object> kvp, string currentItemId, string currentItemName)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
                return false;

            // Names are compared after trimming, ignoring case; with no current item name nothing
            // is considered redundant.
            if (string.Equals(kvp.Key, "profile", StringComparison.OrdinalIgnoreCase))
            {
                var value = kvp.Value?.ToString() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(currentItemName) &&
                       string.Equals(value.Trim(), currentItemName.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            // Ids are compared after removing whitespace and braces, ignoring case.
            if (string.Equals(kvp.Key, "profileId", StringComparison.OrdinalIgnoreCase))
            {
                var value = kvp.Value?.ToString() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(currentItemId) &&
                       string.Equals(NormalizeGuidLikeString(value), NormalizeGuidLikeString(currentItemId), StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(kvp.Key, "profileName", StringComparison.OrdinalIgnoreCase))
            {
                var value = kvp.Value?.ToString() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(currentItemName) &&
                       string.Equals(value.Trim(), currentItemName.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Produces the printable additional-data entries in original order: blank keys are
        /// dropped, an "additionalData" entry whose value reads as a dictionary is replaced by its
        /// own entries, and redundant entries are removed. Result is a list, so the same key can
        /// appear from both levels.
        /// </summary>
        private static List<KeyValuePair<string, object>> NormalizeAdditionalData(
            IDictionary<string, object> additionalData,
            string currentItemId,
            string currentItemName)
        {
            var normalized = new List<KeyValuePair<string, object>>();

            if (additionalData == null)
            {
                return normalized;
            }

            // Only one level is flattened; a nested "additionalData" inside the nested entries is
            // printed as a normal value.
            foreach (var kvp in additionalData.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key)))
            {
                // If the nested value cannot be read as a dictionary, the entry falls through and
                // is printed like any other key.
                if (string.Equals(kvp.Key, "additionalData", StringComparison.OrdinalIgnoreCase))
                {
                    var nestedAdditionalData = TryGetNestedAdditionalData(kvp.Value);
                    if (nestedAdditionalData != null)
                    {
                        normalized.AddRange(nestedAdditionalData.Where(nested =>
                            !IsRedundantAdditionalData(nested, currentItemId, currentItemName)));
                        continue;
                    }
                }

                if (IsRedundantAdditionalData(kvp, currentItemId, currentItemName))
                {
                    continue;
                }

                normalized.Add(kvp);
            }

            return normalized;
        }

        /// <summary>
        /// Reads a value as key/value pairs: a dictionary is used directly, a string is parsed as
        /// JSON, and any other object is serialized and parsed back. Null, blank JSON, or JSON that
        /// is not an object gives null. Example: the string "hello" fails to parse and gives null.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> TryGetNestedAdditionalData(object value)
        {
            if (value == null)
            {
                return null;
            }

            // Only IDictionary<string, object> matches here; other dictionary types take the JSON
            // route.
            if (value is IDictionary<string, object> dictionary)
            {
                return dictionary.ToList();
            }

            try
            {
                // Any exception in serialization or parsing is swallowed and reported as null.
                var json = value as string ?? JsonConvert.SerializeObject(value, Formatting.None);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                var deserialized = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                return deserialized?.ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims whitespace, then all leading and trailing braces, without changing case. Example:
        /// " {AbC} " becomes "AbC"; null becomes an empty string.
        /// </summary>
        private static string NormalizeGuidLikeString(string value)
        {
            return (value ?? string.Empty).Trim().Trim('{', '}');
        }

        /// <summary>
        /// Build a documents message from the agent's uploaded documents.
        /// </summary>
        private async Task<string> BuildDocumentsMessageAsync(Guid agentId, bool documentToolsEnabled)
        {
            // Lists each uploaded document's name, id, content type, size and kind; contents are
            // not included. Returns null when there are no documents or the fetch throws.
            try
            {
                var documents = await _documentRepository.GetDocumentsForAgentAsync(agentId);
                if (documents == null || !documents.Any())
                    return null;

                var documentTexts = new StringBuilder();
                documentTexts.AppendLine("Documents (uploaded files):");
                documentTexts.AppendLine("Note: Document contents are not automatically included to avoid context bloat.");
                // Tool hints are written only when document tools are enabled for the profile.
                if (documentToolsEnabled)
                {
                    documentTexts.AppendLine("Use 'read-agent-document' (documentId + offset/limit) to read specific sections.");
                    documentTexts.AppendLine("Use 'grep-agent-document' to search within uploaded document text and, for task agents, task attachment text.");
                }
                documentTexts.AppendLine();

                foreach (var doc in documents)
                {
                    var isImage = IsImageFile(doc.ContentType, doc.FileName);
                    // Images never count as text even if extracted text exists, so they show Kind
                    // "image" and no character count.
                    var hasText = !string.IsNullOrWhiteSpace(doc.ExtractedText) && !isImage;
                    var extractedChars = hasText ? doc.ExtractedText.Length : 0;

                    documentTexts.AppendLine($"[{doc.FileName}] (ID: {doc.Id})");
                    documentTexts.AppendLine($"- ContentType: {(string.IsNullOrWhiteSpace(doc.ContentType) ? "(unknown)" : doc.ContentType)}");
                    documentTexts.AppendLine($"- FileSize: {doc.FileSize} bytes");
                    // Kind is image, text when extracted text exists, otherwise binary.
                    documentTexts.AppendLine($"- Kind: {(isImage ? "image" : (hasText ? "text" : "binary"))}");
                    if (hasText)
                        documentTexts.AppendLine($"- ExtractedTextCharacters: {extractedChars}");

                    documentTexts.AppendLine();
                }

                // Trimming removes the final blank line after the last document.
                return documentTexts.ToString().Trim();
            }
            catch (Exception ex)
            {
                // A failure here drops only the listing; the image message is fetched separately
                // and can still succeed.
                _traceLog.Warn<MessageBuilder>($"Failed to fetch documents: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Build a message with image documents as image URLs.
        /// Images are processed with ImageSerializer and converted to base64 image URLs.
        /// </summary>
        private async Task<ChatMessage> BuildImageDocumentsMessageAsync(Guid agentId)
        {
            // Sends uploaded images inline as base64 data URLs in a single user message, each
            // preceded by a text line with its name and id. Documents are fetched again here
            // rather than shared with the listing.
            try
            {
                var documents = await _documentRepository.GetDocumentsForAgentAsync(agentId);
                if (documents == null || !documents.Any())
                    return null;

                // Only images with non-empty stored bytes are sent; images without bytes still
                // appear in the text listing.
                var imageDocs = documents.Where(d => IsImageFile(d.ContentType, d.FileName) && d.FileContent != null && d.FileContent.Length > 0).ToList();
                if (imageDocs == null || imageDocs.Count == 0)
                    return null;

                var contentItems = new List<object>
                {
                    new TextChatContent
                    {
                        Type = "text",
                        Text = "Uploaded images (agent documents):"
                    }
                };

                foreach (var doc in imageDocs)
                {
                    try
                    {
                        // Use ImageSerializer to get scaled base64 image
                        var base64 = ImageSerializer.GetScaledBase64ImageFromBytes(doc.FileContent, doc.ContentType, doc.FileName);
                        // An empty encoding skips the image with a warning; its name line is not
                        // added either.
                        if (string.IsNullOrWhiteSpace(base64))
                        {
                            _traceLog.Warn<MessageBuilder>($"Failed to process image document {doc.FileName}");
                            continue;
                        }

                        // The MIME type is resolved from content type and file name, and forms the
                        // data URL prefix.
                        var mimeType = ImageSerializer.GetImageMimeType(doc.ContentType, doc.FileName);
                        
                        // Add document metadata as text
                        contentItems.Add(new TextChatContent
                        {
                            Type = "text",
                            Text = $"\n[{doc.FileName}] (ID: {doc.Id}):"
                        });

                        // Add image with URL
                        contentItems.Add(new ImageChatContent
                        {
                            Type = "image_url",
                            ImageUrl = new ChatUrl
                            {
                                Url = $"data:{mimeType};base64,{base64}"
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Warn<MessageBuilder>($"Error processing image document {doc.FileName}: {ex.Message}");
                        continue;
                    }
                }

                // Only return a message if we have at least one image
                if (contentItems.Count <= 1)
                    return null;

                // Reached only when at least one image was added, since the list starts with one
                // header item and each image adds two.
                return new ChatMessage
                {
                    Role = "user",
                    Content = contentItems,
                    Name = "ImageDocuments"
                };
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>($"Failed to fetch image documents: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Check if a tool call has been pruned (replaced with error message).
        /// </summary>
        private static bool IsToolCallPruned(AgentToolCall toolCall)
        {
            // A null tool call is treated as not pruned.
            if (toolCall == null)
                return false;

            // A call is pruned when IsPruned is true or its error text equals "PRUNED" in any
            // letter case.
            return toolCall.IsPruned == true || 
                   (!string.IsNullOrEmpty(toolCall.FunctionError) && toolCall.FunctionError.Equals("PRUNED", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if a file is an image based on content type or filename.
        /// </summary>
        private static bool IsImageFile(string contentType, string fileName)
        {
            // A call with neither content type nor file name is never an image.
            if (string.IsNullOrWhiteSpace(contentType) && string.IsNullOrWhiteSpace(fileName))
                return false;

            var ct = contentType?.ToLowerInvariant() ?? "";
            if (ct.StartsWith("image/"))
                return true;

            // The content type is checked first; otherwise the extension decides. Example: null
            // type with "photo.JPG" is an image; "application/pdf" with "a.pdf" is not.
            var ext = System.IO.Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp";
        }
    }
}
