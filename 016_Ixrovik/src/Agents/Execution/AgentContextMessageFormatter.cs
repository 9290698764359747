/*
 * Builds the plain-text context block handed to an agent from an AgentContextFormatInput, or
 * returns null when the input is null or carries nothing worth showing. Format writes sections in
 * a fixed order (date, user context, editor state, context snapshots, agent-created legend,
 * current item, selected text, focused field, comment thread, components, other items, child
 * agents, additional data), and each section appears only when its data is present. HasContent
 * applies the same presence tests up front, so an input with no data never yields a bare end
 * marker. The small helpers Value, Braced and Add turn blank or missing values into fixed
 * placeholders or omit them, so every entry line keeps the same " | "-separated shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Ixrovik.Agents.Execution
{
    public static class AgentContextMessageFormatter
    {
        /// <summary>
        /// Used only by AppendSnapshot, so snapshot objects print with camelCase property names and
        /// without null properties; AdditionalData objects go through SerializeCompact, which uses
        /// default settings instead.
        /// </summary>
        private static readonly JsonSerializerSettings SnapshotJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
        };

        public static string Format(AgentContextFormatInput input)
        {
            // Returning null here instead of an empty string lets callers tell "no context" apart
            // from a block that only holds the end marker.
            if (input == null || !HasContent(input))
            {
                return null;
            }

            var builder = new StringBuilder();

            if (input.CurrentDate.HasValue)
            {
                builder.AppendLine($"Today's date: {FormatDate(input.CurrentDate.Value)}");
                builder.AppendLine();
            }

            // The user-context header is written only when at least one of its three parts would
            // print a line under it.
            if (!string.IsNullOrWhiteSpace(input.UserName) ||
                (input.BrowseHistory?.Any() ?? false) ||
                (input.Favorites?.Any() ?? false))
            {
                builder.AppendLine("--- USER CONTEXT ---");
                if (!string.IsNullOrWhiteSpace(input.UserName))
                {
                    builder.AppendLine($"  User Name: {input.UserName}");
                }

                if (input.BrowseHistory?.Any() == true)
                {
                    builder.AppendLine("  Recent Browse History:");
                    // Only the first five history entries, in enumeration order, are listed;
                    // favorites below are listed in full.
                    var recentHistory = input.BrowseHistory.Take(5).ToList();
                    for (var i = 0; i < recentHistory.Count; i++)
                    {
                        var item = recentHistory[i];
                        builder.AppendLine($"    {i + 1}. {Value(item.Name, "(unnamed)")} | path={Value(item.Path)} | lang={Value(item.Language)} | store={Value(item.Store)} | id={Value(item.ItemId)} | version={item.Version} | visited={item.VisitedAt:yyyy-MM-dd HH:mm}");
                    }
                }

                if (input.Favorites?.Any() == true)
                {
                    builder.AppendLine("  Favorite Items:");
                    for (var i = 0; i < input.Favorites.Count; i++)
                    {
                        var item = input.Favorites[i];
                        builder.AppendLine($"    {i + 1}. {Value(item.Name, "(unnamed)")} | path={Value(item.Path)} | lang={Value(item.Language)} | store={Value(item.Store)} | id={Value(item.ItemId)} | version={item.Version} | priority={item.Priority}");
                    }
                }

                builder.AppendLine();
            }

            // A null HasPageLoaded leaves pageLoaded out entirely, while true or false prints yes
            // or no; both values share one line joined with " | ".
            if (!string.IsNullOrWhiteSpace(input.ActiveWorkspace) ||
                input.HasPageLoaded.HasValue)
            {
                builder.AppendLine(">>> EDITOR STATE <<<");
                var state = new List<string>();
                if (!string.IsNullOrWhiteSpace(input.ActiveWorkspace))
                {
                    state.Add($"workspace={input.ActiveWorkspace}");
                }

                if (input.HasPageLoaded.HasValue)
                {
                    state.Add($"pageLoaded={(input.HasPageLoaded.Value ? "yes" : "no")}");
                }

                builder.AppendLine($"  {string.Join(" | ", state)}");
                builder.AppendLine();
            }

            // AppendSnapshot skips a null snapshot, so this section can hold just one of the two
            // lines.
            if (input.StartedFrom != null || input.CurrentlyViewing != null)
            {
                builder.AppendLine(">>> EDITOR CONTEXT SOURCES <<<");
                AppendSnapshot(builder, "startedFrom", input.StartedFrom);
                AppendSnapshot(builder, "currentlyViewing", input.CurrentlyViewing);
                builder.AppendLine();
            }

            // The legend is written whenever the current item, any other item or any component
            // carries the agent-created flag, so the "agent-created" token that appears in those
            // later lines is explained before them.
            if (HasAgentCreatedEntry(input))
            {
                builder.AppendLine("  Legend: agent-created = created by the AI agent");
            }

            if (input.CurrentItem != null)
            {
                builder.AppendLine(">>> CURRENTLY LOADED ITEM (Primary focus) <<<");
                builder.AppendLine($"  {FormatItem(input.CurrentItem)}");
                builder.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(input.SelectedText))
            {
                builder.AppendLine("--- SELECTED TEXT ---");
                builder.AppendLine($"\"{input.SelectedText}\"");
                builder.AppendLine();
            }

            if (input.Field != null)
            {
                builder.AppendLine("--- FOCUSED FIELD ---");
                var field = input.Field;
                // Name, id and type are always present, with placeholders when blank; the item and
                // path parts are added only when there is data for them.
                var fieldParts = new List<string> { $"name={Value(field.Name, "(unknown)")}", $"id={Braced(field.Id)}", $"type={Value(field.Type, "(unknown)")}" };
                if (!string.IsNullOrWhiteSpace(field.ItemName) || !string.IsNullOrWhiteSpace(field.ItemId))
                {
                    fieldParts.Add($"item={Value(field.ItemName, "(unnamed)")} ({Braced(field.ItemId)})");
                }

                if (!string.IsNullOrWhiteSpace(field.ItemPath))
                {
                    fieldParts.Add($"path={field.ItemPath}");
                }

                // Store, language and version are packed into one part that holds its own " | "
                // separators, so they join the line in the same style as the other parts.
                fieldParts.Add($"store={Value(field.Store, "unresolved (audit-only)")} | lang={Value(field.Language)} | version={field.Version}");
                builder.AppendLine($"  {string.Join(" | ", fieldParts)}");
                builder.AppendLine();
            }

            if (input.Comment != null)
            {
                builder.AppendLine("--- COMMENT CONTEXT ---");
                var comment = input.Comment;
                // Id and quoted text are always printed, with blank text shown as empty quotes;
                // author, field and item appear only when non-blank through Add.
                var commentParts = new List<string> { $"id={Value(comment.Id)}", $"text=\"{Value(comment.Text, string.Empty)}\"" };
                Add(commentParts, "author", comment.Author);
                Add(commentParts, "field", comment.FieldName);
                Add(commentParts, "item", comment.ItemName);
                if (!string.IsNullOrWhiteSpace(comment.SelectedText))
                {
                    commentParts.Add($"selected=\"{comment.SelectedText}\"");
                }

                builder.AppendLine($"  {string.Join(" | ", commentParts)}");

                // Surface the existing thread so the editor agent can reply to it via
                // add-comment instead of always creating a fresh top-level comment.
                var thread = comment.Thread?.Where(entry => entry != null).ToList();
                // A null Thread makes the count null, and the comparison is then false, so no
                // conversation block is written.
                if (thread?.Count > 0)
                {
                    // One entry reads "1 comment" and three read "3 comments"; entries are
                    // numbered from 1 in the order the list holds them.
                    builder.AppendLine($"  Conversation ({thread.Count} {(thread.Count == 1 ? "comment" : "comments")}, oldest first):");
                    for (var i = 0; i < thread.Count; i++)
                    {
                        var entry = thread[i];
                        var threadParts = new List<string> { $"id={Value(entry.Id)}" };
                        Add(threadParts, "author", entry.Author);
                        Add(threadParts, "created", entry.Created);
                        if (!string.IsNullOrWhiteSpace(entry.ParentCommentId))
                        {
                            threadParts.Add($"replyTo={entry.ParentCommentId}");
                        }

                        builder.AppendLine($"    {i + 1}. {string.Join(" | ", threadParts)}: \"{Value(entry.Text, string.Empty)}\"");
                    }

                    // Restate the reply instruction here: {parentCommentId} is useless without
                    // knowing that add-comment is the right call for joining an existing thread.
                    builder.AppendLine($"  To append to this conversation, call add-comment with parentCommentId={Value(comment.Id)}.");
                }

                builder.AppendLine();
            }

            if (input.Components?.Any() == true)
            {
                builder.AppendLine("--- COMPONENTS IN CONTEXT ---");
                for (var i = 0; i < input.Components.Count; i++)
                {
                    var component = input.Components[i];
                    // Unnamed components keep their slot as "(unnamed)", and a blank id prints as
                    // {(unknown)}, so each component line starts with the same three parts.
                    var parts = new List<string> { Value(component.Name, "(unnamed)"), $"type={Value(component.Type, "(unknown)")}", $"id={Braced(component.Id)}" };
                    if (!string.IsNullOrWhiteSpace(component.RenderingItemId))
                    {
                        parts.Add($"rendering={Braced(component.RenderingItemId)}");
                    }

                    if (!string.IsNullOrWhiteSpace(component.PageName) || !string.IsNullOrWhiteSpace(component.PageId))
                    {
                        parts.Add($"page={Value(component.PageName, "(unnamed)")} ({Braced(component.PageId)})");
                    }

                    if (!string.IsNullOrWhiteSpace(component.PagePath))
                    {
                        parts.Add($"pagePath={component.PagePath}");
                    }

                    parts.Add($"store={Value(component.Store, "unresolved (audit-only)")} | lang={Value(component.Language)} | version={component.Version}");
                    // Components add the "agent-created" marker themselves; FormatItem does the
                    // same for current and other items.
                    if (component.CreatedByAgent)
                    {
                        parts.Add("agent-created");
                    }

                    builder.AppendLine($"  {i + 1}. {string.Join(" | ", parts)}");
                }

                builder.AppendLine();
            }

            if (input.OtherItems?.Any() == true)
            {
                builder.AppendLine("--- OTHER ITEMS IN CONTEXT ---");
                for (var i = 0; i < input.OtherItems.Count; i++)
                {
                    builder.AppendLine($"  {i + 1}. {FormatItem(input.OtherItems[i])}");
                }

                builder.AppendLine();
            }

            if (input.ChildAgents?.Any() == true)
            {
                builder.AppendLine("--- CHILD AGENTS ---");
                for (var i = 0; i < input.ChildAgents.Count; i++)
                {
                    var child = input.ChildAgents[i];
                    // The :D format prints the agent id as a plain hyphenated GUID with no braces.
                    builder.AppendLine($"  {i + 1}. {Value(child.Name, "(unnamed)")} | id={child.AgentId:D} | profile={Value(child.ProfileName)} | status={Value(child.Status)} | task={Value(child.Task)}");
                }

                builder.AppendLine();
            }

            if (input.AdditionalData?.Any() == true)
            {
                builder.AppendLine("--- ADDITIONAL DATA ---");
                foreach (var pair in input.AdditionalData)
                {
                    // Null prints "(null)", strings and value types use ToString (the number 3
                    // prints as 3), and any other object is written as compact JSON, so a list of
                    // "a" and "b" prints as ["a","b"].
                    var value = pair.Value == null
                        ? "(null)"
                        : pair.Value is string || pair.Value is ValueType
                            ? pair.Value.ToString()
                            : SerializeCompact(pair.Value);
                    builder.AppendLine($"  {pair.Key}: {value}");
                }

                builder.AppendLine();
            }

            // The closing marker is written whenever any section was produced, so the block always
            // ends the same way.
            builder.AppendLine("=== END CONTEXT ===");
            return builder.ToString();
        }

        /// <summary>
        /// Mirrors the conditions that open each section in Format; a new section needs its
        /// condition added here as well, or an input that carries only that data returns null.
        /// </summary>
        private static bool HasContent(AgentContextFormatInput input)
        {
            return input.CurrentDate.HasValue ||
                   !string.IsNullOrWhiteSpace(input.UserName) ||
                   (input.BrowseHistory?.Any() ?? false) ||
                   (input.Favorites?.Any() ?? false) ||
                   !string.IsNullOrWhiteSpace(input.ActiveWorkspace) ||
                   input.HasPageLoaded.HasValue ||
                   input.StartedFrom != null ||
                   input.CurrentlyViewing != null ||
                   input.CurrentItem != null ||
                   (input.OtherItems?.Any() ?? false) ||
                   !string.IsNullOrWhiteSpace(input.SelectedText) ||
                   input.Field != null ||
                   input.Comment != null ||
                   (input.Components?.Any() ?? false) ||
                   (input.ChildAgents?.Any() ?? false) ||
                   (input.AdditionalData?.Any() ?? false);
        }

        /// <summary>
        /// Null entries in the item or component lists count as not agent-created instead of
        /// throwing.
        /// </summary>
        private static bool HasAgentCreatedEntry(AgentContextFormatInput input)
        {
            return (input.CurrentItem?.CreatedByAgent ?? false) ||
                   (input.OtherItems?.Any(item => item?.CreatedByAgent ?? false) ?? false) ||
                   (input.Components?.Any(component => component?.CreatedByAgent ?? false) ?? false);
        }

        /// <summary>
        /// Tolerates a null item: it then prints "(unnamed) | id={(unknown)} | path=N/A | lang=N/A
        /// | version=0 | store=unresolved (audit-only)". The template part appears only when the
        /// template name or the type key is set.
        /// </summary>
        private static string FormatItem(AgentContextItemEntry item)
        {
            var parts = new List<string> { Value(item?.Name, "(unnamed)"), $"id={Braced(item?.Id)}", $"path={Value(item?.Path)}" };
            if (!string.IsNullOrWhiteSpace(item?.TemplateName) || !string.IsNullOrWhiteSpace(item?.TypeKey))
            {
                parts.Add($"template={Value(item?.TemplateName, "(unknown)")} (typeKey={Value(item?.TypeKey, "(unknown)")})");
            }

            parts.Add($"lang={Value(item?.Language)}");
            parts.Add($"version={item?.Version ?? 0}");
            parts.Add($"store={Value(item?.Store, "unresolved (audit-only)")}");
            if (item?.CreatedByAgent == true)
            {
                parts.Add("agent-created");
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Writes the offset by hand from its sign and absolute value: an offset of -5:30 gives
        /// sign "-" and duration 5:30, so the suffix reads UTC-05:30. The invariant culture keeps
        /// the date digits and the day name in English.
        /// </summary>
        private static string FormatDate(DateTimeOffset value)
        {
            var offset = value.Offset;
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            var absolute = offset.Duration();
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd} ({1}, UTC{2}{3:00}:{4:00})", value, value.DayOfWeek, sign, absolute.Hours, absolute.Minutes);
        }

        /// <summary>
        /// Writes one indented line "name: {json}" with no line breaks, using the camelCase
        /// settings above.
        /// </summary>
        private static void AppendSnapshot(StringBuilder sb, string name, object snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            sb.AppendLine($"  {name}: {Newtonsoft.Json.JsonConvert.SerializeObject(snapshot, Newtonsoft.Json.Formatting.None, SnapshotJsonSettings)}");
        }

        /// <summary>
        /// Any exception during serialization falls back to the object's ToString, so one value
        /// that cannot be serialized does not stop the whole context block.
        /// </summary>
        private static string SerializeCompact(object value)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                return value?.ToString() ?? "(null)";
            }
        }

        /// <summary>
        /// Trims whitespace and then every leading and trailing brace before wrapping once: " {abc}
        /// " becomes {abc}, "{{x}}" becomes {x}, and null, blank or "{}" becomes {(unknown)}.
        /// </summary>
        private static string Braced(string value)
        {
            var normalized = (value ?? string.Empty).Trim().Trim('{', '}');
            return string.IsNullOrWhiteSpace(normalized) ? "{(unknown)}" : $"{{{normalized}}}";
        }

        /// <summary>
        /// Whitespace-only values count as missing and are replaced by the fallback, "N/A" unless
        /// another one is given.
        /// </summary>
        private static string Value(string value, string fallback = "N/A")
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Adds "name=value" only for non-blank values, so optional details drop out of the line
        /// instead of printing placeholders.
        /// </summary>
        private static void Add(ICollection<string> parts, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add($"{name}={value}");
            }
        }
    }
}
