using Ixrovik.Content.Contracts;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Authority-backed content access for one mounted store.
/// Locale write requires the locale to be known to the store when its locales are supplied.
/// Creating an item ignores locale; the locale matters for the variant checks below.
/// </summary>
public sealed class ContentfulContentAccess(
    string storeId,
    ContentfulAccessAuthority authority,
    IContentfulPilotEntries? locales = null) : IContentAccess
{
    /// <summary>
    /// The locale list may be null, but the authority must not be, since every grant except locking
    /// asks it.
    /// </summary>
    private readonly ContentfulAccessAuthority _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    private readonly IContentfulPilotEntries? _locales = locales;

    /// <summary>The only store this access may answer for.</summary>
    public string StoreId { get; } = string.IsNullOrWhiteSpace(storeId)
        ? throw new ArgumentException("Access is scoped to a store.", nameof(storeId))
        : storeId;

    /// <summary>Whether this subject may read the referenced content.</summary>
    public bool MayRead(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && _authority.MayRead(subject);

    /// <summary>Whether this subject may edit the referenced content; independent of create.</summary>
    public bool MayEdit(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && _authority.MayEdit(subject);

    /// <summary>Whether this subject may write this exact variant.</summary>
    public bool MayWriteLocale(string storeId, string locale, ContentSubject? subject = null)
    {
        // This overload takes a bare store id, so it compares it here; the reference overloads
        // also get it checked in Owns.
        if (!string.Equals(storeId, StoreId, StringComparison.Ordinal)) return false;
        if (string.IsNullOrWhiteSpace(locale)) return false;

        // When the store's locales are known, the variant must be one of them.
        if (_locales is { } locales
            && !locales.Locales.Any(code => string.Equals(code, locale, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Writing a variant needs edit rights, not a separate locale permission; with no locales
        // supplied, any non-blank locale gets through to this check.
        return _authority.MayEdit(subject);
    }

    /// <summary>Whether this subject may see this exact variant.</summary>
    public bool MayReadLocale(string storeId, string locale, ContentSubject? subject = null)
    {
        // Store ids match exactly and case-sensitively, while locales below are matched ignoring
        // case, so "en-us" matches a listed "en-US".
        if (!string.Equals(storeId, StoreId, StringComparison.Ordinal)) return false;
        // Reading a variant skips the known-locale check, so an unlisted locale needs only read
        // rights.
        if (string.IsNullOrWhiteSpace(locale)) return false;
        return _authority.MayRead(subject);
    }

    /// <summary>Whether this subject may create beneath the parent.</summary>
    public bool MayCreate(ContentRef parent, string? typeKey = null, ContentSubject? subject = null) =>
        Owns(parent) && _authority.MayEdit(subject);

    /// <summary>Whether this subject may write within a workflow; never while the item is moving.</summary>
    public bool MayWriteInWorkflow(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && !reference.IsMoving && _authority.MayEdit(subject);

    /// <summary>Locking is never granted.</summary>
    public bool MayLock(ContentRef reference, ContentSubject? subject = null)
    {
        // Ownership is still checked so a null reference throws here as in every other check, even
        // though the answer is always false.
        _ = Owns(reference);
        return false;
    }

    /// <summary>Whether this subject may delete the referenced content.</summary>
    public bool MayDelete(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && _authority.MayEdit(subject);

    /// <summary>Whether this subject may rename the referenced content.</summary>
    public bool MayRename(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && _authority.MayEdit(subject);

    /// <summary>Variant-form write: the reference's own locale through the shared check.</summary>
    public bool MayWriteLocale(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && MayWriteLocale(reference.StoreId, reference.Locale, subject);

    /// <summary>Variant-form read: the reference's own locale through the shared check.</summary>
    public bool MayReadLocale(ContentRef reference, ContentSubject? subject = null) =>
        Owns(reference) && MayReadLocale(reference.StoreId, reference.Locale, subject);

    /// <summary>
    /// Every reference-based check goes through here first, so a reference from another store or an
    /// invariant one is refused before the authority is asked.
    /// </summary>
    private bool Owns(ContentRef reference)
    {
        // A null reference throws instead of returning false, unlike a null subject, which is
        // passed on to the authority.
        ArgumentNullException.ThrowIfNull(reference);
        return string.Equals(reference.StoreId, StoreId, StringComparison.Ordinal)
            && !ContentLocales.IsInvariant(reference);
    }
}
