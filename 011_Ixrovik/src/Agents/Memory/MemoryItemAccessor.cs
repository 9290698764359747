using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Agents.Memory;

internal sealed class MemoryItemAccess : IMemoryItemAccess
{
    public ContentStub GetReadableItem(MemoryAccessContext context)
    {
        return MemoryItemAccessor.GetReadableItem(context);
    }

    public List<Guid> GetAncestorChain(ContentStub item)
    {
        return MemoryItemAccessor.GetAncestorChain(item);
    }

    public Dictionary<Guid, string> GetReadableScopePaths(
        MemoryAccessContext context,
        IEnumerable<Guid> ids)
    {
        return MemoryItemAccessor.GetReadableScopePaths(context, ids);
    }

    public List<SubtreeMemoryScopeInfo> DescribeReadableScopes(
        MemoryAccessContext context,
        IEnumerable<Guid> ids)
    {
        return MemoryItemAccessor.DescribeReadableScopes(context, ids);
    }

    public bool CanWrite(MemoryAccessContext context, Guid itemId)
    {
        return MemoryItemAccessor.CanWrite(context, itemId);
    }
}

/// <summary>
/// Editor-side resolution and ACL gate shared by memory retrieval, promotion, and edits.
/// This keeps the qualified coordinate contract in one place: agent context and memory
/// callers state which content store/version they mean.
/// </summary>
public sealed class MemoryAccessContext
{
    public MemoryAccessContext(
        string actingUserName,
        Guid itemId,
        string database = null,
        string language = null,
        int? version = null)
    {
        ActingUserName = string.IsNullOrWhiteSpace(actingUserName)
            ? null
            : actingUserName.Trim();
        ItemId = itemId;
        // A database name that is blank, longer than 450 characters or padded with whitespace is
        // dropped rather than trimmed, so a near-miss store name never resolves to a real store.
        Database = string.IsNullOrWhiteSpace(database) ||
            database.Length > 450 ||
            database != database.Trim()
            ? null
            : database;
        Language = string.IsNullOrWhiteSpace(language) ? null : language;
        Version = version;
    }

    public string ActingUserName { get; }
    public string Database { get; }
    public string Language { get; }
    public int? Version { get; }
    public Guid ItemId { get; }

    /// <summary>
    /// A context resolves only with a user, a non-empty id, a store and a language; a null version
    /// means the current one, and a negative version never resolves.
    /// </summary>
    public bool CanResolve =>
        !string.IsNullOrWhiteSpace(ActingUserName) &&
        ItemId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(Database) &&
        !string.IsNullOrWhiteSpace(Language) &&
        (!Version.HasValue || Version.Value >= 0);

    /// <summary>
    /// Returns a context for another item in the same database and language. The version is
    /// not carried forward to a different item id, because different item ids do not share a
    /// version coordinate.
    /// </summary>
    public MemoryAccessContext WithItem(Guid itemId)
    {
        return WithScope(Database, itemId);
    }

    /// <summary>
    /// Returns a context for another stored item while preserving the acting user and
    /// language but replacing the database coordinate. The accepted version belongs only
    /// to the original item/database pair, because a different store cannot share its
    /// version numbering.
    /// </summary>
    public MemoryAccessContext WithScope(string store, Guid itemId)
    {
        // The version is kept only when both the id and the store match exactly (ordinal); any
        // other pair gets a null version.
        return new MemoryAccessContext(
            ActingUserName,
            itemId,
            store,
            Language,
            itemId == ItemId && string.Equals(store, Database, StringComparison.Ordinal)
                ? Version
                : null);
    }
}

