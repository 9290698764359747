/*
 * Wraps each settings store in a cache that keeps one loaded snapshot per wrapper, reused until
 * its TTL lapses or a write clears it. Reads go through GetSnapshot, which checks the snapshot
 * under a lock, runs the inner load outside that lock, and publishes the result only if no
 * Invalidate happened in the meantime. Writes call the inner store first and then Invalidate, so a
 * failed inner write leaves the snapshot in place. Most read methods hand out clones of cached
 * items rather than the cached objects, and a few members pass straight through to the inner store
 * uncached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings.Caching;

/// <summary>
/// Write-through TTL snapshot cache over a settings store.
/// <para>
/// A snapshot is reused within its TTL window and reloaded after it. Every write through
/// the store invalidates it, so the writer sees its own change immediately. A load
/// that races an invalidation never republishes the pre-write data.
/// </para>
/// </summary>
public abstract class CachedSettingsStore
{
    /// <summary>
    /// Bounded freshness window.
    /// </summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(30);

    private readonly TimeSpan ttl;
    /// <summary>
    /// Guards snapshot, snapshotUtc and generation together; load() never runs while it is held.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Held as object so one field serves any snapshot type. Null means nothing is cached; a load
    /// that returns null is stored but never passes the type test, so such a result is reloaded on
    /// every read.
    /// </summary>
    private object snapshot;
    private DateTime snapshotUtc;
    /// <summary>
    /// Bumped by every Invalidate; GetSnapshot compares it before and after loading to detect a
    /// write that landed mid-load.
    /// </summary>
    private int generation;

    protected CachedSettingsStore(TimeSpan? ttl)
    {
        // A null ttl falls back to DefaultTtl. A zero or negative window makes the freshness test
        // in GetSnapshot fail unless the clock moves backwards, so every read then loads.
        this.ttl = ttl ?? DefaultTtl;
    }

    /// <summary>Drops the snapshot; the next read reloads it.</summary>
    public void Invalidate()
    {
        lock (sync)
        {
            snapshot = null;
            // The bump, not the null, is what stops an in-flight load from publishing, because
            // that load captured the old generation.
            generation++;
        }
    }

    /// <summary>
    /// Returns the cached snapshot when it is of type T and younger than ttl, else calls load and
    /// returns its result. Concurrent misses may each call load; each caller gets its own loaded
    /// value, and the last one to finish with an unchanged generation is published. If load throws,
    /// the exception propagates and nothing is published.
    /// </summary>
    protected T GetSnapshot<T>(Func<T> load) where T : class
    {
        int observedGeneration;
        lock (sync)
        {
            // The type test also treats a null snapshot as a miss. Example: with ttl 30s and a
            // load at time t, a read at t+29s hits, while a read at t+30s reloads because the age
            // is no longer below 30s.
            if (snapshot is T current && DateTime.UtcNow - snapshotUtc < ttl)
            {
                return current;
            }

            // Captured inside the same lock as the check, so it matches the snapshot state just
            // seen.
            observedGeneration = generation;
        }

        // Runs outside the lock so a slow inner read does not block Invalidate or readers that hit
        // the cache.
        var loaded = load();

        lock (sync)
        {
            // A write while loading invalidates this snapshot (the writer cleared it);
            // republishing it would resurrect pre-write data until the TTL lapsed.
            if (generation == observedGeneration)
            {
                // Example: a reader observes generation 4, a write calls Invalidate making it 5,
                // the check fails, and the loaded value is only returned to this caller.
                snapshot = loaded;
                // Stamped at publish time rather than when the load started, so the window counts
                // from after the load.
                snapshotUtc = DateTime.UtcNow;
            }
        }

        // Returned even when not published, so the caller still gets what it just read, which may
        // predate a concurrent write.
        return loaded;
    }
}

public class CachedLicenseStore : CachedSettingsStore, ILicenseStore
{
    private readonly ILicenseStore inner;

    public CachedLicenseStore(ILicenseStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    /// <summary>
    /// Wrapping the string lets a null license value be cached: the wrapper is non-null and passes
    /// the type test, whereas a bare null would be reloaded on each read.
    /// </summary>
    private sealed class Snapshot
    {
        public string LicenseData;
    }

    public string GetLicenseData()
    {
        return GetSnapshot(() => new Snapshot { LicenseData = inner.GetLicenseData() }).LicenseData;
    }

    public void StoreLicenseData(string signedBlob)
    {
        // The inner write comes first; if it throws, Invalidate is skipped and the old snapshot
        // stays in use.
        inner.StoreLicenseData(signedBlob);
        Invalidate();
    }

    public void ClearLicenseData()
    {
        inner.ClearLicenseData();
        Invalidate();
    }
}

/// <summary>
/// Only Get is cached; GetOverrides and UnsupportedMembers read the inner store on every call.
/// </summary>
public class CachedRootSettingsStore : CachedSettingsStore, IRootSettingsStore
{
    private readonly IRootSettingsStore inner;

    public CachedRootSettingsStore(IRootSettingsStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public RootSettings Get()
    {
        // Callers get a clone, so changing the returned object does not alter the shared snapshot.
        return GetSnapshot(() => inner.Get()).Clone();
    }

    public void Update(RootSettingsPatch patch)
    {
        inner.Update(patch);
        Invalidate();
    }

    public RootSettingsPatch GetOverrides()
    {
        return inner.GetOverrides();
    }

    public IReadOnlyCollection<string> UnsupportedMembers
    {
        get { return inner.UnsupportedMembers; }
    }
}

public class CachedAiProviderStore : CachedSettingsStore, IAiProviderStore
{
    private readonly IAiProviderStore inner;

    public CachedAiProviderStore(IAiProviderStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<AiProviderConfig> GetAll()
    {
        // The lambda yields a materialized list typed as IReadOnlyList, the same T that Get(id)
        // uses, so both methods share one cached list and one reload.
        return GetSnapshot(() => (IReadOnlyList<AiProviderConfig>)inner.GetAll().ToList())
            .Select(provider => provider.Clone()).ToList();
    }

    public AiProviderConfig Get(SettingsId id)
    {
        // Linear scan of the cached list; returns null when no item has the id, and the first
        // match when several do.
        return GetSnapshot(() => (IReadOnlyList<AiProviderConfig>)inner.GetAll().ToList())
            .FirstOrDefault(provider => provider.Id == id)?.Clone();
    }

    public SettingsId Create(AiProviderConfig config)
    {
        // Invalidate runs after Create has returned the id, so the next read includes the new
        // item.
        var id = inner.Create(config);
        Invalidate();
        return id;
    }

    public void Update(AiProviderConfig config)
    {
        inner.Update(config);
        Invalidate();
    }

    public void Delete(SettingsId id)
    {
        inner.Delete(id);
        Invalidate();
    }
}

public class CachedSearchSettingsStore : CachedSettingsStore, ISearchSettingsStore
{
    private readonly ISearchSettingsStore inner;

    public CachedSearchSettingsStore(ISearchSettingsStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public SearchSettings Get()
    {
        return GetSnapshot(() => inner.Get()).Clone();
    }

    public void Update(SearchSettingsPatch patch)
    {
        inner.Update(patch);
        Invalidate();
    }
}

public class CachedReviewsSettingsStore : CachedSettingsStore, IReviewsSettingsStore
{
    private readonly IReviewsSettingsStore inner;

    public CachedReviewsSettingsStore(IReviewsSettingsStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public ReviewsSettings Get()
    {
        return GetSnapshot(() => inner.Get()).Clone();
    }

    public void Update(ReviewsSettingsPatch patch)
    {
        inner.Update(patch);
        Invalidate();
    }
}

public class CachedMcpAccessSettingsStore : CachedSettingsStore, IMcpAccessSettingsStore
{
    private readonly IMcpAccessSettingsStore inner;

    public CachedMcpAccessSettingsStore(IMcpAccessSettingsStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    /// <summary>
    /// Config and client list are loaded together into one snapshot, so Get and GetStaticClients
    /// share a single reload and any write clears both.
    /// </summary>
    private sealed class Snapshot
    {
        public McpAccessConfig Config = new McpAccessConfig();
        public IReadOnlyList<McpStaticClientConfig> Clients = new List<McpStaticClientConfig>();
    }

    private Snapshot Load()
    {
        // Two separate inner reads; ToList copies the client sequence into the snapshot.
        return new Snapshot { Config = inner.Get(), Clients = inner.GetStaticClients().ToList() };
    }

    public McpAccessConfig Get()
    {
        return GetSnapshot(Load).Config.Clone();
    }

    public void Update(McpAccessConfigPatch patch)
    {
        inner.Update(patch);
        Invalidate();
    }

    public IReadOnlyList<McpStaticClientConfig> GetStaticClients()
    {
        return GetSnapshot(Load).Clients.Select(client => client.Clone()).ToList();
    }

    public SettingsId CreateStaticClient(McpStaticClientConfig client)
    {
        var id = inner.CreateStaticClient(client);
        Invalidate();
        return id;
    }

    public void UpdateStaticClient(McpStaticClientConfig client)
    {
        inner.UpdateStaticClient(client);
        Invalidate();
    }

    public void DeleteStaticClient(SettingsId id)
    {
        inner.DeleteStaticClient(id);
        Invalidate();
    }
}

public class CachedTranslationConfigStore : CachedSettingsStore, ITranslationConfigStore
{
    private readonly ITranslationConfigStore inner;

    public CachedTranslationConfigStore(ITranslationConfigStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public TranslationConfig Get()
    {
        return GetSnapshot(() => inner.Get()).Clone();
    }

    public TranslationConfigPatch GetOverrides()
    {
        return inner.GetOverrides();
    }

    public void Update(TranslationConfigPatch patch)
    {
        inner.Update(patch);
        Invalidate();
    }
}

/// <summary>
/// Read-only wrapper: with no write method, the snapshot refreshes only when the TTL lapses or
/// Invalidate is called from outside.
/// </summary>
public class CachedTextCompletionSettingsStore : CachedSettingsStore, ITextCompletionSettingsStore
{
    private readonly ITextCompletionSettingsStore inner;

    public CachedTextCompletionSettingsStore(ITextCompletionSettingsStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public TextCompletionSettings Get()
    {
        return GetSnapshot(() => inner.Get()).Clone();
    }
}

public class CachedCustomCommandsStore : CachedSettingsStore, ICustomCommandsStore
{
    private readonly ICustomCommandsStore inner;

    public CachedCustomCommandsStore(ICustomCommandsStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    /// <summary>
    /// Same pairing as the MCP access wrapper: the settings and the command list share one snapshot
    /// and one reload.
    /// </summary>
    private sealed class Snapshot
    {
        public CustomCommandsConfig Config = new CustomCommandsConfig();
        public IReadOnlyList<CustomCommandConfig> Commands = new List<CustomCommandConfig>();
    }

    private Snapshot Load()
    {
        return new Snapshot { Config = inner.Get(), Commands = inner.GetCommands().ToList() };
    }

    public CustomCommandsConfig Get()
    {
        return GetSnapshot(Load).Config.Clone();
    }

    public void Update(CustomCommandsConfigPatch patch)
    {
        inner.Update(patch);
        Invalidate();
    }

    public IReadOnlyList<CustomCommandConfig> GetCommands()
    {
        return GetSnapshot(Load).Commands.Select(command => command.Clone()).ToList();
    }

    public CustomCommandConfig GetCommand(SettingsId id)
    {
        // Returns null when no command has the id.
        return GetSnapshot(Load).Commands.FirstOrDefault(command => command.Id == id)?.Clone();
    }

    public SettingsId CreateCommand(CustomCommandConfig config)
    {
        var id = inner.CreateCommand(config);
        Invalidate();
        return id;
    }

    public void UpdateCommand(CustomCommandConfig config)
    {
        inner.UpdateCommand(config);
        Invalidate();
    }

    public void DeleteCommand(SettingsId id)
    {
        inner.DeleteCommand(id);
        Invalidate();
    }
}

public class CachedMcpServerStore : CachedSettingsStore, IMcpServerStore
{
    private readonly IMcpServerStore inner;

    public CachedMcpServerStore(IMcpServerStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<McpServerConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<McpServerConfig>)inner.GetAll().ToList())
            .Select(server => server.Clone()).ToList();
    }

    public McpServerConfig Get(SettingsId id)
    {
        return GetSnapshot(() => (IReadOnlyList<McpServerConfig>)inner.GetAll().ToList())
            .FirstOrDefault(server => server.Id == id)?.Clone();
    }

    public SettingsId Create(McpServerConfig config)
    {
        var id = inner.Create(config);
        Invalidate();
        return id;
    }

    public void Update(McpServerConfig config)
    {
        inner.Update(config);
        Invalidate();
    }

    public void Delete(SettingsId id)
    {
        inner.Delete(id);
        Invalidate();
    }
}

public class CachedTranslationProviderStore : CachedSettingsStore, ITranslationProviderStore
{
    private readonly ITranslationProviderStore inner;

    public CachedTranslationProviderStore(ITranslationProviderStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<TranslationProviderConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<TranslationProviderConfig>)inner.GetAll().ToList())
            .Select(provider => provider.Clone()).ToList();
    }

    public TranslationProviderConfig Get(string serviceName)
    {
        // A null, empty or whitespace name returns null without reading or filling the cache.
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return null;
        }

        // Keys match case-insensitively with ordinal comparison; with duplicate keys the first in
        // inner order wins.
        return GetSnapshot(() => (IReadOnlyList<TranslationProviderConfig>)inner.GetAll().ToList())
            .FirstOrDefault(provider => string.Equals(provider.Key, serviceName, StringComparison.OrdinalIgnoreCase))?.Clone();
    }

    public SettingsId Create(TranslationProviderConfig config)
    {
        var id = inner.Create(config);
        Invalidate();
        return id;
    }

    public void Update(TranslationProviderConfig config)
    {
        inner.Update(config);
        Invalidate();
    }

    public void Delete(SettingsId id)
    {
        inner.Delete(id);
        Invalidate();
    }
}

public class CachedContentSchemaStore : CachedSettingsStore, IContentSchemaStore
{
    private readonly IContentSchemaStore inner;

    public CachedContentSchemaStore(IContentSchemaStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<ContentSchemaConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<ContentSchemaConfig>)inner.GetAll().ToList())
            .Select(schema => schema.Clone()).ToList();
    }

    public ContentSchemaConfig Get(SettingsId id)
    {
        return GetSnapshot(() => (IReadOnlyList<ContentSchemaConfig>)inner.GetAll().ToList())
            .FirstOrDefault(schema => schema.Id == id)?.Clone();
    }

    public SettingsId Create(ContentSchemaConfig config)
    {
        var id = inner.Create(config);
        Invalidate();
        return id;
    }

    public void Update(ContentSchemaConfig config)
    {
        inner.Update(config);
        Invalidate();
    }

    public void Delete(SettingsId id)
    {
        inner.Delete(id);
        Invalidate();
    }
}

/// <summary>
/// Like the wrappers that follow, this one has no write method, so freshness depends on the TTL or
/// an outside Invalidate.
/// </summary>
public class CachedWorkspaceStore : CachedSettingsStore, IWorkspaceStore
{
    private readonly IWorkspaceStore inner;

    public CachedWorkspaceStore(IWorkspaceStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<WorkspaceConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<WorkspaceConfig>)inner.GetAll().ToList())
            .Select(workspace => workspace.Clone()).ToList();
    }
}

public class CachedHomeQuickActionStore : CachedSettingsStore, IHomeQuickActionStore
{
    private readonly IHomeQuickActionStore inner;

    public CachedHomeQuickActionStore(IHomeQuickActionStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<HomeQuickActionConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<HomeQuickActionConfig>)inner.GetAll().ToList())
            .Select(action => action.Clone()).ToList();
    }
}

public class CachedSamplePromptStore : CachedSettingsStore, ISamplePromptStore
{
    private readonly ISamplePromptStore inner;

    public CachedSamplePromptStore(ISamplePromptStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<SamplePromptConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<SamplePromptConfig>)inner.GetAll().ToList())
            .Select(prompt => prompt.Clone()).ToList();
    }
}

public class CachedTreeIndicatorStore : CachedSettingsStore, ITreeIndicatorStore
{
    private readonly ITreeIndicatorStore inner;

    public CachedTreeIndicatorStore(ITreeIndicatorStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<TreeIndicatorConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<TreeIndicatorConfig>)inner.GetAll().ToList())
            .Select(indicator => indicator.Clone()).ToList();
    }
}

public class CachedAgentCmsGuidanceStore : CachedSettingsStore, IAgentCmsGuidanceStore
{
    private readonly IAgentCmsGuidanceStore inner;

    public CachedAgentCmsGuidanceStore(IAgentCmsGuidanceStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<AgentCmsGuidanceConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<AgentCmsGuidanceConfig>)inner.GetAll().ToList())
            .Select(row => row.Clone()).ToList();
    }
}

public class CachedAiGeneratorStore : CachedSettingsStore, IAiGeneratorStore
{
    private readonly IAiGeneratorStore inner;

    public CachedAiGeneratorStore(IAiGeneratorStore inner, TimeSpan? ttl = null) : base(ttl)
    {
        this.inner = inner;
    }

    public IReadOnlyList<AiGeneratorConfig> GetAll()
    {
        return GetSnapshot(() => (IReadOnlyList<AiGeneratorConfig>)inner.GetAll().ToList())
            .Select(generator => generator.Clone()).ToList();
    }

    public AiGeneratorConfig Get(SettingsId id)
    {
        // Goes through GetAll, which clones every generator before the search, so the result is
        // already a clone; a missing id gives null.
        return GetAll().FirstOrDefault(generator => generator.Id == id);
    }
}
