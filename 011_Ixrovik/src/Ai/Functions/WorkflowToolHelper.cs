using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Workflows;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Shared workflow read/write core (WP-6, H-3): ONE arity-checked argument parse and ONE exact coordinate read, so a
    /// read-only caller cannot exercise a different (write-capable) parser or read path than its manifest advertises (ADR-0011 §19).
    /// </summary>
    internal static class WorkflowToolHelper
    {
        /// <summary>
        /// The only coordinate version TryParse accepts; the parse checks the literal 1 itself, so
        /// raising this constant alone does not change what is accepted.
        /// </summary>
        internal const int CurrentCoordinateVersion = 1;

        private static readonly HashSet<string> ReadMembers = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "coordinateVersion", "store", "itemId", "language", "version"
        };
        /// <summary>
        /// Execute accepts the read members plus command and comment, so every valid read argument
        /// set is also valid in shape for execute.
        /// </summary>
        private static readonly HashSet<string> ExecuteMembers = new HashSet<string>(ReadMembers, System.StringComparer.Ordinal)
        {
            "command", "comment"
        };

        internal sealed class Arguments
        {
            internal int CoordinateVersion { get; set; }
            internal string Store { get; set; }
            internal Guid ItemId { get; set; }
            internal string Language { get; set; }
            internal int Version { get; set; }
            internal string Command { get; set; }
            internal string Comment { get; set; }

            /// <summary>The parsed coordinate as a content edit coordinate.</summary>
            internal ContentEditCoordinate ToCoordinate() => new ContentEditCoordinate(new ContentItemAddress(Store, ItemId), Language, Version);
        }

        internal static bool TryParseRead(string json, out Arguments parsed, out string error) => TryParse(json, false, out parsed, out error);
        internal static bool TryParseExecute(string json, out Arguments parsed, out string error) => TryParse(json, true, out parsed, out error);

        private static bool TryParse(string json, bool requireCommand, out Arguments parsed, out string error)
        {
            parsed = null;
            error = null;
            JObject value;
            try
            {
                // Duplicate property names are made a parse error, so that "first or last wins"
                // cannot select a different coordinate than the caller appeared to send.
                value = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            }
            catch
            {
                error = "One exact workflow item coordinate object is required";
                return false;
            }

            HashSet<string> allowedMembers = requireCommand ? ExecuteMembers : ReadMembers;
            // Member names are checked with ordinal comparison, so "ItemId" or any extra member
            // rejects the whole call rather than being ignored.
            if (value.Properties().Any(property => !allowedMembers.Contains(property.Name)))
            {
                error = "Only the exact workflow coordinate members are accepted; legacy, unknown, and incorrectly cased members are inactive";
                return false;
            }

            JToken coordinateVersion = value["coordinateVersion"];
            // The value must be a JSON integer token; the string "1" or the number 1.0 is
            // rejected. Parsing into a long keeps a very large integer from throwing.
            if (coordinateVersion == null || coordinateVersion.Type != JTokenType.Integer || !long.TryParse(value["coordinateVersion"].ToString(), out long parsedCoordinateVersion) || parsedCoordinateVersion != 1)
            {
                error = "coordinateVersion 1 is required; legacy workflow arguments are inactive";
                return false;
            }

            string store = ExactString(value, "store");
            // The store must be an exact string: no surrounding whitespace, no NUL, and at most
            // 450 characters. Blank or padded values are rejected rather than trimmed.
            if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0)
            {
                error = "An exact content store identity is required";
                return false;
            }

            string itemId = ExactString(value, "itemId");
            // The item ID must be a GUID with no padding and must not be the all-zero GUID. A path
            // string fails the GUID parse.
            if (string.IsNullOrWhiteSpace(itemId) || itemId != itemId.Trim() || !Guid.TryParse(itemId, out Guid parsedItemId) || parsedItemId == Guid.Empty)
            {
                error = "A non-empty item GUID is required; paths are inactive";
                return false;
            }

            string language = ExactString(value, "language");
            // "*" is refused so that the language always names exactly one language, never a
            // wildcard.
            if (string.IsNullOrWhiteSpace(language) || language.Length > 50 || language == "*" || language != language.Trim() || language.IndexOf('\0') >= 0)
            {
                error = "An exact item language is required";
                return false;
            }

            JToken versionToken = value["version"];
            // The version must be a JSON integer from 1 to int.MaxValue, which makes the cast to
            // int below lossless.
            if (versionToken == null || versionToken.Type != JTokenType.Integer || !long.TryParse(value["version"].ToString(), out long parsedVersion) || parsedVersion <= 0 || parsedVersion > int.MaxValue)
            {
                error = "An exact positive item version is required; latest-version selectors are inactive";
                return false;
            }

            string command = null;
            string comment = null;
            if (requireCommand)
            {
                command = ExactString(value, "command");
                if (string.IsNullOrWhiteSpace(command) || command != command.Trim() || command.IndexOf('\0') >= 0)
                {
                    error = "An exact workflow command display name or command ID is required";
                    return false;
                }

                // A missing comment and an explicit JSON null both leave Comment null; any other
                // non-string type is rejected.
                if (value["comment"] != null && value["comment"].Type != JTokenType.Null)
                {
                    comment = ExactString(value, "comment");
                    if (comment == null || comment.IndexOf('\0') >= 0)
                    {
                        error = "Workflow comment must be a string when supplied";
                        return false;
                    }
                }
            }

            parsed = new Arguments
            {
                CoordinateVersion = CurrentCoordinateVersion,
                Store = store,
                ItemId = parsedItemId,
                Language = language,
                Version = (int)parsedVersion,
                Command = command,
                Comment = comment
            };
            return true;
        }

        /// <summary>
        /// The version exactly as named — the version axis is absolute, so there is no "Latest" resolution (H-A8/H-A11);
        /// <c>null</c> when the read row does not match the coordinate exactly.
        /// </summary>
        internal static AgentItemRow ReadExact(Arguments arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }

            AgentItemRow item = ContractAgentReads.Describe(arguments.Store, arguments.ItemId, arguments.Language, arguments.Version);
            // Each field of the row returned is compared again with the request, using ordinal
            // comparison for store and language. A backend that falls back to another version or
            // language then gives null, not a near match.
            return item != null && item.Id == arguments.ItemId && item.Version == arguments.Version
                && string.Equals(item.Store, arguments.Store, StringComparison.Ordinal)
                && string.Equals(item.Language, arguments.Language, StringComparison.Ordinal) ? item : null;
        }

        /// <summary>The item's workflow state and the commands currently offered on it.</summary>
        internal sealed class WorkflowInfo
        {
            internal WorkflowInfo(ContentWorkflowState state, IReadOnlyList<WorkflowCommandDescriptor> commands)
            {
                // State is required, so the properties below never need a null check. Null
                // commands become an empty list.
                State = state ?? throw new ArgumentNullException(nameof(state));
                Commands = commands ?? Array.Empty<WorkflowCommandDescriptor>();
            }

            internal ContentWorkflowState State { get; }
            internal IReadOnlyList<WorkflowCommandDescriptor> Commands { get; }

            internal Guid? WorkflowId => IdOf(State.WorkflowKey);
            internal string WorkflowName => State.WorkflowName;
            internal Guid? StateId => IdOf(State.StateKey);
            internal string StateName => State.StateName ?? string.Empty;
            internal bool IsFinal => State.IsFinal;

            private static Guid? IdOf(string key)
                => Guid.TryParse(key, out Guid id) && id != Guid.Empty ? id : (Guid?)null;
        }

        /// <summary>
        /// The item's workflow state and the commands currently offered on it; <c>null</c> when the item coordinate is incomplete
        /// or the item carries no workflow state. Without a workflow facet the state is returned with no commands.
        /// </summary>
        internal static WorkflowInfo TryGetWorkflowInfo(IContentExtensions extensions, AgentItemRow item)
        {
            // An incomplete coordinate gives null before the backend is consulted.
            if (item == null || string.IsNullOrWhiteSpace(item.Store) || string.IsNullOrWhiteSpace(item.Language) || item.Version <= 0)
            {
                return null;
            }

            ContentRef reference = item.Stub.Reference;
            // The workflow state is read through the content backend directly.
            ContentWorkflowState state = ContractAgentReads.ReadBackend(reference.StoreId)?.Browse?.WorkflowOf(reference);
            if (state == null)
            {
                return null;
            }

            // The commands the store currently offers on this version, read through the workflow facet only; without the
            // facet there are no offers. Enumeration offers nothing to run.
            IWorkflowCommandsExtension facet = extensions?.Of<IWorkflowCommandsExtension>(reference.StoreId);
            // A missing facet, or a null from it, leaves the command list empty while the state is
            // still returned.
            IReadOnlyList<WorkflowCommandDescriptor> commands = facet?.OfferedCommandsOf(reference);
            return new WorkflowInfo(state, commands);
        }

        /// <summary>
        /// Whether the supplied command resolves to a non-hidden command of the coordinate's workflow — and if so, whether performing
        /// it puts the version on the live site (Ixrovik §38.2.7, S-A6). The command is resolved display-name-or-GUID through the
        /// ONE resolver (<see cref="WorkflowCommandResolver"/>, WP-9). <c>null</c> when the command is not found or its effect
        /// cannot be read.
        /// </summary>
        internal static bool? CommandGoesLive(Arguments arguments)
            => CommandGoesLive(ServiceLocator.ServiceProvider?.GetService(typeof(IContentExtensions)) as IContentExtensions, arguments);

        internal static bool? CommandGoesLive(IContentExtensions extensions, Arguments arguments)
        {
            if (extensions == null || arguments == null || string.IsNullOrWhiteSpace(arguments.Command))
            {
                return null;
            }

            // The item and its commands are read under system content scope.
            using (SystemContentScope.Enter())
            {
                ContentRef reference = ReadExact(arguments)?.Stub?.Reference;
                IWorkflowCommandsExtension facet = reference == null ? null : extensions.Of<IWorkflowCommandsExtension>(reference.StoreId);
                if (facet == null)
                {
                    return null;
                }

                WorkflowCommandResolver.Resolution resolution = WorkflowCommandResolver.Resolve(
                    ToOptions(facet.CommandsOf(reference)?.Where(command => command != null && !command.IsHidden).ToList()), arguments.Command);
                // Ambiguous and not-found both give null, the same as an effect that cannot be
                // read. Callers cannot tell these cases apart.
                return resolution.Status != WorkflowCommandResolver.ResolutionStatus.Found
                    ? (bool?)null
                    : facet.EffectOf(reference, resolution.Match.Id)?.GoesLive;
            }
        }

        /// <summary>A workflow's commands as the pure resolver's projection (display name + GUID).</summary>
        internal static List<WorkflowCommandResolver.CommandOption> ToOptions(IReadOnlyList<WorkflowCommandDescriptor> commands)
            => (commands ?? Array.Empty<WorkflowCommandDescriptor>()).Select(command => new WorkflowCommandResolver.CommandOption(command.Id, command.Name)).ToList();

        private static string ExactString(JObject value, string name)
        {
            JToken token = value[name];
            return token == null || token.Type != JTokenType.String ? null : (string)value[name];
        }

        /// <summary>The usual initiator — whose act this is (Ixrovik §38.7.2, WP-4) — or <c>null</c> when no identifiable one initiated it.</summary>
        internal static ContentSubject ResolveInitiatingSubject(AgentFunctionCallContext context, User executionUser, IContentSubjectResolver subjects)
        {
            if (subjects == null)
            {
                throw new ArgumentNullException(nameof(subjects));
            }

            string reader = AgentToolReadGate.ReaderOf(context, executionUser);
            return string.IsNullOrWhiteSpace(reader) ? null : subjects.Describe(reader);
        }

        /// <summary>
        /// The OTHER initiators this request derives from (H-19) resolved to identities, or <c>null</c> when the chain names one
        /// this boundary cannot resolve.
        /// </summary>
        internal static IReadOnlyList<ContentSubject> OtherInitiatorsOf(AgentFunctionCallContext context, User executionUser, IContentSubjectResolver subjects)
        {
            if (subjects == null)
            {
                throw new ArgumentNullException(nameof(subjects));
            }

            IReadOnlyList<string> siblings = AgentToolReadGate.SiblingReadersOf(context, executionUser);
            var others = new List<ContentSubject>();
            // This starts at index 1, so the first entry of the sibling list is skipped and the
            // rest are taken as the other initiators.
            for (int i = 1; i < siblings.Count; i++)
            {
                // A single unresolvable or blank sibling gives null for the whole chain rather
                // than a shortened list, so callers cannot proceed on a partial set of identities.
                ContentSubject other = string.IsNullOrWhiteSpace(siblings[i]) ? null : subjects.Describe(siblings[i]);
                if (other == null)
                {
                    return null;
                }

                others.Add(other);
            }

            return others;
        }

        /// <summary>Whether every initiator may read the item — and so the request — <b>at view scope</b>, through the ONE read gate (H-16).</summary>
        internal static bool CanRead(ContentSubject subject, IReadOnlyList<ContentSubject> others, AgentItemRow item)
        {
            if (subject == null || item == null || others == null)
            {
                return false;
            }

            // The primary initiator comes first, then the others. A null other yields a null user
            // name, and that name goes to the read gate unchanged.
            return AgentToolReadGate.MayReadAll(item, new[] { subject.UserName }.Concat(others.Select(other => other?.UserName)).ToList());
        }

        /// <summary>
        /// Whether every OTHER initiator may change the item's workflow on this version (Ixrovik §38.7.2, H-13), each asked under
        /// their own identity through the store's access surface. No other initiator means nothing to check.
        /// </summary>
        internal static bool OthersMayWriteInWorkflow(IReadOnlyList<ContentSubject> others, AgentItemRow item)
        {
            if (others == null || item == null)
            {
                return false;
            }

            // An empty list allows the action; a null list or a null item denies it.
            if (others.Count == 0)
            {
                return true;
            }

            ContentRef reference = item.Stub.Reference;
            IContentAccess access = ContractAgentReads.Stores?.Resolve(reference.StoreId)?.Access;
            if (access == null)
            {
                return false;
            }

            foreach (ContentSubject other in others)
            {
                // Each initiator is re-resolved by user name, so a name that cannot be resolved
                // denies the action.
                ContentSubject subject = AgentAccess.NamedSubject(other?.UserName);
                if (subject == null)
                {
                    return false;
                }

                try
                {
                    if (!access.MayWriteInWorkflow(reference, subject))
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    // An inconclusive verdict counts as no permission.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The same read, keeping only the commands the store would OFFER to EVERY one of the initiators, under their own identity
        /// (Ixrovik §38.7.2, "the commands each offers are intersected"). Only ever narrows: no initiator, or no command, changes
        /// nothing, so a single-initiator chain reads exactly as <see cref="TryGetWorkflowInfo(IContentExtensions, AgentItemRow)"/> does.
        /// </summary>
        internal static WorkflowInfo TryGetWorkflowInfo(IContentExtensions extensions, AgentItemRow item, IReadOnlyList<ContentSubject> others, IActingContextSwitcher actingContext)
        {
            WorkflowInfo info = TryGetWorkflowInfo(extensions, item);
            // A single initiator, or no offered commands, returns the unnarrowed read unchanged.
            if (info == null || others == null || others.Count == 0 || info.Commands.Count == 0)
            {
                return info;
            }

            // The same facet read as above, now impersonating each other initiator.
            ContentRef reference = item.Stub.Reference;
            IWorkflowCommandsExtension facet = extensions?.Of<IWorkflowCommandsExtension>(reference.StoreId);
            IEnumerable<WorkflowCommandDescriptor> commands = info.Commands;
            foreach (ContentSubject other in others)
            {
                IReadOnlyList<WorkflowCommandDescriptor> offered;
                // The offered commands are read inside the impersonation scope, which is disposed
                // before the next initiator's read.
                using (actingContext.Impersonate(other))
                {
                    offered = facet?.OfferedCommandsOf(reference);
                }

                // When the facet is missing or returns null, the ID set is empty and all commands
                // are removed, so this step can only narrow the result.
                HashSet<Guid> ids = new HashSet<Guid>((offered ?? Array.Empty<WorkflowCommandDescriptor>()).Where(command => command != null).Select(command => command.Id));
                // ToList is needed here because the loop rebinds ids on each pass; it takes a
                // snapshot, so the result is the intersection of all the initiators' offers, kept
                // in the original order.
                commands = commands.Where(command => ids.Contains(command.Id)).ToList();
            }

            return new WorkflowInfo(info.State, commands.ToList());
        }
    }
}
