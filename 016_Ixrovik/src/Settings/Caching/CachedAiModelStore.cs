#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings.Caching;

/// <summary>
/// Caching decorator for AI model settings. Mirrors <see cref="CachedAgentToolStore"/>.
/// <see cref="IAiModelStore"/> adds a key lookup on top of the base CRUD surface, so this decorator
/// also serves <see cref="GetByKey"/> from the cached snapshot.
/// </summary>
public class CachedAiModelStore : CachedSettingsStore, IAiModelStore
{
	private readonly IAiModelStore _inner;

	public CachedAiModelStore(IAiModelStore inner, TimeSpan? ttl = null) : base(ttl)
	{
		_inner = inner;
	}

	public IReadOnlyList<AiModelConfig> GetAll() =>
		GetSnapshot(() => _inner.GetAll().ToList()).Select(m => m.Clone()).ToList();

	/// <summary>
	/// Lookups scan the cached snapshot rather than calling the inner store, so they cost no round
	/// trip until the snapshot is invalidated or expires.
	/// </summary>
	public AiModelConfig? Get(SettingsId id) =>
		GetSnapshot(() => _inner.GetAll().ToList())
			.FirstOrDefault(m => m.Id == id)?
			.Clone();

	/// <summary>
	/// Keys match ignoring case, so with two entries differing only in case the first in snapshot
	/// order wins.
	/// </summary>
	public AiModelConfig? GetByKey(string key) =>
		GetSnapshot(() => _inner.GetAll().ToList())
			.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase))?
			.Clone();

	/// <summary>
	/// Invalidating after the write means the next read reloads the full list, including the new
	/// id.
	/// </summary>
	public SettingsId Create(AiModelConfig config)
	{
		var id = _inner.Create(config);
		Invalidate();
		return id;
	}

	public void Update(AiModelConfig config)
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
