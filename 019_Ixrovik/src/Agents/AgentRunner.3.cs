/*
 * Keeps an agent's context in step with its project's stored properties. A refresh takes the
 * project id from the agent, or else from its context data, and loads the properties through the
 * task service. It then writes both the raw list and a case-insensitive key map into
 * AdditionalData. Properties of type itemCollectionRef are expanded into per-item dictionaries
 * looked up in the master database; other properties map to their string value. Failures while
 * refreshing or resolving a collection are logged as warnings rather than thrown.
 */
using System.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using HtmlAgilityPack;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;
using Sitecore.Data.Items;
using Sitecore.Data.Items.Events;
using Sitecore.Security.AccessControl;
using Sitecore.SecurityModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sitecore;
using Sitecore.Abstractions;
using Sitecore.Events;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Service class to execute agents based on their type
    /// </summary>
    public partial class AgentRunner
    {
        /// <summary>
        /// Refreshes the AdditionalData["projectProperties"] context entry from the database
        /// so changes are visible without restarting the agent session.
        /// </summary>
        private async Task RefreshProjectPropertiesContextAsync(Agent agent)
        {
            // Without a task service or a context there is nowhere to load from or into, so the
            // refresh quietly does nothing.
            if (_taskService == null || agent?.Context == null) return;
            try
            {
                // A ProjectId set on the agent wins; the context's "projectId" entry is read only
                // when that is null.
                var projectId = agent.ProjectId
                    ?? TryReadProjectIdFromContext(agent.Context);
                if (projectId == null || projectId.Value == Guid.Empty) return;

                var properties = await _taskService.GetProjectPropertiesAsync(projectId.Value);
                // The dictionary is created on demand so the two entries below can always be
                // written.
                agent.Context.AdditionalData = agent.Context.AdditionalData ?? new Dictionary<string, object>();
                agent.Context.AdditionalData["projectProperties"] = properties ?? new List<ProjectProperty>();
                // Both entries are replaced on each refresh, so edited properties show up in the
                // running session.
                agent.Context.AdditionalData["projectPropertiesByKey"] = await BuildProjectPropertiesByKeyAsync(properties);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"Failed to refresh project properties context for agent {agent?.Id}: {ex.Message}");
            }
        }

        private static Guid? TryReadProjectIdFromContext(AgentContextData context)
        {
            if (context?.AdditionalData == null) return null;
            // A missing key and a null value both yield null.
            if (!context.AdditionalData.TryGetValue("projectId", out var projectIdObj) || projectIdObj == null) return null;

            if (projectIdObj is Guid g) return g;
            // Values stored as something other than a Guid, such as a string, are accepted if
            // their text parses as a GUID.
            if (Guid.TryParse(projectIdObj.ToString(), out var parsed)) return parsed;
            return null;
        }

        private async Task<Dictionary<string, object>> BuildProjectPropertiesByKeyAsync(IEnumerable<ProjectProperty> properties)
        {
            // Keys match case-insensitively, so "Tone" and "tone" share one slot and the later
            // property overwrites the earlier.
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (properties == null) return map;

            foreach (var p in properties)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.PropertyKey))
                {
                    continue;
                }

                if (string.Equals(p.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase)
                    && p.ItemCollectionId.HasValue && _collectionStore != null)
                {
                    map[p.PropertyKey] = await ResolveCollectionItemsAsync(p.ItemCollectionId.Value);
                }
                else if (string.Equals(p.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                {
                    // With no collection store available, the key maps to the collection id as
                    // text, or to null when there is no id.
                    map[p.PropertyKey] = p.ItemCollectionId?.ToString();
                }
                else
                {
                    map[p.PropertyKey] = p.StringValue;
                }
            }
            return map;
        }

        private async Task<List<object>> ResolveCollectionItemsAsync(Guid collectionId)
        {
            try
            {
                var items = await _collectionStore.GetCollectionItemsAsync(collectionId);
                // A null or empty collection gives an empty list, not null.
                if (items == null || !items.Any()) return new List<object>();

                var db = Sitecore.Configuration.Factory.GetDatabase("master");
                var resolved = new List<object>();

                foreach (var ci in items)
                {
                    string itemPath = null;
                    string itemName = null;

                    // If the master database cannot be obtained, entries are still produced, with
                    // path and name set to "(not found)".
                    if (db != null)
                    {
                        // SecurityDisabler makes the lookup ignore the current user's access
                        // rights.
                        using (new SecurityDisabler())
                        {
                            var scItem = db.GetItem(new Sitecore.Data.ID(ci.ItemId));
                            if (scItem != null)
                            {
                                itemPath = scItem.Paths.FullPath;
                                itemName = scItem.Name;
                            }
                        }
                    }

                    resolved.Add(new Dictionary<string, object>
                    {
                        ["itemId"] = ci.ItemId.ToString("D"),
                        ["path"] = itemPath ?? "(not found)",
                        ["name"] = itemName ?? "(not found)",
                        ["language"] = ci.Language,
                        ["includeSubitems"] = ci.IncludeSubitems
                    });
                }
                return resolved;
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"Failed to resolve collection {collectionId}: {ex.Message}");
                // On any failure the property appears as an empty collection rather than being
                // left out of the map.
                return new List<object>();
            }
        }

        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = value.Trim();
            // Trimming first lets " {AB12} " become "AB12" and then "ab12"; "{}" has length 2, so
            // it is kept as is and returns "{}".
            if (normalized.StartsWith("{") && normalized.EndsWith("}") && normalized.Length > 2)
            {
                normalized = normalized.Substring(1, normalized.Length - 2);
            }

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// The JSON name is fixed to "TriggerName" explicitly.
        /// </summary>
        [PreserveNames]
        private class TriggerDataDto
        {
            [JsonProperty("TriggerName")]
            public string TriggerName { get; set; }
        }

        /// <summary>
        /// Holds one content length, starting at zero.
        /// </summary>
        private sealed class ContentTracker
        {
            public int PreviousContentLength { get; set; } = 0;
        }
    }
}
