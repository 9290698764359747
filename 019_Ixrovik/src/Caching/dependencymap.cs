/*
 * Keeps named maps that form a graph of item IDs, where each node records cache keys grouped by
 * cache name and links to the nodes it depends on (dependees) and the nodes that depend on it
 * (dependers). Callers register keys and links with AddCacheEntryWithDependencies. When an item
 * changes, GetAndRemoveCacheEntriesRecursive walks its dependers transitively, collects every
 * cache key it meets and drops those nodes. Nodes live in a concurrent dictionary, and each node
 * is locked on itself while its sets are read or changed. Neighbour lists are copied out before
 * the next node is locked, so the shown code never holds two node locks at once. A node is
 * discarded once it has neither cache entries nor dependers, and that removal cascades to
 * dependees that are left unused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;

namespace Ixrovik.Caching
{
  public class DependencyMap
  {
    /// <summary>
    /// Shared empty instances are handed out instead of new ones, so adding to any of them would
    /// change what every later caller receives.
    /// </summary>
    public readonly static List<ID> NoDependencies = new List<ID>();
    public static readonly CacheEntriesCollection NoCacheEntries = new CacheEntriesCollection();
    public readonly static List<string> EmptyCacheKeyList = new List<string>();

    private readonly string _name;
    /// <summary>
    /// Holds one node per item ID; GetOrAdd stores only one value per ID, so concurrent
    /// registrations of the same ID end up sharing a single node.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ID, DependencyInformation> _dependencies = new System.Collections.Concurrent.ConcurrentDictionary<ID, DependencyInformation>();
    /// <summary>
    /// A plain Dictionary, so every access goes through lock on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, DependencyMap> DependencyCaches = new Dictionary<string, DependencyMap>();
    internal DependencyMap(string name)
    {
      _name = name;
    }
    public override string ToString()
      => _name;
    /// <summary>
    /// Returns the same instance for a given name and creates it on first request; GlobalInstance
    /// is simply the map named "global".
    /// </summary>
    public static DependencyMap Get(string name)
    {
      lock (DependencyCaches)
      {
        if (DependencyCaches.TryGetValue(name, out var result))
          return result;
        result = new DependencyMap(name);
        DependencyCaches.Add(name, result);
        return result;
      }
    }
    /// <summary>
    /// Copies the values under the lock, so callers can enumerate while other threads register new
    /// maps.
    /// </summary>
    public static IEnumerable<DependencyMap> AllMaps
    {
      get
      {
        lock (DependencyCaches)
          return DependencyCaches.Values.ToList();
      }
    }
    public static DependencyMap GlobalInstance => Get("global");

    /// <summary>
    /// A single key is wrapped in a one-element array; a null key records only the dependencies.
    /// </summary>
    public void AddCacheEntryWithDependencies(ID nodeId, string cacheName, string key, List<ID> dependees)
    {
      AddCacheEntryWithDependencies(nodeId, cacheName, key == null ? null : new[] { key }, dependees);
    }
    /// <summary>
    /// Makes nodeId depend on each dependee and adds nodeId to each dependee's Dependers, which is
    /// the direction the invalidation walk follows. For example, after (A, "html", "k1", [B]), a
    /// change to B reaches A and yields html/k1. Dependee nodes are created even if they hold no
    /// keys, and their new depender keeps them in use.
    /// </summary>
    public void AddCacheEntryWithDependencies(ID nodeId, string cacheName, IReadOnlyList<string> keys, List<ID> dependees)
    {
      var dependencyInfo = GetOrCreateDependencyInformation(nodeId);
      List<DependencyInformation> dependeeInfos;
      lock (dependencyInfo)
      {
        if (keys != null)
        {
          dependencyInfo.AddEntries(cacheName, keys);
        }
        // The keys are already stored by this point, so returning early only skips linking.
        if (dependees == null || dependees.Count == 0)
          return;

        dependeeInfos = dependees.Select(GetOrCreateDependencyInformation).ToList();
        dependencyInfo.Dependees.UnionWith(dependeeInfos);
      }
      // Dependers are added after the node's lock is released, locking one dependee at a time.
      foreach (var dependeeInfo in dependeeInfos)
        lock (dependeeInfo)
          dependeeInfo.Dependers.Add(dependencyInfo);
    }
    public void AddDependencies(ID nodeId, List<ID> dependees)
      => AddCacheEntryWithDependencies(nodeId, null, (IReadOnlyList<string>)null, dependees);
    /// <summary>
    /// Removes a single key; if the node is then left with no entries and no dependers, the whole
    /// node is dropped. Dependees alone do not keep a node in use.
    /// </summary>
    public void RemoveCacheEntry(ID nodeId, string cacheName, string key)
    {
      var dependencyInfo = GetDependencyInformation(nodeId);
      if (dependencyInfo == null)
        return;
      bool inUse;
      lock (dependencyInfo)
      {
        dependencyInfo.RemoveEntry(cacheName, key);
        inUse = dependencyInfo.InUse;
      }
      if (!inUse)
      {
        Remove(dependencyInfo);
      }
    }
    /// <summary>
    /// Drops the node whether or not it is still in use, unlinking it in both directions.
    /// </summary>
    public void Remove(ID nodeId)
    {
      var dependencyInfo = GetDependencyInformation(nodeId);
      if (dependencyInfo == null)
        return;
      Remove(dependencyInfo);
    }
    /// <summary>
    /// Depth-first walk over dependees that includes the start node and changes nothing; for
    /// example, A→B→C gives {A, B, C}. A node is marked visited only when it is popped, so a node
    /// reached along two paths may be processed twice, and the result set absorbs the repeat.
    /// </summary>
    public HashSet<ID> GetDependenciesRecursive(ID nodeId)
    {
      var result = new HashSet<ID>();
      var node = GetDependencyInformation(nodeId);
      if (node == null)
        return result;

      var s = new Stack<DependencyInformation>();
      var visitedNodes = new HashSet<DependencyInformation>();
      s.Push(node);
      do
      {
        var n = s.Pop();
        visitedNodes.Add(n);
        lock (n)
        {
          var dependees = n.GetDependees();
          for (int i = 0; i < dependees.Count; i++)
          {
            var dependee = dependees[i];
            if (!visitedNodes.Contains(dependee))
            {
              s.Push(dependee);
            }
          }
        }
        result.Add(n.Id);
      } while (s.Count > 0);

      return result;
    }
    public CacheEntriesCollection GetAndRemoveCacheEntriesRecursive(ID itemId)
        => GetAndRemoveCacheEntriesRecursive(itemId, null);
    /// <summary>
    /// Depth-first walk over dependers that merges every visited node's entries into one collection
    /// and removes each node as it goes. When visitedNodeIds is supplied, it records each popped
    /// ID.
    /// </summary>
    public CacheEntriesCollection GetAndRemoveCacheEntriesRecursive(ID itemId, List<ID> visitedNodeIds)
    {
      var entriesCollection = new CacheEntriesCollection();

      var node = GetDependencyInformation(itemId);
      if (node == null)
        return entriesCollection;

      var s = new Stack<DependencyInformation>();
      var visitedNodes = new HashSet<DependencyInformation>();
      s.Push(node);
      do
      {
        var n = s.Pop();
        visitedNodeIds?.Add(n.Id);
        visitedNodes.Add(n);
        List<DependencyInformation> dependers;
        lock (n)
        {
          // GetEntries returns a copy, so the merge is unaffected by later changes to the node.
          entriesCollection.Add(n.GetEntries());
          dependers = n.GetDependers();
        }
        for (int i = 0; i < dependers.Count; i++)
        {
          var depender = dependers[i];
          if (!visitedNodes.Contains(depender))
          {
            s.Push(depender);
          }
        }
        // Remove unlinks this node from its dependers, so the dependers list must be copied before
        // this call. The call also cascades to dependees that are left unused.
        Remove(n);
      } while (s.Count > 0);
      return entriesCollection;
    }
    /// <summary>
    /// Returns only the direct dependers, not the transitive ones.
    /// </summary>
    public HashSet<ID> GetDependers(ID itemId)
    {
      var result = new HashSet<ID>();
      var depenencyInfo = GetDependencyInformation(itemId);
      if (depenencyInfo == null)
        return result;
      lock (depenencyInfo)
      {
        if (depenencyInfo.HasDependers)
      result.UnionWith(depenencyInfo.Dependers.Select(m => m.Id));
      return result;
    }
    }
    /// <summary>
    /// Each Remove also unlinks the depender from itemId's node, which can drop that node too if it
    /// has no entries and no other dependers.
    /// </summary>
    public HashSet<ID> GetAndRemoveDependers(ID itemId)
    {
      var result = GetDependers(itemId);
      foreach (var id in result)
      {
        Remove(id);
      }
      return result;
    }
    /// <summary>
    /// Returns a copy of the entries, or the shared empty collection.
    /// </summary>
    public CacheEntriesCollection GetCacheEntries(ID itemId)
    {
      var depenencyInfo = GetDependencyInformation(itemId);
      if (depenencyInfo == null)
        return NoCacheEntries;
      lock(depenencyInfo)
      {
        if (!depenencyInfo.HasCacheEntries)
          return NoCacheEntries;
        return depenencyInfo.GetEntries();
      }
    }
    public bool Contains(ID itemId)
    {
      return _dependencies.ContainsKey(itemId);
    }

    /// <summary>
    /// Uses a stack to remove nodes; TryRemove succeeding ensures each node is unlinked only once.
    /// Dependers of a removed node survive and only lose the link. A dependee left with no entries
    /// and no dependers is pushed and removed as well; for example, removing A where A→B and B
    /// holds no keys also removes B.
    /// </summary>
    private void Remove(DependencyInformation dependencyInfo)
    {
      var queue = new Stack<DependencyInformation>();
      queue.Push(dependencyInfo);
      while (queue.Count > 0)
      {
        var current = queue.Pop();
        if (_dependencies.TryRemove(current.Id, out var info))
        {
          List<DependencyInformation> dependers;
          List<DependencyInformation> dependees;
          lock (info)
          {
            dependers = info.GetDependers();
            dependees = info.GetDependees();
          }

          for (int i = 0; i < dependers.Count; i++)
          {
            var depender = dependers[i];
            lock(depender)
            {
              depender.Dependees.Remove(info);
            }
          }
          for (int i = 0; i < dependees.Count; i++)
          {
            var dependee = dependees[i];
            lock (dependee)
            {
              dependee.Dependers.Remove(info);
              // Checked under the dependee's lock, immediately after the depender link is removed.
              if (!dependee.InUse)
                queue.Push(dependee);
            }
          }
        }
      }
    }
    private DependencyInformation GetDependencyInformation(ID itemId)
    {
      if (_dependencies.TryGetValue(itemId, out var dependencyInfo))
        return dependencyInfo;
      return null;
    }

    /// <summary>
    /// Inverts the graph for one cache: each key maps to every node that recorded it, so if A and B
    /// both hold "k1" the result is {"k1": [A, B]}. Enumerating the concurrent dictionary tolerates
    /// concurrent changes, and each node's keys are read under its own lock.
    /// </summary>
    public Dictionary<string, List<ID>> GetCacheKeyToItemIdMapping(string cacheName)
    {
      var map = new Dictionary<string, List<ID>>();
      foreach (var node in _dependencies)
      {
        IReadOnlyList<string> entries;
        lock (node.Value)
        {
          entries = node.Value.GetEntries().GetCacheEntries(cacheName);
        }
        foreach (var entry in entries)
        {
          if (map.TryGetValue(entry, out var list))
            list.Add(node.Key);
          else
            map.Add(entry, new List<ID>() { node.Key });
        }
      }
      return map;
    }

    private DependencyInformation GetOrCreateDependencyInformation(ID itemId)
      => _dependencies.GetOrAdd(itemId, id => new DependencyInformation(id));

    #region Debug methods
    // not thread safe
    public List<DependencyDto> GetDto(string cacheName)
    {
      // Builds one DTO per node that TraverseCache reports. Entries hold only the given cache's
      // keys, and Dependees cover every node reachable from a node that has keys in that cache.
      var result = new Dictionary<ID, DependencyDto>();
      TraverseCache(cacheName, (id, list) =>
      {
        var dto = getDto(id);
        // Replaces the entries with just this cache's keys.
        dto.Entries = new Dictionary<string, List<string>>()
        { [cacheName] = list.ToList() };
      }, (id, ids) =>
      {
        // Nodes without dependees get a DTO only if the entry callback already created one.
        if (ids.Count == 0)
          return;
        var dto = getDto(id);
        dto.Dependees.AddRange(ids.Select(i => i.Guid));
      });
      return result.Values.ToList();

      // Creates each DTO on first sight and reuses it afterwards, so both callbacks fill the same
      // object.
      DependencyDto getDto(ID id)
      {
        if (result.TryGetValue(id, out var dto))
          return dto;
        // Newly created dto
        dto = new DependencyDto() { Id = id.Guid, Dependees = new System.Collections.Generic.List<System.Guid>() };
        result.Add(id, dto);
        dto.Dependees = new List<Guid>();
        dto.Entries = new Dictionary<string, List<string>>();
        return dto;
      }
    }

    // not thread safe
    public void LoadDto(List<DependencyDto> dependencies)
    {
      // For each DTO, links are registered first and then the keys for each cache are added.
      foreach (var dependency in dependencies)
      {
        var id = ID.Parse(dependency.Id);
        // The (string)null cast selects the single-key overload, and a null key adds no entries.
        // With an empty dependee list, this call only creates the node.
        AddCacheEntryWithDependencies(id, null, (string)null, dependency.Dependees.Select(ID.Parse).ToList());

        foreach (var cacheEntry in dependency.Entries)
        {
          AddCacheEntryWithDependencies(id, cacheEntry.Key, cacheEntry.Value, null);
        }
      }
    }

    /// <summary>
    /// Not thread safe - can be used only in a single-threaded environment
    /// </summary>
    public void TraverseCache(string cacheName, Action<ID, IReadOnlyList<string>> entryCallback, Action<ID, List<ID>> nodeCallback)
    {
      // The first pass calls entryCallback for each node that has keys in cacheName and seeds the
      // stack with those nodes. The second pass walks dependees and calls nodeCallback once per
      // reached node, including dependees that have no keys in that cache. Nodes are marked on
      // push, so each node is reported once.
      var nodesToTraverse = new Stack<DependencyInformation>();
      var traversedNodes = new HashSet<DependencyInformation>();
      foreach (var node in _dependencies)
      {
        IReadOnlyList<string> entries;
        var nodeInfo = node.Value;
        lock (nodeInfo)
        {
          entries = nodeInfo.GetEntries().GetCacheEntries(cacheName);
        }
        // Nodes without keys in this cache are reached only through the dependee walk.
        if (entries.Count == 0)
        {
          continue;
        }
        entryCallback.Invoke(nodeInfo.Id, entries);
        // If there is no node callback we are not interested in recording the visited nodes
        if (nodeCallback != null)
        {
          nodesToTraverse.Push(nodeInfo);
          traversedNodes.Add(nodeInfo);
        }
      }
      // If there is no node callback we are not interested in traversing the dependees
      if (nodeCallback == null)
        return;
      while (nodesToTraverse.Count > 0)
      {
        var nodeInfo = nodesToTraverse.Pop();

        List<DependencyInformation> dependees;
        lock (nodeInfo)
        {
          dependees = nodeInfo.GetDependees();
        }

        nodeCallback.Invoke(nodeInfo.Id, dependees.Select(d => d.Id).ToList());

        foreach(var dependee in dependees)
        {
          if (!traversedNodes.Contains(dependee))
          {
            nodesToTraverse.Push(dependee);
            traversedNodes.Add(dependee);
          }
        }
      }
    }

    /// <summary>
    /// Not thread safe - can be used only in a single-threaded environment
    /// </summary>
    public void TraverseCache(Action<ID, string, IReadOnlyList<string>> entryCallback, Action<ID, List<ID>> nodeCallback)
    {
      // Same two passes as the single-cache overload, except that entryCallback fires once per
      // cache name held by the node.
      var nodesToTraverse = new Stack<DependencyInformation>();
      var traversedNodes = new HashSet<DependencyInformation>();
      foreach (var node in _dependencies)
      {
        Dictionary<string, List<string>> entries;
        var nodeInfo = node.Value;
        lock (nodeInfo)
        {
          entries = nodeInfo.GetEntries().Entries;
        }
        if (entries.Count == 0)
        {
          continue;
        }
        foreach (var entry in entries)
        {
          entryCallback.Invoke(nodeInfo.Id, entry.Key, entry.Value);
        }
        // If there is no node callback we are not interested in recording the visited nodes
        if (nodeCallback != null)
        {
          nodesToTraverse.Push(nodeInfo);
          traversedNodes.Add(nodeInfo);
        }
      }
      // If there is no node callback we are not interested in traversing the dependees
      if (nodeCallback == null)
        return;
      while (nodesToTraverse.Count > 0)
      {
        var nodeInfo = nodesToTraverse.Pop();

        List<DependencyInformation> dependees;
        lock (nodeInfo)
        {
          dependees = nodeInfo.GetDependees();
        }
        nodeCallback.Invoke(nodeInfo.Id, dependees.Select(d => d.Id).ToList());

        foreach (var dependee in dependees)
        {
          if (!traversedNodes.Contains(dependee))
          {
            nodesToTraverse.Push(dependee);
            traversedNodes.Add(dependee);
          }
        }
      }
    }

    /// <summary>
    /// Serializable shape of a node: its Guid, its keys per cache name and its dependee Guids.
    /// </summary>
    public class DependencyDto
    {
      public System.Guid Id { get; set; }

      public System.Collections.Generic.Dictionary<string, List<string>> Entries { get; set; }

      public List<Guid> Dependees { get; set; }
    }
    #endregion Debug methods

    #region Helper classes
    /// <summary>
    /// A graph node; its sets are created lazily, so a node without links allocates nothing.
    /// Callers lock the instance around every read or change.
    /// </summary>
    private sealed class DependencyInformation
    {
      public readonly ID Id;
      
      private HashSet<DependencyInformation> _dependees;
      private HashSet<DependencyInformation> _dependers;
      private CacheEntriesCollection _cacheEntries;
      private readonly static List<DependencyInformation> EmptyDependencyList = new List<DependencyInformation>();
      public DependencyInformation(ID id)
      {
        Id = id;
      }

      private CacheEntriesCollection CacheEntries => _cacheEntries ?? (_cacheEntries = new CacheEntriesCollection());
      public HashSet<DependencyInformation> Dependees => _dependees ?? (_dependees = new HashSet<DependencyInformation>());
      public HashSet<DependencyInformation> Dependers => _dependers ?? (_dependers = new HashSet<DependencyInformation>());
      public bool HasCacheEntries => _cacheEntries != null && !_cacheEntries.IsEmpty;
      public bool HasDependers => _dependers != null && _dependers.Count > 0;
      public bool HasDependees => _dependees != null && _dependees.Count > 0;
      /// <summary>
      /// Cache entries or dependers keep a node alive; dependees do not.
      /// </summary>
      public bool InUse => HasCacheEntries || HasDependers;
      /// <summary>
      /// Both getters return copies, so callers can iterate after releasing the lock.
      /// </summary>
      public List<DependencyInformation> GetDependers()
      {
        if (!HasDependers)
          return EmptyDependencyList;
        return Dependers.ToList();
      }
      public List<DependencyInformation> GetDependees()
      {
        if (!HasDependees)
          return EmptyDependencyList;
        return Dependees.ToList();
      }
      public void AddEntries(string cacheName, IEnumerable<string> keys)
      {
        CacheEntries.Add(cacheName, keys);
      }
      public void RemoveEntry(string cacheName, string key)
      {
        _cacheEntries?.Remove(cacheName, key);
      }
      public CacheEntriesCollection GetEntries()
      {
        if (!HasCacheEntries)
          return NoCacheEntries;
        return _cacheEntries.Clone();
      }

    }
    /// <summary>
    /// Maps a cache name to a set of keys, so adding "k1" twice stores it once. The class has no
    /// locking of its own.
    /// </summary>
    public class CacheEntriesCollection
    {
      private readonly Dictionary<string, HashSet<string>> _cacheEntries = new Dictionary<string, HashSet<string>>();
      public Dictionary<string, List<string>> Entries => _cacheEntries.ToDictionary(e => e.Key, e => e.Value.ToList());
      /// <summary>
      /// Also true when names are present but every set is empty, for example after the last key is
      /// removed.
      /// </summary>
      public bool IsEmpty => _cacheEntries.All(e => e.Value.Count == 0);
      public void Add(string cacheName, IEnumerable<string> keys)
      {
        if (!_cacheEntries.TryGetValue(cacheName, out var entries))
          _cacheEntries.Add(cacheName, entries = new HashSet<string>());
        entries.UnionWith(keys);
      }
      /// <summary>
      /// Builds fresh sets through Add, so the clone shares no set with the source.
      /// </summary>
      public CacheEntriesCollection Clone()
        {
        var result = new CacheEntriesCollection();
        result.Add(this);
        return result;
      }
      public void Add(CacheEntriesCollection entriesCollection)
      {
        foreach (var cacheEntry in entriesCollection._cacheEntries)
        {
          Add(cacheEntry.Key, cacheEntry.Value);
        }
      }
      public void Remove(string cacheName, string key)
      {
        if (_cacheEntries.TryGetValue(cacheName, out var entries))
          entries.Remove(key);
      }

      public IEnumerable<string> GetCacheNames() => _cacheEntries.Keys;
      /// <summary>
      /// Returns a copy of the keys, or the shared empty list when the cache name is unknown.
      /// </summary>
      public List<string> GetCacheEntries(string cacheName)
      {
        if (_cacheEntries.TryGetValue(cacheName, out var entries))
          return entries.ToList();
        return EmptyCacheKeyList;
      }
      public bool HasCacheEntries(string cacheName)
      {
        if (_cacheEntries.TryGetValue(cacheName, out var entries))
          return entries.Count > 0;
        return false;
      }
    }
    #endregion

  }
}
