using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>The locales one slot composes over: the page's own locale and the space's locale facts.</summary>
/// <param name="PageLocale">The locale the reader composes.</param>
/// <param name="Facts">The space default and fallback map.</param>
internal sealed record ContentfulSlotLocales(string PageLocale, ContentfulLocaleFacts Facts)
{
    /// <summary>The space's default locale code.</summary>
    internal string DefaultLocale => Facts.DefaultLocale;

    /// <summary>The locale that stores <paramref name="field"/>'s cell for this slot's page locale.</summary>
    internal string CellLocale(CdaContentTypeField field) =>
        ContentfulSlotCells.CellLocale(field, PageLocale, Facts.DefaultLocale);

    /// <summary>Locales for a slot that only composes the space default, with no fallback map.</summary>
    internal static ContentfulSlotLocales Shared(string defaultLocale) =>
        new(defaultLocale, ContentfulLocaleFacts.WithoutFallback(defaultLocale));
}
