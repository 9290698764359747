using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Identity;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// TYPO3's native identity: "TYPO3 record", addressed by the backend's own "table:uid" spelling, with a
/// link into the backend built from this mount's base uri. An item whose native id is not a record
/// address shows none.
/// </summary>
internal sealed class Typo3NativeIdentity : INativeIdentityExtension
{
    /// <summary>The detail label.</summary>
    public const string Label = "TYPO3 record";

    /// <summary>The backend link's label.</summary>
    public const string BackendLinkLabel = "Open in the TYPO3 backend";

    /// <summary>The label of a translation row's link, which opens its page.</summary>
    public const string TranslationPageLinkLabel = "Open its page in the TYPO3 backend";

    // The backend-free instance: identities without links.
    public static Typo3NativeIdentity Instance { get; } = new(backend: null, languageOf: null);

    private readonly Uri? _backend;
    private readonly Func<string, int?>? _languageOf;

    private Typo3NativeIdentity(Uri? backend, Func<string, int?>? languageOf)
    {
        _backend = backend;
        _languageOf = languageOf;
    }

    /// <summary>This mount's instance, linking into its backend.</summary>
    internal static Typo3NativeIdentity For(Typo3Mount mount) => new(new Uri(mount.BaseUri, "typo3/"), mount.Reads.LanguageOf);

    /// <inheritdoc />
    public NativeIdentity? NativeIdentityOf(ContentStub? item)
    {
        var nativeId = item?.Reference.NativeId;

        // Only native ids spelled as "table:uid" get an identity; anything else shows none.
        if (string.IsNullOrEmpty(nativeId) || !RecordAddress.TryParse(nativeId, out var record))
        {
            return null;
        }

        return new NativeIdentity(Label, nativeId, LinkOf(item!, record));
    }

    /// <summary>The backend link: a media item opens its folder in the file list, a page opens the page module
    /// in the item's language, a default-language record opens its edit form, and a translation row opens its
    /// parent page.</summary>
    private NativeAppLink? LinkOf(ContentStub item, RecordAddress record)
    {
        // The backend-free instance yields identities without links.
        if (_backend is null)
        {
            return null;
        }

        // A media item is a file, not a record: the link names its containing folder.
        if (item.IsMediaItem)
        {
            // A media item's link depends on its parent's native id; without one there is no link.
            var identifier = item.Parent?.NativeId;
            return identifier is not { Length: > 0 } ? null : Link(
                "module/file/list?id=" + Uri.EscapeDataString(identifier),
                BackendLinkLabel);
        }

        // An unknown locale gives a null language, which is treated as the default language below.
        var language = _languageOf?.Invoke(item.Reference.Locale);

        if (record.Table == "pages")
        {
            return Link(PageModule(record.Uid, language), BackendLinkLabel);
        }

        // Default-language and unresolved-language records open the edit form; only languages
        // above 0 take the translation path.
        if (language is null or <= 0)
        {
            // The whole edit[table][uid] key is escaped so its brackets survive as one query name.
            return Link(
                "record/edit?" + Uri.EscapeDataString($"edit[{record.Table}][{Uid(record.Uid)}]") + "=edit",
                BackendLinkLabel);
        }

        // A translation row: the link opens its parent page.
        var parentLink = item.Parent?.NativeId;
        // A translation row links only when its parent is a page; otherwise it shows no link.
        return parentLink is not null && RecordAddress.TryParse(parentLink, out var parent) && parent.Table == "pages"
            ? Link(PageModule(parent.Uid, language), TranslationPageLinkLabel)
            : null;
    }

    /// <summary>The page module's address for a page; a language above the default one rides as <c>languages[]</c>.</summary>
    private static string PageModule(long page, int? language) =>
        "module/web/layout?id=" + Uid(page)
        + (language is > 0
            ? "&" + Uri.EscapeDataString("languages[]") + "=" + language.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "");

    /// <summary>
    /// Reached only after the null check on _backend in LinkOf.
    /// </summary>
    private NativeAppLink Link(string pathAndQuery, string label) => new(new Uri(_backend!, pathAndQuery), label);

    /// <summary>The uid's invariant spelling.</summary>
    private static string Uid(long uid) => uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
