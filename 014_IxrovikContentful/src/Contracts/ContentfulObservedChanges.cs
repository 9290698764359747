using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// <para>This provider's observed changes: what Contentful published or unpublished outside
/// Ixrovik, turned into change notices for the store's change feed.</para>
/// <para>Feeds the store keyed by <c>contentful:{space}/{environment}</c>, the same store id
/// that <see cref="ContentfulNativeIdentity"/> decodes. The item provider maps observed
/// template ids back to their content type ids.</para>
/// </summary>
public static class ContentfulObservedChanges
{
    /// <summary>Attaches the store's observation feed and forwards the provider's changes and
    /// shown-item changes to it as outside notices.
    /// <para>A feed already registered among the services is reused; otherwise one is created
    /// and added.</para></summary>
    public static IDisposable Feed(
        ICollection<object> services, string storeId, ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(provider);
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("A feed belongs to one named store.", nameof(storeId));
        // Reuse a feed already registered, so the services hold one backend.
        var feed = services.OfType<ContentChangeFeed>().FirstOrDefault();
        // A new feed is named after the store, for example "contentful-changes:" followed by the
        // store id.
        if (feed is null)
        {
            feed = new ContentChangeFeed("contentful-changes:" + storeId);
            services.Add(feed);
        }
        var backendId = feed.BackendId;
        // Both subscriptions capture the feed's backend id once, so every notice from this call
        // names the same backend.
        var publish = provider.Subscribe(change => feed.Notify(Notice(provider, storeId, change, backendId)));
        // A shown item that is gone reports as Unpublished; any other shown change reports as
        // Saved.
        var shown = provider.SubscribeShownChanges((itemId, gone) => feed.Notify(
            ChangeNotice.Outside(storeId, itemId, gone ? ContentChangeKind.Unpublished : ContentChangeKind.Saved, backendId)));
        // Disposing the result ends both subscriptions; the feed stays among the services.
        return new Both(publish, shown);
    }

    public static ChangeNotice Notice(
        ContentfulItemProvider provider, string storeId, ExternalContentChange change, string backendId)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(change);
        // Unknown origins fall back to OutsideBackend.
        var observation = new ChangeObservation(
            change.Origin switch
            {
                ContentChangeOrigin.Remote => ChangeOrigin.Remote,
                ContentChangeOrigin.Local => ChangeOrigin.Local,
                _ => ChangeOrigin.External,
            },
            ImageOf(provider, change.PreImage),
            ImageOf(provider, change.PostImage),
            change.OldParentId,
            change.SubtreeIds,
            change.ReferrerIds,
            change.FieldChanges?.Select(field => new ChangeFieldValue(
                field.FieldId, field.OriginalValue, field.Value, field.RemoveField)).ToArray(),
            change.Renamed,
            change.OldName,
            change.TemplateChanged,
            change.NotificationsSuppressed);
        return new Ixrovik.Content.Contracts.ChangeNotice(
            new ContentItemAddress(storeId, change.ItemId),
            string.IsNullOrWhiteSpace(change.LanguageName) ? null : change.LanguageName,
            null, KindOf(change.Kind), observation, backendId);
    }

    public static ContentChangeKind KindOf(ExternalContentChangeKind kind) => kind switch
    {
        ExternalContentChangeKind.Upserted or ExternalContentChangeKind.Refreshed =>
            ContentChangeKind.Saved,
        ExternalContentChangeKind.Moved => ContentChangeKind.Moved,
        ExternalContentChangeKind.Renamed => ContentChangeKind.Renamed,
        ExternalContentChangeKind.Created => ContentChangeKind.Created,
        ExternalContentChangeKind.Deleted => ContentChangeKind.Deleted,
        ExternalContentChangeKind.Deleting => ContentChangeKind.Deleted,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    private static ChangeImage? ImageOf(ContentfulItemProvider provider, ExternalContentDescriptor? descriptor)
        => descriptor is null ? null
            : new ChangeImage(
                descriptor.Name, descriptor.Path, descriptor.ParentId,
                TypeKeyOf(provider, descriptor.TemplateId), descriptor.HasLayout);

    private static string? TypeKeyOf(ContentfulItemProvider provider, Guid templateId)
    {
        // An empty template id has no content type, so no lookup is made.
        if (templateId == Guid.Empty) return null;
        try
        {
            var type = provider.Snapshot?.GetContentTypeForTemplate(templateId);
            // The type is kept only when its own id maps back to the same template id; a lookup
            // that lands on another type gives no key.
            return type is not null && ContentfulIds.Template(type.Sys.Id) == templateId ? type.Sys.Id : null;
        }
        catch (Exception) { return null; } // no readable snapshot — no type key
    }

    private sealed class Both(IDisposable first, IDisposable second) : IDisposable
    {
        /// <summary>
        /// The first subscription is disposed before the second; if it throws, the second stays
        /// subscribed.
        /// </summary>
        public void Dispose() { first.Dispose(); second.Dispose(); }
    }
}
