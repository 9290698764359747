using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The published lookup-source grammar for linked Contentful entries and assets.
/// </summary>
public static class ContentfulLookupSources
{
    public const string LinkContentTypePrefix = "linkContentType:";
    public const string AnyEntry = "linkType:Entry";
    public const string AnyAsset = "linkType:Asset";

    /// <summary>A source for one canonical or stale snapshot type-key set, <see langword="null"/> when no key names a type.</summary>
    public static string? LinkContentTypes(IEnumerable<string>? typeKeys)
    {
        var keys = Keys(typeKeys);
        // Example: [" blog", "blog", "", "news"] becomes "linkContentType:blog,news". An all-blank
        // set gives null, so callers fall back to AnyEntry.
        return keys.Count == 0 ? null : LinkContentTypePrefix + string.Join(",", keys);
    }

    /// <summary>
    /// Derive the enclosing lookup source for a Contentful field. Contentful's field
    /// validations are canonical data owned by the content model, not Spaces policy.
    /// When no plural allow-list is valid, an empty <c>linkType</c> permissively means Entry.
    /// </summary>
    public static string? Of(CdaContentTypeField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (field.Type == "Link" && field.LinkType == "Entry")
        {
            return LinkContentTypes(AllowedTypes(field.Validations))
                ?? AnyEntry;
        }

        // An Array whose items are Links becomes Asset only when LinkType is exactly "Asset". Any
        // other item link type is treated as an entry.
        if (field.Type == "Array" && field.Items?.Type == "Link")
        {
            return field.Items.LinkType == "Asset"
                ? AnyAsset
                : LinkContentTypes(AllowedTypes(field.Items.Validations))
                    ?? AnyEntry;
        }

        // Fields that are not entry or asset links have no lookup source.
        return null;
    }

    public static IReadOnlyList<string> AllowedTypes(IEnumerable<CdaValidation>? validations)
        => Keys((validations ?? []).SelectMany(validation => validation.LinkContentType ?? []));

    /// <summary>
    /// Parse <c>linkType:Entry</c>, <c>linkType:Asset</c>, or
    /// <c>linkContentType:…</c>; whitespace-only keys are dropped, and a source left
    /// with no key is invalid. Duplicates fold ordinally without changing first-seen order.
    /// </summary>
    public static bool TryParse(string? source, out ContentfulLookupTarget target)
    {
        target = default;
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        // The bare forms are matched exactly and ordinally, so "linktype:entry" or text with
        // padding is rejected.
        if (StringComparer.Ordinal.Equals(source, AnyEntry))
        {
            target = new ContentfulLookupTarget(ContentfulResourceKind.Entry, null);
            return true;
        }

        if (StringComparer.Ordinal.Equals(source, AnyAsset))
        {
            target = new ContentfulLookupTarget(ContentfulResourceKind.Asset, null);
            return true;
        }

        if (!source.StartsWith(LinkContentTypePrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Empty segments are removed by Split and blank segments by Keys. Example:
        // "linkContentType:a, ,a,b" parses to [a, b], while "linkContentType:, " is invalid.
        var keys = Keys(source[LinkContentTypePrefix.Length..]
            .Split(',', StringSplitOptions.RemoveEmptyEntries));
        if (keys.Count == 0)
        {
            return false;
        }

        target = new ContentfulLookupTarget(ContentfulResourceKind.Entry, keys);
        return true;
    }

    /// <summary>
    /// Keys are trimmed after blanks are dropped and before de-duplication, so " a" and "a" fold
    /// into one key, keeping the first-seen order.
    /// </summary>
    private static List<string> Keys(IEnumerable<string>? typeKeys) =>
        (typeKeys ?? [])
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
}

/// <summary>
/// The resource kind and positive allow-list — <see langword="null"/> keys preserve
/// permissive Entry selection. Belongs to the Contentful mount's lookup intent only.
/// </summary>
public readonly record struct ContentfulLookupTarget(
    ContentfulResourceKind Kind,
    IReadOnlyList<string>? TypeKeys);
