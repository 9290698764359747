using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixrovik.Changes;

namespace Ixrovik.Settings.ItemBacked;

/// <summary>
/// The tree snapshot the adapter walks: a content item without its language/version — just enough
/// to classify it by its content type and walk its ancestry.
/// </summary>
public sealed class AgentSettingsItemNode
{
    /// <summary>The content item's id.</summary>
    public Guid Id { get; set; }

    /// <summary>The content type key the item belongs to.</summary>
    public string TypeKey { get; set; }

    /// <summary>The parent item's id (<c>Guid.Empty</c> at the tree root).</summary>
    public Guid ParentId { get; set; }

    /// <summary>The item's name.</summary>
    public string Name { get; set; }
}

/// <summary>
/// Translates content-tree events into agent-settings change events
/// (<see cref="AgentSettingsChangedEvent"/>). The content type an item belongs to
/// (<see cref="AgentSettingsItemNode.TypeKey"/>) classifies it:
/// a profile item → <c>agent-profiles</c>; a skill item → <c>agent-skills</c>; a tool item →
/// <c>agent-tools</c>; a profile descendant (prompts folder, prompt, todo list, todo item) → walk up
/// to the nearest profile and touch that profile; an owner folder (profiles / tools / skills) or
/// anything under one → a folder change for that owner's area, carrying the area's documents in the
/// item's subtree.
/// Emissions are debounced and merged per area and item id.
/// </summary>
public sealed class AgentSettingsItemEventAdapter
{
    /// <summary>The agent-profile content template id.</summary>
    public static readonly Guid AgentProfileTemplateId = Guid.Parse("f48ba99b-5156-46bd-b158-50e64c55509f");

    /// <summary>The agent-skill content template id.</summary>
    public static readonly Guid AgentSkillTemplateId = Guid.Parse("5c24c1a4-f537-4efe-bd2e-16f3e41026ad");

    /// <summary>The ai-prompts-folder content template id.</summary>
    public static readonly Guid AiPromptsFolderTemplateId = Guid.Parse("7520493b-ef7f-4244-919f-83bbe906fa69");

    /// <summary>The ai-prompt content template id.</summary>
    public static readonly Guid AiPromptTemplateId = Guid.Parse("a0a960a5-9d4d-4ff8-a6c3-c0ddac23abac");

    /// <summary>The todo-list content template id.</summary>
    public static readonly Guid TodoListTemplateId = Guid.Parse("e1a2b3c4-d5e6-f7a8-b9c0-d1e2f3a4b5c6");

    /// <summary>The todo-item content template id.</summary>
    public static readonly Guid TodoItemTemplateId = Guid.Parse("a1b2c3d4-e5f6-a7b8-c9d0-e1f2a3b4c5d6");

    /// <summary>items/profiles folder content template id.</summary>
    public static readonly Guid ProfilesFolderTemplateId = Guid.Parse("4298ab78-2aaa-4d5f-bb3a-0bd321b86063");

    /// <summary>items/tools folder content template id.</summary>
    public static readonly Guid ToolsFolderTemplateId = Guid.Parse("7e3f9d9d-8e84-4e57-b12e-6e9c99d4fd11");

    /// <summary>items/skills folder content template id.</summary>
    public static readonly Guid SkillsFolderTemplateId = Guid.Parse("8c9f20d5-f0f8-47da-bb8b-2c55dca2c1fe");

    /// <summary>The base folder content template id.</summary>
    public static readonly Guid GenericFolderTemplateId = Guid.Parse("a87a00b1-e6db-45ab-8b54-636fec3b5523");

    /// <summary>The <c>_Revision</c> field's id, read from a saved event's field changes for its
    /// fingerprint.</summary>
    private static readonly Guid RevisionFieldId = Guid.Parse("8cdc337e-a112-42fb-bbb4-4143751e123f");

    /// <summary>
    /// Upper bound on parent hops in FindAncestor; an item nested deeper than this below its
    /// profile or owner folder finds no ancestor and emits nothing.
    /// </summary>
    private const int MaxAncestorWalk = 8;

