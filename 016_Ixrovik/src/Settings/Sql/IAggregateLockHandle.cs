/*
 * Disposable handle for a lock over named resources, with a check that it is still owned.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings.Sql;

public interface IAggregateLockHandle : IDisposable
{
	IReadOnlyList<string> Resources { get; }

	bool VerifyOwnership();
}
