/*
 * Namespaced flag key for suppressing the placeholder dialog URL.
 */
namespace Ixrovik.ComponentProviders;

public static class PlaceholderRenderingFlags
{
    public const string SuppressDialogUrl = "ixrovik:suppress_placeholder_dialog_url";
}
