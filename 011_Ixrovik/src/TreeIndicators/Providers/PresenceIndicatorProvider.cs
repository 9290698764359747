using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.TreeIndicators.Providers
{
    /// <summary>
    /// Reports which other sessions are editing a row's item directly, or anything beneath it by
    /// path. Instances made by the public constructor only serve as factories; Id, Label, Icon and
    /// Priority need a config from Create.
    /// </summary>
    public class PresenceIndicatorProvider : IIndicatorProvider
    {
        private const string DefaultDatabaseName = "master";

        /// <summary>
        /// Sessions without a database name are treated as belonging to this store.
        /// </summary>
        private static string DefaultStoreId => ContractPublishReads.StoreIdNamed(DefaultDatabaseName);

        private readonly TreeIndicatorConfig _config;
        private readonly EditSessions _editSessions;

        /// <summary>
        /// Factory-only constructor: _config stays null, so calling Id or Priority on this instance
        /// throws.
        /// </summary>
        public PresenceIndicatorProvider(EditSessions editSessions)
        {
            _editSessions = editSessions ?? throw new ArgumentNullException(nameof(editSessions));
        }

        private PresenceIndicatorProvider(TreeIndicatorConfig config, EditSessions editSessions)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _editSessions = editSessions;
        }

        public string ProviderType => "presence";

        /// <summary>
        /// Each configured indicator gets its own instance that shares the same edit session
        /// registry.
        /// </summary>
        public IIndicatorProvider Create(TreeIndicatorConfig config) =>
            new PresenceIndicatorProvider(config, _editSessions);

        /// <summary>
        /// Example: a key of "Active Users" gives the id "active-users".
        /// </summary>
        public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");
        public string Label => string.IsNullOrEmpty(_config.Label) ? "Active Users" : _config.Label;
        public string Icon => string.IsNullOrEmpty(_config.Icon) ? "users" : _config.Icon;
        public int Priority => _config.Priority;

        public async Task GetIndicatorsAsync(IEnumerable<ContractRow> items, string languageName, Func<IndicatorItemResult, Task> onResult, IndicatorContext? context = null)
        {
            var itemList = items.ToList();
            // An empty batch returns before the session registry is read.
            if (itemList.Count == 0) return;

            // Without a context the caller's own session is not excluded, so their own edits can
            // show up too.
            var currentSessionId = context?.SessionId;

            // Get all connected sessions that are editing items (excluding current session)
            // Access to the Item property is protected by the statement lock, we won't get a null
            // reference exception here.
            var allSessions = _editSessions.GetConnectedSessions()
                .Where(s => s.Item != null && !string.IsNullOrEmpty(s.Item.Id)
                    && (!currentSessionId.HasValue || s.SessionId != currentSessionId.Value))
                .ToList();

            // With no other editors there is nothing to report, and no path reads happen.
            if (allSessions.Count == 0) return;

            // Build lookup by item ID
            // Access to the Item property is protected by the statement lock, we won't get a null
            // reference exception here.
            var sessionsByItemId = allSessions
                .GroupBy(s => NormalizeId(s.Item.Id!))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Resolve paths for sessions that don't have a path stored
            // This can happen if a session was created with an older version or incomplete data
            var sessionsWithPaths = BuildSessionsWithPaths(allSessions);

            foreach (var item in itemList)
            {
                // Row ids are braced before normalizing so they match session ids written either
                // way, e.g. "{AB-1}" and "ab-1" both become "ab-1".
                var normalizedItemId = NormalizeId(ContentIdFormat.Braced(item.ItemId));

                // Check for direct editors on this item
                if (sessionsByItemId.TryGetValue(normalizedItemId, out var directEditors) && directEditors.Count > 0)
                {
                    // Show indicator for direct editors
                    var names = directEditors.Select(s => GetDisplayName(s.User)).Distinct().ToList();
                    // Names are de-duplicated, so one user with two sessions counts as one editor.
                    var tooltip = names.Count == 1
                        ? $"{names[0]} is editing this item"
                        : $"{string.Join(", ", names)} are editing this item";

                    // A direct editor takes precedence; the descendant check is skipped for that
                    // row, so one row gets at most one result.
                    await onResult(new IndicatorItemResult
                    {
                        ItemId = item.ItemId,
                        Severity = "info",
                        Tooltip = tooltip,
                        CustomIcon = names.Count == 1 ? "user" : "users",
                        Count = names.Count > 1 ? names.Count : null
                    });
                }
                else
                {
                    // Check for descendant editors: session path is under this item's path
                    var itemPath = item.Place?.ToLowerInvariant();
                    // Rows without a path can only show direct editors.
                    if (!string.IsNullOrEmpty(itemPath))
                    {
                        // The trailing "/" stops "/home/a" from matching a sibling such as
                        // "/home/ab"; the item's own path never matches. This is a linear scan of
                        // all sessions per row.
                        var descendantEditors = sessionsWithPaths
                            .Where(sp => sp.Path.StartsWith(itemPath + "/", StringComparison.OrdinalIgnoreCase) &&
                                         SameStore(sp.StoreId, item.StoreId))
                            .Select(sp => sp.Session)
                            .ToList();

                        if (descendantEditors.Count > 0)
                        {
                            var names = descendantEditors.Select(s => GetDisplayName(s.User)).Distinct().ToList();
                            // For several users the tooltip shows a count, not names, unlike the
                            // direct case.
                            var tooltip = names.Count == 1
                                ? $"{names[0]} is working below"
                                : $"{names.Count} users working below";

                            await onResult(new IndicatorItemResult
                            {
                                ItemId = item.ItemId,
                                Severity = "info",
                                Tooltip = tooltip,
                                CustomIcon = "users",
                                Count = names.Count
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a list of sessions with their materialized path and store identifier (for
        /// ancestor matching), resolving paths from the database for sessions that don't
        /// have one stored. Resolved paths are persisted back to the session so future
        /// lookups are fast.
        /// </summary>
        internal static List<(EditSession Session, string StoreId, string Path)> BuildSessionsWithPaths(
            IReadOnlyCollection<EditSession> sessions)
        {
            // First pass: collect sessions that already have paths and track ones that need resolving
            var result = new List<(EditSession Session, string StoreId, string Path)>();
            // Sessions whose path cannot be resolved are left out of the result, so they only
            // count as direct editors.
            var needsResolving = new List<EditSession>();

            foreach (var session in sessions)
            {
                var path = session.Item?.Path;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Paths are lowercased here; the later StartsWith is case-insensitive as well.
                    result.Add((session, SessionStoreId(session.Item!), path.ToLowerInvariant()));
                }
                else
                {
                    needsResolving.Add(session);
                }
            }

            // Early return if all sessions have paths
            if (needsResolving.Count == 0)
                return result;

            // Resolve paths for sessions that don't have one
            foreach (var session in needsResolving)
            {
                var descriptor = session.Item;
                // Ids that are not GUIDs cannot be read back, so they are skipped rather than
                // failing.
                if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.Id) || !Guid.TryParse(descriptor.Id, out var itemId))
                    continue;

                var storeId = SessionStoreId(descriptor);

                // Prefer the descriptor's language for the read; fall back to the store default.
                Ixrovik.Content.Contracts.ContentStub? stub = null;
                if (!string.IsNullOrWhiteSpace(descriptor.Language))
                {
                    try
                    {
                        // A failed read in the session's language is ignored and the store default
                        // language is tried.
                        stub = ContractPublishReads.Describe(storeId, itemId, descriptor.Language!);
                    }
                    catch
                    {
                        // Fall through to the store-default read below.
                    }
                }
                // Also runs when the language read returned null without throwing.
                stub ??= ContractPublishReads.DescribeInStoreDefault(storeId, itemId);

                var path = stub?.Place;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Save the resolved path back to the session for future use
                    descriptor.Path = path;
                    result.Add((session, storeId, path.ToLowerInvariant()));
                }
            }

            return result;
        }

        private static string SessionStoreId(ItemDescriptor item)
        {
            if (!string.IsNullOrWhiteSpace(item?.Database))
                return ContractPublishReads.StoreIdNamed(item!.Database!);

            return DefaultStoreId;
        }

        private static bool SameStore(string sessionStoreId, string? rowStoreId)
        {
            // A missing store id on either side counts as a match, so such sessions match rows in
            // any store.
            if (string.IsNullOrWhiteSpace(sessionStoreId) || string.IsNullOrWhiteSpace(rowStoreId))
                return true;

            return string.Equals(sessionStoreId, rowStoreId, StringComparison.Ordinal);
        }

        private static string NormalizeId(string? id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            // Strips braces and lowercases, so braced and bare GUID strings compare equal.
            return id.Replace("{", "").Replace("}", "").ToLowerInvariant();
        }

        private static string GetDisplayName(User? user)
        {
            if (user == null) return "Unknown";
            if (!string.IsNullOrEmpty(user.FullName)) return user.FullName!;

            var name = user.Name ?? "Unknown";
            var slashIndex = name.IndexOf('\\');
            // Drops a domain prefix, e.g. "corp\\jsmith" becomes "jsmith".
            return slashIndex >= 0 ? name.Substring(slashIndex + 1) : name;
        }
    }
}
