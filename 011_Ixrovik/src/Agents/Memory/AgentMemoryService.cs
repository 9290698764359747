/*
 * Stores, reads and deletes agent memory entries of two kinds: personal entries keyed by a user
 * and an agent profile, and shared guidance entries attached to a content item (the scope) in a
 * named database. Each write method runs its checks first, then writes through AgentMemoryStore,
 * and only after a successful write clears the shared scope cache. Guidance reads resolve the
 * readable item and its ancestor chain through IMemoryItemAccess, then read candidate entries
 * (from the cache when present). Those candidates are filtered by database and language, ordered
 * broad to specific, and limited to scopes the caller can read. Failures are returned as
 * AgentMemoryWriteResult messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik;
using Ixrovik.Ai;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Agents.Memory
{
    public class AgentMemoryService : IAgentMemoryService
    {
        /// <summary>
        /// Backing store for every read and write; it is used without a null check.
        /// </summary>
        private readonly AgentMemoryStore _store;
        /// <summary>
        /// Optional cache of subtree reads; when null, every subtree read goes straight to the
        /// store.
        /// </summary>
        private readonly AgentMemoryScopeCache _scopeCache;
        /// <summary>
        /// Optional log, written to only when GetSubtreeEntries catches an exception.
        /// </summary>
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Item lookup and permission checks; defaults to a new MemoryItemAccess when none is
        /// supplied.
        /// </summary>
        private readonly IMemoryItemAccess _items;

        public AgentMemoryService(AgentMemoryStore store, AgentMemoryScopeCache scopeCache = null, ITraceLog traceLog = null, IMemoryItemAccess items = null)
        {
            _store = store;
            _scopeCache = scopeCache;
            _traceLog = traceLog;
            _items = items ?? new MemoryItemAccess();
        }

        /// <summary>
        /// A blank user or an empty profile returns an empty list without touching the store.
        /// </summary>
        public List<AgentMemoryEntry> GetEntries(string userId, Guid profileId)
        {
            if (string.IsNullOrWhiteSpace(userId) || profileId == Guid.Empty)
            {
                return new List<AgentMemoryEntry>();
            }

            return _store.GetEntries(userId, profileId);
        }

        /// <summary>
        /// skip and take are passed to the store unchanged; only a blank user short-circuits.
        /// </summary>
        public List<AgentMemoryEntry> GetPersonalEntries(string userId, int skip, int take)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return new List<AgentMemoryEntry>();
            }

            return _store.GetPersonalEntries(userId, skip, take);
        }

        public int CountPersonalEntries(string userId)
        {
            return string.IsNullOrWhiteSpace(userId) ? 0 : _store.CountPersonalEntries(userId);
        }

        /// <summary>
        /// Checks run in a fixed order: user, profile, entry rules, then the per-pair cap. The
        /// first failure is returned, so an invalid title on a full profile reports the rule error,
        /// not the cap.
        /// </summary>
        public AgentMemoryWriteResult AddEntry(string userId, Guid profileId, string title, string content, bool enforceMemoryEnabled, string loadMode = null)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {

                return AgentMemoryWriteResult.Fail("No user available for memory storage.");
            }

            var profileError = ValidateProfile(profileId, enforceMemoryEnabled);

            if (profileError != null)
            {
                return AgentMemoryWriteResult.Fail(profileError);
            }

            var validationError = AgentMemoryRules.ValidateEntry(title, content, userId, profileId, null, null, loadMode);

            if (validationError != null)
            {
                return AgentMemoryWriteResult.Fail(validationError);
            }

            // The cap counts entries for this user and profile pair only: 199 existing entries
            // allow one more, while 200 are rejected.
            if (_store.CountEntries(userId, profileId) >= 200)
            {
                return AgentMemoryWriteResult.Fail($"Memory limit of {200} entries reached. Update or delete existing entries instead.");
            }

            var now = DateTime.UtcNow;
            // A null ScopeId marks a personal entry; the created and updated dates share one
            // timestamp so a new entry reads as unmodified.
            var entry = new AgentMemoryEntry
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                ProfileId = profileId,
                ScopeId = null,
                LoadMode = AgentMemoryRules.NormalizeLoadMode(loadMode),
                Title = NormalizeTitle(title),
                Content = content.Trim(),
                CreatedBy = userId,
                CreatedDate = now,
                UpdatedDate = now
            };

            if (!_store.AddEntry(entry))
            {
                return AgentMemoryWriteResult.Fail("Failed to store the memory entry (no database connection?).");
            }

            // The cache is cleared only after the store accepts the write, so a failed write
            // leaves cached subtree reads in place.
            InvalidateCache();
            return AgentMemoryWriteResult.Ok(entry);
        }

        public AgentMemoryWriteResult UpdateEntry(string userId, Guid entryId, string title, string content, bool enforceMemoryEnabled, string loadMode = null)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return AgentMemoryWriteResult.Fail("No user available for memory storage.");
            }

            // The lookup is by entry id and user, so another user's entry is reported as not
            // found.
            var entry = _store.GetEntry(entryId, userId);

            if (entry == null)
            {
                return AgentMemoryWriteResult.Fail($"Memory entry {entryId:D} was not found.");
            }

            if (enforceMemoryEnabled)
            {
                // A personal entry with no profile maps to Guid.Empty, which ValidateProfile
                // rejects when enforcement is on.
                var profileError = ValidateProfile(entry.ProfileId ?? Guid.Empty, true);

                if (profileError != null)
                {
                    return AgentMemoryWriteResult.Fail(profileError);
                }
            }

            // A null loadMode keeps the entry's current load mode rather than resetting it to the
            // default.
            var normalizedLoadMode = AgentMemoryRules.NormalizeLoadMode(loadMode ?? entry.LoadMode);
            var validationError = AgentMemoryRules.ValidateEntry(title, content, entry.UserId, entry.ProfileId, entry.ScopeId, null, normalizedLoadMode);

            if (validationError != null)
            {
                return AgentMemoryWriteResult.Fail(validationError);
            }

            entry.Title = NormalizeTitle(title);
            entry.Content = content.Trim();
            entry.LoadMode = normalizedLoadMode;
            entry.UpdatedDate = DateTime.UtcNow;

            if (!_store.UpdateEntry(entry.Id, userId, entry.Title, entry.Content, entry.LoadMode, entry.UpdatedDate))
            {
                return AgentMemoryWriteResult.Fail("Failed to update the memory entry.");
            }

            InvalidateCache();
            return AgentMemoryWriteResult.Ok(entry);
        }

        public AgentMemoryWriteResult DeleteEntry(string userId, Guid entryId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return AgentMemoryWriteResult.Fail("No user available for memory storage.");
            }

            // Fetching first lets a missing entry report not-found and lets the success result
            // carry the deleted entry.
            var entry = _store.GetEntry(entryId, userId);

            if (entry == null)
            {
                return AgentMemoryWriteResult.Fail($"Memory entry {entryId:D} was not found.");
            }

            if (!_store.DeleteEntry(entryId, userId))
            {
                return AgentMemoryWriteResult.Fail("Failed to delete the memory entry.");
            }

            InvalidateCache();
            return AgentMemoryWriteResult.Ok(entry);
        }

        /// <inheritdoc />
        public SubtreeMemoryResult GetSubtreeEntries(MemoryAccessContext context)
        {
            // The whole lookup runs inside the try, so any exception from item access, the cache
            // or the store is logged and turned into an empty result.
            try
            {
                if (context == null || !context.CanResolve)
                {
                    return SubtreeMemoryResult.Empty;
                }

                var item = _items.GetReadableItem(context);

                if (item == null)
                {
                    return SubtreeMemoryResult.Empty;
                }

                // An empty chain leaves no scope to match entries against, so nothing is read.
                var ancestorChain = _items.GetAncestorChain(item);

                if (ancestorChain.Count == 0)
                {
                    return SubtreeMemoryResult.Empty;
                }

                // Cache entries are keyed on the database together with the full ancestor chain.
                var candidates = ReadSubtreeEntriesCached(context.Database, ancestorChain);

                if (candidates.Count == 0)
                {
                    return SubtreeMemoryResult.Empty;
                }

                // Only entries stored in the acting database are kept (an ordinal, case-sensitive
                // match), and only those that apply to the context language.
                var localMatches = candidates.Where(entry => string.Equals(entry.ScopeStore, context.Database, StringComparison.Ordinal))
                    .Where(entry => AgentMemoryRules.AppliesToLanguage(entry.Languages, context.Language)).ToList();

                if (localMatches.Count == 0)
                {
                    return SubtreeMemoryResult.Empty;
                }

                var ordered = AgentMemoryRules.OrderBroadToSpecific(localMatches, ancestorChain);
                // Entries without a ScopeId are looked up as Guid.Empty; Distinct keeps one path
                // lookup per scope.
                var scopePaths = _items.GetReadableScopePaths(context, ordered.Select(entry => entry.ScopeId ?? Guid.Empty).Distinct());

                // Entries whose scope got no readable path are dropped, so the result only holds
                // scopes the caller may read, along with their path map.
                return new SubtreeMemoryResult(ordered.Where(entry => entry.ScopeId.HasValue && scopePaths.ContainsKey(entry.ScopeId.Value)).ToList(), scopePaths);
            }
            catch (Exception ex)
            {
                // context may be null on this path, hence the null-conditional access.
                _traceLog?.Warn<AgentMemoryService>($"Failed to resolve subtree memories for item {context?.ItemId}: {ex.Message}");

                return SubtreeMemoryResult.Empty;
            }
        }

        /// <inheritdoc />
        public SubtreeMemoryResult GetEntriesForScope(MemoryAccessContext context)
        {
            if (context == null || !context.CanResolve)
            {
                return SubtreeMemoryResult.Empty;
            }

            // Reconcile scope existence against the canonical item store so orphaned rows do not surface.
            var item = _items.GetReadableItem(context);

            if (item == null)
            {
                return SubtreeMemoryResult.Empty;
            }

            // Entries are read directly by scope id, without the cache or a language filter; the
            // path map holds only this item's Place.
            var candidates = _store.GetEntriesByScopeId(context.Database, context.ItemId);
            var scopePaths = new Dictionary<Guid, string>
            {
                [context.ItemId] = item.Place
            };

            return new SubtreeMemoryResult(candidates, scopePaths);
        }

        /// <summary>
        /// Scope ids come from the store and are narrowed to readable ones, then optionally
        /// filtered by query and paged. Entry counts are filled in only for scopes on the returned
        /// page.
        /// </summary>
        public List<SubtreeMemoryScopeInfo> GetSubtreeScopes(MemoryAccessContext context, int skip, int take, string query)
        {
            if (context?.ActingUserName == null)
            {
                return new List<SubtreeMemoryScopeInfo>();
            }

            var scopeIds = _store.GetSubtreeScopeIds(context.Database);

            if (scopeIds.Count == 0)
            {
                return new List<SubtreeMemoryScopeInfo>();
            }

            var readable = _items.DescribeReadableScopes(context, scopeIds);

            if (!string.IsNullOrWhiteSpace(query))
            {
                var trimmed = query.Trim();

                // A null Name or Path yields a null index, which compares false, so that field
                // never matches.
                readable = readable.Where(scope => scope.Name?.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0 || scope.Path?.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            // Out-of-range paging is clamped: skip -5 becomes 0 and take 0 becomes 1, so a page
            // holds at least one scope when any remain.
            var page = readable.Skip(Math.Max(0, skip)).Take(Math.Max(1, take)).ToList();

            foreach (var scope in page)
            {
                // Each scope on the page costs one store count query.
                scope.EntryCount = _store.CountSubtreeEntries(context.Database, scope.ScopeId);
            }

            return page;
        }

        public bool CanWriteScope(MemoryAccessContext context)
        {
            return context != null && context.CanResolve && _items.CanWrite(context, context.ItemId);
        }

        public AgentMemoryWriteResult AddSubtreeEntry(MemoryAccessContext context, string title, string content, IReadOnlyList<string> entryLanguages = null, string loadMode = null)
        {
            // A null context maps to Guid.Empty, and AuthorizeScopeWrite rejects it before context
            // is dereferenced below.
            var scopeId = context?.ItemId ?? Guid.Empty;
            var authorizationError = AuthorizeScopeWrite(context, scopeId);

            if (authorizationError != null)
            {
                return AgentMemoryWriteResult.Fail(authorizationError);
            }

            var normalizedLanguages = AgentMemoryRules.NormalizeLanguages(entryLanguages);
            var validationError = AgentMemoryRules.ValidateEntry(title, content, null, null, context.ItemId, entryLanguages, loadMode);

            if (validationError != null)
            {
                return AgentMemoryWriteResult.Fail(validationError);
            }

            // Normalized languages are used for the duplicate check; no entry is excluded because
            // the entry is new.
            var duplicateError = CheckDuplicateTitle(context.Database, context.ItemId, title, normalizedLanguages, null);

            if (duplicateError != null)
            {
                return AgentMemoryWriteResult.Fail(duplicateError);
            }

            var count = _store.CountSubtreeEntries(context.Database, context.ItemId);

            // The cap is per scope: 99 existing guidance entries allow one more, while 100 are
            // rejected.
            if (count >= 100)
            {
                return AgentMemoryWriteResult.Fail($"This content scope already has the maximum of {100} guidance entries. Update or delete existing entries instead.");
            }

            var now = DateTime.UtcNow;
            // Guidance entries carry no user or profile; the acting user name is recorded only as
            // the author.
            var entry = new AgentMemoryEntry
            {
                Id = Guid.NewGuid(),
                UserId = null,
                ProfileId = null,
                ScopeId = context.ItemId,
                ScopeStore = context.Database,
                Languages = normalizedLanguages,
                LoadMode = AgentMemoryRules.NormalizeLoadMode(loadMode),
                Title = NormalizeTitle(title),
                Content = content.Trim(),
                CreatedBy = context.ActingUserName,
                CreatedDate = now,
                UpdatedDate = now
            };

            if (!_store.AddEntry(entry))
            {
                return AgentMemoryWriteResult.Fail("Failed to store the guidance entry (no database connection?).");
            }

            InvalidateCache();
            return AgentMemoryWriteResult.Ok(entry);
        }

        public AgentMemoryWriteResult UpdateSubtreeEntry(MemoryAccessContext context, Guid entryId, string title, string content, IReadOnlyList<string> entryLanguages = null, string loadMode = null)
        {
            // The entry is found by id alone. A personal entry, one without a store, or a context
            // without a database is reported as not found.
            var entry = _store.GetEntryById(entryId);

            if (entry == null || !AgentMemoryRules.IsContentScoped(entry) || string.IsNullOrWhiteSpace(entry.ScopeStore) || string.IsNullOrWhiteSpace(context?.Database))
            {
                return AgentMemoryWriteResult.Fail($"Guidance entry {entryId:D} was not found.");
            }

            var originalScopeId = entry.ScopeId ?? Guid.Empty;
            var originalScopeStore = entry.ScopeStore;
            var requestedScopeId = context?.ItemId;
            // The target is the context item when it is set and non-empty; otherwise the entry
            // stays on its original scope.
            var targetScopeId = requestedScopeId.HasValue && requestedScopeId.Value != Guid.Empty ? requestedScopeId.Value : originalScopeId;
            var targetScopeStore = originalScopeStore;
            // A move is detected when either the item or the acting database differs from the
            // original. For example, the same item id with an entry stored in database A and a
            // context in database B counts as a move.
            var scopeChanged = targetScopeId != originalScopeId || !string.Equals(context.Database, targetScopeStore, StringComparison.Ordinal);

            // Authorizing the TARGET against the SOURCE store queries an ID from the wrong database,
            // fails closed, and strands the entry. Authorize the source in its own store, then the
            // target in the acting store (only when it actually moved).
            var authorizationError = AuthorizeScopeWrite(context.WithScope(targetScopeStore, originalScopeId), originalScopeId);

            if (authorizationError != null)
            {
                return AgentMemoryWriteResult.Fail(authorizationError);
            }

            if (scopeChanged)
            {
                // The target is checked with the unmodified acting context, so the user needs
                // write access on both the source and the target.
                var targetAuthorizationError = AuthorizeScopeWrite(context, targetScopeId);

                if (targetAuthorizationError != null)
                {
                    return AgentMemoryWriteResult.Fail(targetAuthorizationError);
                }
            }

            // Null languages keep the entry's current languages; the normalized string is parsed
            // back into a list for ValidateEntry.
            var normalizedLanguages = entryLanguages == null ? AgentMemoryRules.NormalizeLanguages(entry.Languages) : AgentMemoryRules.NormalizeLanguages(entryLanguages);
            var normalizedLoadMode = AgentMemoryRules.NormalizeLoadMode(loadMode ?? entry.LoadMode);
            var validationError = AgentMemoryRules.ValidateEntry(title, content, null, null, targetScopeId, AgentMemoryRules.ParseLanguages(normalizedLanguages), normalizedLoadMode);

            if (validationError != null)
            {
                return AgentMemoryWriteResult.Fail(validationError);
            }

            // The entry itself is excluded, so saving an entry under its own title does not count
            // as a duplicate.
            var duplicateError = CheckDuplicateTitle(context.Database, targetScopeId, title, normalizedLanguages, entryId);

            if (duplicateError != null)
            {
                return AgentMemoryWriteResult.Fail(duplicateError);
            }

            // Moving into a different scope must respect that scope's own entry cap.
            if (scopeChanged && _store.CountSubtreeEntries(context.Database, targetScopeId) >= 100)
            {
                return AgentMemoryWriteResult.Fail($"The target content already has the maximum of {100} guidance entries.");
            }

            // The in-memory entry is updated to its new values, including the acting database as
            // its store, before the write is attempted.
            entry.Title = NormalizeTitle(title);
            entry.Content = content.Trim();
            entry.Languages = normalizedLanguages;
            entry.LoadMode = normalizedLoadMode;
            entry.UpdatedDate = DateTime.UtcNow;
            entry.ScopeId = targetScopeId;
            entry.ScopeStore = context.Database;

            // The store locates the row by its original store and scope. The new scope id is
            // passed only on a move and is null otherwise.
            if (!_store.UpdateSubtreeEntry(entry.Id, originalScopeStore, originalScopeId, entry.Title, entry.Content, entry.Languages, entry.LoadMode, entry.UpdatedDate,
                    scopeChanged ? targetScopeId : (Guid?)null, entry.ScopeStore))
            {
                return AgentMemoryWriteResult.Fail("Failed to update the guidance entry.");
            }

            InvalidateCache();
            return AgentMemoryWriteResult.Ok(entry);
        }

        public AgentMemoryWriteResult DeleteSubtreeEntry(MemoryAccessContext context, Guid entryId)
        {
            var entry = _store.GetEntryById(entryId);

            // The entry must live in the acting database; a mismatch is reported as not found.
            if (entry == null || !AgentMemoryRules.IsContentScoped(entry) || string.IsNullOrWhiteSpace(entry.ScopeStore) || !string.Equals(context?.Database, entry.ScopeStore, StringComparison.Ordinal))
            {
                return AgentMemoryWriteResult.Fail($"Guidance entry {entryId:D} was not found.");
            }

            var authorizationError = AuthorizeScopeWrite(context, entry.ScopeId ?? Guid.Empty);

            if (authorizationError != null)
            {
                return AgentMemoryWriteResult.Fail(authorizationError);
            }

            // ScopeId is non-null here, because a null scope maps to Guid.Empty and
            // AuthorizeScopeWrite has already rejected that.
            if (!_store.DeleteSubtreeEntry(entryId, entry.ScopeStore, entry.ScopeId.Value))
            {
                return AgentMemoryWriteResult.Fail("Failed to delete the guidance entry.");
            }

            InvalidateCache();
            return AgentMemoryWriteResult.Ok(entry);
        }

        public AgentMemoryScope? GetEntryScope(Guid entryId, out Guid? scopeId)
        {
            // Convenience overload that discards the scope store.
            return GetEntryScope(entryId, out scopeId, out _);
        }

        public AgentMemoryScope? GetEntryScope(Guid entryId, out Guid? scopeId, out string scopeStore)
        {
            // The out values are cleared first so they are defined when the entry is not found.
            scopeId = null;
            scopeStore = null;

            var entry = _store.GetEntryById(entryId);

            if (entry == null)
            {
                return null;
            }

            scopeId = entry.ScopeId;
            scopeStore = entry.ScopeStore;

            return AgentMemoryRules.DescribeScope(entry);
        }

        private List<AgentMemoryEntry> ReadSubtreeEntriesCached(string database, List<Guid> ancestorChain)
        {
            if (_scopeCache == null)
            {
                return _store.GetSubtreeEntries(database, ancestorChain);
            }

            return _scopeCache.GetOrAdd(database, ancestorChain, () => _store.GetSubtreeEntries(database, ancestorChain));
        }

        private void InvalidateCache()
        {
            _scopeCache?.Invalidate();
        }

        /// <summary>
        /// Returns null when the write is allowed, otherwise a message. It requires a user name,
        /// database and language. The permission check runs against a copy of the context
        /// retargeted to scopeId.
        /// </summary>
        private string AuthorizeScopeWrite(MemoryAccessContext context, Guid scopeId)
        {
            if (context?.ActingUserName == null || string.IsNullOrWhiteSpace(context.Database) || string.IsNullOrWhiteSpace(context.Language))
            {
                return "No authenticated user available for shared guidance.";
            }

            if (scopeId == Guid.Empty)
            {
                return "A content item is required for shared guidance.";
            }

            if (!_items.CanWrite(context.WithItem(scopeId), scopeId))
            {
                return "You do not have permission to edit guidance on this content item.";
            }

            return null;
        }

        private string CheckDuplicateTitle(string scopeStore, Guid scopeId, string title, string normalizedLanguages, Guid? excludeEntryId)
        {
            // A blank title skips the duplicate check.
            var normalizedTitle = NormalizeTitle(title);

            if (normalizedTitle == null)
            {
                return null;
            }

            // The comparison uses lower-invariant title and languages. Null languages stands for
            // an entry that applies to every language, which picks the second message.
            if (_store.SubtreeTitleExists(scopeStore, scopeId, normalizedTitle.ToLowerInvariant(), normalizedLanguages?.ToLowerInvariant(), excludeEntryId))
            {
                return normalizedLanguages != null
                    ? $"This content scope already has a guidance entry titled \"{normalizedTitle}\" for these languages. Update that entry instead of adding a near-duplicate."
                    : $"This content scope already has a guidance entry titled \"{normalizedTitle}\" that applies to every language. Update that entry instead of adding a near-duplicate.";
            }

            return null;
        }

        private static string ValidateProfile(Guid profileId, bool enforceMemoryEnabled)
        {
            if (profileId == Guid.Empty)
            {
                return "No agent profile available for memory storage.";
            }

            // The profile is resolved by id; EnableMemory is consulted only when enforcement is
            // requested.
            var profile = AiHelper.GetAgentProfile(profileId);

            if (profile == null)
            {
                return $"Unknown agent profile {profileId:D}.";
            }

            if (enforceMemoryEnabled && !profile.EnableMemory)
            {
                return "Memory is disabled for this agent profile.";
            }

            return null;
        }

        private static string NormalizeTitle(string title)
        {
            // A blank title becomes null and any other title is trimmed, so surrounding whitespace
            // never affects stored titles or duplicate checks.
            return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        }
    }
}