    /// <summary>The template ids of a profile's descendants: prompts folder, prompt, todo list, todo item.</summary>
    private static readonly HashSet<Guid> ProfileChildTemplateIds = new()
    {
        AiPromptsFolderTemplateId,
        AiPromptTemplateId,
        TodoListTemplateId,
        TodoItemTemplateId,
    };

    /// <summary>The owner folders' content template ids and the area each owns.</summary>
    private static readonly Dictionary<Guid, string> FolderOwnerAreas = new()
    {
        [ProfilesFolderTemplateId] = "agent-profiles",
        [ToolsFolderTemplateId] = "agent-tools",
        [SkillsFolderTemplateId] = "agent-skills",
    };

    private readonly Action<string, AgentSettingsChangedEvent> _broadcast;
    private readonly IAgentSettingsItemGraph _graph;
    private readonly TimeSpan _debounce;
    private readonly ConcurrentDictionary<string, PendingEmit> _pending = new();

    public AgentSettingsItemEventAdapter(
        Action<string, AgentSettingsChangedEvent> broadcast,
        IAgentSettingsItemGraph graph,
        TimeSpan? debounce = null)
    {
        _broadcast = broadcast ?? throw new ArgumentNullException(nameof(broadcast));
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _debounce = debounce ?? TimeSpan.FromMilliseconds(300);
    }

    /// <summary>The message type per area (the per-area invalidation messages clients listen for).</summary>
    public static string MessageTypeFor(string area) => area switch
    {
        "agent-settings-folders" => "agent-folders-changed",
        "agent-profiles" => "agent-profiles-changed",
        "agent-skills" => "agent-skills-changed",
        _ => "agent-tools-changed",
    };

    /// <summary>True when the template id is one of the agent tool templates.</summary>
    public static bool IsToolTemplate(Guid templateId)
        => AgentToolTemplateClassifier.IsToolTemplate(templateId);

    /// <summary>True when the template id is one this adapter looks at: a profile item, a skill item,
    /// a profile/prompts/todo descendant, an owner folder, the base folder, or a tool item.
    /// An empty template id (a delete can arrive without one) is a candidate too; <see cref="Handle"/>
    /// resolves those through the store snapshot's type key.</summary>
    public static bool IsCandidateTemplate(Guid templateId)
        => templateId == Guid.Empty
            || templateId == AgentProfileTemplateId
            || templateId == AgentSkillTemplateId
            || ProfileChildTemplateIds.Contains(templateId)
            || FolderOwnerAreas.ContainsKey(templateId)
            || templateId == GenericFolderTemplateId
            || IsToolTemplate(templateId);

    public void OnSaved(ContentItemSavedEvent contentEvent)
        => Handle(contentEvent, kind: "saved", AgentSettingsChangeAction.Updated);

    public void OnCreated(ContentItemCreatedEvent contentEvent)
        => Handle(contentEvent, kind: "created", AgentSettingsChangeAction.Created);

    public void OnMoved(ContentItemMovedEvent contentEvent)
        => Handle(contentEvent, kind: "moved", AgentSettingsChangeAction.Updated);

    public void OnRenamed(ContentItemRenamedEvent contentEvent)
        => Handle(contentEvent, kind: "renamed", AgentSettingsChangeAction.Updated);

    public void OnDeleted(ContentItemDeletedEvent contentEvent)
        => Handle(contentEvent, kind: "deleted", AgentSettingsChangeAction.Deleted);

