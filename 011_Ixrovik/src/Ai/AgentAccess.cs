using System;
using Ixrovik.Content.Security;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Ai
{
    /// <summary>
    /// The access questions agent tools put for the account a turn runs as. Every answer is a plain
    /// yes or no: access is granted only where the item's store answers an explicit yes.
    /// </summary>
    public static class AgentAccess
    {
        /// <summary>The account a name describes, or null for a blank name or an account that cannot be described.</summary>
        public static ContentSubject NamedSubject(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName)) return null;
            try
            {
                return ContentSubjects.DescribeAccount(userName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether the named account may read one version of the item; a blank name reads nothing.</summary>
        public static bool MayReadAs(string storeId, Guid itemId, string locale, int version = 0, string userName = null)
            => ContractAccess.MayReadItemAs(storeId, itemId, locale, version, userName) == true;

        /// <summary>Whether the acting person may read one version of the item and its locale.</summary>
        public static bool MayReadPair(string storeId, Guid itemId, string locale, int version)
            => ContractAccess.MayReadPair(storeId, itemId, locale) == true
               && (version <= 0 || ContractAccess.MayReadAt(storeId, itemId, locale, version) == true);

        /// <summary>Whether the acting person may create items below the parent.</summary>
        public static bool MayCreate(string storeId, Guid parentId, string locale)
            => ContractAccess.MayCreate(storeId, parentId, locale) == true;

        /// <summary>
        /// Whether the named account holds the right on one version of the item. A blank name asks as
        /// the acting person, unless <paramref name="refuseAnonymous"/> refuses it outright; a name that
        /// describes no account holds nothing. An administrator holds every right.
        /// </summary>
        public static bool MayAs(ContentAccessRight right, string storeId, Guid itemId, string locale, int version, string accountName, bool refuseAnonymous = false)
        {
            ContentSubject subject = null;
            if (string.IsNullOrWhiteSpace(accountName))
            {
                if (refuseAnonymous) return false;
            }
            else
            {
                subject = NamedSubject(accountName);
                if (subject is null) return false;
                if (subject.IsAdministrator) return true;
            }

            switch (right)
            {
                case ContentAccessRight.Read:
                    return ContractAccess.MayReadAt(storeId, itemId, locale, version, subject) == true;
                case ContentAccessRight.Write:
                    return ContractAccess.MayEdit(storeId, itemId, locale, version, subject) == true;
                case ContentAccessRight.Create:
                    return ContractAccess.MayCreate(storeId, itemId, locale, subject) == true;
                case ContentAccessRight.Rename:
                    return ContractAccess.MayRename(storeId, itemId, locale, subject) == true;
                case ContentAccessRight.LanguageRead:
                    return ContractAccess.MayReadLocale(storeId, locale, subject) == true;
                default:
                    return false;
            }
        }
    }
}
