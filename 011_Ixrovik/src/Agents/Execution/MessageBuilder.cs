/*
 * Builds the ordered list of chat messages sent to the model for one agent turn. The list holds
 * the system instructions, CMS and tool-usage guidance, the model identity, skills, memory blocks,
 * document metadata with inlined images and PDFs, the replayed conversation history, and a context
 * message. BuildMessagesAsync drives the flow and calls the private helpers in a fixed order, and
 * that order is the order the blocks take in the prompt. Item types, field definitions, browse
 * history and favorites are shown only where the "reader" may read them; the reader is the
 * invoking user, else the agent's owner. Most optional sources catch their own exceptions, log a
 * warning and drop their block. A final pass removes empty assistant messages and may evict large
 * stale tool results when the estimated prompt is over budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Memory;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;
using Ixrovik.UserFavorites;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Per-turn data lives in locals and in the Agent passed in; the only instance state besides
    /// the injected services is PreviewOnly. BuildMessagesAsync writes LoadedMemoryIds onto the
    /// Agent it is given when that list is still null.
    /// </summary>
    public class MessageBuilder : IMessageBuilder
    {
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Used only by BuildUserDataContextAsync. It is queried with the agent owner's user id,
        /// and the rows it returns are then filtered for the reader.
        /// </summary>
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        /// <summary>
        /// Used only by BuildUserDataContextAsync, queried with the agent owner's user id like the
        /// browse history store.
        /// </summary>
        private readonly UserFavoritesService _userFavoritesService;
        /// <summary>
        /// Serves both the implicit document tool checks and the three document blocks. Each
        /// document block queries this repository on its own.
        /// </summary>
        private readonly IAgentDocumentRepository _documentRepository;
        /// <summary>
        /// Optional and may be null. It is passed as is to the task helpers that decide whether
        /// apply-decision and the task attachment tools are offered.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Optional. When null, every memory section in BuildMessagesAsync is skipped, whatever the
        /// profile's EnableMemory setting.
        /// </summary>
        private readonly IAgentMemoryService _memoryService;
        /// <summary>
        /// Never null after construction. The entries run in list order in
        /// BuildEffectiveContextAsync, and each one sees the context the previous one returned.
        /// </summary>
        private readonly List<IAgentDynamicContextBuilder> _dynamicContextBuilders;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Four dependencies are required and throw ArgumentNullException when missing. The dynamic
        /// context builders, the task service and the memory service are optional, and a null value
        /// only switches off the features that use them.
        /// </summary>
        public MessageBuilder(
            IAgentRepository agentRepository,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserFavoritesService userFavoritesService,
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            IEnumerable<IAgentDynamicContextBuilder> dynamicContextBuilders = null,
            ITaskService taskService = null,
            IAgentMemoryService memoryService = null)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _userBrowseHistoryStore = userBrowseHistoryStore ?? throw new ArgumentNullException(nameof(userBrowseHistoryStore));
            _userFavoritesService = userFavoritesService ?? throw new ArgumentNullException(nameof(userFavoritesService));
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
            _taskService = taskService;
            _memoryService = memoryService;
            // A null sequence becomes an empty list and null entries are filtered out, so later
            // loops need no null checks.
            _dynamicContextBuilders = dynamicContextBuilders?.Where(builder => builder != null).ToList() ?? new List<IAgentDynamicContextBuilder>();
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Fills agent.LoadedMemoryIds from the repository at most once per Agent instance. It does
        /// nothing for a null agent, an empty id, or a list already set; an empty list also counts
        /// as set. BuildMessagesAsync calls it before the on-demand memory section reads the ids.
        /// </summary>
        private async Task EnsureLoadedMemoryIdsAsync(Agent agent)
        {
            if (agent == null || agent.Id == Guid.Empty || agent.LoadedMemoryIds != null)
                return;

            try
            {
                agent.LoadedMemoryIds = await _agentRepository.GetLoadedMemoryIdsAsync(agent.Id);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>($"Failed to hydrate loaded memories for agent {agent.Id}: {ex.Message}");
                // An empty list rather than null marks the ids as loaded, so the replay treats the
                // agent as having no loaded memories and the lookup is not repeated for this
                // instance.
                agent.LoadedMemoryIds = new List<Guid>();
            }
        }

        /// <summary>
        /// Returns null, which skips the branch memory section, unless the turn has an invoking
        /// user id and a current item whose id parses to a non-empty Guid. The agent owner's id is
        /// not used as a fallback here, unlike ContextReaderOf.
        /// </summary>
        private static MemoryAccessContext BuildMemoryAccessContext(Agent agent, AgentExecutionContext context)
        {
            string userId = context?.UserId;
            if (string.IsNullOrWhiteSpace(userId))
                return null;

            ItemDescriptor currentItem = AgentContextCoordinates.Current(context?.Context);
            string itemId = currentItem?.Id;
            // Example: an item id of "home" fails TryParse and Guid.Empty passes it but is
            // rejected, so both return null; a valid non-empty Guid keeps its database, language
            // and version.
            if (string.IsNullOrWhiteSpace(itemId) ||
                !Guid.TryParse(itemId, out Guid itemGuid) ||
                itemGuid == Guid.Empty)
            {
                return null;
            }

            return new MemoryAccessContext(userId, itemGuid, currentItem.Database, currentItem.Language, currentItem.Version);
        }

        /// <summary>
        /// The content type a descriptor currently resolves to, exposed - like the language - as supplementary context for
        /// the agent rather than as a required execution coordinate.
        /// </summary>
        internal static (string TypeKey, string TypeName) ContextTypeInfo(ItemDescriptor descriptor)
        {
            // Yields (null, null) whenever ContextRowOf rejects the descriptor. No access check
            // happens here; ContextTypeInfoFor adds one.
            var row = ContextRowOf(descriptor);
            return row != null ? (row.TypeKey, row.TypeName) : (null, null);
        }

        /// <summary>
        /// Like <see cref="ContextTypeInfo"/> but the type is exposed only if <paramref name="reader"/> may read the item
        /// now; otherwise no type is returned.
        /// </summary>
        internal static (string TypeKey, string TypeName) ContextTypeInfoFor(ItemDescriptor descriptor, string reader)
        {
            // Both the row lookup and the reader's read grant must succeed. The grant is checked
            // against the row's own store, id, locale and version, not the descriptor's raw
            // values.
            var row = ContextRowOf(descriptor);
            return row != null && AgentAccess.MayReadAs(row.StoreId, row.Id, row.Locale, row.Version, reader)
                ? (row.TypeKey, row.TypeName)
                : (null, null);
        }

        /// <summary>
        /// Resolves a qualified descriptor to its store row and accepts the row only when id, store
        /// id and locale match exactly (ordinal). The version must also match when the descriptor
        /// asks for a positive version. Example: descriptor version 3 with a row at version 2 gives
        /// null, while descriptor version 0 or -1 accepts whatever version the lookup returns.
        /// </summary>
        private static AgentItemRow ContextRowOf(ItemDescriptor descriptor)
        {
            if (!AgentContextCoordinates.IsQualified(descriptor))
                return null;

            var itemId = Guid.Parse(descriptor.Id);
            var storeId = ContractAgentReads.StoreIdNamed(descriptor.Database);
            // Negative versions are clamped so the lookup asks for version 0. Example: -1 becomes
            // 0.
            var version = descriptor.Version < 0 ? 0 : descriptor.Version;
            var row = ContractAgentReads.Describe(storeId, itemId, descriptor.Language, version);
            return row != null
                && row.Id == itemId
                && string.Equals(row.StoreId, storeId, StringComparison.Ordinal)
                && string.Equals(row.Locale, descriptor.Language, StringComparison.Ordinal)
                && (descriptor.Version <= 0 || row.Version == descriptor.Version)
                ? row
                : null;
        }

        /// <summary>
        /// The focused field's definition only if <paramref name="reader"/> may read the item it belongs to - the mirror
        /// of <see cref="FocusedFieldDefinition"/>, exposing the schema only past the owning item's grant.
        /// </summary>
        internal static ContentTypeFieldView FocusedFieldDefinitionFor(ItemDescriptor item, Guid fieldId, string reader)
        {
            // Applies the same guards as FocusedFieldDefinition and then checks the reader's grant
            // on the owning item. The version is clamped to 0 when negative, as in ContextRowOf.
            // Only a reader who passes gets the field definition.
            if (item == null || fieldId == Guid.Empty || !Guid.TryParse(item.Id, out var itemId) || itemId == Guid.Empty)
                return null;

            return !AgentAccess.MayReadAs(ContractAgentReads.StoreIdNamed(item.Database), itemId, item.Language, item.Version < 0 ? 0 : item.Version, reader)
                ? null
                : FocusedFieldDefinition(item, fieldId);
        }

        /// <summary>
        /// Blank or whitespace input yields null rather than an empty list. JSON errors are not
        /// caught here.
        /// </summary>
        private static List<ReasoningDetail> DeserializeReasoningDetails(string serializedReasoningDetails)
        {
            return string.IsNullOrWhiteSpace(serializedReasoningDetails)
                ? null
                : JsonConvert.DeserializeObject<List<ReasoningDetail>>(serializedReasoningDetails);
        }

        /// <summary>
        /// Matches the tool call id against ReasoningDetail.Id with ordinal string equality and
        /// returns the first match's Signature. It returns null when the id is blank, the list is
        /// empty, or nothing matches.
        /// </summary>
        private static string GetThoughtSignatureForReplay(string toolCallId, List<ReasoningDetail> reasoningDetails)
        {
            if (string.IsNullOrWhiteSpace(toolCallId) || reasoningDetails == null || !reasoningDetails.Any())
                return null;

            return reasoningDetails.FirstOrDefault(detail => detail.Id == toolCallId)?.Signature;
        }

        /// <summary>
        /// Produces the notice appended after the replayed history when pruned tool calls exist.
        /// The notice names those calls but gives none of their output.
        /// </summary>
        private static string BuildPrunedToolCallContextMessage(IEnumerable<AgentChatMessage> history)
        {
            // Names are collected across all messages in history order, capped at the first 20
            // pruned calls. A call without a function name is listed as "unknown tool".
            var prunedToolNames = (history ?? Enumerable.Empty<AgentChatMessage>())
                .SelectMany(message => message.ToolCalls ?? Enumerable.Empty<AgentToolCall>())
                .Where(IsToolCallPruned)
                .Select(toolCall => string.IsNullOrWhiteSpace(toolCall.FunctionName) ? "unknown tool" : toolCall.FunctionName)
                .Take(20)
                .ToList();

            if (prunedToolNames.Count == 0)
                return null;

            // Example: pruned calls "search" and "read-item" become "1. search, 2. read-item". A
            // history with no pruned calls returned null above, so no notice is added.
            string names = string.Join(", ", prunedToolNames.Select((name, index) => $"{index + 1}. {name}"));
            return "Pruned tool-call metadata: the outputs of these prior tool calls were deliberately removed from AI context and are unavailable: "
                + names
                + ". This metadata exposes tool names only, not the pruned outputs. If the user asks what a pruned call previously returned, say the prior output is no longer available. Do not rerun the same or an equivalent tool solely to reconstruct a pruned result; only run a fresh tool call when the user explicitly asks for a new lookup or action.";
        }

        public async Task<List<ChatMessage>> BuildMessagesAsync(
            Agent agent,
            AgentExecutionContext context,
            AgentProfile profile,
            bool useManagedTodoMode = false,
            bool skipInteractiveInstructions = false,
            string systemPromptOverride = null,
            bool hasCurrentUserMessage = false,
            int? contextWindowTokens = null,
            AiModel aiModel = null)
        {
            List<ChatMessage> messages = new List<ChatMessage>();
            bool managedTodoEnabled = Ixrovik.Agents.Todo.ManagedTodoMode.IsProfileEnabled(profile?.ManagedTodoInstructions);

            // Add system instructions from agent profile
            // If managed todo mode is enabled and profile has custom managed todo instructions, use those instead of normal instructions
            // This allows sub-agents to get specialized instructions focused on completing a specific todo item
            string instructionsToUse = useManagedTodoMode && !string.IsNullOrWhiteSpace(profile.ManagedTodoInstructions)
                ? profile.ManagedTodoInstructions
                : !string.IsNullOrEmpty(systemPromptOverride)
                    ? systemPromptOverride
                    : profile.Instructions;

            // Nothing is added when the chosen text is blank. The override is checked with
            // IsNullOrEmpty, so a whitespace-only override is still chosen over
            // profile.Instructions and then adds no message.
            if (!string.IsNullOrWhiteSpace(instructionsToUse))
            {
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = instructionsToUse,
                    Name = "System"
                });
            }

            // Add hidden instructions about available CMS guidance tools.
            // This prevents stale spec text from instructing the model to call unavailable tools.
            AgentToolEligibility eligibility = AgentToolEligibility.For(agent, context);
            // The tool names are computed once here. They are reused for the CMS guidance, the
            // memory-write hint, the memory catalog gate and the documents block, so all of them
            // describe the same tool surface.
            var availableToolNames = await GetAvailableToolNamesAsync(agent, context, profile, eligibility);
            // The search-tools/load-tools hint is shown only outside read-only mode, when
            // load-tools is on the surface and the profile has configured on-demand tools.
            bool includeLoadToolsHint = !AgentModes.IsReadOnly(context?.Mode)
                && availableToolNames.Contains("load-tools")
                && profile.HasConfiguredOnDemandTools();
            // The group names are fixed for the profile, so they ride in the cached tool-usage instructions.
            var onDemandToolGroups = includeLoadToolsHint ? profile.GetOnDemandToolGroupNames() : null;
            // The eligible tool names, case-insensitive, are passed to the guidance builder as
            // loadable tools only when the hint is shown; otherwise null is passed.
            var callableToolNames = includeLoadToolsHint
                ? new HashSet<string>(AgentToolSetHelper.GetEligibleTools(profile, agent, eligibility).Keys, StringComparer.InvariantCultureIgnoreCase)
                : null;
            var cmsGuidance = await BuildCmsGuidanceAsync(agent, context, availableToolNames, callableToolNames);
            foreach (ChatMessage instructionMessage in BuildAgentSystemInstructionMessages(
                cmsGuidance,
                availableToolNames,
                useManagedTodoMode || skipInteractiveInstructions || !managedTodoEnabled,
                skipInteractiveInstructions || !profile.EnableQuickActions,
                profile.EnableToolCallPruning,
                includeLoadToolsHint,
                onDemandToolGroups))
            {
                messages.Add(instructionMessage);
            }

            // Tell the agent which model this turn runs on.
            string modelIdentityAnnouncement = AgentModelIdentityFormatter.Format(
                aiModel?.DisplayName, aiModel?.Name, aiModel?.ProviderName);
            // The identity message is added only when the formatter returns non-blank text. With
            // no model, three nulls are passed in.
            if (!string.IsNullOrWhiteSpace(modelIdentityAnnouncement))
            {
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = modelIdentityAnnouncement,
                    Name = "System"
                });
            }

            // Add skills to system messages
            var enabledSkillIds = AgentSkillHelper.GetEffectiveSkillIds(agent);
            // Skill ids come from the agent, and the skill objects are then narrowed by the turn's
            // tool eligibility.
            var enabledSkills = eligibility.FilterSkills(AgentSkillHelper.GetSkillsByIds(profile, enabledSkillIds, false));

            // The test is on the ids, not on the skills found. Ids whose skill was filtered out,
            // or whose instructions are blank, simply do not make it into the lookup below.
            if (enabledSkillIds.Any())
            {
                // Keyed by id and limited to skills with non-blank instructions, so a skill with
                // no instructions never appears in the block.
                var skillsById = enabledSkills
                    .Where(s => !string.IsNullOrWhiteSpace(s.Instructions))
                    .ToDictionary(
                        s => s.Id,
                        s => s);

                // One name lookup is built for every profile id referenced by any listed skill,
                // rather than one lookup per skill.
                var allowedProfileLookup = AgentSkillHelper.GetAllowedProfileNameLookup(
                    skillsById.Values.SelectMany(s => s.AllowedAgentProfileIds ?? new List<Guid>()));

                // The skills follow the order of the agent's effective ids, not the order the
                // profile returns them in.
                var orderedSkills = enabledSkillIds
                    .Where(id => skillsById.ContainsKey(id))
                    .Select(id => skillsById[id])
                    .ToList();

                if (orderedSkills.Any())
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Enabled skills:");
                    sb.AppendLine();

                    for (int i = 0; i < orderedSkills.Count; i++)
                    {
                        var skill = orderedSkills[i];
                        sb.AppendLine($"Skill: {skill.Name}");
                        sb.AppendLine(skill.Instructions.Trim());

                        // Profile ids missing from the lookup are dropped. The names are then
                        // deduplicated and sorted case-insensitively, so the list is stable across
                        // turns.
                        var allowedProfileNames = (skill.AllowedAgentProfileIds ?? new List<Guid>())
                            .Where(id => allowedProfileLookup.ContainsKey(id))
                            .Select(id => allowedProfileLookup[id])
                            .Distinct(StringComparer.InvariantCultureIgnoreCase)
                            .OrderBy(name => name, StringComparer.InvariantCultureIgnoreCase)
                            .ToList();

                        if (allowedProfileNames.Any())
                        {
                            sb.AppendLine();
                            sb.AppendLine("Allowed agent profiles for assignment:");
                            foreach (string profileName in allowedProfileNames)
                            {
                                sb.AppendLine($"- {profileName}");
                            }
                        }

                        // A blank line separates consecutive skills, but none follows the last
                        // one.
                        if (i < orderedSkills.Count - 1)
                        {
                            sb.AppendLine();
                        }
                    }

                    messages.Add(new ChatMessage
                    {
                        Role = "system",
                        Content = sb.ToString(),
                        Name = "Skills"
                    });
                }
            }

            // Add memory blocks.
            await EnsureLoadedMemoryIdsAsync(agent);
            // A snapshot of the hydrated ids, used only to decide whether the on-demand section
            // runs. A null agent or list gives an empty set.
            var loadedMemoryIds = new HashSet<Guid>(agent?.LoadedMemoryIds ?? new List<Guid>());
            // Every on-demand entry from the profile and branch sources, keyed by id. A branch
            // entry with the same id as a profile entry overwrites it.
            var onDemandMemories = new Dictionary<Guid, AgentMemoryEntry>();
            // The on-demand branch entries in the order they arrive, kept apart from the profile
            // ones for the catalog builder.
            var branchOnDemandMemoryList = new List<AgentMemoryEntry>();
            var onDemandMemoryList = new List<AgentMemoryEntry>();
            // The scope path for each branch entry's scope, filled from the branch result and
            // later used to label loaded and catalog entries.
            var outsideMemoryScopePaths = new Dictionary<Guid, string>();
            // Ids already shown in an always-on block. The loaded-memories replay skips them, so
            // the same memory is not shown twice.
            var candidateMemoryIds = new HashSet<Guid>();
            // Profile memories need both the profile switch and a memory service. Branch memories
            // below need only the service.
            if (profile.EnableMemory && _memoryService != null)
            {
                try
                {
                    // The memory owner is resolved from the invoking user and the agent's owner. A
                    // blank result skips the profile memory block silently.
                    string memoryUserId = AgentMemoryRules.ResolveMemoryUser(context?.UserId, agent.UserId);
                    if (!string.IsNullOrWhiteSpace(memoryUserId))
                    {
                        var memories = _memoryService.GetEntries(memoryUserId, profile.Id);
                        var alwaysOnMemories = new List<AgentMemoryEntry>();
                        foreach (var memory in memories)
                        {
                        if (AgentMemoryRules.IsOnDemand(memory))
                        {
                            onDemandMemories[memory.Id] = memory;
                            onDemandMemoryList.Add(memory);
                        }
                        else
                        {
                            alwaysOnMemories.Add(memory);
                            candidateMemoryIds.Add(memory.Id);
                        }
                        }
                        // memory-write availability is passed to the formatter so the block can
                        // reflect whether the agent may write memories.
                        string memoryBlock = AgentMemoryPromptFormatter.BuildMemoryBlock(alwaysOnMemories, availableToolNames.Contains("memory-write"));
                        if (!string.IsNullOrWhiteSpace(memoryBlock))
                        {
                            messages.Add(new ChatMessage
                            {
                                Role = "system",
                                Content = memoryBlock,
                                Name = "Memory"
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Entries sorted into the collections before the failure stay there and still
                    // feed the on-demand section below.
                    _traceLog.Warn<MessageBuilder>($"Failed to build memory block for agent {agent.Id}: {ex.Message}");
                }
            }

            // Per-item memories declared along the current item's content branch.
            if (_memoryService != null)
            {
                try
                {
                    // Runs whether or not the profile enables memory, as long as a memory service
                    // exists and BuildMemoryAccessContext finds a user and a current item.
                    MemoryAccessContext branchCtx = BuildMemoryAccessContext(agent, context);
                    if (branchCtx != null)
                    {
                        SubtreeMemoryResult branchEntries = _memoryService.GetSubtreeEntries(branchCtx);
                        if (branchEntries.HasEntries)
                        {
                            foreach (var branchScope in branchEntries.ScopePaths)
                            {
                                // The scope paths are copied before the entries are sorted, so
                                // both the loaded block and the catalog can label branch entries
                                // even when none of them is always-on.
                                outsideMemoryScopePaths[branchScope.Key] = branchScope.Value;
                            }
                            var alwaysOnBranchEntries = new List<AgentMemoryEntry>();
                            foreach (var entry in branchEntries.Entries)
                            {
                                if (AgentMemoryRules.IsOnDemand(entry))
                                {
                                    onDemandMemories[entry.Id] = entry;
                                    branchOnDemandMemoryList.Add(entry);
                                }
                                else
                                {
                                    alwaysOnBranchEntries.Add(entry);
                                    candidateMemoryIds.Add(entry.Id);
                                }
                            }
                            // The always-on branch entries go to the subtree formatter together
                            // with their scope paths. The result is named "Content Guidance",
                            // which sets it apart from the profile memory block.
                            string branchMemoryBlock = AgentMemoryPromptFormatter.BuildSubtreeMemoryBlock(alwaysOnBranchEntries, branchEntries.ScopePaths);
                            if (!string.IsNullOrWhiteSpace(branchMemoryBlock))
                            {
                                messages.Add(new ChatMessage
                                {
                                    Role = "system",
                                    Content = branchMemoryBlock,
                                    Name = "Content Guidance"
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>($"Failed to build content guidance block for agent {agent.Id}: {ex.Message}");
                }
            }

            // On-demand memories: the agent's currently-loaded ones are replayed, and the rest of its
            // relevant collection is listed for loading.
            if (_memoryService != null && (onDemandMemories.Count > 0 || loadedMemoryIds.Count > 0))
            {
                try
                {
                    // The agent's stored order is followed. An id is replayed only when it names
                    // an on-demand memory found this turn that is not already always-on. Example:
                    // loaded ids [A, B, C] with A always-on, B on-demand and C not found yield
                    // only B.
                    var loaded = new List<AgentMemoryEntry>();
                    foreach (Guid memoryId in agent?.LoadedMemoryIds ?? new List<Guid>())
                    {
                        if (!candidateMemoryIds.Contains(memoryId) && onDemandMemories.TryGetValue(memoryId, out AgentMemoryEntry memory))
                        {
                            loaded.Add(memory);
                        }
                    }
                    // The formatter may leave some loaded entries out of the block and reports
                    // them through evicted. The rest, as ids, form the resident set handed to the
                    // catalog builder.
                    string loadedBlock = AgentMemoryPromptFormatter.BuildLoadedMemoriesBlock(loaded, outsideMemoryScopePaths, out List<AgentMemoryEntry> evicted);
                    var resident = new HashSet<Guid>(loaded.Where(entry => !evicted.Contains(entry)).Select(entry => entry.Id));
                    if (!string.IsNullOrWhiteSpace(loadedBlock))
                    {
                        messages.Add(new ChatMessage
                        {
                            Role = "system",
                            Content = loadedBlock,
                            Name = "Loaded Memories"
                        });
                    }
                    // The catalog is listed only when load-memories is on the tool surface. Branch
                    // on-demand entries are passed ahead of the profile ones.
                    if (availableToolNames.Contains("load-memories"))
                    {
                        string catalogBlock = AgentMemoryPromptFormatter.BuildMemoryCatalogBlock(
                            AgentMemoryPromptFormatter.BuildCatalogCandidates(branchOnDemandMemoryList, onDemandMemoryList, resident, outsideMemoryScopePaths));
                        if (!string.IsNullOrWhiteSpace(catalogBlock))
                        {
                            messages.Add(new ChatMessage { Role = "system", Content = catalogBlock, Name = "Memory Catalog" });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this section drops both the loaded block and the catalog for
                    // this turn.
                    _traceLog.Warn<MessageBuilder>($"Failed to build on-demand memory blocks for agent {agent.Id}: {ex.Message}");
                }
            }
            
            // Add todo mode instructions if enabled (not blocked). We add instructions telling the agent
            // not to create todo lists since those will be created externally by the Task Agent.
            // Instead, the agent should focus only on completing the specific todo item assigned to it.
            if (useManagedTodoMode)
            {
                // Placed after all memory blocks and before the document blocks.
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = "IMPORTANT: You are in managed todo mode. Do NOT create or output todo lists. Focus only on completing the specific todo item you've been given. The todo list is being managed externally.",
                    Name = "System"
                });
            }

            // Add documents block (metadata only; avoid inlining potentially large document text).
            var documentsMessage = await BuildDocumentsMessageAsync(agent.Id, availableToolNames);
            // The document metadata block, the image message and the PDF message each fetch the
            // agent's documents from the repository separately and each catch their own failure,
            // so one failing does not remove the others.
            if (!string.IsNullOrWhiteSpace(documentsMessage))
            {
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = documentsMessage,
                    Name = "Documents"
                });
            }

            // Add actual images to AI context so agent can analyze them
            var imageDocumentsMessage = await BuildImageDocumentsMessageAsync(agent.Id);
            // Unlike the surrounding blocks, the image and PDF messages use the user role and
            // multi-part content.
            if (imageDocumentsMessage != null)
            {
                messages.Add(imageDocumentsMessage);
            }

            // Add PDF documents to AI context so agent can read them
            var pdfDocumentsMessage = await BuildPdfDocumentsMessageAsync(agent.Id);
            if (pdfDocumentsMessage != null)
            {
                messages.Add(pdfDocumentsMessage);
            }

            // Add conversation history and context
            // Get conversation history from dedicated AgentConversation table
            // If a compression marker is active, the repository returns only messages after the marker.
            var historyPairLimit = profile?.ConversationHistoryPairs ?? 0;
            // Compression counts as configured only when a marker index exists and the stored
            // summary is non-blank.
            var compressionMarkerIndex = agent.CompressionMarkerIndex;
            var compressedSummary = agent.CompressedSummary;
            var compressionConfigured = compressionMarkerIndex.HasValue && !string.IsNullOrWhiteSpace(compressedSummary);

            // When compression is configured, or the pair limit is zero or negative, the
            // repository is asked for an unlimited window. Otherwise the pair limit is passed.
            // Example: limit 5 without compression asks for 5; the same limit with compression
            // asks for null.
            var historyFromMarker = await _agentRepository.GetRecentConversationWindowAsync(
                agent.Id,
                compressionConfigured ? null : (historyPairLimit <= 0 ? null : historyPairLimit));

            // Messages with a blank role are removed before selection. The accessor lambdas let
            // the policy order, pair and group messages without depending on AgentChatMessage
            // itself.
            var historySelection = ConversationHistoryWindowPolicy.Select(
                historyFromMarker.Where(h => !string.IsNullOrWhiteSpace(h.Role)).ToList(),
                historyPairLimit,
                compressionMarkerIndex,
                compressionConfigured,
                message => message.Role,
                message => message.MessageIndex,
                message => message.CreatedDate,
                message => message.Id.ToString("D"),
                message => message.ToolCallId,
                message => message.ToolCalls?.Select(toolCall => toolCall.ToolCallId));

            var validHistory = historySelection.Messages.ToList();
            bool compressionApplied = historySelection.CompressionApplied;
            int messagesToReplaceCount = historySelection.CompressedMessageCount;

            // Pruned ids are taken only from the selected window. The converter uses them to drop
            // the matching tool-result messages.
            var prunedToolCallIds = new HashSet<string>();
            foreach (var historyMessage in validHistory)
            {
                if (historyMessage.ToolCalls == null)
                    continue;

                foreach (var toolCall in historyMessage.ToolCalls)
                {
                    if (IsToolCallPruned(toolCall))
                    {
                        prunedToolCallIds.Add(toolCall.ToolCallId);
                    }
                }
            }

            // Built from the same window, so the notice names only pruned calls the model would
            // otherwise have seen.
            string prunedToolCallContextMessage = BuildPrunedToolCallContextMessage(validHistory);

            // The history is converted before the summary is added, but it is appended after the
            // summary below.
            var chatMessages = await ConvertHistoryToChatMessagesAsync(agent.Id, validHistory, prunedToolCallIds, profile, hasCurrentUserMessage);

            // Add compressed summary as a system message if compression was applied
            if (compressionApplied)
            {
                // The summary comes right before the replayed history and states how many messages
                // it stands for. Example: with 12 replaced messages the header reads "first 12
                // messages".
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = $"Compressed conversation history (first {messagesToReplaceCount} messages):\n\n{compressedSummary}",
                    Name = "CompressedHistory"
                });
            }

            // The history follows every instruction, memory and document block, and the
            // pruned-call notice and the context message come after it.
            messages.AddRange(chatMessages);

            if (!string.IsNullOrWhiteSpace(prunedToolCallContextMessage))
            {
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = prunedToolCallContextMessage,
                    Name = "PrunedToolCalls"
                });
            }

            // The agent's project and task linkage is added first, then each dynamic context
            // builder runs in turn.
            var effectiveContext = await BuildEffectiveContextAsync(agent, context, profile);
            // The person the context is built for: the invoking user when present, else the agent's owner.
            var contextReader = ContextReaderOf(agent, context);
            // The effective context is needed here so the current item can be dropped from the
            // browse history.
            var userData = await BuildUserDataContextAsync(agent, profile, effectiveContext, contextReader);
            // The editor UI context is kept unless a non-null profile turns off
            // IncludeEditorContext.
            var contextForPrompt = AgentEditorContextPromptFilter.Apply(
                effectiveContext,
                !ShouldOmitEditorUiContext(profile));

            // The context message is built inside the reader's person frame, with the names it mentions prefetched.
            // The current date is passed in to keep the build pure.
            DateTimeOffset currentDate = GetCurrentServerTime();
            // With no reader the person frame is null. The message itself is built synchronously
            // inside the prefetch, using the date captured just above.
            string agentContextMessage = await PersonReadRoute.RunAsync(
                string.IsNullOrWhiteSpace(contextReader) ? null : AgentAccess.NamedSubject(contextReader)?.Acting(),
                ContractAgentReads.Stores,
                () => PersonReadPrefetch.RunAsync(
                    "agent context message",
                    ContextNames(contextForPrompt, userData),
                    ContractAgentReads.Stores,
                    () => Task.FromResult(BuildAgentContextMessageFor(contextForPrompt, userData, contextReader, currentDate))));
            if (!string.IsNullOrWhiteSpace(agentContextMessage))
            {
                messages.Add(new ChatMessage
                {
                    Role = "system",
                    Content = agentContextMessage,
                    Name = "Context"
                });
            }

            // Final safety pass before returning:
            // - Remove any accidentally empty assistant messages from upstream context.
            messages = ChatMessageSanitizer.RemoveEmptyAssistantMessages(messages, out _);

            // Budget-driven context-pressure eviction, run on the final prompt (so every composition and contributor above
            // is included). It evicts only the largest stale tool result when the estimated prompt is over the model's
            // usable budget; turns that fit, and histories with no large stale tool result, are left untouched.
            ApplyContextPressureEviction(agent, messages, contextWindowTokens);

            return messages;
        }

        /// <summary>
        /// Sums the estimator's per-part token counts before and after eviction, and logs only when
        /// at least one tool result was evicted. The evictor edits the list in place, and an
        /// exception is logged while the turn continues.
        /// </summary>
        private void ApplyContextPressureEviction(Agent agent, List<ChatMessage> messages, int? contextWindowTokens)
        {
            try
            {
                int estimatedBefore = ContextBreakdownEstimator.Estimate(messages, null).Values.Sum();
                int budgetTokens = ToolResultContextEvictor.BudgetTokens(contextWindowTokens);
                int evicted = ToolResultContextEvictor.EvictStaleLargeToolResults(messages, estimatedBefore, budgetTokens);
                if (evicted > 0)
                {
                    int estimatedAfter = ContextBreakdownEstimator.Estimate(messages, null).Values.Sum();
                    // Example: a window of 128000 is logged as "128000", while null or a value of
                    // zero or less is logged as "unknown".
                    string budget = !contextWindowTokens.HasValue || contextWindowTokens.Value <= 0
                        ? "unknown" : contextWindowTokens.Value.ToString();
                    _traceLog.Info<MessageBuilder>($"[CONTEXT] Evicted {evicted} stale tool result(s) for agent {agent?.Id}: estimated prompt {estimatedBefore} -> {estimatedAfter} tokens against a budget of {budgetTokens} (context window {budget}).");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>($"Context-pressure eviction failed for agent {agent?.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns stored history into replayable chat messages in four steps: drop pruned tool
        /// results, map each message, rehydrate rich tool content, and drop tool results whose call
        /// no assistant message declares. Reasoning replay rules are applied last.
        /// </summary>
        private async Task<List<ChatMessage>> ConvertHistoryToChatMessagesAsync(Guid agentId, List<AgentChatMessage> validHistory, HashSet<string> prunedToolCallIds, AgentProfile profile, bool hasCurrentUserMessage)
        {
            // Tool messages are dropped only when they carry a ToolCallId that is in the pruned
            // set. Tool messages without an id, and all other roles, pass through.
            var convertedMessages = (validHistory ?? new List<AgentChatMessage>())
                .Where(historyMessage =>
                    !string.Equals(historyMessage.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(historyMessage.ToolCallId)
                    || prunedToolCallIds == null
                    || !prunedToolCallIds.Contains(historyMessage.ToolCallId))
                .Select(historyMessage =>
                {
                    var reasoningDetails = DeserializeReasoningDetails(historyMessage.ReasoningDetails);

                    // Convert tool call information if the message contains tool calls
                    List<ToolCall> toolCalls = null;
                    if (historyMessage.ToolCalls?.Any() == true)
                    {
                        // A call is replayed only when it is not pruned and has a result or an
                        // error. A call with neither is omitted, and the orphan filter below then
                        // also drops any tool message that answered it.
                        toolCalls = historyMessage.ToolCalls
                            .Where(toolCall => !IsToolCallPruned(toolCall)
                                && (!string.IsNullOrEmpty(toolCall.FunctionResult) || !string.IsNullOrEmpty(toolCall.FunctionError)))
                            .Select(toolCall => new ToolCall
                            {
                                Id = toolCall.ToolCallId,
                                Type = "function",
                                Function = new FunctionCall
                                {
                                    Name = toolCall.FunctionName,
                                    Arguments = toolCall.FunctionArguments,
                                    ThoughtSignature = GetThoughtSignatureForReplay(toolCall.ToolCallId, reasoningDetails)
                                }
                            })
                            .ToList();

                        // An empty list becomes null, so no empty tool_calls array is sent.
                        if (toolCalls.Count == 0)
                            toolCalls = null;
                    }

                    object content = historyMessage.Content;
                    // Only tool messages whose trimmed string content starts with "{" and contains
                    // "\"Error\"" are tried. Example: {"Error":"Item not found"} is replayed as
                    // "Item not found". JSON with a blank Error, or JSON that fails to parse, is
                    // kept unchanged.
                    if (string.Equals(historyMessage.Role, "tool", StringComparison.OrdinalIgnoreCase)
                        && content is string content0
                        && content0.TrimStart().StartsWith("{")
                        && content0.Contains("\"Error\""))
                    {
                        // Older/provider-normalized error results stored the serialized ErrorResult object in the tool
                        // content. Replay the human-readable message instead.
                        try
                        {
                            var errorResult = JsonConvert.DeserializeObject<ErrorResult>(content0);
                            if (!string.IsNullOrEmpty(errorResult?.Error))
                                content = errorResult.Error;
                        }
                        catch
                        {
                            // Leave unknown/non-error JSON untouched.
                        }
                    }

                    if (string.Equals(historyMessage.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                    {
                        // Assistant content is passed to the sanitizer as a string.
                        content = AgentMessageSanitizer.SanitizeForModelReplay(content as string);
                    }

                    return new ChatMessage
                    {
                        Role = historyMessage.Role,
                        Content = content,
                        Name = historyMessage.Name,
                        Reasoning = historyMessage.Reasoning,
                        ReasoningDetails = reasoningDetails,
                        tool_call_id = historyMessage.ToolCallId,
                        tool_calls = toolCalls
                    };
                })
                .ToList();

            // Rehydration happens before the orphan filter, so rich content is restored only on
            // messages that survived pruning.
            await RehydrateRichToolContentAsync(agentId, convertedMessages);

            // Providers such as Mistral require every tool message to immediately follow
            // an assistant message that declares the matching tool_call.id.
            // Older/partial histories may contain plain assistant messages for processing
            // indicators like "[Processing tool calls: ...]" without a real tool invocation,
            // and an abandoned turn can leave a declared tool call unanswered. Remove all
            // of those as a unit so replay stays provider-valid without losing later messages.
            var includedToolCallIds = new HashSet<string>(
                convertedMessages.Where(message => string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(message => message.tool_calls ?? Enumerable.Empty<ToolCall>())
                    .Where(toolCall => !string.IsNullOrEmpty(toolCall.Id))
                    .Select(toolCall => toolCall.Id),
                StringComparer.OrdinalIgnoreCase);

            // Tool results without a declaring assistant call are dropped.
            convertedMessages = convertedMessages
                .Where(message => !string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(message.tool_call_id)
                    || includedToolCallIds.Contains(message.tool_call_id))
                .ToList();

            // Runs last, on the final converted list. The current-message flag and the profile's
            // strip opt-out are passed through; a null profile counts as not opted out.
            ReasoningReplayPolicy.Apply(convertedMessages, hasCurrentUserMessage, profile?.DisableReplayReasoningStrip ?? false);

            return convertedMessages;
        }

        /// <summary>
        /// Folds the registered builders over the linkage-enriched context. A builder returning
        /// null keeps the previous context, and a builder that throws is logged and skipped, so
        /// later builders still run.
        /// </summary>
        private async Task<AgentContextData> BuildEffectiveContextAsync(Agent agent, AgentExecutionContext executionContext, AgentProfile profile)
        {
            var effectiveContext = EnrichContextWithAgentLinkage(agent, executionContext?.Context);

            // With no builders, the linkage-enriched context is returned as is.
            if (!_dynamicContextBuilders.Any())
                return effectiveContext;

            foreach (var builder in _dynamicContextBuilders)
            {
                try
                {
                    var updatedContext = await builder.EnrichContextAsync(agent, executionContext, profile, effectiveContext);
                    effectiveContext = updatedContext ?? effectiveContext;
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>($"Dynamic context builder {builder.GetType().Name} failed for agent {agent?.Id}: {ex.Message}");
                }
            }

            return effectiveContext;
        }

        private static bool ShouldOmitEditorUiContext(AgentProfile profile)
        {
            // A null profile keeps the editor context; only an explicit false on a real profile
            // omits it.
            return profile != null && !profile.IncludeEditorContext;
        }

        /// <summary>
        /// Loads stored rich content for all tool messages with one repository call over their
        /// distinct ids (case-insensitive). Content is replaced only when the deserialised value
        /// has rich content, and a failure on one message is logged without stopping the others.
        /// </summary>
        private async Task RehydrateRichToolContentAsync(Guid agentId, List<ChatMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return;

            var toolCallIds = messages
                .Where(message => message != null
                    && string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(message.tool_call_id))
                .Select(message => message.tool_call_id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!toolCallIds.Any())
                return;

            var richContentById = await _agentRepository.GetToolCallRichContentAsync(agentId, toolCallIds);
            if (richContentById == null || richContentById.Count == 0)
                return;

            foreach (var message in messages)
            {
                if (message == null
                    || !string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(message.tool_call_id))
                {
                    continue;
                }

                if (!richContentById.TryGetValue(message.tool_call_id, out var richContentJson))
                    continue;

                try
                {
                    object reconstructedContent = ToolResultContentSerializer.Deserialize(richContentJson);
                    if (ToolResultContentSerializer.HasRichContent(reconstructedContent))
                    {
                        message.Content = reconstructedContent;
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>($"Failed to rehydrate rich tool content for {message.tool_call_id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// No reader and no date are given. When the context data is also null, the format input
        /// comes out null.
        /// </summary>
        public string BuildAgentContextMessage(AgentContextData contextData)
            => BuildAgentContextMessage(contextData, null);

        /// <summary>
        /// Passes a null reader, so type names and field definitions go through the access checks
        /// with no reader.
        /// </summary>
        public string BuildAgentContextMessage(AgentContextData contextData, UserContextData userData)
            => BuildAgentContextMessageFor(contextData, userData, null);

        /// <summary>
        /// The resolvable names the context message will mention, collected from the serialised context and user data
        /// so the read route can prefetch the items it names. Returns no names when serialisation fails.
        /// </summary>
        private static IReadOnlyList<ContentPrefetchName> ContextNames(object context, object userData)
        {
            try
            {
                // The context and user data are serialised together as a two-element array, and
                // names are extracted from that JSON with the limit and suffix list given.
                return ContentPrefetchNames.FromJson(
                    JsonConvert.SerializeObject(new object[] { context, userData }),
                    256,
                    PersonReadPrefetch.EditorWireNotItemSuffixes);
            }
            catch (Exception)
            {
                return Array.Empty<ContentPrefetchName>();
            }
        }

        /// <summary>
        /// Builds the context message as <paramref name="reader"/> sees the items and fields it mentions, with the current
        /// instant supplied by the caller.
        /// </summary>
        internal static string BuildAgentContextMessageFor(AgentContextData contextData, UserContextData userData, string reader, DateTimeOffset? currentDate = null)
        {
            // The input is built first and then formatted; a null input is passed to the formatter
            // unchanged.
            var sharedInput = BuildAgentContextFormatInput(contextData, userData, reader, currentDate);
            return AgentContextMessageFormatter.Format(sharedInput);
        }

        /// <summary>
        /// Returns the server's current instant rendered in its configured reference time zone so relative dates in the agent
        /// context message match the timestamps the agent otherwise observes. The zone is the <c>ServerTimeZone</c> host
        /// setting (a Windows time zone id, as everywhere else in Ixrovik); absent that it falls back to the machine's local
        /// zone.
        /// </summary>
        private DateTimeOffset GetCurrentServerTime()
        {
            try
            {
                string configuredZone = HostSettings.GetSetting("ServerTimeZone");
                // A blank setting uses the machine's zone. A configured id is trimmed before
                // lookup, and an unknown id makes FindSystemTimeZoneById throw, which falls
                // through to the catch.
                TimeZoneInfo zone = string.IsNullOrWhiteSpace(configuredZone)
                    ? TimeZoneInfo.Local
                    : TimeZoneInfo.FindSystemTimeZoneById(configuredZone.Trim());
                return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>("Failed to resolve the server time zone for the agent context date: " + ex.Message);
                // On failure the machine-local instant is used, so a date is always returned.
                return DateTimeOffset.Now;
            }
        }
        /// <summary>The person the dynamic context and the context message run "as": the turn's invoking user id when present,
        /// else the agent's owning user id.</summary>
        internal static string ContextReaderOf(Agent agent, AgentExecutionContext context)
            => string.IsNullOrWhiteSpace(context?.UserId) ? agent?.UserId : context.UserId;

        private static AgentContextFormatInput BuildAgentContextFormatInput(AgentContextData contextData, UserContextData userData, string reader, DateTimeOffset? currentDate = null)
        {
            // Null is returned only when context, user data and date are all absent. Otherwise
            // each section is null when its source is absent.
            if (contextData == null && userData == null && !currentDate.HasValue)
            {
                return null;
            }

            // The current item is resolved once. It is excluded from the other items and passed to
            // the additional-data filter.
            var currentItem = AgentContextCoordinates.Current(contextData);

            // A type name is exposed only if the reader may read the item now.
            var otherItems = contextData?.Items
                ?.Where(item => item != null && !AgentContextCoordinates.Same(item, currentItem))
                .Select(item => CreateContextItemEntry(item, reader))
                .ToList();

            // Browse history is mapped only when the stored value is an IEnumerable of
            // BrowseHistoryItem; any other type leaves the section null.
            var browseHistory = (userData?.BrowseHistory as IEnumerable<BrowseHistoryItem>)
                ?.Select(item => new AgentContextBrowseHistoryEntry
                {
                    Store = item.Store,
                    ItemId = item.ItemId,
                    Version = item.Version,
                    Name = item.ItemName,
                    Path = item.Path,
                    Language = item.Language,
                    VisitedAt = item.VisitedAt
                })
                .ToList();

            // Favorites follow the same rule with FavoriteItem.
            var favorites = (userData?.Favorites as IEnumerable<FavoriteItem>)
                ?.Select(item => new AgentContextFavoriteEntry
                {
                    Store = item.Store,
                    ItemId = item.ItemId,
                    Version = item.Version,
                    Name = item.ItemName,
                    Path = item.Path,
                    Language = item.Language,
                    Priority = item.Priority
                })
                .ToList();

            // Falls back to the field definition for a missing name or type, but only for a reader
            // allowed to read the item.
            var focusedField = BuildFocusedFieldEntry(contextData?.Field, reader);

            // Flattens a nested "additionalData" entry and drops profile keys that only repeat the
            // current item's name or id.
            var additionalData = NormalizeAdditionalData(
                contextData?.AdditionalData,
                currentItem?.Id,
                currentItem?.Name);

            // Comment thread authors use the display name when it is set. Components without a
            // page item get version 0.
            return new AgentContextFormatInput
            {
                CurrentDate = currentDate,
                UserName = userData?.UserName,
                BrowseHistory = browseHistory,
                Favorites = favorites,
                ActiveWorkspace = contextData?.ActiveWorkspace,
                HasPageLoaded = contextData?.HasPageLoaded,
                StartedFrom = contextData?.EditorContext?.StartedFrom,
                CurrentlyViewing = contextData?.EditorContext?.CurrentlyViewing,
                CurrentItem = CreateContextItemEntry(currentItem, reader),
                OtherItems = otherItems,
                SelectedText = contextData?.SelectedText,
                Field = focusedField,
                Comment = contextData?.Comment == null ? null : new AgentContextCommentEntry
                {
                    Id = contextData.Comment.Id,
                    Text = contextData.Comment.Text,
                    Author = contextData.Comment.Author,
                    FieldName = contextData.Comment.FieldName,
                    ItemName = contextData.Comment.ItemName,
                    SelectedText = contextData.Comment.SelectedText,
                    Thread = contextData.Comment.Thread?
                        .Where(entry => entry != null)
                        .Select(entry => new AgentContextCommentThreadEntry
                        {
                            Id = entry.Id,
                            Author = string.IsNullOrWhiteSpace(entry.AuthorDisplayName) ? entry.Author : entry.AuthorDisplayName,
                            Created = entry.Created,
                            Text = entry.Text,
                            ParentCommentId = entry.ParentCommentId
                        })
                        .ToList()
                },
                Components = contextData?.Components?
                    .Select(component => new AgentContextComponentEntry
                    {
                        Name = component.ComponentName,
                        Type = component.ComponentType,
                        Id = component.ComponentId,
                        RenderingItemId = component.RenderingItemId,
                        PageName = component.PageItem?.Name,
                        PageId = component.PageItem?.Id,
                        PagePath = component.PageItem?.Path,
                        Store = component.PageItem?.Database,
                        Language = component.PageItem?.Language,
                        Version = component.PageItem?.Version ?? 0,
                        CreatedByAgent = component.CreatedByAgent
                    })
                    .ToList(),
                ChildAgents = contextData?.ChildAgents?
                    .Select(child => new AgentContextChildAgentEntry
                    {
                        Name = child.Name,
                        AgentId = child.AgentId,
                        ProfileName = child.ProfileName,
                        Status = child.Status,
                        Task = child.Task
                    })
                    .ToList(),
                AdditionalData = additionalData
            };
        }

        /// <summary>One entry of the item views (the current item and the other items) with its type resolved past the
        /// item's own grant, so a denied reader keeps the name and path while losing the type token.</summary>
        private static AgentContextItemEntry CreateContextItemEntry(ItemDescriptor item, string reader)
        {
            if (item == null)
            {
                return null;
            }

            // The type key and type name come from the grant-checked lookup. CreatedByAgent is
            // true only for an AgentItemDescriptor whose flag is set.
            var type = ContextTypeInfoFor(item, reader);
            return new AgentContextItemEntry
            {
                Name = item.Name,
                Store = item.Database,
                Id = item.Id,
                Path = item.Path,
                TypeKey = type.TypeKey,
                TemplateName = type.TypeName,
                Language = item.Language,
                Version = item.Version,
                CreatedByAgent = (item as AgentItemDescriptor)?.CreatedByAgent == true
            };
        }

        /// <summary>Builds the focused-field view (field + the item it is on); a missing name or type is filled from the
        /// field definition only when the reader may read the item.</summary>
        private static AgentContextFieldEntry BuildFocusedFieldEntry(AgentFieldContext field, string reader)
        {
            if (field == null)
            {
                return null;
            }

            var name = field.FieldName;
            var type = field.FieldType;

            // The definition is looked up only when the name or the type is missing, the field id
            // is a Guid and the item is qualified. Example: name "Title" with a blank type takes
            // the definition's NativeType, or an empty string when that is null. When the view is
            // null, both keep their original values.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(type))
            {
                if (!string.IsNullOrWhiteSpace(field.FieldId)
                    && AgentContextCoordinates.IsQualified(field.Item)
                    && Guid.TryParse(field.FieldId, out var fieldGuid))
                {
                    var view = FocusedFieldDefinitionFor(field.Item, fieldGuid, reader);
                    if (view != null)
                    {
                        if (string.IsNullOrWhiteSpace(name)) name = view.Name;
                        if (string.IsNullOrWhiteSpace(type)) type = view.NativeType ?? string.Empty;
                    }
                }
            }

            return new AgentContextFieldEntry
            {
                Name = name,
                Id = field.FieldId,
                Type = type,
                ItemName = field.Item?.Name,
                ItemId = field.Item?.Id,
                ItemPath = field.Item?.Path,
                Store = field.Item?.Database,
                Language = field.Item?.Language,
                Version = field.Item?.Version ?? 0
            };
        }

        /// <summary>The focused field's definition, looked up from the type of the item in its store and language;
        /// null when the item or field cannot be resolved.</summary>
        internal static ContentTypeFieldView FocusedFieldDefinition(ItemDescriptor item, Guid fieldId)
        {
            // Returns null for a null item, an empty field id, or an item id that is not a
            // non-empty Guid. Any exception from the type lookup also yields null.
            if (item == null || fieldId == Guid.Empty || !Guid.TryParse(item.Id, out var itemId) || itemId == Guid.Empty)
            {
                return null;
            }

            try
            {
                // The type is resolved from the item's store and language only; the item version
                // does not take part.
                return ContractAgentReads.TypeOf(
                        ContractAgentReads.StoreIdNamed(item.Database), itemId, item.Language)
                    ?.Field(fieldId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Puts the agent's projectId and taskId into AdditionalData when the context lacks a
        /// non-blank value for them. The context is copied and AdditionalData gets a new
        /// dictionary, so the caller's dictionary is never written. The other properties still
        /// share references with the original.
        /// </summary>
        private static AgentContextData EnrichContextWithAgentLinkage(Agent agent, AgentContextData contextData)
        {
            // An agent with neither id gets the original context back, the same instance.
            if (agent == null || (!agent.ProjectId.HasValue && !agent.TaskId.HasValue))
                return contextData;

            bool hasProjectIdInContext = HasAdditionalDataValue(contextData?.AdditionalData, "projectId");
            bool hasTaskIdInContext = HasAdditionalDataValue(contextData?.AdditionalData, "taskId");
            // When every id the agent has is already present in the context, the original instance
            // is returned unchanged.
            if ((!agent.ProjectId.HasValue || hasProjectIdInContext)
                && (!agent.TaskId.HasValue || hasTaskIdInContext))
            {
                return contextData;
            }

            var enrichedContext = contextData != null
                ? new AgentContextData
                {
                    SelectedText = contextData.SelectedText,
                    Items = contextData.Items,
                    CurrentItemId = contextData.CurrentItemId,
                    CurrentItemRef = contextData.CurrentItemRef,
                    Components = contextData.Components,
                    Field = contextData.Field,
                    Comment = contextData.Comment,
                    ActiveWorkspace = contextData.ActiveWorkspace,
                    HasPageLoaded = contextData.HasPageLoaded,
                    EditorContext = contextData.EditorContext,
                    ChildAgents = contextData.ChildAgents,
                    AdditionalData = contextData.AdditionalData != null
                        ? new Dictionary<string, object>(contextData.AdditionalData)
                        : null
                }
                : new AgentContextData();

            // A null source context or a null AdditionalData gets a new dictionary here before the
            // ids are written.
            enrichedContext.AdditionalData ??= new Dictionary<string, object>();

            if (agent.ProjectId.HasValue && !hasProjectIdInContext)
                enrichedContext.AdditionalData["projectId"] = agent.ProjectId.Value.ToString();

            if (agent.TaskId.HasValue && !hasTaskIdInContext)
                enrichedContext.AdditionalData["taskId"] = agent.TaskId.Value.ToString();

            return enrichedContext;
        }

        /// <summary>
        /// Keys are matched case-insensitively and the first matching key decides. A null value or
        /// a blank string counts as absent, and any other value counts as present. Example:
        /// {"TaskId": 0} counts as present because the boxed 0 is not null.
        /// </summary>
        private static bool HasAdditionalDataValue(IDictionary<string, object> additionalData, string key)
        {
            if (additionalData == null || string.IsNullOrWhiteSpace(key))
                return false;

            foreach (var pair in additionalData)
            {
                if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (pair.Value == null)
                    return false;

                if (pair.Value is string stringValue)
                    return !string.IsNullOrWhiteSpace(stringValue);

                return true;
            }

            return false;
        }


        /// <summary>
        /// Builds the case-insensitive tool surface described in the prompt: the configured tools,
        /// then apply-decision, the implicit document tools and the task attachment tools. The last
        /// step removes any name that is neither configured nor allowed by eligibility. A null
        /// profile yields an empty set.
        /// </summary>
        private async Task<ISet<string>> GetAvailableToolNamesAsync(Agent agent, AgentExecutionContext context, AgentProfile profile, AgentToolEligibility eligibility)
        {
            var toolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            if (profile == null)
                return toolNames;

            // Every tool the profile permits, including on-demand ones; previews do not notify on on-demand suppression.
            var tools = await AgentToolSetHelper.BuildConfiguredToolsAsync(profile, context?.Mode, agent, _traceLog, eligibility, !PreviewOnly);

            // Blank function names are skipped.
            foreach (string functionName in tools.Keys)
            {
                if (!string.IsNullOrWhiteSpace(functionName))
                    toolNames.Add(functionName);
            }

            // Advertise Decision Point completion only when the current agent has an open Decision Point assignment.
            if (await Ai.Functions.TaskFunctionUserContextHelper.IsDecisionPointTaskAgentAsync(agent, _taskService, _traceLog))
                toolNames.Add("apply-decision");

            // Document tools are implicit, resolved from the agent's documents and task attachments.
            bool hasTaskAttachments = agent != null
                && await Ai.Functions.TaskFunctionUserContextHelper.HasAccessibleTaskAttachmentsAsync(agent, _taskService, _traceLog);

            // The document tools are resolved from the configured tools, whether the agent has
            // documents, whether it has accessible task attachments, and whether it has written
            // documents. A failed document check is logged and the document tools stay enabled.
            foreach (string name in await ImplicitDocumentTools.ResolveAsync(
                profile,
                tools,
                ImplicitDocumentTools.HasDocuments(_documentRepository, agent),
                hasTaskAttachments,
                ex => _traceLog.Warn<MessageBuilder>($"Failed to check documents for agent {agent?.Id}; leaving document tools enabled. {ex.Message}"),
                ImplicitDocumentTools.HasWrittenDocuments(_documentRepository, agent)))
            {
                toolNames.Add(name);
            }

            // Per-task-item attachment tools are contextual: only while the agent has an associated
            // task. Separate from update-task-status (which tracks the item itself).
            if (Ai.Functions.TaskFunctionUserContextHelper.HasAssociatedTask(agent))
            {
                // These two are added on the task association alone. The final filter still
                // removes them unless they are configured or eligibility allows them.
                toolNames.Add("read-task-attachment");
                toolNames.Add("write-task-attachment");
            }

            // Functions excluded at runtime are removed from the system-prompt surface so the model
            // does not advertise unavailable capabilities.
            toolNames.RemoveWhere(name => !tools.ContainsKey(name)
                && !eligibility.AllowsFunction(name));

            // Example: "apply-decision" added above survives only when it is configured or
            // eligibility allows it; otherwise it is removed before returning.
            return toolNames;
        }

        /// <summary>
        /// Set on preview MessageBuilder instances (the system-prompt preview) only; runs never observe this flag.
        /// </summary>
        public bool PreviewOnly { get; set; }

        /// <summary>
        /// The on-demand discovery notice: names the on-demand tool groups and the discovery route (search-tools, then
        /// load-tools), plus the instruction to prefer a dedicated tool over hand-executing multi-step work.
        /// </summary>
        internal static string BuildLoadToolsHint(IReadOnlyList<string> onDemandToolGroups)
        {
            // Blank group names are dropped, and the group sentence is omitted when none remain.
            // Example: ["Publishing", "Translation"] adds " On-demand tool groups in this profile:
            // Publishing, Translation." The text starts with a space so it can be appended to
            // another sentence.
            var names = (onDemandToolGroups ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            string groups = names.Any() ? " On-demand tool groups in this profile: " + string.Join(", ", names) + "." : string.Empty;
            return " More tools exist than are listed: discover them with search-tools (short keywords such as 'translate' or 'publish'), then make them callable with load-tools using the exact returned names." + groups + " Before carrying out a multi-step task by hand with generic item tools (for example translating, publishing, workflow or review changes), run search-tools for a dedicated tool first and prefer it when one exists.";
        }

        internal static async Task<AgentCmsGuidanceBlock> BuildCmsGuidanceAsync(
            Agent agent,
            AgentExecutionContext context,
            ISet<string> availableToolNames,
            ISet<string> loadableToolNames = null)
        {
            // The store scope and the reader follow the same rules used for the context message.
            var scope = AgentStoreScopeResolver.For(agent, context);
            string reader = ContextReaderOf(agent, context);

            // The readable roots are resolved for the reader; when that fails, guidance is built without them.
            IReadOnlyDictionary<string, IReadOnlyList<AgentCmsRoot>> readableRootsByStore = null;
            try
            {
                readableRootsByStore = await AgentCmsGuidance.RootsAsync(scope, ContractAgentReads.Stores,
                    AgentStoreScopeResolver.PersonOf(reader));
            }
            catch (Exception)
            {
                // A failure here is not logged; the guidance is simply built without readable
                // roots.
                readableRootsByStore = null;
            }

            return AgentCmsGuidance.Build(scope, AgentCmsGuidance.Rows(), availableToolNames, readableRootsByStore, loadableToolNames);
        }

        /// <summary>
        /// Builds the hidden CMS guidance that is always added before the per-item context.
        /// Keep this intentionally standalone so workflow/review-only profiles do not accidentally
        /// mention raw HTML capabilities when those functions are not available at runtime.
        /// </summary>
        public IEnumerable<ChatMessage> BuildAgentSystemInstructionMessages(
            AgentCmsGuidanceBlock cmsGuidance,
            ISet<string> availableToolNames = null,
            bool skipTodoInstructions = false,
            bool skipQuickActionInstructions = false,
            bool enableToolCallPruning = false,
            bool includeLoadToolsHint = false,
            IReadOnlyList<string> onDemandToolGroups = null)
        {
            // Always returns at least three messages: the CMS guidance, the tool usage prompt and
            // the media item notice. Quick-action and pruning guidance are added according to
            // their flags, giving at most five.
            bool hasComponentSchemaWithPlaceholders = availableToolNames != null && availableToolNames.Contains("get-component-schema-with-placeholders");
            // When no guidance block was passed, a default one is built with no scope, rows or
            // roots.
            string contentGuidance = cmsGuidance?.Text ?? AgentCmsGuidance.Build(null, null, availableToolNames, null, null).Text;
            List<ChatMessage> msgs = new List<ChatMessage>
            {
                // Hidden CMS guidance travels as a system message.
                new ChatMessage
                {
                    // When the placeholder schema tool is missing, a sentence is appended telling
                    // the model to use only tools available in this run.
                    Role = "system",
                    Content = hasComponentSchemaWithPlaceholders
                        ? contentGuidance
                        : contentGuidance + "\nIf you need tool help for field names, only use a tool that is explicitly available in this run.",
                    Name = "System"
                }
            };

            msgs.Add(new ChatMessage
            {
                Role = "system",
                Content = AgentToolUsagePrompt.Build(includeLoadToolsHint, onDemandToolGroups),
                Name = "System"
            });

            if (!skipQuickActionInstructions)
            {
                // The picker roots line, when present, is appended after a space and closed with a
                // period.
                msgs.Add(new ChatMessage
                {
                    Role = "system",
                    Content = "Quick Action Buttons: Use for helpful choices and confirmations, always for yes/no questions. Append at most one fenced quick_action_buttons block at the end of the message, containing only valid JSON (UI metadata):\n```quick_action_buttons\n{\"headline\":\"Choose a headline\",\"actions\":[{\"label\":\"Summer Adventures\",\"prompt\":\"Use the headline Summer Adventures.\"},{\"label\":\"Custom...\",\"prompt\":\"Use the headline {{headline}}.\",\"behavior\":\"compose\",\"placeholder\":\"Enter a headline\"}]}\n```\nRequire a 2-6 word headline and label + prompt per action, not value. Each prompt is the exact message sent: make it self-contained and include the selected option. Optional: style (primary|secondary|outline|destructive), behavior (submit|compose, default submit), placeholder. For editing before sending, use compose with the full draft/instruction as prompt.\nPrompt placeholders: {{label|type|params}}; text defaults to {{name}} or {{name|text}}. {{page|item|root=GUID}} opens an item picker returning name + ID. GUID params have no braces." + (string.IsNullOrWhiteSpace(cmsGuidance?.PickerRootsLine) ? string.Empty : " " + cmsGuidance.PickerRootsLine + "."),
                    Name = "System"
                });
            }

            msgs.Add(new ChatMessage
            {
                Role = "system",
                Content = "Media Item Display: Use a fenced media_item block with one real image per line: a medium of a content store as <store> {GUID} (the store id the tool named, a space, the medium's id), an agent document as {GUID} alone; |Label is optional. Braces are required; URLs resolve automatically. Analyze inline tool screenshots directly in normal text.\n```media_item\n<store> {GUID}|Product Image\n```",
                Name = "System"
            });

            // The pruning guidance is sent only when the profile enables tool-call pruning.
            if (enableToolCallPruning)
            {
                msgs.Add(new ChatMessage
                {
                    Role = "system",
                    Content = "Pruning Guidance: Free unneeded tool results with a standalone line: prune <tool_call_id>. Alternatively, prune 1 targets the first completed tool invocation in this conversation (1-based chronological index). Each target is one whole invocation, never an item/row/field inside its result. Before pruning, repeat needed IDs, counts and values in an assistant summary. Count actual completed calls, prune each at most once, and never emit more prune commands than calls. Prefer IDs; if a reference is uncertain, skip it. Prune only results no longer needed for reasoning or actions.",
                    Name = "System"
                });
            }

            return msgs;
        }

        /// <summary>
        /// Returns null when the profile or agent is null, when no section is enabled, or when
        /// nothing ends up filled in. Browse history and favorites are fetched for the agent's
        /// owner and then filtered for the reader. The history count setting doubles as the number
        /// of entries requested.
        /// </summary>
        private async Task<UserContextData> BuildUserDataContextAsync(Agent agent, AgentProfile profile, AgentContextData currentContext, string reader)
        {
            if (profile == null || agent == null)
            {
                return null;
            }

            bool includeBrowseHistory = profile.IncludeUserBrowseHistory > 0;
            bool includeFavorites = profile.IncludeUserFavorites;
            // The agent owner's display name is included only when the profile permits it.
            var includeUserIdentity = profile.IncludeUserName && !string.IsNullOrWhiteSpace(agent.UserDisplayName);

            if (!includeBrowseHistory && !includeFavorites && !includeUserIdentity)
            {
                return null;
            }

            var userData = new UserContextData
            {
                UserName = includeUserIdentity ? agent.UserDisplayName : null,
                BrowseHistory = null,
                Favorites = null
            };

            if (includeBrowseHistory && !string.IsNullOrWhiteSpace(agent.UserId))
            {
                try
                {
                    var historyItems = await _userBrowseHistoryStore.GetUserBrowseHistoryAsync(agent.UserId, profile.IncludeUserBrowseHistory);
                    if (historyItems != null && historyItems.Any())
                    {
                        var browseHistory = HistoryRowsFor(historyItems, currentContext, reader);

                        // History is kept only when some rows survive filtering. Favorites, by
                        // contrast, are set to the filtered list even when it is empty.
                        if (browseHistory.Any())
                        {
                            userData = new UserContextData
                            {
                                UserName = userData.UserName,
                                BrowseHistory = browseHistory,
                                Favorites = userData.Favorites
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>("Failed to fetch user browse history: " + ex.Message);
                }
            }

            if (includeFavorites && !string.IsNullOrWhiteSpace(agent.UserId))
            {
                try
                {
                    var favoriteItems = await _userFavoritesService.GetUserFavoritesAsync(agent.UserId);
                    if (favoriteItems != null && favoriteItems.Any())
                    {
                        var favorites = FavoriteRowsFor(favoriteItems, reader);

                        userData = new UserContextData
                        {
                            UserName = userData.UserName,
                            BrowseHistory = userData.BrowseHistory,
                            Favorites = favorites
                        };
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<MessageBuilder>("Failed to fetch user favorites: " + ex.Message);
                }
            }

            // An empty favorites list is non-null, so it alone keeps the user data from being
            // null.
            return (userData.UserName == null && userData.BrowseHistory == null && userData.Favorites == null)
                ? null
                : userData;
        }

        /// <summary>
        /// The reader's browse history rows for replay: the item the agent is already seeing is dropped, and any row
        /// the reader may no longer read is omitted.
        /// </summary>
        internal static List<BrowseHistoryItem> HistoryRowsFor(
            IEnumerable<UserBrowseHistoryEntry> historyItems,
            AgentContextData currentContext,
            string reader)
        {
            // Rows without a store are dropped. The item id is formatted with Guid.ToString, and
            // rows equal to the current item or no longer readable by the reader are removed.
            return (historyItems ?? Enumerable.Empty<UserBrowseHistoryEntry>())
                .Where(historyItem => historyItem != null && historyItem.Store != null)
                .Select(historyItem => new BrowseHistoryItem
                {
                    Store = historyItem.Store,
                    Version = historyItem.ItemVersion,
                    ItemId = historyItem.ItemId.ToString(),
                    Language = historyItem.ItemLanguage,
                    Path = historyItem.ItemPath,
                    ItemName = historyItem.ItemName,
                    VisitedAt = historyItem.VisitedAt
                })
                .Where(historyItem => !IsCurrentContextHistoryItem(historyItem, currentContext))
                .Where(historyItem => MayStillRead(historyItem.Store, historyItem.ItemId, historyItem.Language, reader))
                .ToList();
        }

        /// <summary>
        /// The reader's favorite rows for replay: any row the reader may no longer read is omitted.
        /// </summary>
        internal static List<FavoriteItem> FavoriteRowsFor(
            IEnumerable<UserFavoriteResponse> favoriteItems,
            string reader)
        {
            // Rows without a store or without a version are dropped before mapping, because
            // FavoriteItem needs a concrete version.
            return (favoriteItems ?? Enumerable.Empty<UserFavoriteResponse>())
                .Where(favorite => favorite != null && favorite.Store != null && favorite.Version.HasValue)
                .Select(favorite => new FavoriteItem
                {
                    Store = favorite.Store,
                    Version = favorite.Version.Value,
                    ItemId = favorite.ItemId.ToString(),
                    Language = favorite.Language,
                    Path = favorite.ItemPath,
                    ItemName = favorite.ItemName,
                    Priority = favorite.Priority,
                    CreatedDate = favorite.CreatedDate
                })
                .Where(favorite => MayStillRead(favorite.Store, favorite.ItemId, favorite.Language, reader))
                .ToList();
        }

        /// <summary>The row gate for replayed items: the store must be in the reader's view and the reader must still be
        /// allowed to read the item.</summary>
        internal static bool MayStillRead(string store, string itemId, string language, string reader)
        {
            // The item id must parse, the store must be in the reader's view, and the reader must
            // hold a read grant. The grant is checked at version 0, whatever version the row
            // carries.
            return Guid.TryParse(itemId, out var itemGuid)
                && PersonReadRoute.InView(ContractAgentReads.Stores, store, AgentStoreScopeResolver.PersonOf(reader))
                && AgentAccess.MayReadAs(store, itemGuid, language, 0, reader);
        }

        private static bool IsCurrentContextHistoryItem(BrowseHistoryItem historyItem, AgentContextData currentContext)
        {
            // Without a current item nothing counts as current, so no history row is removed.
            var currentItem = AgentContextCoordinates.Current(currentContext);
            if (historyItem == null || currentItem == null)
                return false;

            // Store and language must match exactly (ordinal) and the versions must be equal. Ids
            // are compared without braces and case-insensitively. Example: "{ABC-...}" matches
            // "abc-..." when the store, language and version also match.
            return string.Equals(historyItem.Store, currentItem.Database, StringComparison.Ordinal)
                && string.Equals(NormalizeGuidLikeString(historyItem.ItemId), NormalizeGuidLikeString(currentItem.Id), StringComparison.OrdinalIgnoreCase)
                && string.Equals(historyItem.Language, currentItem.Language, StringComparison.Ordinal)
                && historyItem.Version == currentItem.Version;
        }

        /// <summary>
        /// Returns true when additionalData key/value duplicates already-exposed current-item fields.
        /// We treat profile identity related keys as redundant when they mirror current context values.
        /// </summary>
        private static bool IsRedundantAdditionalData(KeyValuePair<string, object> kvp, string currentItemId, string currentItemName)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
                return false;

            // "profile" and "profileName" are compared with the current item's name, trimmed and
            // case-insensitive. "profileId" is compared with the current item id after brace
            // normalisation. Example: profileId "{1234...}" with current id "1234..." is
            // redundant.
            if (string.Equals(kvp.Key, "profile", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrWhiteSpace(currentItemName)
                       && string.Equals((kvp.Value?.ToString() ?? string.Empty).Trim(), currentItemName.Trim(), StringComparison.OrdinalIgnoreCase);

            if (string.Equals(kvp.Key, "profileId", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrWhiteSpace(currentItemId)
                       && string.Equals(NormalizeGuidLikeString(kvp.Value?.ToString()), NormalizeGuidLikeString(currentItemId), StringComparison.OrdinalIgnoreCase);

            if (string.Equals(kvp.Key, "profileName", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrWhiteSpace(currentItemName)
                       && string.Equals((kvp.Value?.ToString() ?? string.Empty).Trim(), currentItemName.Trim(), StringComparison.OrdinalIgnoreCase);

            return false;
        }

        /// <summary>
        /// Keeps the source order and drops blank keys. A key named "additionalData" whose value
        /// parses to a dictionary is replaced by its own entries, one level deep. When that value
        /// cannot be parsed, the key is kept like any other. Duplicate keys can result from the
        /// flattening.
        /// </summary>
        private static List<KeyValuePair<string, object>> NormalizeAdditionalData(IDictionary<string, object> additionalData, string currentItemId, string currentItemName)
        {
            var normalized = new List<KeyValuePair<string, object>>();

            if (additionalData == null)
                return normalized;

            foreach (var kvp in additionalData.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key)))
            {
                if (string.Equals(kvp.Key, "additionalData", StringComparison.OrdinalIgnoreCase))
                {
                    var nestedData = TryGetNestedAdditionalData(kvp.Value);
                    if (nestedData != null)
                    {
                        normalized.AddRange(nestedData.Where(nested =>
                            !IsRedundantAdditionalData(nested, currentItemId, currentItemName)));
                        continue;
                    }
                }

                if (IsRedundantAdditionalData(kvp, currentItemId, currentItemName))
                    continue;

                normalized.Add(kvp);
            }

            return normalized;
        }

        /// <summary>
        /// A dictionary value is used directly. A string is parsed as JSON, and any other object is
        /// serialised and then parsed back. Example: "{\"a\":1}" yields one pair a=1, while "plain
        /// text" fails to parse and yields null.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> TryGetNestedAdditionalData(object value)
        {
            if (value == null)
                return null;

            if (value is IDictionary<string, object> dictionaryValue)
                return dictionaryValue.ToList();

            try
            {
                string serialized;
                if (value is string strValue)
                    serialized = strValue;
                else
                    serialized = Newtonsoft.Json.JsonConvert.SerializeObject(value);

                if (string.IsNullOrWhiteSpace(serialized))
                    return null;

                var dictionary = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(serialized);
                return dictionary?.ToList();
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Trims whitespace, then braces. Example: "  {ABC}  " becomes "ABC". Case is left alone
        /// because callers compare case-insensitively.
        /// </summary>
        private static string NormalizeGuidLikeString(string value)
        {
            return (value ?? string.Empty).Trim().Trim('{', '}');
        }

        /// <summary>
        /// A fetch or format failure is logged and yields null, so the block is left out.
        /// </summary>
        private async Task<string> BuildDocumentsMessageAsync(Guid agentId, ISet<string> availableToolNames)
        {
            try
            {
                return DocumentsMessage(await _documentRepository.GetDocumentsForAgentAsync(agentId), availableToolNames);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>("Failed to fetch documents: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The "Documents (uploaded files / agent documents):" context block for a set of
        /// documents, or null when there are none.
        /// </summary>
        internal static string DocumentsMessage(IReadOnlyCollection<AgentDocument> documents, ISet<string> availableToolNames)
        {
            // Each usage line appears only when its tool is on the surface. The update-document
            // line is preferred, and the load-tools variant is offered only when update-document
            // itself is not available.
            bool Has(string name) => availableToolNames != null && availableToolNames.Contains(name);

            if (documents == null || documents.Count == 0)
                return null;

            var sb = new StringBuilder();
            sb.AppendLine("Documents (uploaded files / agent documents):");
            sb.AppendLine("Note: Document contents are not automatically included to avoid context bloat.");
            // IDs are agent document ids only, never content item ids.
            sb.AppendLine("Important: Document IDs listed here are agent document IDs, not content item or media ids.");
            sb.AppendLine("Do not pass agent document IDs to itemId parameters. Use them only with documentId parameters.");
            if (Has("read-agent-document"))
                sb.AppendLine("Use 'read-agent-document' (documentId + offset/limit) to read specific sections.");
            if (Has("grep-agent-document"))
                sb.AppendLine("Use 'grep-agent-document' to search within uploaded document text and, for task agents, task attachment text.");
            // Both variants apply only when at least one listed document was written by the agent.
            if (Has("update-document") && documents.Any(document => AgentDocumentSources.IsAgent(document.Source)))
                sb.AppendLine("Change a document you wrote with 'update-document' (documentId); do not create it again.");
            else if (Has("load-tools") && documents.Any(document => AgentDocumentSources.IsAgent(document.Source)))
                sb.AppendLine("To change a document you wrote, load 'update-document' with load-tools; do not create it again.");
            if (Has("create-document") && documents.Any(Agents.AgentDocumentImageReferences.IsImage))
                sb.AppendLine("To show one of these images in a document you write, use ixrovik-document:<Document ID> as the image source (in HTML also in CSS url()).");

            sb.AppendLine();

            foreach (var d in documents)
            {
                bool isImage = IsImageFile(d.ContentType, d.FileName);
                bool isPdf = IsPdfFile(d.ContentType, d.FileName);
                // Images never report extracted text, even when some was stored.
                bool hasText = !string.IsNullOrWhiteSpace(d.ExtractedText) && !isImage;
                int textLength = hasText ? d.ExtractedText.Length : 0;

                bool fromAgent = AgentDocumentSources.IsAgent(d.Source);
                // Agent-written documents are described first; the format falls back to "text"
                // when FormatOf returns null. Otherwise the kinds are checked in order: image,
                // pdf, text, binary.
                string kind = fromAgent
                    ? $"document you wrote ({Agents.AgentDocumentFormats.FormatOf(d.ContentType, d.FileName) ?? "text"})"
                    : isImage ? "image" : isPdf ? "pdf (inlined)" : hasText ? "text" : "binary";

                sb.AppendLine($"[{d.FileName}] (Document ID: {d.Id})");
                if (fromAgent && !string.IsNullOrWhiteSpace(d.Title)) sb.AppendLine($"- Title: {d.Title}");
                sb.AppendLine($"- ContentType: {(string.IsNullOrWhiteSpace(d.ContentType) ? "(unknown)" : d.ContentType)}");
                sb.AppendLine($"- FileSize: {d.FileSize} bytes");
                sb.AppendLine($"- Kind: {kind}");
                if (hasText) sb.AppendLine($"- ExtractedTextCharacters: {textLength}");
                sb.AppendLine();
            }

            // The trim removes the blank line left after the last document.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Inlines every image document with non-empty bytes as a scaled base64 data URL, each
        /// preceded by a caption line with its id. An image that fails or scales to nothing is
        /// logged and skipped, and a fetch failure yields null.
        /// </summary>
        private async Task<ChatMessage?> BuildImageDocumentsMessageAsync(Guid agentId)
        {
            try
            {
                var documents = await _documentRepository.GetDocumentsForAgentAsync(agentId);
                if (documents == null || !documents.Any())
                    return null;

                var imageDocs = documents.Where(d => IsImageFile(d.ContentType, d.FileName) && d.FileContent != null && d.FileContent.Length > 0).ToList();
                if (imageDocs == null || imageDocs.Count == 0)
                    return null;

                var contentItems = new List<object>
                {
                    new TextChatContent
                    {
                        Type = "text",
                        Text = "Uploaded images (agent documents; IDs are not content item ids):"
                    }
                };

                foreach (var d in imageDocs)
                {
                    try
                    {
                        string base64 = ImageSerializer.GetScaledBase64ImageFromBytes(d.FileContent, d.ContentType, d.FileName, 768);
                        if (string.IsNullOrWhiteSpace(base64))
                        {
                            _traceLog.Warn<MessageBuilder>($"Failed to process image document {d.FileName}");
                            continue;
                        }

                        string mimeType = ImageSerializer.GetImageMimeType(d.ContentType, d.FileName);
                        contentItems.Add(new TextChatContent { Type = "text", Text = $"\n[{d.FileName}] (Document ID: {d.Id}):" });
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
                        _traceLog.Warn<MessageBuilder>($"Error processing image document {d.FileName}: {ex.Message}");
                    }
                }

                // Only the header item is left when no image could be added, so no message is
                // sent.
                if (contentItems.Count <= 1)
                    return null;

                return new ChatMessage
                {
                    Role = "user",
                    Content = contentItems,
                    Name = "ImageDocuments"
                };
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>("Failed to fetch image documents: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Inlines each PDF with non-empty bytes as a base64 file part without scaling. A document
        /// without a file name is labelled with its id plus ".pdf". Failures per document are
        /// logged and skipped, and a header-only result yields null.
        /// </summary>
        private async Task<ChatMessage?> BuildPdfDocumentsMessageAsync(Guid agentId)
        {
            try
            {
                var documents = await _documentRepository.GetDocumentsForAgentAsync(agentId);
                if (documents == null || !documents.Any())
                    return null;

                var pdfDocs = documents.Where(d => IsPdfFile(d.ContentType, d.FileName) && d.FileContent != null && d.FileContent.Length > 0).ToList();
                if (pdfDocs.Count == 0)
                    return null;

                var contentItems = new List<object>
                {
                    new TextChatContent
                    {
                        Type = "text",
                        Text = "Uploaded PDF documents (agent documents; IDs are not content item ids):"
                    }
                };

                foreach (var d in pdfDocs)
                {
                    try
                    {
                        string base64 = Convert.ToBase64String(d.FileContent!);

                        contentItems.Add(new TextChatContent { Type = "text", Text = $"\n[{d.FileName}] (Document ID: {d.Id}):" });

                        contentItems.Add(new FileChatContent
                        {
                            Type = "file",
                            File = new FileContentData
                            {
                                Filename = d.FileName ?? $"{d.Id}.pdf",
                                FileData = $"data:application/pdf;base64,{base64}"
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Warn<MessageBuilder>($"Error processing PDF document {d.FileName}: {ex.Message}");
                    }
                }

                // As with images, a count of one means only the header, so null is returned.
                if (contentItems.Count <= 1)
                    return null;

                return new ChatMessage
                {
                    Role = "user",
                    Content = contentItems,
                    Name = "PdfDocuments"
                };
            }
            catch (Exception ex)
            {
                _traceLog.Warn<MessageBuilder>("Failed to fetch PDF documents: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A call counts as pruned when IsPruned is true or FunctionError equals "PRUNED" in any
        /// case. A null call is not pruned.
        /// </summary>
        private static bool IsToolCallPruned(AgentToolCall toolCall)
        {
            if (toolCall == null) return false;
            return (toolCall.IsPruned == true) || (!string.IsNullOrEmpty(toolCall.FunctionError) && toolCall.FunctionError.Equals("PRUNED", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks the content type first, lowercased, for an "image/" prefix, and then falls back
        /// to the file extension. Example: "photo.JPG" with a content type of
        /// "application/octet-stream" still counts as an image.
        /// </summary>
        private static bool IsImageFile(string contentType, string fileName)
        {
            if (string.IsNullOrWhiteSpace(contentType) && string.IsNullOrWhiteSpace(fileName))
                return false;

            string ct = contentType?.ToLowerInvariant() ?? "";
            if (ct.StartsWith("image/"))
                return true;

            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp";
        }

        /// <summary>
        /// Accepts either PDF content type in any case, else a ".pdf" extension. Both inputs blank
        /// gives false.
        /// </summary>
        private static bool IsPdfFile(string contentType, string fileName)
        {
            if (string.IsNullOrWhiteSpace(contentType) && string.IsNullOrWhiteSpace(fileName))
                return false;

            string ct = contentType?.ToLowerInvariant() ?? "";
            if (ct == "application/pdf" || ct == "application/x-pdf")
                return true;

            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return ext == ".pdf";
        }
    }
}