    private void Handle(ContentItemEvent contentEvent, string kind, AgentSettingsChangeAction action)
    {
        if (contentEvent is not
            { })
            return;

        var templateId = contentEvent.TemplateId;

        // Fast drop: a known, unrelated template id needs no graph lookup at all.
        if (!IsCandidateTemplate(templateId))
            return;

        // Events raised inside a typed write are only fingerprinted and never broadcast, even once
        // the scope ends.
        if (TypedWriteScope.IsActive)
        {
            // During a typed write, record the event's fingerprint instead of emitting.
            TypedWriteScope.RecordEmittedFingerprint(Fingerprint(contentEvent, kind));
            return;
        }

        var keys = new StoreTypeKeys(contentEvent);

        // The store snapshot: its type key identifies a delivery without a template id, and its
        // parent already reflects a move.
        var node = _graph.Get(contentEvent.DatabaseName, contentEvent.ItemId);

        string typeKey;
        // An empty template id needs the store snapshot to classify it; a delete whose item is
        // already gone from the store is dropped.
        if (templateId == Guid.Empty)
        {
            if (node is null)
                return; // a delete with nothing to identify it by.

            typeKey = node.TypeKey;
            if (string.IsNullOrEmpty(typeKey) || !keys.IsCandidate(typeKey))
                return;
        }
        else
        {
            typeKey = keys.KeyOf(templateId);
            if (string.IsNullOrEmpty(typeKey))
                return;
        }

        // The post-change parent — the snapshot's, falling back to the event's own.
        var parentId = node?.ParentId ?? contentEvent.ParentId;

        // Order matters: profile, skill and tool items are matched before the ancestor walks, so
        // they never count as folder changes.
        if (keys.Is(typeKey, AgentProfileTemplateId))
        {
            Enqueue("agent-profiles", contentEvent.ItemId, action, ownerArea: null);
            return;
        }

        if (keys.Is(typeKey, AgentSkillTemplateId))
        {
            Enqueue("agent-skills", contentEvent.ItemId, action, ownerArea: null);
            return;
        }

        if (keys.IsTool(typeKey))
        {
            Enqueue("agent-tools", contentEvent.ItemId, action, ownerArea: null);
            return;
        }

        // Profile/prompts/todo descendants touch their nearest profile ancestor.
        if (keys.IsAny(typeKey, ProfileChildTemplateIds))
        {
            // A descendant with no profile within MaxAncestorWalk hops is dropped, with no
            // fallback to the folder rule.
            var profile = FindAncestor(contentEvent, parentId,
                key => keys.Is(key, AgentProfileTemplateId), out _);
            if (profile is not null)
                Enqueue("agent-profiles", profile.Id, AgentSettingsChangeAction.Updated, ownerArea: null);
            // A profile descendant returns here even when no profile is found, so it can never
            // reach the owner-folder branch.
            return;
        }

        // An owner folder itself, or anything under one: the nearest owner-folder ancestor's area.
        var ownerArea = keys.OwnerAreaOf(typeKey);
        if (ownerArea is null)
        {
            // A base folder or other item outside any owner folder finds no ancestor and emits
            // nothing.
            var folder = FindAncestor(contentEvent, parentId, key => keys.OwnerAreaOf(key) is not null, out _);
            if (folder is null)
                return;

            ownerArea = keys.OwnerAreaOf(folder.TypeKey);
        }

        // The owner area's documents in the item's subtree; none for a delete.
        List<Guid> affected = action is AgentSettingsChangeAction.Deleted
            ? []
            : _graph.Descendants(contentEvent.DatabaseName, contentEvent.ItemId)
                .Where(descendant => IsDocumentOf(keys, ownerArea, descendant.TypeKey))
                .Select(descendant => descendant.Id)
                .Distinct()
                .ToList();

        // Folder changes are keyed by the item's own id, not by the owner folder's id, so edits to
        // sibling folders are not merged.
        Enqueue("agent-settings-folders", contentEvent.ItemId, action, ownerArea, affected);
    }

    /// <summary>True when <paramref name="typeKey"/> names a document of the owning folder's area:
    /// profiles → profile documents; skills → skill documents; any other area → tool documents.</summary>
    private static bool IsDocumentOf(StoreTypeKeys keys, string ownerArea, string typeKey)
        => ownerArea switch
        {
            "agent-profiles" => keys.Is(typeKey, AgentProfileTemplateId),
            "agent-skills" => keys.Is(typeKey, AgentSkillTemplateId),
            _ => keys.IsTool(typeKey),
        };

