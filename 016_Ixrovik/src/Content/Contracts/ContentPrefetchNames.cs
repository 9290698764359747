using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    /// <summary>Extracts the item names worth warming from structured backend data.</summary>
    public static class ContentPrefetchNames
    {
        /// <summary>
        /// The maximum number of member names one structured source hands back by default.
        /// </summary>
        public const int DefaultLimit = 256;

        /// <summary>
        /// Nesting deeper than this is abandoned silently, well inside the parser's own limit of
        /// 128, so a deep document yields what was found above the cut rather than failing.
        /// </summary>
        private const int MaxDepth = 16;

        /// <summary>Items found in a JSON document, in document order, de-duplicated, capped.</summary>
        public static IReadOnlyList<ContentPrefetchName> FromJson(string? json, int limit = DefaultLimit, IEnumerable<string>? notItemSuffixes = null)
        {
            // The collector is built before the blank check so that an empty answer still applies
            // the limit and suffix rules and returns the same empty list shape.
            var names = new Collector(limit, notItemSuffixes);
            if (string.IsNullOrWhiteSpace(json))
                return names.Result;

            try
            {
                // Trailing commas are accepted because a backend answer that is otherwise well
                // formed should still be warmed; any other parse failure lands in the catch below.
                using var document = JsonDocument.Parse(json!, new JsonDocumentOptions
                {
                    MaxDepth = 128,
                    AllowTrailingCommas = true
                });
                // The root has no property name, so a bare string at the root, or inside a root
                // array, is considered as an id without the suffix check.
                Walk(document.RootElement, store: null, locale: null, propertyName: null, depth: 0, names: names);
            }
            catch (JsonException)
            {
                // A backend that answers in another shape is simply not warmed.
            }

            return names.Result;
        }

        /// <summary>
        /// The same extraction over the first `<paramref name="count"/>` bytes of a buffer,
        /// without the string a caller would otherwise copy them into first.
        /// </summary>
        public static IReadOnlyList<ContentPrefetchName> FromJson(byte[]? utf8, int count, int limit = DefaultLimit, IEnumerable<string>? notItemSuffixes = null)
        {
            var names = new Collector(limit, notItemSuffixes);
            // A zero or negative count means no bytes to read; a count past the buffer is clamped
            // below rather than thrown on.
            if (utf8 == null || count <= 0)
                return names.Result;

            try
            {
                // The parser reads the bytes in place; a count of 10 over a 6-byte buffer reads
                // the 6 bytes.
                using var document = JsonDocument.Parse(
                    new ReadOnlyMemory<byte>(utf8, 0, Math.Min(count, utf8.Length)),
                    new JsonDocumentOptions { MaxDepth = 128, AllowTrailingCommas = true });
                Walk(document.RootElement, store: null, locale: null, propertyName: null, depth: 0, names: names);
            }
            catch (JsonException)
            {
                // Not JSON: nothing in it is an item envelope to warm.
            }

            return names.Result;
        }

        private static readonly HashSet<string> StoreProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "database", "storeId", "store", "db"
        };

        private static readonly HashSet<string> LocaleProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "language", "locale", "lang", "languageName"
        };

        /// <summary>The property an envelope states the store's native id under.</summary>
        private static readonly HashSet<string> NativeProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nativeId"
        };

        /// <summary>
        /// Name suffixes that mark a value as something other than an item id: session,
        /// client and request ids, tokens, revisions and etags.
        /// </summary>
        public static readonly IReadOnlyList<string> NeutralNotItemSuffixes = new[] { "sessionid", "clientid", "requestid", "operationid", "connectionid", "correlationid", "token", "revision", "etag" };

        /// <summary>
        /// Tried in this order after a prefix, so `productStore` wins over `productDatabase` when
        /// both are stated.
        /// </summary>
        private static readonly string[] PrefixedStoreSuffixes = { "Store", "Database", "StoreId" };
        private static readonly string[] PrefixedLocaleSuffixes = { "Language", "Lang", "Locale" };

        /// <summary>
        /// Names from flat key/value pairs. One pass collects the store and locale the
        /// pairs state first, whatever the order, and then keeps each id whose key the
        /// suffix rules allow, with its own prefixed coordinate (`productStore` beside
        /// `productId`) or else the plain one. A locale stated as `*` names no locale.
        /// Keys are matched case-insensitively.
        /// </summary>
        public static IReadOnlyList<ContentPrefetchName> FromValues(IEnumerable<KeyValuePair<string, string>>? values, int limit = DefaultLimit, IEnumerable<string>? notItemSuffixes = null)
        {
            var names = new Collector(limit, notItemSuffixes);
            if (values == null)
                return names.Result;

            // The ids and the coordinates may come in any order, so the coordinates are
            // read first; the first plain store and locale stated win.
            var source = new List<KeyValuePair<string, string>>(values);
            string? plainStore = null;
            string? plainLocale = null;
            string? nativeId = null;
            var stated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in source)
            {
                // Blank values are ignored everywhere, so an empty `store` never hides a later
                // non-empty one.
                if (string.IsNullOrWhiteSpace(pair.Value))
                    continue;
                // The first non-blank value for a key, compared case-insensitively, is what
                // prefixed lookups see; later duplicates are dropped.
                if (!stated.ContainsKey(pair.Key))
                    stated[pair.Key] = pair.Value;
                if (StoreProperties.Contains(pair.Key))
                {
                    if (plainStore == null)
                        plainStore = pair.Value;
                }
                else if (LocaleProperties.Contains(pair.Key))
                {
                    // A first locale of `*` stores null, so a later plain locale can still take
                    // its place.
                    if (plainLocale == null)
                        plainLocale = StatedLocale(pair.Value);
                }
                else if (NativeProperties.Contains(pair.Key) && nativeId == null)
                {
                    nativeId = pair.Value; // the envelope's native id, if present
                }
            }

            // Only a name the suffix rule allows may become an id: `csrftoken` and
            // `requestId` collect nothing.
            foreach (var pair in source)
            {
                // A key ending in an excluded suffix is skipped entirely, whatever its value
                // holds.
                if (!names.MayNameItem(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                    continue;

                var coordinate = PrefixedCoordinate(pair.Key, stated);
                // A value may list several ids separated by commas; each piece that is not a GUID
                // is skipped on its own.
                foreach (var value in pair.Value.Split(','))
                {
                    if (!TryItemId(value, out var id))
                        continue;

                    // The native id travels only onto an `id` or `itemId` pair.
                    names.Add(new ContentPrefetchName(id, coordinate.Store ?? plainStore, IsIdProperty(pair.Key) ? nativeId : null, coordinate.Locale ?? plainLocale, ContentPrefetchCoverage.Full));
                }
            }
            return names.Result;
        }

        /// <summary>The lists merged in order, de-duplicated, capped.</summary>
        public static IReadOnlyList<ContentPrefetchName> Union(IEnumerable<IReadOnlyList<ContentPrefetchName>> lists, int limit = DefaultLimit)
        {
            // Only the limit is passed, so the union applies no suffix rules; the names were
            // already filtered where they were collected.
            var names = new Collector(limit);
            foreach (var list in lists)
            {
                if (list == null)
                    continue;
                foreach (var name in list)
                    names.Add(name);
            }
            return names.Result;
        }

        /// <summary>A stated locale of `*` (all locales) names no single locale.</summary>
        private static string? StatedLocale(string? value)
        {
            // The comparison trims, but a locale other than `*` is returned untrimmed.
            return string.Equals(value?.Trim(), "*", StringComparison.Ordinal) ? null : value;
        }

        /// <summary>
        /// The store and locale stated for an id's prefix: `productStore`/`productLang`
        /// beside `productId`. The first prefix that states either wins.
        /// </summary>
        private static (string? Store, string? Locale) PrefixedCoordinate(string name, IReadOnlyDictionary<string, string> stated)
        {
            // A name ending in `ItemId` yields two prefixes, `productItemId` giving `productItem`
            // then `product`, and the longer prefix is tried first.
            foreach (var prefix in PrefixesOf(name))
            {
                string? store = null;
                string? locale = null;
                foreach (var suffix in PrefixedStoreSuffixes)
                    if (store == null && stated.TryGetValue(prefix + suffix, out var value))
                        store = value;
                foreach (var suffix in PrefixedLocaleSuffixes)
                    if (locale == null && stated.TryGetValue(prefix + suffix, out var value))
                        locale = StatedLocale(value);

                // Store and locale are taken from the same prefix; a store stated for one prefix
                // is never paired with a locale from a shorter one.
                if (store != null || locale != null)
                    return (store, locale);
            }
            return (null, null);
        }

        /// <summary>The prefixes in front of an Id or ItemId suffix: `productId` → `product`.</summary>
        private static IEnumerable<string> PrefixesOf(string name)
        {
            // The length guard keeps a bare `id` from producing an empty prefix, which would match
            // the plain `store` and `lang` keys.
            if (name.Length > 2 && name.EndsWith("Id", StringComparison.OrdinalIgnoreCase))
                yield return name.Substring(0, name.Length - 2);
            if (name.Length > 6 && name.EndsWith("ItemId", StringComparison.OrdinalIgnoreCase))
                yield return name.Substring(0, name.Length - 6);
        }

        /// <summary>`id` and `itemId` both say the scalar is the item's own id; `templateId` and the rest do not.</summary>
        private static bool IsIdProperty(string name)
        {
            return string.Equals(name, "id", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "itemId", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A non-empty GUID written in 32 to 38 characters.</summary>
        private static bool TryItemId(string? value, out Guid id)
        {
            id = Guid.Empty;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var candidate = value!.Trim();
            // The length window admits the 32-digit form up to the braced 38-character form and
            // skips longer text before parsing.
            if (candidate.Length < 32 || candidate.Length > 38)
                return false;

            // The empty GUID is rejected so an all-zero placeholder is never warmed.
            return Guid.TryParse(candidate, out id) && id != Guid.Empty;
        }

        private static void Walk(JsonElement element, string? store, string? locale, string? propertyName, int depth, Collector names)
        {
            // The limit is checked on entry as well as in the loops, so a full collector stops the
            // walk at every level.
            if (depth > MaxDepth || names.Full)
                return;

            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    WalkObject(element, store, locale, depth, names);
                    break;

                case JsonValueKind.Array:
                    foreach (var child in element.EnumerateArray())
                    {
                        if (names.Full)
                            return;
                        Walk(child, store, locale, propertyName, depth + 1, names);
                    }
                    break;

                case JsonValueKind.String:
                    // An array element inherits the name of the property holding the array, so the
                    // suffix rule also covers each string in a `tokens` array.
                    if ((propertyName == null || names.MayNameItem(propertyName)) && TryItemId(element.GetString(), out var id))
                        names.Add(new ContentPrefetchName(id, store, null, locale, ContentPrefetchCoverage.Full));
                    break;
            }
        }

        private static void WalkObject(JsonElement element, string? store, string? locale, int depth, Collector names)
        {
            // An item envelope states its own database and language alongside the id;
            // an object that states neither inherits them from outside. The envelope's
            // native id travels only onto the record named by `id` or `itemId`.
            string? nativeId = null;
            var stated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The first pass reads only string members, so a store or locale stated as a number or
            // an object is ignored.
            foreach (var pair in element.EnumerateObject())
            {
                if (pair.Value.ValueKind != JsonValueKind.String)
                    continue;
                var value = pair.Value.GetString();
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                if (!stated.ContainsKey(pair.Name))
                    stated[pair.Name] = value!;
                // Unlike the flat pairs, the last store stated within one object wins here.
                if (StoreProperties.Contains(pair.Name))
                    store = value;
                else if (LocaleProperties.Contains(pair.Name))
                    locale = StatedLocale(value) ?? locale;
                else if (NativeProperties.Contains(pair.Name))
                    nativeId = value;
            }

            // A string member may name an id; objects and arrays are walked unless
            // their member name is excluded by the suffix rules.
            foreach (var pair in element.EnumerateObject())
            {
                if (names.Full)
                    return;

                if (pair.Value.ValueKind == JsonValueKind.String)
                {
                    if (names.MayNameItem(pair.Name) && TryItemId(pair.Value.GetString(), out var id))
                    {
                        var coordinate = PrefixedCoordinate(pair.Name, stated);
                        names.Add(new ContentPrefetchName(id, coordinate.Store ?? store, IsIdProperty(pair.Name) ? nativeId : null, coordinate.Locale ?? locale, ContentPrefetchCoverage.Full));
                    }
                    continue;
                }

                if (pair.Value.ValueKind != JsonValueKind.Object && pair.Value.ValueKind != JsonValueKind.Array)
                    continue;
                // An excluded name stops the walk into its whole subtree, so ids nested under
                // `sessionToken` are never collected.
                if (names.MayNameItem(pair.Name))
                    Walk(pair.Value, store, locale, pair.Name, depth + 1, names);
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each name in arrival order and stops accepting once the
        /// limit is reached.
        /// </summary>
        private sealed class Collector
        {
            private readonly int _limit;
            private readonly HashSet<ContentPrefetchName> _seen = new HashSet<ContentPrefetchName>();
            private readonly List<ContentPrefetchName> _names = new List<ContentPrefetchName>();
            private readonly List<string> _skips;

            public Collector(int limit, IEnumerable<string>? notItemSuffixes = null)
            {
                // A zero or negative limit falls back to the default rather than collecting
                // nothing.
                _limit = limit <= 0 ? DefaultLimit : limit;
                // The neutral suffixes always apply; a caller's suffixes only add to them.
                _skips = new List<string>(NeutralNotItemSuffixes);
                if (notItemSuffixes != null)
                    foreach (var suffix in notItemSuffixes)
                        if (!string.IsNullOrWhiteSpace(suffix))
                            _skips.Add(suffix.Trim());
            }

            /// <summary>
            /// Whether a member name may carry an item id: a name ending in one of the
            /// excluded suffixes does not.
            /// </summary>
            public bool MayNameItem(string name)
            {
                // An empty name is allowed, because `EndsWith` would otherwise match an empty skip
                // suffix.
                if (string.IsNullOrEmpty(name))
                    return true;
                foreach (var skip in _skips)
                    if (name.EndsWith(skip, StringComparison.OrdinalIgnoreCase))
                        return false;
                return true;
            }

            public bool Full => _names.Count >= _limit;

            public IReadOnlyList<ContentPrefetchName> Result => _names;

            public void Add(ContentPrefetchName name)
            {
                // A duplicate is rejected by the set before it reaches the list, so the limit
                // counts distinct names only.
                if (Full || !_seen.Add(name))
                    return;
                _names.Add(name);
            }
        }
    }
}
