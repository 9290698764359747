/*
 * Acquires one lock handle over several resource names inside a unit of work; the timeout is
 * optional and the mode defaults to exclusive.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings.Sql;

public interface IAggregateLockProvider
{
	IAggregateLockHandle Acquire(
		ISettingsUnitOfWork unitOfWork,
		IEnumerable<string> resources,
		TimeSpan? timeout = null,
		SettingsLockMode mode = SettingsLockMode.Exclusive
	);
}
