/*
 * Wraps an inner tool store: reads go through the base GetSnapshot with a loader of the inner
 * store's full list and hand out clones, while each write reaches the inner store first and only
 * then calls Invalidate.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings.Caching;

/// <summary>
/// Caching decorator for agent tool settings.
/// </summary>
public class CachedAgentToolStore : CachedSettingsStore, IAgentToolStore
{
	private readonly IAgentToolStore _inner;

	public CachedAgentToolStore(IAgentToolStore inner, TimeSpan? ttl = null) : base(ttl)
	{
		_inner = inner;
	}

	public IReadOnlyList<AgentToolConfig> GetAll() =>
		GetSnapshot(() => _inner.GetAll().ToList()).Select(t => t.Clone()).ToList();

	/// <summary>
	/// Returns null when no cached tool has a matching id.
	/// </summary>
	public AgentToolConfig Get(SettingsId id) =>
		GetSnapshot(() => _inner.GetAll().ToList())
			.FirstOrDefault(t => t.Id == id)?
			.Clone();

	public SettingsId Create(AgentToolConfig config)
	{
		// If the inner call throws, Invalidate is skipped and the cache is left as it was.
		var id = _inner.Create(config);
		Invalidate();
		return id;
	}

	public void Update(AgentToolConfig config)
	{
		_inner.Update(config);
		Invalidate();
	}

	public void Delete(SettingsId id)
	{
		_inner.Delete(id);
		Invalidate();
	}
}