    /// <summary>Walks up from <paramref name="startId"/> (bounded) to the nearest node whose
    /// type key matches <paramref name="typeKeyMatches"/>; one node fetch per step, stops at the
    /// first miss (root, depth cap, or a store with no such item).</summary>
    private AgentSettingsItemNode FindAncestor(ContentItemEvent contentEvent, Guid startId,
        Func<string, bool> typeKeyMatches, out int depth)
    {
        depth = 0;
        var cursor = startId;
        while (cursor != Guid.Empty && depth < MaxAncestorWalk)
        {
            var node = _graph.Get(contentEvent.DatabaseName, cursor);
            if (node is null)
                return null;

            depth++;
            if (typeKeyMatches(node.TypeKey))
                return node;

            cursor = node.ParentId;
        }

        return null;
    }

    private void Enqueue(string area, Guid id, AgentSettingsChangeAction action, string ownerArea, List<Guid> affectedDocumentIds = null)
    {
        // The merge key is area plus id, so a profile touched directly and a folder change for the
        // same item id debounce separately.
        var key = area + ":" + id.ToString("D");
        var change = new AgentSettingsChangedEvent
        {
            Area = area,
            Id = id,
            Action = action,
            OwnerArea = ownerArea,
            AffectedDocumentIds = affectedDocumentIds,
        };

        // A zero or negative debounce turns debouncing off: each change is broadcast at once on
        // the caller's thread, unmerged.
        if (_debounce <= TimeSpan.Zero)
        {
            _broadcast(MessageTypeFor(area), change);
            return;
        }

        // Only the first event for an area:id key creates the timer; later ones merge into the
        // pending change and push the timer back, so a burst emits once, _debounce after its last
        // event.
        _pending.AddOrUpdate(key,
            _ => new PendingEmit
            {
                Change = change,
                Timer = new Timer(_ => Flush(key), null, _debounce, Timeout.InfiniteTimeSpan),
            },
            (_, existing) =>
            {
                // The lock keeps a merge from interleaving with Flush reading and disposing the
                // same entry on the timer thread.
                lock (existing)
                {
                    existing.Change = Merge(existing.Change, change);
                    existing.Timer?.Change(_debounce, Timeout.InfiniteTimeSpan);
                }

                return existing;
            });
    }

    /// <summary>Merges a newer action into the debounced one: the higher-ranked action wins
    /// (delete over create over change), an equal rank keeps the earlier one.</summary>
    private static AgentSettingsChangedEvent Merge(AgentSettingsChangedEvent existing, AgentSettingsChangedEvent incoming)
        => new()
        {
            Area = existing.Area,
            Id = existing.Id,
            Action = Rank(incoming.Action) > Rank(existing.Action) ? incoming.Action : existing.Action,
            // The first owner area seen keeps.
            OwnerArea = existing.OwnerArea ?? incoming.OwnerArea,
            // Both document sets combined; null only when neither carries one.
            AffectedDocumentIds = existing.AffectedDocumentIds is null && incoming.AffectedDocumentIds is null
                ? null
                : (existing.AffectedDocumentIds ?? new List<Guid>())
                    .Concat(incoming.AffectedDocumentIds ?? new List<Guid>()).Distinct().ToList(),
        };

    private static int Rank(AgentSettingsChangeAction action) => action switch
    {
        AgentSettingsChangeAction.Deleted => 3,
        AgentSettingsChangeAction.Created => 2,
        _ => 1,
    };

