using System;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// The coordinate questions an adapter asks of one endpoint's fixed store, so a
    /// `ContentRef` minted over a different store is never served.
    /// </summary>
    public static class ContentRefGate
    {
        /// <summary>Whether the reference is one this ADAPTER serves: its store, and a concrete locale.</summary>
        public static bool Serves(string storeId, ContentRef reference)
        {
            if (reference == null)
                throw new ArgumentNullException(nameof(reference));

            // The store must match exactly, with ordinal case, and a match still fails for an
            // as-stored or invariant locale.
            return string.Equals(reference.StoreId, storeId, StringComparison.Ordinal)
                && NamesLocale(reference);
        }

        /// <summary>
        /// Whether the reference names a concrete LOCALE: neither the as-stored lookup nor
        /// the invariant locale.
        /// </summary>
        public static bool NamesLocale(ContentRef reference)
        {
            if (reference == null)
                throw new ArgumentNullException(nameof(reference));

            return !ContentLookupLocales.IsAsStored(reference)
                && !ContentLocales.IsInvariant(reference);
        }
    }
}
