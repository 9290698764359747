/*
 * Cookie SameSite modes; None is zero and thus the default.
 */
namespace System.Web
{
    public enum SameSiteMode
    {
        None,
        Lax,
        Strict
    }
}