internal static class MemoryItemAccessor
{
    /// <summary>
    /// A qualified Ixrovik ContentReference is the storage identity; without a store id
    /// no chain is built, so the default database is never guessed.
    /// </summary>
    public static List<Guid> GetAncestorChain(ContentStub item)
    {
        var chain = new List<Guid>();
        if (item?.Reference == null || string.IsNullOrWhiteSpace(item.Reference.StoreId))
        {
            return chain;
        }

        var store = item.Reference.StoreId;
        var itemId = item.Reference.ItemId;

        if (!ContractBrowseTree.KnowsStore(store))
        {
            return chain;
        }

        // A catalogue store is not itself a subtree; callers receive the item
        // alone and must not infer a synthetic root chain from a null tree path.
        var servesTree = ContractBrowseTree.ServesTree(store);

        // Ancestors are read under the system scope, so the chain is the same for every user; read
        // rights are checked separately by the callers.
        using (SystemContentScope.Enter())
        {
            var ancestors = ContractBrowseTree.AncestorIdsOf(store, itemId);
            if (ancestors == null)
            {
                // Catalogue store: the item alone is its whole scope.
                return servesTree ? [] : [itemId];
            }

            // A chain of 256 or more ancestors is treated as invalid and yields an empty chain.
            if (ancestors.Count >= 256)
            {
                return [];
            }

            // The item itself followed by its ancestors; an empty or repeated
            // id invalidates the whole chain.
            chain.Add(itemId);
            foreach (var ancestor in ancestors)
            {
                if (ancestor == Guid.Empty || chain.Contains(ancestor))
                {
                    return [];
                }

                chain.Add(ancestor);
            }
        }

        // The chain is built item-first, so reversing puts the root first and the item last:
        // ancestors [parent, root] give [root, parent, item].
        chain.Reverse();
        return chain;
    }

    public static MemoryAccessContext ResolveContext(
        AgentContextData contextData,
        string actingUser,
        Guid itemId)
    {
        var context = AgentContextCoordinates.Current(contextData);
        // Guid.Parse throws if the current context id is not a valid GUID; an exact id match takes
        // the current context's coordinates as they stand.
        if (context != null && Guid.Parse(context.Id) == itemId)
        {
            return new MemoryAccessContext(
                actingUser,
                itemId,
                context.Database,
                context.Language,
                context.Version);
        }

        var matches = contextData?.Items?
            .Where(item => Guid.TryParse(item?.Id, out var id) && id == itemId)
            .ToList();

        // Unqualified evidence is not a storage reference. Legacy rows may
        // contain only one scalar version, but the coordinate has to come from
        // a caller that knows the store/locale it observed.
        if (matches == null || matches.Count == 0 || matches.Any(item =>
            string.IsNullOrWhiteSpace(item.Database) ||
            string.IsNullOrWhiteSpace(item.Language)))
        {
            return new MemoryAccessContext(actingUser, itemId);
        }

        // Any match differing in database, language or version makes the evidence ambiguous, and
        // only the bare user and id are kept.
        var first = matches[0];
        var ambiguous = matches.Any(item =>
            !string.Equals(item.Database, first.Database, StringComparison.Ordinal) ||
            item.Language != first.Language ||
            item.Version != first.Version);

        // An ambiguous or unqualified result cannot resolve, so later reads return null instead of
        // choosing a store or version.
        return ambiguous
            ? new MemoryAccessContext(actingUser, itemId)
            : new MemoryAccessContext(
                actingUser,
                itemId,
                first.Database,
                first.Language,
                first.Version);
    }

    public static ContentStub GetReadableItem(MemoryAccessContext context)
    {
        // Unresolvable contexts return null before impersonation, so no content is loaded for
        // them.
        if (context == null || !context.CanResolve)
        {
            return null;
        }

        return WithActingUser(context, () =>
        {
            var item = LoadItem(context, context.ItemId);
            // Loading happens under the acting user, and an item that loads but fails the read
            // check is still hidden.
            return item == null || !MayRead(context, context.ItemId)
                ? null
                : item;
        });
    }

    public static ContentStub GetWritableItem(MemoryAccessContext context)
    {
        if (context == null || !context.CanResolve)
        {
            return null;
        }

        return WithActingUser(context, () =>
        {
            var item = LoadItem(context, context.ItemId);
            return item == null || !MayEdit(context, context.ItemId)
                ? null
                : item;
        });
    }

    public static bool CanWrite(MemoryAccessContext context, Guid itemId)
    {
        // This checks only the user and id; a missing database or language makes LoadItem return
        // null, so the answer is false.
        if (context == null || string.IsNullOrWhiteSpace(context.ActingUserName) ||
            itemId == Guid.Empty)
        {
            return false;
        }

        return WithActingUser(context, () =>
            LoadItem(context, itemId) != null &&
            MayEdit(context, itemId));
    }

