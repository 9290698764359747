/*
 * An absolute URL is emitted only when same-origin editing is off, an explicit host is given, and
 * the origin differs.
 */
namespace Ixrovik.UrlProviders;

public static class SameOriginEditingDecision
{
    public static bool ShouldEmitAbsoluteUrl(bool hasExplicitHost, bool sameOriginEditingEnabled, bool isSameOrigin)
    {
        if (sameOriginEditingEnabled)
        {
            return false;
        }

        if (!hasExplicitHost)
        {
            return false;
        }

        return !isSameOrigin;
    }
}
