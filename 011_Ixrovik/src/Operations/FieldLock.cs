/*
 * Checks field-lock identities and keeps lock acquisition in step with store retirement.
 * FieldLockIdentity validates the store, item id, language and version of a lock target, and
 * compares targets ordinally. FieldLockRetirementCoordinator listens to StoresChanged and records
 * every store id it sees in _known. Ids that drop out of the store list become pending, and a
 * scheduled RetryPending deletes their locks under _gate. Acquisitions run inside the lease
 * returned by Enter, which holds the same gate, so cleanup cannot interleave with them.
 * ExecuteAcquisition checks the store again after acquiring and releases the lock if the store
 * retired meanwhile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Identifies one field of one exact item in one named store.
  /// </summary>
  public class FieldLock
  {
    public ItemDescriptor Item { get; set; }
    public Guid FieldId { get; set; }
  }

  /// <summary>
  /// The complete, store-qualified identity used by field-lock requests.
  /// </summary>
  public static class FieldLockIdentity
  {
    /// <summary>
    /// Caps the length of the store identity.
    /// </summary>
    public const int MaximumStoreLength = 450;

    /// <summary>
    /// Rejects null or blank ids, ids over 450 characters, ids with surrounding whitespace (" main"
    /// fails because Trim changes it) and ids with NUL. A valid store is returned unchanged, so the
    /// call can be used inline.
    /// </summary>
    public static string ValidateStore(string store)
    {
      if (string.IsNullOrWhiteSpace(store)
          || store.Length > MaximumStoreLength
          || !string.Equals(store, store.Trim(), StringComparison.Ordinal)
          || store.IndexOf('\0') >= 0)
      {
        throw new ArgumentException(
          "A field lock requires an explicit, unmodified store identity of "
          + $"at most {MaximumStoreLength} characters.",
          nameof(store));
      }
      return store;
    }

    public static void Validate(ItemDescriptor item, Guid fieldId)
    {
      Validate(item, fieldId, ContractCoordinateGuard.Default);
    }

    /// <summary>
    /// Checks run in a fixed order: null item, then store, then item and field ids, then language
    /// and version. The id must parse as a non-empty Guid. The language must be 1 to 50 characters
    /// with no surrounding whitespace or NUL. A null guard skips the final exact-version check.
    /// </summary>
    public static void Validate(
      ItemDescriptor item, Guid fieldId, ContractCoordinateGuard guard)
    {
      if (item == null)
      {
        throw new ArgumentNullException(nameof(item));
      }
      ValidateStore(item.Database);
      if (!Guid.TryParse(item.Id, out var itemId)
          || itemId == Guid.Empty
          || fieldId == Guid.Empty)
      {
        throw new ArgumentException(
          "A field lock requires valid item and field identities.");
      }
      if (string.IsNullOrWhiteSpace(item.Language)
          || item.Language.Length > 50
          || item.Language != item.Language.Trim()
          || item.Language.IndexOf('\0') >= 0
          || item.Version < 0)
      {
        throw new ArgumentException(
          "A field lock requires an explicit language and resolved "
          + "nonnegative version.");
      }
      guard?.RequireExactVersion(
        item.Database, item.Version, "field lock", "item");
    }

    /// <summary>
    /// Validity is tested only on left's store, language and version, because equality then forces
    /// right to match. Ids compare as parsed Guids, so two textual forms of the same Guid match.
    /// Language comparison is case-sensitive.
    /// </summary>
    public static bool SameItem(ItemDescriptor left, ItemDescriptor right)
    {
      return left != null
        && right != null
        && !string.IsNullOrWhiteSpace(left.Database)
        && string.Equals(left.Database, right.Database, StringComparison.Ordinal)
        && Guid.TryParse(left.Id, out var leftId)
        && Guid.TryParse(right.Id, out var rightId)
        && leftId != Guid.Empty
        && leftId == rightId
        && !string.IsNullOrWhiteSpace(left.Language)
        && string.Equals(
          left.Language, right.Language, StringComparison.Ordinal)
        && left.Version >= 0
        && left.Version == right.Version;
    }

    public static bool Matches(ItemDescriptor item, Guid fieldId, FieldLock fieldLock)
    {
      return fieldId != Guid.Empty
        && fieldLock != null
        && fieldLock.FieldId == fieldId
        && SameItem(item, fieldLock.Item);
    }
  }

  /// <summary>
  /// Serializes store-creation observation with field-lock assignment and store
  /// retirement cleanup. Exact store ids are never reused, so a new or renamed
  /// name cannot address a retired store's locks.
  /// </summary>
  internal sealed class FieldLockRetirementCoordinator : IDisposable
  {
    private readonly Ixrovik.Content.Contracts.IContentStores _stores;
    private readonly Action<string> _deleteStoreLocks;
    private readonly Action<string> _clearSessionLocks;
    private readonly Action<Exception> _report;
    private readonly Action<Action> _schedule;
    /// <summary>
    /// A 0/1 flag, swapped atomically, so at most one RetryPending run is queued at a time.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Volatile because OnStoresChanged reads it without taking _gate.
    /// </summary>
    private volatile bool _disposed;
    private readonly object _gate = new object();
    /// <summary>
    /// Used as a set (the byte values are ignored) of every store id observed, either from the list
    /// or from RequireCurrent. This lets a later absence be detected.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _known =
      new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    /// <summary>
    /// Store ids no longer listed whose locks still await cleanup. An id leaves once cleanup
    /// succeeds or the store is listed again.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending =
      new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    public FieldLockRetirementCoordinator(
      Ixrovik.Content.Contracts.IContentStores stores,
      Action<string> deleteStoreLocks,
      Action<string> clearSessionLocks,
      Action<Exception> report,
      Action<Action> schedule = null)
    {
      _stores = stores ?? throw new ArgumentNullException(nameof(stores));
      _deleteStoreLocks = deleteStoreLocks ?? throw new ArgumentNullException(nameof(deleteStoreLocks));
      _clearSessionLocks = clearSessionLocks ?? throw new ArgumentNullException(nameof(clearSessionLocks));
      _report = report ?? (_ => { });
      _schedule = schedule ?? (work => ThreadPool.QueueUserWorkItem(_ => work()));
      // Subscribes, then runs the handler once so _known is seeded with the stores that exist now.
      _stores.StoresChanged += OnStoresChanged;
      OnStoresChanged();
    }

    /// <summary>
    /// Takes the monitor and returns a lease whose Dispose releases it. If disposed, the monitor is
    /// released before throwing so the gate is not held. Monitor.Exit must run on the thread that
    /// entered, so the lease must be disposed on the thread that called Enter.
    /// </summary>
    public IDisposable Enter()
    {
      Monitor.Enter(_gate);
      if (_disposed)
      {
        Monitor.Exit(_gate);
        throw new ObjectDisposedException(nameof(FieldLockRetirementCoordinator));
      }
      return new GateLease(_gate);
    }

    /// <summary>
    /// The id is added to _known before the check, so an unlisted id seen here is still marked
    /// pending by the next StoresChanged.
    /// </summary>
    public void RequireCurrent(string storeId)
    {
      FieldLockIdentity.ValidateStore(storeId);
      _known.TryAdd(storeId, 0);
      if (!IsCurrent(storeId))
      {
        throw new ArgumentException(
          "The field lock store is unknown or retired.", nameof(storeId));
      }
    }

    public bool IsCurrent(string storeId)
    {
      return ContractStoreList.IsListed(_stores, storeId);
    }

    internal string[] PendingStoreIds => _pending.Keys.ToArray();

    /// <summary>
    /// Requires the caller's thread to already hold _gate through Enter. The store is checked
    /// before and after acquire. If the store retired in between, release runs only when
    /// wasAcquired reports success, and then the call throws.
    /// </summary>
    public T ExecuteAcquisition<T>(
      string storeId,
      Func<T> acquire,
      Func<T, bool> wasAcquired,
      Action release)
    {
      if (!Monitor.IsEntered(_gate))
      {
        throw new InvalidOperationException(
          "Field lock acquisition requires the shared retirement scope.");
      }
      RequireCurrent(storeId);
      var result = acquire();
      if (!IsCurrent(storeId))
      {
        if (wasAcquired(result))
        {
          release();
        }
        throw new ArgumentException(
          "The field lock store retired during acquisition.",
          nameof(storeId));
      }
      return result;
    }

    /// <summary>
    /// Runs on the event's thread without _gate. A null Stores list counts as empty, which marks
    /// every known id as pending. Example: known {a, b} and current {a} make b pending.
    /// </summary>
    private void OnStoresChanged()
    {
      if (_disposed)
      {
        return;
      }
      var current = (_stores.Stores ?? Array.Empty<Ixrovik.Content.ContentStore>())
        .Select(store => store.Id)
        .ToArray();
      foreach (var storeId in current)
      {
        _known.TryAdd(storeId, 0);
      }
      foreach (var storeId in _known.Keys)
      {
        if (!current.Contains(storeId, StringComparer.Ordinal))
        {
          _pending.TryAdd(storeId, 0);
        }
      }
      // If another run is already queued, Exchange returns 1 and this call adds nothing further.
      if (_pending.IsEmpty || Interlocked.Exchange(ref _queued, 1) != 0)
      {
        return;
      }
      try
      {
        _schedule(() =>
        {
          // The flag is cleared before the retry runs, so a store change during the retry can
          // queue another run.
          Interlocked.Exchange(ref _queued, 0);
          RetryPending();
        });
      }
      catch (Exception error)
      {
        // The flag is reset when scheduling throws, so a later change can try again.
        Interlocked.Exchange(ref _queued, 0);
        Report(error);
      }
    }

    /// <summary>
    /// Runs under _gate, so no acquisition is in flight. Ids listed again are simply dropped from
    /// pending. An id leaves pending and _known only after both the delete and the clear succeed. A
    /// failure is reported and the id stays pending for a later run.
    /// </summary>
    public void RetryPending()
    {
      lock (_gate)
      {
        if (_disposed)
        {
          return;
        }
        foreach (var storeId in _pending.Keys)
        {
          if (IsCurrent(storeId))
          {
            _pending.TryRemove(storeId, out _);
            continue;
          }
          try
          {
            _deleteStoreLocks(storeId);
            _clearSessionLocks(storeId);
            _pending.TryRemove(storeId, out _);
            _known.TryRemove(storeId, out _);
          }
          catch (Exception error)
          {
            Report(error);
          }
        }
      }
    }

    private void Report(Exception error)
    {
      try
      {
        _report(error);
      }
      catch
      {
        // A failing reporter must not break retirement cleanup.
      }
    }

    /// <summary>
    /// Unsubscribes first. The flag is then set under _gate, so this waits for any lease or retry
    /// currently holding the gate.
    /// </summary>
    public void Dispose()
    {
      _stores.StoresChanged -= OnStoresChanged;
      lock (_gate)
      {
        _disposed = true;
      }
    }

    private sealed class GateLease : IDisposable
    {
      private object _gate;

      public GateLease(object gate)
      {
        _gate = gate;
      }

      public void Dispose()
      {
        // Exchange ensures a repeated Dispose exits the monitor only once.
        var gate = Interlocked.Exchange(ref _gate, null);
        if (gate != null)
        {
          Monitor.Exit(gate);
        }
      }
    }
  }
}
