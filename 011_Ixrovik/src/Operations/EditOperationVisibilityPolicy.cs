/*
 * Administrators may read an unresolved item; anyone else only when their non-blank user name
 * matches the operation's, ignoring case.
 */
using System;

namespace Ixrovik.Operations;

public static class EditOperationVisibilityPolicy
{
    public static bool CanReadUnresolvedItem(string? currentUserName, string? operationUserName, bool isAdministrator)
    {
        return isAdministrator || (!String.IsNullOrWhiteSpace(currentUserName)
            && String.Equals(currentUserName, operationUserName, StringComparison.OrdinalIgnoreCase));
    }
}
