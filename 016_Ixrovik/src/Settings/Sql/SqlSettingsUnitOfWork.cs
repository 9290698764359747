/*
 * Owns one database connection, at most one transaction on it at a time, and string-keyed
 * disposable handles that live as long as the unit. BeginTransaction must come before Commit or
 * Rollback, and both end the transaction so that another can begin. Dispose releases the
 * transaction, then the handles, then the connection, after which each method that checks disposal
 * throws ObjectDisposedException.
 */
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using Ixrovik.Settings;

namespace Ixrovik.Settings.Sql;

internal sealed class SqlSettingsUnitOfWork : ISettingsUnitOfWork
{
    private bool _disposed;
    /// <summary>
    /// Handles keyed with ordinal, case-sensitive comparison, so "Cache" and "cache" are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _lifetimeHandles = new Dictionary<string, IDisposable>(StringComparer.Ordinal);

    public SqlSettingsUnitOfWork(DbConnection connection)
    {
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    internal DbConnection Connection { get; }
    internal DbTransaction? Transaction { get; private set; }

    /// <summary>
    /// The factory runs only on the first request for a key, and nothing is stored if it throws; a
    /// cached handle of another type makes the cast throw InvalidCastException.
    /// </summary>
    internal T GetOrAddLifetimeHandle<T>(string key, Func<T> factory) where T : IDisposable
    {
        ThrowIfDisposed();
        if (_lifetimeHandles.TryGetValue(key, out IDisposable existing))
        {
            return (T)existing;
        }

        T created = factory();
        _lifetimeHandles.Add(key, created);
        return created;
    }

    public bool HasActiveTransaction => Transaction != null;

    public void BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        ThrowIfDisposed();
        // A second BeginTransaction before Commit or Rollback throws instead of nesting.
        if (Transaction != null)
        {
            throw new InvalidOperationException("The settings unit of work already has an active transaction.");
        }

        Transaction = Connection.BeginTransaction(isolationLevel);
    }

    public void Commit()
    {
        ThrowIfDisposed();
        DbTransaction transaction = Transaction ?? throw new InvalidOperationException("The settings unit of work has no active transaction.");
        try
        {
            // Disposing and clearing in finally ends the transaction even when the commit throws,
            // so HasActiveTransaction becomes false and a new transaction can begin.
            transaction.Commit();
        }
        finally
        {
            transaction.Dispose();
            Transaction = null;
        }
    }

    public void Rollback()
    {
        ThrowIfDisposed();
        DbTransaction transaction = Transaction ?? throw new InvalidOperationException("The settings unit of work has no active transaction.");
        try
        {
            transaction.Rollback();
        }
        finally
        {
            transaction.Dispose();
            Transaction = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Transaction?.Dispose();
        Transaction = null;
        // Handles are disposed in reverse of the dictionary's enumeration order and before the
        // connection is disposed.
        foreach (IDisposable handle in _lifetimeHandles.Values.Reverse())
        {
            handle.Dispose();
        }

        _lifetimeHandles.Clear();
        Connection.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SqlSettingsUnitOfWork));
        }
    }
}
