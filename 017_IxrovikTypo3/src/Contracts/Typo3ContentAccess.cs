using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Security;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>The content contract's permission answers for the TYPO3 store. Each answer comes from the administrator
/// that the <see cref="MountReader"/> resolves for the subject and from the access facts on the point that the store
/// reads cached for the item in the reference's language.</summary>
internal sealed class Typo3ContentAccess : IContentAccess
{
    private readonly Typo3StoreReads _reads;
    private readonly MountReader _reader;

    public Typo3ContentAccess(Typo3StoreReads reads, MountReader reader)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    /// <inheritdoc/>
    public bool MayRead(ContentRef reference, ContentSubject? subject = null)
    {
        // Owns throws on a null reference before any mount lookup, so every answer rejects null
        // the same way.
        var reader = Owns(reference) ? _reader.For(subject) : null;
        // Each answer is false when the reference belongs to another store, the subject resolves
        // to no administrator, or the locale maps to no system language.
        if (reader is null || _reads.LanguageOf(reference.Locale) is not { } sysLanguage) return false;
        // The pages root is no row; any other item is readable when the reads cache a point for it.
        return reference.ItemId == _reads.PagesRoot || _reads.Point(reader, reference.ItemId, sysLanguage, nameof(MayRead)) is not null;
    }

    /// <inheritdoc/>
    public bool MayReadLocale(string storeId, string locale, ContentSubject? subject = null) =>
        StringComparer.Ordinal.Equals(storeId, _reads.StoreId) && _reads.Schema.Declares(locale) && _reader.For(subject) is not null;

    /// <inheritdoc/>
    public bool MayReadLocale(ContentRef reference, ContentSubject? subject = null) => Owns(reference) && MayReadLocale(reference.StoreId, reference.Locale, subject);

    /// <inheritdoc/>
    public bool MayEdit(ContentRef reference, ContentSubject? subject = null)
    {
        var reader = Owns(reference) ? _reader.For(subject) : null;
        // The pages root has no row and so no coordinate; editing, writing, deleting and renaming
        // it are always refused.
        if (reader is null || _reads.LanguageOf(reference.Locale) is not { } sysLanguage || reference.ItemId == _reads.PagesRoot) return false;
        // The point the reads cached settles the coordinate in the reference's language.
        var item = _reads.Point(reader, reference.ItemId, sysLanguage, nameof(MayEdit));
        var coordinate = item?.Coordinate(sysLanguage);
        // A coordinate is writable only when CoordinateReason gives no reason against it.
        return coordinate is not null && Typo3FieldProjection.CoordinateReason(coordinate) is null;
    }

    /// <inheritdoc/>
    public bool MayWriteLocale(string storeId, string locale, ContentSubject? subject = null) => StringComparer.Ordinal.Equals(storeId, _reads.StoreId) && _reads.Schema.Declares(locale) && _reader.For(subject) is { Reads: true };

    /// <inheritdoc/>
    public bool MayWriteLocale(ContentRef reference, ContentSubject? subject = null)
    {
        var reader = Owns(reference) ? _reader.For(subject) : null;
        // Writing a language needs an administrator with Reads set, not just a resolved one.
        if (reader?.Reads != true || _reads.LanguageOf(reference.Locale) is not { } sysLanguage || reference.ItemId == _reads.PagesRoot) return false;
        // Without a coordinate in the language, the default-language coordinate of an item not yet translated settles it.
        if (_reads.Point(reader, reference.ItemId, sysLanguage, nameof(MayWriteLocale)) is not { } item) return false;
        if (item.Coordinate(sysLanguage) is { } coordinate) return Typo3FieldProjection.CoordinateReason(coordinate) is null;
        // With no coordinate in the requested language, writing is allowed only for an item not
        // yet translated into it, judged by its default-language coordinate; language 0 is the
        // default.
        return !item.Has(sysLanguage) && item.Has(0) && item.Coordinate(0) is { } defaultCoordinate && Typo3FieldProjection.CoordinateReason(defaultCoordinate) is null;
    }

