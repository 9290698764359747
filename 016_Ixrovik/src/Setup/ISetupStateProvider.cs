/*
 * Returns a SetupState from its single Get method.
 */
namespace Ixrovik.Setup;

public interface ISetupStateProvider
{
	SetupState Get();
}
