/*
 * Opens settings units of work and reports through IsConfigured whether it is set up.
 */
namespace Ixrovik.Settings.Sql;

public interface ISettingsUnitOfWorkFactory
{
	bool IsConfigured { get; }

	ISettingsUnitOfWork Open();
}
