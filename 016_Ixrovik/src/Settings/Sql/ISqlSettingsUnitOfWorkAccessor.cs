/*
 * Internal interface that exposes a SqlSettingsUnitOfWork instance.
 */
namespace Ixrovik.Settings.Sql;

internal interface ISqlSettingsUnitOfWorkAccessor
{
	SqlSettingsUnitOfWork SqlUnitOfWork { get; }
}