    /// <summary>
    /// Runs on a timer thread. TryRemove makes each pending entry emit at most once when the timer
    /// and FlushAll race on the same key.
    /// </summary>
    private void Flush(string key)
    {
        // An event arriving after this removal starts a fresh entry and timer instead of merging
        // into the change being broadcast.
        if (!_pending.TryRemove(key, out var pending))
            return;

        AgentSettingsChangedEvent change;
        lock (pending)
        {
            pending.Timer?.Dispose();
            change = pending.Change;
        }

        // A throwing broadcast is logged, not rethrown, so it cannot escape onto the timer thread.
        try
        {
            _broadcast(MessageTypeFor(change.Area), change);
        }
        catch (Exception ex)
        {
            TraceLogResolver.Resolve().Error<AgentSettingsItemEventAdapter>("[AgentSettingsItemEventAdapter] broadcast failed", ex);
        }
    }

    /// <summary>Flushes every pending (debounced) emission now.</summary>
    public void FlushAll()
    {
        foreach (var key in _pending.Keys.ToList())
            Flush(key);
    }

    /// <summary>The <see cref="TypedWriteScope.RecordEmittedFingerprint"/> fingerprint of an item
    /// event: kind, item id, language, version, revision (<c>tombstone</c> for a delete), parent and
    /// name.</summary>
    public static string Fingerprint(ContentItemEvent contentEvent, string kind)
    {
        // A saved event with no _Revision field change, and every other non-delete kind,
        // fingerprints its revision as "-".
        var revision = contentEvent is ContentItemDeletedEvent
            ? "tombstone"
            : (contentEvent as ContentItemSavedEvent)
            ?.FieldChanges?.FirstOrDefault(change => change.FieldId == RevisionFieldId)?.Value ?? "-";

        return string.Join("|",
        [
            kind,
            contentEvent.ItemId.ToString("D"),
            contentEvent.LanguageName ?? string.Empty,
            contentEvent.Version.ToString(),
            revision,
            contentEvent.ParentId.ToString("D"),
            contentEvent.Name ?? string.Empty,
        ]);
    }

    private sealed class PendingEmit
    {
        public AgentSettingsChangedEvent Change;
        public Timer Timer;
    }

    /// <summary>
    /// Maps template ids to the content type keys of the event's store, caching each lookup.
    /// An unresolvable store maps nothing (the walks simply find nothing).
    /// </summary>
    private sealed class StoreTypeKeys(ContentItemEvent contentEvent)
    {
        /// <summary>
        /// A null store id makes every key lookup return null, so every Is and IsCandidate check
        /// fails and Handle emits nothing.
        /// </summary>
        private readonly string _storeId = Ixrovik.Operations.ContractBrowseTree.StoreIdNamed(contentEvent.DatabaseName);
        private readonly Dictionary<Guid, string> _crossed = [];

        /// <summary>The content type key of <paramref name="templateId"/> in this store;
        /// <c>null</c> when the store doesn't resolve it (or was unresolvable).</summary>
        public string KeyOf(Guid templateId)
        {
            // Checking for an empty template id here keeps an empty id from ever being looked up
            // or cached.
            if (_storeId is null || templateId == Guid.Empty)
                return null;

            if (_crossed.TryGetValue(templateId, out var cachedKey))
                return cachedKey;

            var key = Ixrovik.Operations.ContractTypes.KeyOf(_storeId, templateId);
            // Null results are cached too, so a template the store can't resolve is looked up at
            // most once per event.
            _crossed[templateId] = key;
            return key;
        }

        /// <summary>True when <paramref name="typeKey"/> is <paramref name="templateId"/>'s content
        /// type key — a case-sensitive match.</summary>
        public bool Is(string typeKey, Guid templateId)
        {
            if (string.IsNullOrEmpty(typeKey))
                return false;

            var key = KeyOf(templateId);
            return key is not null && string.Equals(typeKey, key, StringComparison.Ordinal);
        }

        public bool IsAny(string typeKey, IEnumerable<Guid> templateIds)
        {
            foreach (var templateId in templateIds)
                if (Is(typeKey, templateId))
                    return true;

            return false;
        }

        public bool IsTool(string typeKey) => IsAny(typeKey, AgentToolTemplateClassifier.ToolTemplateIds);

