using Ixrovik.Content.Contracts;
using Ixrovik.Security;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>The content rules of an Umbraco database.</summary>
internal sealed class UmbracoContentAccess : IContentAccess
{
    /// <summary>The access an Umbraco connection serves.</summary>
    /// <param name="reads">The connection's reads.</param>
    /// <param name="reader">The connection's rule-filtered readings.</param>
    /// <param name="writers">The write rights of the connection's users.</param>
    internal UmbracoContentAccess(UmbracoStoreReads reads, UmbracoReader reader, UmbracoWriterRights? writers = null)
    {
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(reader);
        _reads = reads;
        _reader = reader;
        // Without given rights, the access falls back to a rights object built from null.
        _writers = writers ?? new UmbracoWriterRights(null);
    }

    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly UmbracoWriterRights _writers;

    /// <inheritdoc />
    public bool MayRead(ContentRef reference, ContentSubject? subject = null)
        => Owns(reference) && _reader.For(subject) is { } reader
            && (UmbracoStoreIds.IsRoot(reference.ItemId) || Readable(reader, reference.ItemId));

    /// <inheritdoc />
    public bool MayReadLocale(string storeId, string locale, ContentSubject? subject = null)
        => string.Equals(storeId, _reads.StoreId, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(locale)
            && _reads.Locales.Contains(locale, StringComparer.OrdinalIgnoreCase)
            && _reader.For(subject) is not null;

    /// <inheritdoc />
    public bool MayReadLocale(ContentRef reference, ContentSubject? subject = null)
        => Owns(reference) && MayReadLocale(reference.StoreId, reference.Locale, subject);

    /// <inheritdoc />
    public bool MayEdit(ContentRef reference, ContentSubject? subject = null)
    {
        // Roots are never edited, and edits need the package present and a locale the store knows.
        if (!Owns(reference) || UmbracoStoreIds.IsRoot(reference.ItemId) || !_reads.PackagePresent
            || !_reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var known = _reads.Types.Find(reference.ItemId);
        // An element type is judged by the thumbnail right alone, with no readability check on the
        // item.
        if (known is not null && known.IsElement)
        {
            // An element is edited under the block thumbnail right of the reader's user.
            return _reader.For(subject) is { } owning
                && UmbracoBlockThumbnails.MaySetThumbnails(_writers.Of(owning));
        }

        if (_reader.For(subject) is not { } reader || !Readable(reader, reference.ItemId))
        {
            return false;
        }

        var writer = _writers.Of(reader);
        // Editing needs both the update right and the right to write this reference's locale.
        return UmbracoWriterRights.MayUpdate(writer) && writer.MayWriteLocale(reference.Locale);
    }

    /// <inheritdoc />
    public bool MayWriteLocale(string storeId, string locale, ContentSubject? subject = null)
    {
        if (!string.Equals(storeId, _reads.StoreId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(locale)
            || !_reads.PackagePresent
            || !_reads.Locales.Contains(locale, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return _reader.For(subject) is { } reader && _writers.Of(reader).MayWriteLocale(locale);
    }

    /// <inheritdoc />
    public bool MayWriteLocale(ContentRef reference, ContentSubject? subject = null)
        => Owns(reference) && MayWriteLocale(reference.StoreId, reference.Locale, subject) && MayEdit(reference, subject);

    /// <inheritdoc />
    public bool MayCreate(ContentRef parent, string? typeKey = null, ContentSubject? subject = null)
    {
        if (!Owns(parent) || !_reads.PackagePresent)
        {
            return false;
        }

        // A block's item is no parent here.
        if (_reads.Blocks.DocumentOf(parent.ItemId) is not null)
        {
            return false;
        }

        // A media parent takes the media path (root under the media root, otherwise child-of).
        if (parent.ItemId == UmbracoStoreIds.MediaRoot || !UmbracoStoreIds.IsRoot(parent.ItemId) &&
            _reads.Point(_reader, parent.ItemId, nameof(MayCreate)) is { Kind: UmbracoItemKind.Media })
        {
            return MayCreateMedia(parent, typeKey, subject);
        }

        if (_reader.For(subject) is not { } reader)
        {
            return false;
        }

        var isRoot = parent.ItemId == UmbracoStoreIds.ContentRoot;
        // The content root needs no read check; any other parent must be readable.
        if (!isRoot && !Readable(reader, parent.ItemId))
        {
            return false;
        }

        var current = _writers.Of(reader);
        if (!UmbracoWriterRights.May(current, "Umb.Document.Create"))
        {
            return false;
        }

        if (typeKey is null)
        {
            // With no type named, the create right on a readable parent is enough.
            return true;
        }

        if (!Guid.TryParse(typeKey, out var typeId))
        {
            return false;
        }

        // The type cache is filled synchronously, so the second lookup below sees a type that was
        // loaded just now.
        if (_reads.Types.Find(typeId) is null)
        {
            // An unknown type is loaded before it is judged.
            UmbracoStoreReads.Run(async () =>
            {
                await _reads.Types.EnsureAsync([typeId], [], false, CancellationToken.None).ConfigureAwait(false);
                return 0;
            });
        }

        // Element and media types cannot be created as documents; an unparsable or still unknown
        // type is refused.
        if (_reads.Types.Find(typeId) is not { } type || type.IsElement || type.IsMedia)
        {
            return false;
        }

        // A culture-variant type needs the right to write the parent's locale.
        if (type.VariesByCulture && !current.MayWriteLocale(parent.Locale))
        {
            return false;
        }

        if (isRoot)
        {
            return type.AllowedAsRoot;
        }

        // Under a document parent, the parent's own type must list the new type among its allowed
        // children.
        return _reads.Point(reader, parent.ItemId, nameof(MayCreate)) is { } point
            && _reads.Types.Find(point.TypeId) is { } pointType && pointType.AllowedChildren.Contains(typeId);
    }

    /// <summary>The create right of a media reference: write the media tree, root under the media root, otherwise child-of.</summary>
    private bool MayCreateMedia(ContentRef parent, string? typeKey, ContentSubject? subject)
    {
        if (_reader.For(subject) is not { } reader)
        {
            return false;
        }

        var writer = _writers.Of(reader);

        if (!UmbracoMediaRights.MayWriteMedia(writer))
        {
            return false;
        }

        var isRoot = parent.ItemId == UmbracoStoreIds.MediaRoot;
        // The media root needs its own right; any other media parent must be readable.
        if (isRoot ? !UmbracoMediaRights.MayUseMediaRoot(writer) : !Readable(reader, parent.ItemId))
        {
            return false;
        }

        if (typeKey is null)
        {
            return true;
        }

        if (!Guid.TryParse(typeKey, out var typeId))
        {
            return false;
        }

        if (_reads.Types.Find(typeId) is null)
        {
            // Here the id is loaded as a media type, in the second list, unlike the document
            // create path.
            UmbracoStoreReads.Run(async () =>
            {
                await _reads.Types.EnsureAsync([], [typeId], false, CancellationToken.None).ConfigureAwait(false);
                return 0;
            });
        }

        // Only a known media type may be created under a media parent.
        if (_reads.Types.Find(typeId) is not { IsMedia: true } type)
        {
            return false;
        }

        if (isRoot)
        {
            return type.AllowedAsRoot;
        }

        // A media child must be an allowed child of its parent's type.
        return _reads.Point(reader, parent.ItemId, nameof(MayCreate)) is { } point
            && _reads.Types.Find(point.TypeId) is { } pointType && pointType.AllowedChildren.Contains(typeId);
    }

    /// <inheritdoc />
    public bool MayWriteInWorkflow(ContentRef reference, ContentSubject? subject = null)
        => Owns(reference) && !reference.IsMoving;

    /// <inheritdoc />
    public bool MayLock(ContentRef reference, ContentSubject? subject = null) => Refuse(reference);

    /// <inheritdoc />
    public bool MayDelete(ContentRef reference, ContentSubject? subject = null)
    {
        // A readable, non-block document is deleted under the document delete right.
        if (Structural(reference, subject) is { } user)
        {
            return UmbracoWriterRights.May(user, "Umb.Document.Delete");
        }

        // A media item that is not a folder is deleted under the media write right.
        return Owns(reference) && _reads.PackagePresent && !UmbracoStoreIds.IsRoot(reference.ItemId)
            && _reader.For(subject) is { } reader && Readable(reader, reference.ItemId)
            && _reads.Point(reader, reference.ItemId, nameof(MayDelete)) is { } item && item.Kind == UmbracoItemKind.Media
            && (_reads.Types.Find(item.TypeId) is not { } type || !UmbracoMediaValues.IsFolderType(type))
            && UmbracoMediaRights.MayWriteMedia(_writers.Of(reader));
    }

    /// <inheritdoc />
    public bool MayRename(ContentRef reference, ContentSubject? subject = null)
        => Structural(reference, subject) is { } user
            && UmbracoWriterRights.May(user, "Umb.Document.Update") && user.MayWriteLocale(reference.Locale);

    /// <summary>The acting user when the reference is a readable document that is no block.</summary>
    private UmbracoCurrentUser? Structural(ContentRef reference, ContentSubject? subject)
    {
        // Roots and block items are never renamed or deleted through this path.
        if (!Owns(reference) || !_reads.PackagePresent || UmbracoStoreIds.IsRoot(reference.ItemId)
            || _reads.Blocks.DocumentOf(reference.ItemId) is not null)
        {
            return null;
        }

        // Only document items yield a user; media and other kinds return null here.
        return _reader.For(subject) is { } reader && Readable(reader, reference.ItemId)
            && _reads.Point(reader, reference.ItemId, nameof(MayDelete)) is { Kind: UmbracoItemKind.Document }
                ? _writers.Of(reader)
                : null;
    }

    /// <summary>Whether a reader's scope may read the node — a block's by its document's verdict.</summary>
    private bool Readable(UmbracoReader reader, Guid id)
    {
        // A block is read by its document's rules.
        if (_reads.Blocks.DocumentOf(id) is { } document)
        {
            // A block has no read rules of its own, so its document's id is checked in its place.
            id = document;
        }

        var point = _reads.Point(reader, id, nameof(MayRead));
        // An Unknown decision is retried once with a forced traversal; any other result is taken
        // as it is.
        if (point is { Decision: UmbracoReadDecision.Unknown })
        {
            // An undecided item is looked up again with a forced traversal.
            point = _reads.Point(reader, id, nameof(MayRead), true);
        }

        // Trashed items are not readable.
        return point is { Decision: UmbracoReadDecision.Readable } && !point.IsTrashed;
    }

    /// <summary>Refuses, once the reference is checked.</summary>
    private static bool Refuse(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        return false;
    }

    /// <summary>Whether the reference is one this database answers — its own store id.</summary>
    private bool Owns(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A reference from another store is never answered here, so every check returns false for
        // it.
        return ContentRefGate.Serves(_reads.StoreId, reference);
    }
}
