/*
 * Four page-resolution outcomes; Resolved, declared first, is the zero default.
 */
namespace Ixrovik;

public enum PageResolveStatus
{
    Resolved,
    NotFound,
    Forbidden,
    Hidden
}
