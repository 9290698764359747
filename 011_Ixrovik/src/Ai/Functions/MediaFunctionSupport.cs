using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Shared resolution helpers for the media functions, built on the content
/// contract reads.
/// </summary>
internal static class MediaFunctionSupport
{
    /// <summary>
    /// Shown to the model as the store argument's description; every media function shares this one
    /// wording.
    /// </summary>
    public const string StoreArgumentDescription =
        "Exact content store identity of the media item(s) and of any new medium, as get-items reports it. " +
        "Required whenever the call reads or makes a medium of a content store.";

    /// <summary>Resolves an exact agent-session store identity to the presented content store identity.</summary>
    public static string? StoreOf(string? requestedStore)
    {
        if (!string.IsNullOrWhiteSpace(requestedStore))
        {
            return ContractAgentReads.StoreIdNamed(requestedStore.Trim());
        }

        return null;
    }

    /// <summary>
    /// Accepts a GUID with or without braces and surrounding whitespace. On false the out value is
    /// Guid.Empty, so callers can test the result alone.
    /// </summary>
    public static bool TryParseItemId(string? value, out Guid id)
    {
        id = Guid.Empty;
        return !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim().Trim('{', '}'), out id);
    }

    /// <summary>Resolve an item by content id or content path.</summary>
    public static AgentItemRow? ResolveItem(string? store, string? identifier, string? languageName, int? version)
    {
        return ResolveItem(store, identifier, languageName, version, out _);
    }

    /// <summary>
    /// An identifier that parses as a GUID is read as an id. Anything else is resolved as a content
    /// path, and only that path lookup can set refusal; the id branch always leaves it null.
    /// </summary>
    public static AgentItemRow? ResolveItem(string? store, string? identifier, string? languageName, int? version, out ContentPathRefusal? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        store = StoreOf(store);
        if (store is null)
        {
            return null;
        }

        string text = identifier.Trim();
        // Zero or a negative version is passed on as 0, which the reads treat as no specific
        // version.
        int versionNumber = version.HasValue && version.Value > 0 ? version.Value : 0;

        if (TryParseItemId(text, out Guid id))
        {
            return ContractAgentReads.Describe(store, id, languageName, versionNumber);
        }

        AgentItemRow? item = ContractAgentReads.ResolvePath(store, text, languageName, out refusal);
        // A path resolves to the item itself, so a requested version needs a second read by id.
        // With no version the path result is returned as is.
        if (item is not null && versionNumber != 0)
        {
            return ContractAgentReads.Describe(store, item.Id, languageName, versionNumber);
        }

        return item;
    }

    /// <summary>
    /// Whether an item belongs to the media library: it is a media library item (the
    /// managed medium kind) or an item of the media item type or the image item type.
    /// </summary>
    public static bool IsMediaLibraryItem(AgentItemRow? item)
    {
        return item is not null && (
            item.Stub.IsMediaItem
            || ContractAgentMedia.IsOfWellKnownType(item, ContentWellKnownType.File)
            || ContractAgentMedia.IsOfWellKnownType(item, ContentWellKnownType.Image));
    }

    /// <summary>
    /// A media folder is a media-kind item, an item of the media folder type or one of the store's
    /// media roots. Items of the media item or image item type are excluded even when they are of
    /// the media kind.
    /// </summary>
    public static bool IsMediaFolder(AgentItemRow? item)
    {
        return item is not null
            && (item.Stub.IsMediaItem
                || ContractAgentMedia.IsOfWellKnownType(item, ContentWellKnownType.MediaFolder)
                || ContractBrowseTree.MediaRootIdsOf(item.StoreId).Contains(item.Id))
            && !ContractAgentMedia.IsOfWellKnownType(item, ContentWellKnownType.File)
            && !ContractAgentMedia.IsOfWellKnownType(item, ContentWellKnownType.Image);
    }

    public static bool IsImageItem(AgentItemRow? item)
    {
        return ContractAgentMedia.IsOfWellKnownType(item, ContentWellKnownType.Image);
    }

    /// <summary>
    /// Resolve a value that names media by content id or a content path: a
    /// media library item, which an agent names by its path under the store's media root, or a media-field value, which can
    /// be named instead by a content path of a referencing page.
    /// </summary>
    public static AgentItemRow? ResolveMediaItem(string? store, string? idOrPath, string? languageName, int? version, string? fieldIdentifier)
    {
        return ResolveMediaItem(store, idOrPath, languageName, version, fieldIdentifier, out _);
    }

    /// <summary>
    /// Library items are returned directly. A non-media item is used only as a page whose named
    /// field points at the medium, and only when a field is given.
    /// </summary>
    public static AgentItemRow? ResolveMediaItem(string? store, string? idOrPath, string? languageName, int? version, string? fieldIdentifier, out ContentPathRefusal? refusal)
    {
        AgentItemRow? item = ResolveItem(store, idOrPath, languageName, version, out refusal);
        if (item is null)
        {
            return null;
        }

        if (IsMediaLibraryItem(item))
        {
            return item;
        }

        if (string.IsNullOrEmpty(fieldIdentifier))
        {
            return null;
        }

        return MediaReferencedBy(item, fieldIdentifier, imageOnly: false);
    }

    /// <summary>
    /// Resolve a value that names an image by content id or a content path: an
    /// image item, which an agent names by its path under the store's media root, or an image-field value, which can be named
    /// instead by a content path of a referencing page.
    /// </summary>
    public static AgentItemRow? ResolveImageItem(string? store, string? idOrPath, string? languageName, int? version, string? fieldIdentifier)
    {
        // Unlike ResolveMediaItem this overload drops the path refusal, and it passes a missing
        // field on to MediaReferencedBy, which returns null for it.
        AgentItemRow? item = ResolveItem(store, idOrPath, languageName, version);
        if (item is null)
        {
            return null;
        }

        if (IsImageItem(item))
        {
            return item;
        }

        return MediaReferencedBy(item, fieldIdentifier, imageOnly: true);
    }

    /// <summary>
    /// The field may be named by GUID, for a well-known field, or by name. Image references always
    /// qualify; media references qualify only when imageOnly is false. The referenced item is read
    /// at version 0 in the page's store and language.
    /// </summary>
    private static AgentItemRow? MediaReferencedBy(AgentItemRow item, string? fieldIdentifier, bool imageOnly)
    {
        if (item is null || string.IsNullOrWhiteSpace(fieldIdentifier))
        {
            return null;
        }

        FieldValue? field = TryParseItemId(fieldIdentifier, out Guid wellKnownFieldId)
            ? ContractAgentReads.FieldById(item.StoreId, item.Id, item.Locale, item.Version, wellKnownFieldId)
            : ContractAgentReads.FieldOf(item.StoreId, item.Id, item.Locale, item.Version, fieldIdentifier.Trim());
        if (field is null
            || (field.Kind != ContentFieldKind.Image
                && (imageOnly || field.Kind != ContentFieldKind.Attachment)))
        {
            return null;
        }

        ContentReferenceValue? reference = field.Reference;
        if (reference is null)
        {
            return null;
        }

        Guid? referencedId = ContractAgentReads.ResolveReference(item.StoreId, reference, item.Locale)?.ItemId;
        // A reference that resolves to Guid.Empty counts as no reference, not as an item.
        return referencedId is Guid mediaId && mediaId != Guid.Empty
            ? ContractAgentReads.Describe(item.StoreId, mediaId, item.Locale, 0)
            : null;
    }

    /// <summary>
    /// Exact-id image resolution. Without a field the exact item must itself be a
    /// media item; with a field, the image that field of the exact item version
    /// references is returned (the reserved thumbnail field resolves through the
    /// item's presentation thumbnail). Both the owner and the image must be readable,
    /// and the image must be a media item in the same store and language.
    /// </summary>
    public static AgentItemRow? ResolveImageRowExact(string? store, Guid itemId, string? languageName, int version, string? fieldIdentifier)
    {
        // A version of 0 is allowed here and is passed to ExactItem as given; only negative
        // versions are rejected.
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty
            || string.IsNullOrWhiteSpace(languageName) || version < 0)
        {
            return null;
        }

        AgentItemRow? owner = ContractAgentReads.ExactItem(store, itemId, languageName, version);
        if (owner is null || !AgentAccess.MayReadPair(owner.StoreId, owner.Id, owner.Locale, owner.Version))
        {
            return null;
        }

        // A media item already is the image, so naming a field on it is treated as a mismatch
        // rather than ignored.
        if (owner.Stub.IsMediaItem)
        {
            return string.IsNullOrWhiteSpace(fieldIdentifier) ? owner : null;
        }

        if (string.IsNullOrWhiteSpace(fieldIdentifier))
        {
            return null;
        }

        Guid? imageId;
        bool wellKnownField = Guid.TryParse(fieldIdentifier.Trim().Trim('{', '}'), out Guid fieldId);
        if (wellKnownField && WellKnownSystemFields.IsItemThumbnail(fieldId))
        {
            // The reserved thumbnail field resolves through the item's presentation thumbnail.
            string? thumbnail = ContractAgentReads.PresentationOf(store, owner.Id, owner.Locale, owner.Version)?.Thumbnail;
            imageId = thumbnail is null ? null : Operations.StoreMediaFields.ThumbnailMediumOf(store, thumbnail);
        }
        else
        {
            FieldValue? field = wellKnownField
                ? ContractAgentReads.FieldById(store, owner.Id, owner.Locale, owner.Version, fieldId)
                : ContractAgentReads.FieldOf(store, owner.Id, owner.Locale, owner.Version, fieldIdentifier.Trim());
            // Only image references count here; a media-reference field yields null even though
            // ResolveMediaItem would accept it.
            var reference = field?.Kind == ContentFieldKind.Image ? field.Reference : null;
            if (reference is null)
            {
                return null;
            }

            imageId = ContractAgentReads.ResolveReference(store, reference, owner.Locale)?.ItemId;
        }

        Guid mediaId = imageId ?? Guid.Empty;
        if (imageId is null || mediaId == Guid.Empty)
        {
            return null;
        }

        // The image is read at version 0 and checked again in full, so a reference pointing into
        // another store or language, or at a non-media item, is never returned.
        AgentItemRow? image = ContractAgentReads.Describe(store, mediaId, owner.Locale, 0);
        return image is not null
            && image.Id == mediaId
            && string.Equals(image.StoreId, store, StringComparison.Ordinal)
            && string.Equals(image.Locale, owner.Locale, StringComparison.Ordinal)
            && image.Stub.IsMediaItem
            && AgentAccess.MayReadPair(image.StoreId, image.Id, image.Locale, image.Version)
                ? image
                : null;
    }

    /// <summary>
    /// Proposes a name for an upload from the file's base name and makes it unique
    /// among the children of the destination folder.
    /// </summary>
    public static Task<string> UploadNameAsync(string storeId, Guid folderId, string locale, string baseName)
    {
        // The proposed name is made unique only in the folder's listing for the given locale.
        string desiredName = ContractAgentMedia.ProposeName(storeId, baseName);
        return GetAvailableChildItemNameAsync(storeId, folderId, locale, desiredName);
    }

    public static async Task<string> GetAvailableChildItemNameAsync(string storeId, Guid parentId, string? locale, string? desiredName)
    {
        // Without a store or parent there is nothing to compare against, so the desired name is
        // returned unchanged.
        if (string.IsNullOrWhiteSpace(storeId) || parentId == Guid.Empty)
        {
            return desiredName;
        }

        // Stores that list children in pages skip the check, so the name returned there is not
        // guaranteed unique.
        if (ContractAgentReads.ListsInPages(storeId))
        {
            return desiredName;
        }

        IReadOnlyList<AgentItemRow>? children = await ContractAgentReads.ChildrenAsync(storeId, parentId, locale, 0, default).ConfigureAwait(false);
        if (children is null)
        {
            // The contract returns null when the store genuinely could not list the parent;
            // choosing a name from an empty assumption could duplicate an existing child.
            throw new InvalidOperationException("The store could not list the target folder's children, so a unique media item name cannot be chosen; creating one anyway would risk a duplicate name.");
        }

        // Names are compared without regard to case, and a null child name counts as an empty
        // string.
        HashSet<string> existingNames = new(children.Select(child => child.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        string candidate = desiredName;
        // Suffixes start at 2. If "photo" and "photo-2" are taken, the loop returns "photo-3".
        int suffix = 2;
        while (existingNames.Contains(candidate ?? string.Empty))
        {
            candidate = desiredName + "-" + suffix;
            suffix++;
        }

        return candidate;
    }
}
