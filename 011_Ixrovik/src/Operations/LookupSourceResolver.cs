using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.EditorModel;
using Ixrovik.Extensions.Lookup;
using Ixrovik.Hosting;

namespace Ixrovik.Operations
{
    /// <summary>
    /// One option offered by a field's source: the item itself when one resolved, and — where the
    /// source carries an explicit map (a name/value map extension or a Sitecore list definition) —
    /// the mapped name and label.
    /// </summary>
    public class LookupSourceOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// The option item's schema key (<c>IContentItemSchema.TypeKey</c>), carried only by options
        /// resolved through a browse page so the dialog can file each row under its own type.
        /// Explicit name/value maps carry no type.
        /// </summary>
        public string TypeKey { get; set; }

        /// <summary>
        /// The option item's type display name, resolved off the item's schema at browse time and
        /// shown as the preview card's subtitle. Explicit name/value maps carry no type, so the
        /// subtitle falls back to the field's type name.
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// The option item's publication tri-state, resolved at browse time (DEBT-115): null for
        /// explicit name/value maps; otherwise whether the dialog should paint the row's published
        /// dot solid.
        /// </summary>
        public ContentPublishState? Publication { get; set; }

        /// <summary>
        /// The option item's last-updated moment, resolved at browse time (DEBT-115) and shown by
        /// the preview card; null for explicit name/value maps.
        /// </summary>
        public DateTime? Updated { get; set; }

        /// <summary>
        /// The option's owner when it is itself a BLOB item (a content file), resolved at browse
        /// time (DEBT-115): the preview card's owner line — who placed the value in the field.
        /// </summary>
        public ContentRef Owner { get; set; }

