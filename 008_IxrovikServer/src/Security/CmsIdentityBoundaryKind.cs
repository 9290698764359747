/*
 * Two kinds of CMS identity boundary, per scope or provider-wide; PerScope is the zero default.
 */
namespace Ixrovik.Server.Security;

public enum CmsIdentityBoundaryKind
{
    PerScope = 0,
    ProviderWide = 1,
}
