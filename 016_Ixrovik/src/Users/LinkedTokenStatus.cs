namespace Ixrovik.Users;

// The tri-state a token resolution can hand a caller: linked, not linked, and the CMS could not be reached.
public enum LinkedTokenStatus
{
	Linked,
	NotLinked,
	Unavailable
}
