/*
 * Disposable unit of work with explicit transaction control; BeginTransaction defaults to
 * ReadCommitted isolation, and HasActiveTransaction reports whether one is open.
 */
using System;
using System.Data;

namespace Ixrovik.Settings.Sql;

public interface ISettingsUnitOfWork : IDisposable
{
	bool HasActiveTransaction { get; }
	void BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);
	void Commit();
	void Rollback();
}
