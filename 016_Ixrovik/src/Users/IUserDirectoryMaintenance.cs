/*
 * Exposes one Start method for user directory maintenance.
 */
namespace Ixrovik.Users;

public interface IUserDirectoryMaintenance
{
	void Start();
}
