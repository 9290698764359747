namespace Ixrovik.Users;

/// <summary>
/// SignOut ends the current session.
/// </summary>
public interface ISignInService
{
	// Issues the session for that user and returns true, or refuses without issuing anything.
	bool SignIn(string userName, bool persistent);

	void SignOut();
}
