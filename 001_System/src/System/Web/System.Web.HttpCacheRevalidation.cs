/*
 * Revalidation modes start at one, so zero names no member.
 */
namespace System.Web
{
    public enum HttpCacheRevalidation
    {
        AllCaches = 1,
        ProxyCaches,
        None
    }
}
