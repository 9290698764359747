/*
 * Names the "*" locale marker and tests a reference for it by exact ordinal comparison; a null
 * reference never matches.
 */
namespace Ixrovik.Content.Contracts;

public static class ContentLookupLocales
{
    public const string AsStored = "*";

    public const string UnnamedLanguageIsNotAddressable =
        "A store's unnamed language is not a locale a coordinate can name; the face answers null and the screen says so.";

    public static bool IsAsStored(ContentRef? reference)
    {
        return reference is not null
            && string.Equals(reference.Locale, AsStored, StringComparison.Ordinal);
    }
}
