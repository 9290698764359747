namespace Ixrovik.Users;

// The reverse (CMS to people) status -- "nobody links this CMS user" is a success, distinct
// from the directory being unreadable.
public enum LinkedPeopleStatus
{
	None,
	One,
	Multiple,
	Unavailable
}
