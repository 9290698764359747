/*
 * Lock modes for IAggregateLockProvider.Acquire, which defaults to Exclusive.
 */
namespace Ixrovik.Settings.Sql;

public enum SettingsLockMode
{
	Shared,
	Exclusive
}