    /// <inheritdoc/>
    public bool MayCreate(ContentRef parent, string? typeKey = null, ContentSubject? subject = null)
    {
        if (!Owns(parent) || _reader.For(subject) is not { Reads: true } reader || parent.ItemId == _reads.PagesRoot) return false;
        // Only page types are created, under a page whose cached point in the default language grants the create-pages bit.
        if (typeKey is not null && _reads.Types.Find(typeKey) is not { Table: "pages" }) return false;
        if (_reads.Point(reader, parent.ItemId, 0, nameof(MayCreate)) is not { Kind: Typo3ItemKind.Page } item) return false;
        // The create-pages bit is read from the default-language coordinate, falling back to any
        // cached coordinate when the item has none in language 0.
        return (item.Coordinate(0) ?? item.Any).Access?.CreatePages == true;
    }

    /// <inheritdoc/>
    public bool MayWriteInWorkflow(ContentRef reference, ContentSubject? subject = null) => Owns(reference) && !reference.IsMoving;

    /// <inheritdoc/>
    public bool MayLock(ContentRef reference, ContentSubject? subject = null)
    {
        // A null reference still throws, keeping this answer consistent with the others even
        // though it always refuses.
        ArgumentNullException.ThrowIfNull(reference);
        // TYPO3 offers no lock to grant here.
        return false;
    }

    /// <inheritdoc/>
    public bool MayDelete(ContentRef reference, ContentSubject? subject = null)
    {
        var reader = Owns(reference) ? _reader.For(subject) : null;
        // Only pages and files can be deleted; any other kind, or an item with no cached point, is
        // refused.
        if (reader is null || _reads.LanguageOf(reference.Locale) is not { } sysLanguage || reference.ItemId == _reads.PagesRoot || _reads.Point(reader, reference.ItemId, sysLanguage, nameof(MayDelete)) is not { Kind: Typo3ItemKind.Page or Typo3ItemKind.File } item) return false;
        // The delete flag on the page's or file's cached point.
        var access = (item.Coordinate(sysLanguage) ?? item.Any).Access;
        // A coordinate with no access facts refuses deletion.
        return access is not null && access.Delete;
    }

    /// <inheritdoc/>
    public bool MayRename(ContentRef reference, ContentSubject? subject = null)
    {
        var reader = Owns(reference) ? _reader.For(subject) : null;
        if (reader is null || _reads.LanguageOf(reference.Locale) is not { } sysLanguage || reference.ItemId == _reads.PagesRoot) return false;
        // Only a page is renamed, through a writable coordinate in the reference's language.
        if (_reads.Point(reader, reference.ItemId, sysLanguage, nameof(MayRename)) is not { Kind: Typo3ItemKind.Page } item) return false;
        var coordinate = item.Coordinate(sysLanguage);
        return coordinate is not null && Typo3FieldProjection.CoordinateReason(coordinate) is null;
    }

    /// <summary>A permission the surface has no SDK capability to state.</summary>
    internal bool MayPublish(ContentRef reference, ContentSubject? subject = null)
    {
        var reader = Owns(reference) ? _reader.For(subject) : null;
        // Unlike edit and delete, the pages root is not excluded here; it is publishable only if
        // the reads cache a point for it.
        if (reader is null || _reads.LanguageOf(reference.Locale) is not { } sysLanguage) return false;
        if (_reads.Point(reader, reference.ItemId, sysLanguage, nameof(MayPublish)) is { } item)
        {
            // Publishing falls back to any cached coordinate when the requested language has none.
            var coordinate = item.Coordinate(sysLanguage) ?? item.Any;
            return coordinate.Access is { } access && access.Publish;
        }
        return false;
    }

    private bool Owns(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Store ownership compares the reference against this store's id through the shared gate.
        return ContentRefGate.Serves(_reads.StoreId, reference);
    }
}
