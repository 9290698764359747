/*
 * Turns a content reference into a composed page view, but only when the reference names the
 * configured store, the browse layer describes back the same item and locale, and the mount finds
 * an entry whose content type the slot model composes. The view keeps only the unversioned
 * reference, the mount accessor and an actor delegate. Each Read, ReadAsync or WriteAsync call
 * runs through the accessor and rebuilds the page slots from the provider it receives, so the page
 * type and acting subject are looked up again on every call.
 */
using System;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>
/// A Contentful entry view carrying Runtime's composition handoff. It is
/// returned only after the exact hosted page decision succeeds.
/// </summary>
internal sealed class ContentfulComposedPage
{
    private readonly IContentfulMountAccessor _accessor;
    private readonly Func<ContentfulItemProvider, ActingSubject> _actorOf;

    internal ContentfulComposedPage(
        ContentRef page,
        IContentfulMountAccessor accessor,
        Func<ContentfulItemProvider, ActingSubject> actorOf)
    {
        Page = page ?? throw new ArgumentNullException(nameof(page));
        _accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
        _actorOf = actorOf ?? throw new ArgumentNullException(nameof(actorOf));
    }

    internal ContentRef Page { get; }

    private ContentfulPageSlots Slots(ContentfulItemProvider provider)
    {
        // The type is read from the provider's current snapshot. If that snapshot no longer holds
        // the node or its content type, the call fails here even though the page resolved earlier.
        var contentType = PageType(Page.ItemId, provider.Snapshot)
            ?? throw new InvalidOperationException(
                "The page type is not available in the active Contentful connection.");
        return new ContentfulPageSlots(Page, provider, contentType, _actorOf(provider));
    }

    internal Task<T> ReadAsync<T>(Func<ContentfulPageSlots, Task<T>> action)
    {
        return _accessor.ReadAsync(provider => action(Slots(provider)));
    }

    internal T Read<T>(Func<ContentfulPageSlots, T> action)
    {
        return _accessor.Read(provider => action(Slots(provider)));
    }

    internal Task<T> WriteAsync<T>(Func<ContentfulPageSlots, Task<T>> action)
    {
        return _accessor.WriteAsync(provider => action(Slots(provider)));
    }

    internal static Func<ContentRef, ContentfulComposedPage?> Resolver(
        string storeId,
        IContentBrowse browse,
        IContentfulMountAccessor mount,
        Func<ActingSubject> actor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(browse);
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(actor);

        return reference =>
        {
            // A null reference or one from another store gives null rather than an exception. The
            // ordinal comparison treats store ids that differ only in case as different stores.
            if (reference is null
                || !string.Equals(reference.StoreId, storeId, StringComparison.Ordinal))
            {
                return null;
            }

            var stub = browse.Describe(reference);
            if (stub is null
                || stub.Reference.ItemId != reference.ItemId
                || !string.Equals(stub.Reference.StoreId, storeId, StringComparison.Ordinal)
                || !string.Equals(
                    stub.Reference.Locale,
                    reference.Locale,
                    StringComparison.Ordinal))
            {
                return null;
            }

            // Whatever version selector the caller passed is dropped, so the view always addresses
            // the unversioned page.
            var exact = new ContentRef(
                storeId,
                reference.ItemId,
                reference.Locale,
                VersionSelector.Unversioned);
            if (!mount.CanHandle(provider => IsComposed(exact.ItemId, provider, actor())))
            {
                return null;
            }

            return new ContentfulComposedPage(exact, mount, _ => actor());
        };
    }

    internal static CdaContentType? PageType(Guid pageId, ContentfulSpaceSnapshot? snapshot)
    {
        // With a null snapshot the result is null. A missing node passes Guid.Empty as the
        // template id.
        return snapshot?.GetContentTypeForTemplate(
            snapshot.GetNode(pageId)?.TemplateId ?? Guid.Empty);
    }

    private static bool IsComposed(
        Guid pageId,
        ContentfulItemProvider provider,
        ActingSubject actor)
    {
        // Admission for this actor and page is checked before any snapshot data is read.
        provider.EnsureAdmitted(actor, pageId);
        var snapshot = provider.Snapshot;
        // A node that carries no Contentful entry id never counts as a composed page.
        if (snapshot?.GetNode(pageId)?.EntrySysId is null)
        {
            return false;
        }
        var contentType = PageType(pageId, snapshot);
        return contentType is not null && SlotModel.Composes(contentType, provider.Options);
    }
}
