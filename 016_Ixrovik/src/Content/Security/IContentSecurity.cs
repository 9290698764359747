/*
 * Enumerations for access rules: whether a rule allows or denies, how far it propagates, and which
 * content right it concerns. Each member has an explicit value.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content.Security
{
    public enum AccessRulePermission
    {
        Allow = 0,
        Deny = 1
    }

    public enum AccessRulePropagation
    {
        Entity = 0,
        Descendants = 1,
        Any = 2
    }

    public enum ContentAccessRight
    {
        Read = 0,
        Write = 1,
        Create = 2,
        Rename = 3,
        Delete = 4,
        LanguageRead = 5,
        LanguageWrite = 6,
        Publish = 7
    }
}