        /// <summary>True when <paramref name="typeKey"/> is one this adapter looks at: a profile, a skill,
        /// a profile descendant (<see cref="ProfileChildTemplateIds"/>), an owner folder, the base
        /// folder, or a tool item.</summary>
        public bool IsCandidate(string typeKey)
            => Is(typeKey, AgentSettingsItemEventAdapter.AgentProfileTemplateId)
               || Is(typeKey, AgentSettingsItemEventAdapter.AgentSkillTemplateId)
               || IsAny(typeKey, AgentSettingsItemEventAdapter.ProfileChildTemplateIds)
               || OwnerAreaOf(typeKey) is not null
               || Is(typeKey, AgentSettingsItemEventAdapter.GenericFolderTemplateId)
               || IsTool(typeKey);

        /// <summary>The area the owner folder with <paramref name="typeKey"/> owns, or
        /// <c>null</c> when <paramref name="typeKey"/> names no owner folder.</summary>
        public string OwnerAreaOf(string typeKey)
        {
            foreach (var (folderId, area) in AgentSettingsItemEventAdapter.FolderOwnerAreas)
                if (Is(typeKey, folderId))
                    return area;

            return null;
        }
    }
}

/// <summary>
/// The shipped <see cref="IAgentSettingsItemGraph"/> — the content contract's describe / children
/// operations. The contract's content type is what this reads as
/// <see cref="AgentSettingsItemNode.TypeKey"/>.
/// </summary>
public sealed class ContractAgentSettingsItemGraph : IAgentSettingsItemGraph
{
    /// <summary>A shared instance.</summary>
    public static readonly ContractAgentSettingsItemGraph Instance = new();

    public AgentSettingsItemNode Get(string databaseName, Guid itemId)
    {
        var stub = Resolve(databaseName, itemId);
        return stub is null ? null : ToNode(stub);
    }

    /// <summary>Every descendant of <paramref name="itemId"/> — each child followed by its
    /// own descendants — all through the contract's children operation.</summary>
    public IEnumerable<AgentSettingsItemNode> Descendants(string databaseName, Guid itemId)
    {
        var stub = Resolve(databaseName, itemId);
        if (stub is null)
            return [];

        var nodes = new List<AgentSettingsItemNode>();
        AddDescendants(stub, nodes);
        return nodes;
    }

    private static void AddDescendants(Ixrovik.Content.Contracts.ContentStub parent, List<AgentSettingsItemNode> nodes)
    {
        // Recursion depth follows the subtree depth. Each level blocks on its children listing,
        // and a null listing counts as no children.
        foreach (var child in Ixrovik.Operations.ListingBridge.Wait(Ixrovik.Operations.ContractBrowseTree.ChildrenOfAsync(
                     parent.Reference.StoreId, parent.Reference.ItemId, parent.Reference.Locale))
                 ?? System.Array.Empty<Ixrovik.Content.Contracts.ContentStub>())
        {
            nodes.Add(ToNode(child));
            // The children listing's HasChildren decides the recursion; no per-child lookup.
            if (child.HasChildren)
                AddDescendants(child, nodes);
        }
    }

    private static Ixrovik.Content.Contracts.ContentStub Resolve(string databaseName, Guid itemId)
    {
        if (itemId == Guid.Empty || string.IsNullOrEmpty(databaseName))
            return null;

        try
        {
            var storeId = Ixrovik.Operations.ContractBrowseTree.StoreIdNamed(databaseName);
            return storeId is null
                ? null
                : Ixrovik.Operations.ContractBrowseTree.Describe(storeId, itemId);
        }
        catch
        {
            return null;
        }
    }

    private static AgentSettingsItemNode ToNode(Ixrovik.Content.Contracts.ContentStub stub) => new()
    {
        Id = stub.Reference.ItemId,
        TypeKey = stub.Type,
        ParentId = stub.Parent?.ItemId ?? Guid.Empty,
        Name = stub.Name,
    };
}
