using System;
using System.Collections.Generic;
using global::Ixrovik.Content;
using global::Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Stable references for the picker UI of every consumer: pickers select what the
    /// content store offers now, and that identity is only useful if it can be written
    /// down and come back.
    ///
    /// These operations write a reference through the store's browse face
    /// (<see cref="ContentReferenceValue.Format"/>) and read one back to the item it names,
    /// only ever answering for the store the reference itself names.
    /// </summary>
    public static class ContractPickReferences
    {
        /// <summary>
        /// The most ids one resolve call is meant to answer.
        /// </summary>
        public const int MaxIds = 200;

        /// <summary>
        /// Reads a published kind.
        /// </summary>
        public static bool TryParseKind(string text, out ContentReferenceKind kind)
        {
            // The kind is reset up front, so every false return leaves it at the enum default.
            kind = default(ContentReferenceKind);
            string trimmed = text?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return false;
            }

            // Names are matched without regard to case against the declared enum names only, so
            // numeric text such as "1" is refused where Enum.TryParse would take it.
            foreach (string name in Enum.GetNames(typeof(ContentReferenceKind)))
            {
                if (string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    kind = (ContentReferenceKind)Enum.Parse(typeof(ContentReferenceKind), name);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The reference the store names for one item at one locale, or <c>null</c> when
        /// there is no item there, no browse face, no locale to ask in, or the store names
        /// no reference of that kind for it. A reference that cannot name its item is no
        /// reference at all.
        /// </summary>
        public static string ReferenceOf(
            string storeId, Guid itemId, string locale, ContentReferenceKind kind)
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
            {
                return null;
            }

            ContentBackend backend;
            try
            {
                backend = ContractBrowseTree.Stores?.Resolve(storeId);
            }
            catch (Exception)
            {
                return null;
            }

            IContentBrowse browse = backend?.Browse;
            if (browse == null)
            {
                return null;
            }

            // A blank locale falls back to the store's default; "*" is refused because one
            // reference must name one locale.
            string asked = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(asked) || asked == "*")
            {
                return null;
            }

            try
            {
                ContentRef item = new ContentRef(storeId, itemId, asked, VersionSelector.Current);
                ContentReferenceValue minted = browse.ReferenceOf(item, kind);
                // A reference the store mints under another store id is dropped, so this only ever
                // answers for the store it was asked about.
                return minted != null && string.Equals(minted.Store, storeId, StringComparison.Ordinal)
                    ? minted.Format() : null;
            }
            catch (Exception)
            {
                /* A backend that cannot answer for its own reference: no reference. */
                return null;
            }
        }

        /// <summary>
        /// The item a written reference names at one locale, or <c>null</c> when the text is
        /// not a reference, names no readable store, or the item is not there at that locale.
        /// The text is cut at the <c>?</c> or <c>#</c> that opens its tail, so a caller
        /// may hand over a reference that carries a query or fragment.
        /// </summary>
        public static ContentRef ResolveReference(string text, string locale)
        {
            ContentReferenceValue parsed = ParseLinkReference(text);
            if (parsed == null)
            {
                return null;
            }

            ContentBackend backend;
            try
            {
                backend = ContractBrowseTree.Stores?.Resolve(parsed.Store);
            }
            catch (Exception)
            {
                return null;
            }

            IContentBrowse browse = backend?.Browse;
            if (browse == null)
            {
                return null;
            }

            // Here "*" falls back to the default locale, unlike ReferenceOf, so a pick resolves
            // even when no locale is pinned.
            string asked = string.IsNullOrWhiteSpace(locale) || locale == "*"
                ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(asked))
            {
                return null;
            }

            try
            {
                ContentRef resolved = browse.ResolveReference(parsed, asked);
                // A resolved item from any store other than the one the reference names is
                // dropped.
                return resolved != null && string.Equals(resolved.StoreId, parsed.Store, StringComparison.Ordinal)
                    ? resolved : null;
            }
            catch (Exception)
            {
                /* A backend that cannot answer for its own reference: nothing is there. */
                return null;
            }
        }

        /// <summary>
        /// Parses a stored pick up to — but not past — its tail: the first <c>?</c> or <c>#</c>
        /// ends the part that is read as the reference.
        /// </summary>
        public static ContentReferenceValue ParseLinkReference(string text)
        {
            string trimmed = text?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            // For example "a/b?x=1#f" is cut after "a/b", and only "a/b" is parsed.
            int cut = trimmed.IndexOfAny(new[] { '?', '#' });
            return ContentReferenceValue.Parse(cut < 0 ? trimmed : trimmed.Substring(0, cut));
        }

        /// <summary>
        /// The one-line reference for each entry of <paramref name="ids"/>, pinned to the
        /// one given locale and kind, in the same order; <c>null</c> where an entry is not a
        /// GUID or names no item. An unknown store name yields no references — a page's
        /// markup must never throw because of a name it was handed.
        /// </summary>
        public static IReadOnlyList<string> ReferencesOf(
            string storeName, IReadOnlyList<string> ids, string locale, ContentReferenceKind kind)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            // The store name is looked up once for the whole list; when it is unknown, every entry
            // becomes null.
            string storeId = ContractBrowseTree.StoreIdNamed(storeName);
            // The result keeps one slot per input, in the same order, so callers can pair each
            // result with its id by index.
            var references = new List<string>(ids.Count);
            foreach (string id in ids)
            {
                references.Add(storeId == null
                    ? null
                    : Guid.TryParse(id?.Trim(), out Guid itemId)
                        ? ReferenceOf(storeId, itemId, locale, kind)
                        : null);
            }

            return references;
        }
    }
}
