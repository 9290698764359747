/*
 * Two media steps, trash and restore; Trash is zero and so the default.
 */
namespace Ixrovik.Umbraco.Contracts;

internal enum UmbracoMediaStep
{
    Trash,
    Restore,
}
