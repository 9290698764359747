/*
 * Keeps process-wide in-memory caches for browse history and preferences, keyed case-insensitively
 * by trimmed user name. GetBrowseHistory and GetPreferences return a live entry, or call the
 * supplied factory and store its result with a TTL of 10 seconds for history and 5 minutes for
 * preferences. Writers keep the caches current: history is invalidated per user after a visit is
 * recorded, and preferences are overwritten after a save. Expired entries are also pruned by a
 * sweep that runs on every 128th read of each cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrovik.Operations
{
	internal static class UserDataCache
	{
		/// <summary>
		/// Keys look like "alice|20", made of the user plus maxResults; with OrdinalIgnoreCase,
		/// "Alice|20" finds the same entry.
		/// </summary>
		private static readonly ConcurrentDictionary<string, BrowseHistoryCacheEntry> BrowseHistoryCache
			= new ConcurrentDictionary<string, BrowseHistoryCacheEntry>(StringComparer.OrdinalIgnoreCase);

		private static readonly ConcurrentDictionary<string, PreferencesCacheEntry> PreferencesCache
			= new ConcurrentDictionary<string, PreferencesCacheEntry>(StringComparer.OrdinalIgnoreCase);

		private static readonly TimeSpan BrowseHistoryTtl = TimeSpan.FromSeconds(10);

		private static readonly TimeSpan PreferencesTtl = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Incremented with Interlocked, so each caller gets a distinct value and exactly one of
		/// every 128 reads triggers a sweep.
		/// </summary>
		private static long _browseHistorySweepCounter;

		private static long _preferencesSweepCounter;

		public static IList<UserBrowseHistoryEntry> GetBrowseHistory(string userName, int maxResults, Func<IList<UserBrowseHistoryEntry>> factory)
		{
			if (factory == null) throw new ArgumentNullException("factory");

			string key = BuildBrowseHistoryKey(userName, maxResults);
			// Blank or null user names bypass the cache entirely, but the factory's result is
			// still cloned.
			if (key == null)
			{
				return CloneBrowseHistory(factory());
			}

			SweepExpiredBrowseHistoryEntriesIfNeeded();

			DateTime now = DateTime.UtcNow;
			BrowseHistoryCacheEntry cached;
			// An entry is used only while ExpiresUtc is in the future; an expired entry is
			// replaced here even if no sweep has removed it yet.
			if (BrowseHistoryCache.TryGetValue(key, out cached) && cached != null && cached.ExpiresUtc > now && cached.History != null)
			{
				return CloneBrowseHistory(cached.History);
			}

			// Two separate copies are made, one returned and one stored, so a caller editing the
			// returned list or its entries cannot change what later callers see. Concurrent misses
			// for one key may each run the factory, and the last assignment wins.
			IList<UserBrowseHistoryEntry> fresh = CloneBrowseHistory(factory());
			BrowseHistoryCache[key] = new BrowseHistoryCacheEntry
			{
				History = CloneBrowseHistory(fresh),
				ExpiresUtc = now.Add(BrowseHistoryTtl)
			};
			return fresh;
		}

		public static void InvalidateBrowseHistory(string userName)
		{
			string normalizedUser = NormalizeUserName(userName);
			if (normalizedUser == null) return;

			// The trailing pipe limits matches to this user: invalidating "bob" removes "bob|20"
			// and "bob|50" but not "bobby|20".
			string prefix = normalizedUser + "|";
			// ToArray takes a snapshot of the keys, so entries can be removed while looping.
			foreach (string key in BrowseHistoryCache.Keys.ToArray())
			{
				if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

				BrowseHistoryCacheEntry ignored;
				BrowseHistoryCache.TryRemove(key, out ignored);
			}
		}

		public static string GetPreferences(string userName, Func<string> factory)
		{
			if (factory == null) throw new ArgumentNullException("factory");

			string key = NormalizeUserName(userName);
			if (key == null)
			{
				return factory();
			}

			SweepExpiredPreferencesEntriesIfNeeded();

			DateTime now = DateTime.UtcNow;
			PreferencesCacheEntry cached;
			if (PreferencesCache.TryGetValue(key, out cached) && cached != null && cached.ExpiresUtc > now)
			{
				return cached.PreferencesJson;
			}

			// A null from the factory is cached like any other value and returned until it
			// expires.
			string fresh = factory();
			PreferencesCache[key] = new PreferencesCacheEntry
			{
				PreferencesJson = fresh,
				ExpiresUtc = now.Add(PreferencesTtl)
			};
			return fresh;
		}

		/// <summary>
		/// Replaces the entry with a fresh 5-minute TTL, so a read right after a save returns the
		/// saved JSON without calling the factory. Blank names are ignored.
		/// </summary>
		public static void SetPreferences(string userName, string preferencesJson)
		{
			string key = NormalizeUserName(userName);
			if (key == null) return;

			PreferencesCache[key] = new PreferencesCacheEntry
			{
				PreferencesJson = preferencesJson,
				ExpiresUtc = DateTime.UtcNow.Add(PreferencesTtl)
			};
		}

		private static void SweepExpiredBrowseHistoryEntriesIfNeeded()
		{
			// The sweep runs only when the counter reaches 128, 256 and so on; all other calls
			// return at once.
			if (Interlocked.Increment(ref _browseHistorySweepCounter) % 128 != 0) return;

			DateTime now = DateTime.UtcNow;
			foreach (var pair in BrowseHistoryCache.ToArray())
			{
				if (pair.Value == null || pair.Value.ExpiresUtc <= now)
				{
					BrowseHistoryCacheEntry ignored;
					BrowseHistoryCache.TryRemove(pair.Key, out ignored);
				}
			}
		}

		private static void SweepExpiredPreferencesEntriesIfNeeded()
		{
			if (Interlocked.Increment(ref _preferencesSweepCounter) % 128 != 0) return;

			DateTime now = DateTime.UtcNow;
			foreach (var pair in PreferencesCache.ToArray())
			{
				if (pair.Value == null || pair.Value.ExpiresUtc <= now)
				{
					PreferencesCacheEntry ignored;
					PreferencesCache.TryRemove(pair.Key, out ignored);
				}
			}
		}

		private static string BuildBrowseHistoryKey(string userName, int maxResults)
		{
			string normalizedUser = NormalizeUserName(userName);
			return normalizedUser == null ? null : normalizedUser + "|" + maxResults;
		}

		private static string NormalizeUserName(string userName)
		{
			return string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
		}

		/// <summary>
		/// Null and empty input both become a new empty list, so callers never receive null. Null
		/// entries inside a list stay null.
		/// </summary>
		private static IList<UserBrowseHistoryEntry> CloneBrowseHistory(IList<UserBrowseHistoryEntry> history)
		{
			if (history == null || history.Count == 0)
			{
				return new List<UserBrowseHistoryEntry>();
			}

			var clone = new List<UserBrowseHistoryEntry>(history.Count);
			foreach (var entry in history)
			{
				clone.Add(CloneBrowseHistoryEntry(entry));
			}

			return clone;
		}

		/// <summary>
		/// A field-by-field copy into a new object, so setting a property on the returned entry
		/// does not touch the cached one.
		/// </summary>
		private static UserBrowseHistoryEntry CloneBrowseHistoryEntry(UserBrowseHistoryEntry entry)
		{
			if (entry == null) return null;

			return new UserBrowseHistoryEntry
			{
				Id = entry.Id,
				UserName = entry.UserName,
				UserFullName = entry.UserFullName,
				ItemId = entry.ItemId,
				ItemLanguage = entry.ItemLanguage,
				ItemVersion = entry.ItemVersion,
				VisitedAt = entry.VisitedAt,
				SessionId = entry.SessionId,
				ItemPath = entry.ItemPath,
				ItemName = entry.ItemName,
				Icon = entry.Icon
			};
		}

		private sealed class BrowseHistoryCacheEntry
		{
			public DateTime ExpiresUtc { get; set; }

			public IList<UserBrowseHistoryEntry> History { get; set; }
		}

		private sealed class PreferencesCacheEntry
		{
			public DateTime ExpiresUtc { get; set; }

			public string PreferencesJson { get; set; }
		}
	}
}
