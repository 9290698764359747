using System;
using Newtonsoft.Json.Linq;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// Names the page a changed item belongs to on a trigger event, so a trigger's filter can ask
    /// whether a change belongs to a page before any agent runs. The page rides in
    /// <see cref="TriggerEventData.Metadata"/>, its id under <see cref="PageIdKey"/> and its place
    /// under <see cref="PagePathKey"/>.
    /// </summary>
    public static class TriggerPageScope
    {
        /// <summary>The metadata key that names the page an item belongs to.</summary>
        public const string PageIdKey = "pageId";

        /// <summary>The metadata key that carries the place of that page.</summary>
        public const string PagePathKey = "pagePath";

        /// <summary>
        /// The page that <paramref name="stub"/> belongs to: its owner, when that is a <i>different</i>
        /// item of the <i>same</i> store — and nothing at all otherwise, including when the owner cannot be
        /// looked up, which is no reason to fail a change.
        /// </summary>
        public static ContentRef PageOf(ContentStub stub)
        {
            if (stub == null) return null;
            ContentRef owner;
            try
            {
                // Reading Owner may throw; a failed lookup gives no page instead of failing the
                // change.
                owner = stub.Owner;
            }
            catch (Exception)
            {
                return null;
            }

            // An item that is its own owner, an owner with an empty id, and an owner in another
            // store all name no page.
            if (owner == null || owner.ItemId == Guid.Empty || owner.ItemId == stub.Reference.ItemId) return null;
            if (!string.Equals(owner.StoreId, stub.Reference.StoreId, StringComparison.Ordinal)) return null;
            return owner;
        }

        /// <summary>
        /// Ships a page's name on an event, alongside its place when the event has an item path.
        /// </summary>
        public static void Name(TriggerEventData data, ContentRef page, string pagePlace)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (page == null) return;

            data.Metadata[PageIdKey] = page.ItemId.ToString("D");
            // The place is written only when the event carries an item path, so a page path never
            // appears without an item path beside it.
            if (data.ItemPath != null && !string.IsNullOrWhiteSpace(pagePlace))
                data.Metadata[PagePathKey] = pagePlace;
        }

        /// <summary>
        /// The named page of an event, or <c>null</c> when there is none (or it is unreadable).
        /// </summary>
        public static Guid? PageIdOf(TriggerEventData data)
        {
            if (data?.Metadata == null) return null;
            if (!data.Metadata.TryGetValue(PageIdKey, out var raw)) return null;
            // A value that cannot be parsed, and the empty Guid, both read as no page.
            return Guid.TryParse(raw, out var id) && id != Guid.Empty ? id : (Guid?)null;
        }

        /// <summary>The place of the named page of an event, or <c>null</c> when there is none.</summary>
        public static string PagePathOf(TriggerEventData data)
        {
            if (data?.Metadata == null || !data.Metadata.TryGetValue(PagePathKey, out var raw)) return null;
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
    }
}
