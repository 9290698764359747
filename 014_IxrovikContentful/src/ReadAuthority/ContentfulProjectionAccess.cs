/*
 * Answers each permission question in two stages under the authorized-content lifetime. First the
 * store id must equal the mount's and the subject must resolve to the projection's own person;
 * only then is the framework mount rule asked, with that subject. Every public member funnels
 * through the two Ask overloads, so a refusal at either stage gives false.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Security;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Request-scoped access for one person's Contentful projection. It layers that
/// person's grant over the framework's mount rule — a projection never answers MayX on its
/// own: the person must hold it, and the mount must still admit the kind of access.
/// </summary>
internal sealed class ContentfulProjectionAccess : IContentAccess
{
    private readonly ContentfulAuthorizedRegistrationProvenance _provenance;
    private readonly ContentfulAuthorizedContentLifetime _lifetime;
    /// <summary>
    /// The framework rule that has the final say once the store and the person have passed.
    /// </summary>
    private readonly IContentAccess _mountRule;

    /// <summary>Binds the mounted person's grant over the framework mount rule.</summary>
    public ContentfulProjectionAccess(
        ContentfulAuthorizedRegistrationProvenance provenance,
        ContentfulAuthorizedContentLifetime lifetime,
        IContentAccess mountRule)
    {
        _provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _mountRule = mountRule ?? throw new ArgumentNullException(nameof(mountRule));
    }

    /// <inheritdoc/>
    public bool MayRead(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayRead(reference, who));

    /// <inheritdoc/>
    public bool MayReadLocale(string storeId, string locale, ContentSubject? subject = null) =>
        Ask(storeId, subject, who => _mountRule.MayReadLocale(storeId, locale, who));

    /// <inheritdoc/>
    public bool MayReadLocale(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayReadLocale(reference, who));

    /// <inheritdoc/>
    public bool MayEdit(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayEdit(reference, who));

    /// <inheritdoc/>
    public bool MayWriteLocale(string storeId, string locale, ContentSubject? subject = null) =>
        Ask(storeId, subject, who => _mountRule.MayWriteLocale(storeId, locale, who));

    /// <inheritdoc/>
    public bool MayWriteLocale(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayWriteLocale(reference, who));

    /// <inheritdoc/>
    public bool MayCreate(ContentRef parent, string? typeKey = null, ContentSubject? subject = null) =>
        Ask(parent, subject, who => _mountRule.MayCreate(parent, typeKey, who));

    /// <inheritdoc/>
    public bool MayWriteInWorkflow(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayWriteInWorkflow(reference, who));

    /// <inheritdoc/>
    public bool MayLock(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayLock(reference, who));

    /// <inheritdoc/>
    public bool MayDelete(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayDelete(reference, who));

    /// <inheritdoc/>
    public bool MayRename(ContentRef reference, ContentSubject? subject = null) =>
        Ask(reference, subject, who => _mountRule.MayRename(reference, who));

    /// <summary>
    /// A null reference throws. Only the reference's store id is checked here, and the full
    /// reference reaches the mount rule through the question closure.
    /// </summary>
    private bool Ask(ContentRef reference, ContentSubject? subject, Func<ContentSubject, bool> question)
    {
        ArgumentNullException.ThrowIfNull(reference);
        return Ask(reference.StoreId, subject, question);
    }

    private bool Ask(string storeId, ContentSubject? subject, Func<ContentSubject, bool> question)
    {
        // The lifetime stays entered until the mount rule's answer returns.
        using var _ = _lifetime.Enter();
        // The checks short-circuit in order. A store id of "a" against a mount of "b" gives false
        // without resolving the person or asking the mount rule.
        return string.Equals(storeId, _provenance.Mount.StoreId, StringComparison.Ordinal)
            && PersonOf(subject) is { } who
            && question(who);
    }

    private ContentSubject? PersonOf(ContentSubject? subject)
    {
        if (subject is null)
        {
            // A missing subject stands for the person the projection was built for.
            return new ContentSubject(string.Empty, false, null, null, null, true, _provenance.SubjectId);
        }

        // An unauthenticated subject, a blank id, or an id differing from the projection's
        // (compared case-sensitively) yields null, so Ask answers false.
        if (!subject.IsAuthenticated
            || string.IsNullOrWhiteSpace(subject.SubjectId)
            || !string.Equals(subject.SubjectId, _provenance.SubjectId, StringComparison.Ordinal))
        {
            return null;
        }

        // A subject that matches is passed to the mount rule unchanged.
        return subject;
    }
}