    public static List<SubtreeMemoryScopeInfo> DescribeReadableScopes(
        MemoryAccessContext context,
        IEnumerable<Guid> scopeIds)
    {
        var described = new List<SubtreeMemoryScopeInfo>();
        // Without an acting user nothing is described; empty ids are dropped and an empty list
        // short-circuits before impersonation.
        if (string.IsNullOrWhiteSpace(context?.ActingUserName))
        {
            return described;
        }

        var ids = (scopeIds ?? Enumerable.Empty<Guid>())
            .Where(id => id != Guid.Empty)
            .ToList();
        if (ids.Count == 0)
        {
            return described;
        }

        return WithActingUser(context, () =>
        {
            foreach (var id in ids)
            {
                var item = LoadItem(context, id);
                // Unloadable or unreadable scopes are skipped silently, so the result can be
                // shorter than the input and holds only scopes the user may read.
                if (item == null || !MayRead(context, id))
                {
                    continue;
                }

                described.Add(new SubtreeMemoryScopeInfo
                {
                    ScopeId = id,
                    Name = string.IsNullOrWhiteSpace(item.DisplayName)
                        ? item.Name
                        : item.DisplayName,
                    Path = item.Place,
                    CanWrite = MayEdit(context, id)
                });
            }

            return described;
        });
    }

    public static Dictionary<Guid, string> GetReadableScopePaths(
        MemoryAccessContext context,
        IEnumerable<Guid> scopeIds)
    {
        // ToDictionary throws on a duplicate id, so repeated scope ids in the input fail here
        // rather than being merged.
        return DescribeReadableScopes(context, scopeIds)
            .ToDictionary(scope => scope.ScopeId, scope => scope.Path);
    }

    internal static ContentStub LoadItem(MemoryAccessContext context, Guid itemId)
    {
        if (itemId == Guid.Empty ||
            string.IsNullOrWhiteSpace(context?.Database) ||
            string.IsNullOrWhiteSpace(context.Language))
        {
            return null;
        }

        // The version survives only when itemId equals the context's own item; any other id is
        // loaded at its current version.
        var contextForItem = context.WithItem(itemId);
        // A stamped version that no longer exists in this store/locale, or whose
        // versions cannot be listed, hides the item rather than silently reading
        // another version.
        if (contextForItem.Version is int version &&
            (Operations.ContractItemReads.VersionNumbersOf(
                    context.Database, itemId, context.Language) is not { } stored ||
             !stored.Contains(version)))
        {
            return null;
        }

        // Only a description of THIS qualified store/locale and id is accepted.
        var knownItem = Operations.ContractBrowseTree.Describe(
            context.Database,
            itemId,
            context.Language);
        // The description must echo the same id, store and locale (ordinal) as requested; any
        // mismatch is treated as not found.
        return knownItem?.Reference != null
            && knownItem.Reference.ItemId == itemId
            && string.Equals(
                knownItem.Reference.StoreId,
                context.Database,
                StringComparison.Ordinal)
            && string.Equals(
                knownItem.Reference.Locale,
                context.Language,
                StringComparison.Ordinal)
                ? knownItem
                : null;
    }

    private static bool MayRead(MemoryAccessContext context, Guid itemId)
    {
        // Only an explicit true grants access; a null answer counts as denied.
        return ContractAccess.MayRead(
            context.Database,
            itemId,
            context.Language,
            null) == true;
    }

    private static bool MayEdit(MemoryAccessContext context, Guid itemId)
    {
        // With no version for this item, 0 is passed, and as with reads only an explicit true
        // allows editing.
        var version = context.WithItem(itemId).Version ?? 0;
        return ContractAccess.MayEdit(
            context.Database,
            itemId,
            context.Language,
            version,
            null) == true;
    }

    /// <summary>
    /// Runs the action while impersonating the acting user through
    /// ContentSubjects.ImpersonateAccount; without an acting user nothing runs.
    /// </summary>
    private static T WithActingUser<T>(MemoryAccessContext context, Func<T> action)
    {
        if (string.IsNullOrWhiteSpace(context?.ActingUserName))
        {
            return default;
        }

        // The impersonation scope is disposed even if the action throws, so the acting identity
        // never leaks past this call.
        using (ContentSubjects.ImpersonateAccount(context.ActingUserName))
        {
            return action();
        }
    }
}
