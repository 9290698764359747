/*
 * Two kinds of account reference: a person or a role.
 */
namespace Ixrovik.Users;

public enum AccountReferenceKind
{
	Person,
	Role
}
