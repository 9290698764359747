/*
 * Decides whether work must run as another account. Both names are trimmed, and blank or anonymous
 * names become null. Impersonation is asked for only when the target is a real account that
 * differs, ignoring case, from the ambient one.
 */
using Ixrovik;
using HtmlAgilityPack;
using Jint;
using Ixrovik.Ai.Clients;
using Ixrovik.FieldSerializers;
using System;

namespace Ixrovik.Ai.Functions
{
    internal static class AccountImpersonationPolicy
    {
        internal static bool ShouldImpersonate(string targetAccountName, string ambientAccountName)
        {
            var targetAccount = NormalizeUserName(targetAccountName);
            if (string.IsNullOrWhiteSpace(targetAccount))
            {
                return false;
            }

            var ambientAccount = NormalizeUserName(ambientAccountName);
            // " Bob " against "bob" compares equal, so this returns false. An anonymous ambient
            // name becomes null, so any real target returns true.
            return !string.Equals(targetAccount, ambientAccount, StringComparison.OrdinalIgnoreCase);
        }

        internal static string NormalizeUserName(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            var normalized = userName.Trim();
            // An anonymous name counts as no account at all.
            if (!IsAnonymousUserName(normalized))
            {
                return normalized;
            }

            return null;
        }

        private static bool IsAnonymousUserName(string userName) =>
            // One anonymous-name list for the platform (the world group's bare name
            // included), not this compare's private one.
            Users.AccountNames.IsAnonymous(userName);
    }
}
