using System;
using System.Threading.Tasks;
using global::Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    /// <summary>
    /// One document operation's whole door onto a store's scheduled publications: the protocol
    /// vocabulary names read from a request and written into a response, and the availability
    /// read through the capability face, so a consumer learns whether a schedule reaches before
    /// it writes one.
    /// </summary>
    public static class ContractPublicationSchedules
    {
        /// <summary>The response names a schedule's action travels under.</summary>
        public const string PublishName = "publish";
        public const string UnpublishName = "unpublish";

        /// <summary>The response names a schedule's scope travels under.</summary>
        public const string ItemScopeName = "item";
        public const string LocaleScopeName = "locale";
        public const string VersionScopeName = "version";

        /// <summary>A requested action's name read as the store's action; <c>null</c> for any other text.</summary>
        public static PublicationScheduleAction? ActionOf(string name, out string refusal)
        {
            refusal = null;
            // Matching is ordinal and case sensitive, so "Publish" is refused.
            if (string.Equals(name, PublishName, StringComparison.Ordinal))
            {
                return PublicationScheduleAction.Publish;
            }

            if (string.Equals(name, UnpublishName, StringComparison.Ordinal))
            {
                return PublicationScheduleAction.Unpublish;
            }

            refusal = "'" + (name ?? string.Empty) + "' is not a scheduled action (publish, unpublish); nothing was booked.";
            return null;
        }

        /// <summary>
        /// A requested scope's name read as the store's scope. An absent scope is the item scope;
        /// a name outside the three is a refusal.
        /// </summary>
        public static PublicationScheduleScopes ScopeOf(string name, out string refusal)
        {
            refusal = null;
            // A missing or empty scope means the item scope; whitespace or differing case is
            // refused.
            if (string.IsNullOrEmpty(name) || string.Equals(name, ItemScopeName, StringComparison.Ordinal))
            {
                return PublicationScheduleScopes.Item;
            }

            if (string.Equals(name, LocaleScopeName, StringComparison.Ordinal))
            {
                return PublicationScheduleScopes.Locale;
            }

            if (string.Equals(name, VersionScopeName, StringComparison.Ordinal))
            {
                return PublicationScheduleScopes.Version;
            }

            refusal = "'" + name + "' is not a booking scope (item, locale, version); nothing was booked.";
            // None is returned together with the refusal, so callers must check the refusal before
            // using the scope.
            return PublicationScheduleScopes.None;
        }

        /// <summary>The response name of one action.</summary>
        public static string NameOf(PublicationScheduleAction action)
        {
            // Every action other than Unpublish is written as publish.
            return action == PublicationScheduleAction.Unpublish ? UnpublishName : PublishName;
        }

        /// <summary>The response name of one scope.</summary>
        public static string NameOf(PublicationScheduleScopes scope)
        {
            switch (scope)
            {
                case PublicationScheduleScopes.Version:
                    return VersionScopeName;
                case PublicationScheduleScopes.Locale:
                    return LocaleScopeName;
                default:
                    // None and any unlisted scope are written as item.
                    return ItemScopeName;
            }
        }

        /// <summary>
        /// Whether the named store reads its scheduled publications — its publishing face AND its
        /// declared schedules capability together — and the schedules, when it does. The read
        /// names the given locale because every <see cref="ContentRef"/> needs one.
        /// <para/>
        /// A store with a publishing face but without the declared capability is not declared,
        /// and a read that fails is answered as a refusal naming the failure — never shown as
        /// nothing scheduled.
        /// </summary>
        public static async Task<PublicationScheduleRead> ReadAsync(string storeId, Guid itemId, string locale)
        {
            // Bad input is answered as undeclared, not as a refusal, so nothing is read.
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
            {
                return PublicationScheduleRead.Undeclared;
            }

            // Unlike the other reads, resolve is not guarded here, so a throwing registry reaches
            // the caller.
            ContentBackend backend = ContractItemReads.Stores?.Resolve(storeId);
            if (backend?.Publishing == null
                || !backend.Capabilities.Supports(ContentOperation.SchedulePublication))
            {
                return PublicationScheduleRead.Undeclared;
            }

            ContentRef item = new ContentRef(storeId, itemId, locale, VersionSelector.Current);
            ContentPublicationSchedules answer;
            try
            {
                answer = await backend.Publishing.PublicationSchedulesOfAsync(item).ConfigureAwait(false);
            }
            catch (Exception thrown)
            {
                // A failed read is still returned as declared, carrying a refusal, so it is never
                // shown as nothing scheduled.
                answer = ContentPublicationSchedules.Refused(
                    "The store '" + storeId + "' could not read its scheduled publications (" + thrown.Message + ").");
            }

            return new PublicationScheduleRead(true, answer);
        }
    }

    /// <summary>
    /// What reading an item's scheduled publications yielded (<see cref="PublicationScheduleRead.Declared"/>
    /// false when the store does not declare the capability at all) and what the store answered.
    /// </summary>
    public sealed class PublicationScheduleRead
    {
        /// <summary>The read for a store that declares no scheduling capability.</summary>
        public static readonly PublicationScheduleRead Undeclared = new PublicationScheduleRead(false, null);

        /// <summary>An answered read.</summary>
        public PublicationScheduleRead(bool declared, ContentPublicationSchedules answer)
        {
            Declared = declared;
            Answer = answer;
        }

        /// <summary>Whether the store declares the capability at all.</summary>
        public bool Declared { get; }

        /// <summary>The store's own answer; <c>null</c> when not <see cref="Declared"/>.</summary>
        public ContentPublicationSchedules Answer { get; }
    }
}