        /// <summary>
        /// The owner's display name, surfaced by the preview card's owner line (DEBT-115).
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// The option's thumbnail address beside it (DEBT-117): the media endpoint's preview route
        /// for a media item, resolved at browse time; null otherwise.
        /// </summary>
        public string Thumbnail { get; set; }
    }

    /// <summary>
    /// One page of lookup options handed to the dialog: the options, the pagination continuation,
    /// and the result total — the producer may know it and may not (<c>ILookupOptionsProvider</c>
    /// implementers return none), and the dialog must not imply a total it does not have (DEBT-118).
    /// </summary>
    public sealed class LookupChoices
    {
        public LookupChoices(IList<LookupSourceOption> options, string database, bool allowsEmpty = false, string continuation = null, long? total = null)
        {
            // A null option list becomes an empty one so consumers can read Options without a null
            // check.
            Options = options ?? new List<LookupSourceOption>();
            Database = database;
            AllowsEmpty = allowsEmpty;
            // A blank continuation is stored as null, so null alone signals no further page.
            Continuation = string.IsNullOrWhiteSpace(continuation) ? null : continuation;
            Total = total;
        }

        public string Continuation { get; }

        public long? Total { get; }
        public IList<LookupSourceOption> Options { get; }
        public string Database { get; }
        public bool AllowsEmpty { get; }
    }

    /// <summary>
    /// Resolves the content items a field offers through its source: its Lookup DataSource / well-known
    /// location query, and — where the source carries an explicit name/value map (a name/value map
    /// extension or a Sitecore list definition) — the mapped name and label.
    /// </summary>
    public sealed class LookupResolution
    {
        public LookupResolution(IList<LookupSourceOption> options, IReadOnlyList<ContentStub> items, string continuation = null, long? total = null)
        {
            Options = options ?? new List<LookupSourceOption>();
            Items = items ?? Array.Empty<ContentStub>();
            // A blank continuation normalises to null, matching LookupChoices.
            Continuation = string.IsNullOrWhiteSpace(continuation) ? null : continuation;
            Total = total;
        }

        /// <summary>
        /// A new instance on each read, so callers that change Options never share a list.
        /// </summary>
        public static LookupResolution None => new LookupResolution(new List<LookupSourceOption>(), Array.Empty<ContentStub>());

        public IList<LookupSourceOption> Options { get; }
        public IReadOnlyList<ContentStub> Items { get; }

        /// <summary>
        /// The pagination continuation for a page request; null when unpaged or at the end
        /// (DEBT-118).
        /// </summary>
        public string Continuation { get; }

        /// <summary>
        /// The result total on a paged request; null where it is unknown or unpaged (DEBT-118).
        /// </summary>
        public long? Total { get; }
    }

    /// <summary>
    /// Resolves a field's source's content options through <see cref="IContentExtensions"/>. Registered
    /// providers are asked first; otherwise the source is resolved through the contract, and name/value
    /// maps are read through the store's extension — <see cref="IContentExtensions.Of{TExtension}(string)"/>
    /// resolved per call — first for the map field types, else only when no item option resolved.
    /// </summary>
    public class LookupSourceResolver
    {
        private readonly IContentExtensions _extensions;
        private readonly IList<ILookupOptionsProvider> _providers;

        public LookupSourceResolver(IContentExtensions extensions, IEnumerable<ILookupOptionsProvider> providers)
        {
            _extensions = extensions;
            _providers = (providers ?? Enumerable.Empty<ILookupOptionsProvider>()).ToList();
        }

        /// <summary>
        /// Whether a field type's options come from a name/value map: the enhanced droplist and
        /// multilist field types.
        /// </summary>
        public static bool UsesNameValueMap(string fieldType)
        {
            // The field type is trimmed and compared case-insensitively, so " Enhanced Droplist "
            // counts as a map type.
            return !string.IsNullOrEmpty(fieldType) && NameValueMapFieldTypes.Contains(fieldType.Trim());
        }

        private static readonly HashSet<string> NameValueMapFieldTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "enhanced droplist",
            "enhanced multilist"
        };

        /// <summary>
        /// Whether the field type uses a name/value map or a registered provider handles it, letting
        /// the caller resolve without waiting on its independent item query.
        /// </summary>
        public bool HasProvidedOptions(string fieldType)
        {
            return UsesNameValueMap(fieldType)
                || (!string.IsNullOrWhiteSpace(fieldType)
                    && _providers.Any(provider => provider.Handles(fieldType)));
        }

        /// <summary>
        /// Resolves the options the field's editor presents from the field's source, unpaged.
        /// </summary>
        public Task<LookupResolution> ResolveForFieldAsync(ContentItemDescriptor item, ContentFieldDescriptor field)
        {
            if (item == null || field == null)
            {
                return Task.FromResult(LookupResolution.None);
            }

            string source = field.Source ?? string.Empty;
            return ResolveWithProvidersAsync(item, ExtractLookupSource(source), field.TypeKey, source);
        }

        /// <summary>
        /// Resolves a source, asking registered providers first and falling back to the contract
        /// resolver only when no provider supplies that scope. Empty name/value maps do not suppress
        /// a provider that serves the current owner.
        /// </summary>
        public async Task<LookupResolution> ResolveWithProvidersAsync(ContentItemDescriptor item, string lookupSource, string fieldType, string source, ContentPageRequest page = null)
        {
            if (item == null || string.IsNullOrEmpty(lookupSource))
            {
                return LookupResolution.None;
            }

            // Providers that claim the field type are asked in registration order; the first to
            // return any options wins outright.
            var owners = _providers.Where(provider => provider.Handles(fieldType)).ToList();
            foreach (var provider in owners)
            {
                // Provider exceptions and null results both read as no options, so a failing
                // provider falls through to the next one.
                var owned = SafeGetOptions(provider, item, lookupSource, fieldType);
                if (owned.Count > 0)
                {
                    return new LookupResolution(owned, Array.Empty<ContentStub>());
                }
            }

            // The page request is passed only to the contract resolution; provider options are
            // never paged and carry no continuation or total.
            var knowledge = await ResolveAsync(_extensions, item, lookupSource, fieldType, source, page).ConfigureAwait(false);
            // An empty non-map resolution belongs to the explicit owner above even when it had no
            // options. Asking unrelated providers would convert a real empty lookup into a
            // duplicate/cross-provider choice set.
            if (knowledge.Options.Count > 0 || owners.Count > 0)
            {
                return knowledge;
            }

            // Reached only when no provider claims the field type and the contract gave nothing;
            // every registered provider is then tried as a fallback, in order.
            foreach (var provider in _providers)
            {
                var provided = SafeGetOptions(provider, item, lookupSource, fieldType);
                if (provided.Count > 0)
                {
                    return new LookupResolution(provided, Array.Empty<ContentStub>());
                }
            }

            return knowledge;
        }

        /// <summary>
        /// Resolves a source: a name/value map extension first when the field type uses one and it
        /// has entries; otherwise the items offered through the contract for the lookup source —
        /// one page when a page is requested, else the whole source — and, when no item resolved, the
        /// name/value map for the other field types.
        /// </summary>
        public static async Task<LookupResolution> ResolveAsync(IContentExtensions extensions, ContentItemDescriptor item, string lookupSource, string fieldType, string source, ContentPageRequest page = null)
        {
            if (item == null || string.IsNullOrEmpty(lookupSource))
            {
                return LookupResolution.None;
            }

            if (UsesNameValueMap(fieldType))
            {
                // For map field types a non-empty map short-circuits the item query; an empty or
                // missing map falls through to it.
                var mapped = ToOptions(NameValueMapOf(extensions, item, lookupSource));
                if (mapped.Count > 0)
                {
                    return new LookupResolution(mapped, Array.Empty<ContentStub>());
                }
            }

            // A paged call has a continuation to carry, so an empty page must not fall through to
            // the whole-source fetch. The fallback stays only for the null-page callers.
            if (page != null)
            {
                var browsed = await ContractBrowseRows.LookupOptionsPageAsync(item, lookupSource, page).ConfigureAwait(false);
                var pageItems = FirstPerItem(browsed?.Rows);
                // A page with no items but a continuation is still returned, so the dialog can
                // keep paging past an empty page.
                if (pageItems.Count > 0 || browsed?.Continuation != null)
                {
                    return new LookupResolution(
                        pageItems.Select(option => ToOption(option, source, rowFacts: page.Scope != null)).ToList(), pageItems, browsed.Continuation, browsed.Total);
                }
            }

            // A paged request whose page came back empty with no continuation skips the
            // whole-source fetch and goes straight to the map fallback below.
            var resolved = page != null
                ? Array.Empty<ContentStub>()
                : FirstPerItem(await ContractBrowseRows.LookupOptionsAsync(item, lookupSource).ConfigureAwait(false));
            if (resolved.Count > 0)
            {
                return new LookupResolution(resolved.Select(option => ToOption(option, source)).ToList(), resolved);
            }

            // Map field types get an empty option list here, since their map was already tried
            // above; other types fall back to the map only when no item resolved.
            return new LookupResolution(fieldType != null && UsesNameValueMap(fieldType) ? new List<LookupSourceOption>() : ToOptions(NameValueMapOf(extensions, item, lookupSource)), resolved);
        }

        private static IReadOnlyList<KeyValuePair<string, string>> NameValueMapOf(IContentExtensions extensions, ContentItemDescriptor item, string lookupSource)
        {
            // No map is read without extensions, a non-empty item id and a store id; a null map
            // later becomes an empty option list.
            if (extensions == null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.StoreId))
            {
                return null;
            }

            var extension = extensions.Of<INameValueMapExtension>(item.StoreId);
            if (extension == null)
            {
                return null;
            }

            // A blank item language is sent as "*".
            var lang = string.IsNullOrWhiteSpace(item.LanguageName) ? "*" : item.LanguageName;
            return extension.NameValueMap(new ContentRef(item.StoreId, item.Id, lang, VersionSelector.Current), lookupSource);
        }

        /// <summary>
        /// One option per item: the browse contract's row-level paging covers the
        /// document-fallback merge (DEBT-103), which can offer the same item as more than one
        /// row. The first row offered for an item is kept.
        /// </summary>
        private static IReadOnlyList<ContentStub> FirstPerItem(IReadOnlyList<ContentStub> offered)
        {
            if (offered == null || offered.Count == 0)
            {
                return Array.Empty<ContentStub>();
            }

            var seen = new HashSet<Guid>();
            var first = new List<ContentStub>(offered.Count);
            foreach (var option in offered)
            {
                // Null rows are dropped; for an item offered twice, only its first row is kept, so
                // paging order is preserved.
                if (option != null && seen.Add(option.Reference.ItemId))
                {
                    first.Add(option);
                }
            }

            return first;
        }

        /// <summary>
        /// The lookup's path: the <c>DataSource</c> parameter, else the <c>StartSearchLocation</c>
        /// parameter, else the whole source. The extraction itself is the
        /// <see cref="EditorFieldSourceParameters"/> rule (DEBT-99).
        /// </summary>
        internal static string ExtractLookupSource(string source)
        {
            source = source ?? string.Empty;
            string lookupSource = EditorFieldSourceParameters.Extract("DataSource", source).Trim();
            if (string.IsNullOrEmpty(lookupSource))
            {
                lookupSource = EditorFieldSourceParameters.Extract("StartSearchLocation", source).Trim();
            }

            // With neither parameter present, the whole raw source string is used as the lookup
            // path.
            return string.IsNullOrEmpty(lookupSource) ? source : lookupSource;
        }

        private static IList<LookupSourceOption> SafeGetOptions(ILookupOptionsProvider provider, ContentItemDescriptor item, string lookupSource, string fieldType)
        {
            try
            {
                return provider.GetOptions(item, lookupSource, fieldType) ?? new List<LookupSourceOption>();
            }
            catch (Exception)
            {
                return new List<LookupSourceOption>();
            }
        }

        /// <summary>
        /// One lookup option from a resolved item: the item's value/label named by the source's
        /// <c>ValueName</c>/<c>FieldName</c> (falling back to its name), carrying its id. A
        /// browse-resolved option also carries its type key, display name, and the publication /
        /// updated / owner facts the preview card reads — each resolved once off the row the
        /// resolution already produced; explicit name/value maps carry none (DEBT-115).
        /// </summary>
        private static LookupSourceOption ToOption(ContentStub lookupItem, string source, bool rowFacts = false)
        {
            var valueName = EditorFieldSourceParameters.Extract("ValueName", source).Trim();
            var fieldName = EditorFieldSourceParameters.Extract("FieldName", source).Trim();
            return new LookupSourceOption
            {
                Id = lookupItem.Reference.ItemId.ToString(),
                Name = lookupItem.Name,
                Value = ReadItemString(lookupItem, valueName) ?? lookupItem.Name,
                Label = ReadItemString(lookupItem, fieldName) ?? lookupItem.Name,
                TypeKey = rowFacts ? lookupItem.Type : null,
                TypeName = rowFacts ? lookupItem.Schema.DisplayName : null,
                Publication = rowFacts && lookupItem.Publication != ContentPublishState.Unknown ? lookupItem.Publication : null,
                Updated = rowFacts ? lookupItem.Statistics?.Updated : null,
                Owner = rowFacts ? lookupItem.Owner : null,
                Thumbnail = rowFacts ? ThumbnailOf(lookupItem) : null
            };
        }

        private static string ReadItemString(ContentStub lookupItem, string fieldName)
        {
            if (lookupItem == null || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            // A leading "@" is stripped, so "@title" reads field "title"; a bare "@" names no
            // field and yields null.
            var name = fieldName.StartsWith("@", StringComparison.Ordinal) ? fieldName.Substring(1) : fieldName;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return ContractBrowseRows.FieldStringOf(lookupItem.Reference, name);
        }

        /// <summary>
        /// The width and height the preview row asks for (DEBT-117): a small, square thumbnail.
        /// </summary>
        private const int ThumbnailSize = 96;

        /// <summary>
        /// A media option's thumbnail address (DEBT-117): the media endpoint's preview route — asked
        /// of the resolved endpoint at browse time, never composed or predicted by the browser.
        /// Offered for the media-library schema only; null for every other item.
        /// </summary>
        private static string ThumbnailOf(ContentStub lookupItem)
        {
            // Both the media flag and the well-known media-library type must hold; either one
            // alone gives no thumbnail.
            if (!lookupItem.IsMediaItem || !ContractTypes.IsWellKnown(lookupItem.Reference.StoreId, lookupItem.Schema.TypeKey, ContentWellKnownType.MediaFolder))
            {
                return null;
            }

            return ContractMediaReads.PreviewAddressOf(
                lookupItem.Reference,
                new ContentMediaPreviewOptions(ThumbnailSize, ThumbnailSize, null, null, true, null, true, true, RequestOrigin.Current));
        }

        /// <summary>
        /// An extension name/value map as options: the display label each entry's key, the value its
        /// name.
        /// </summary>
        private static IList<LookupSourceOption> ToOptions(IReadOnlyList<KeyValuePair<string, string>> map)
        {
            var options = new List<LookupSourceOption>();
            if (map == null)
            {
                return options;
            }

            foreach (var entry in map)
            {
                var name = entry.Key ?? string.Empty;
                // The entry key becomes both name and value, and the entry value becomes the
                // label; a null key becomes an empty string and a null value falls back to the
                // key.
                options.Add(new LookupSourceOption { Name = name, Value = name, Label = entry.Value ?? name });
            }

            return options;
        }
    }
}
