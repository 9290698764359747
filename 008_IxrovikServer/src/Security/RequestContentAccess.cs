using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Server.Content;
using Ixrovik.Security;

namespace Ixrovik.Server.Security;

/// <summary>
/// The request's content access envelope.
/// <para>
/// It is the pluggable <see cref="IContentAccess"/> the request resolves through: every ask is
/// put to the registration the store id names. A store that requires proof answers through its
/// projection's own face and only for an authorized registration; any other store answers through
/// the store's own access face. A subject that is not the acting user denies.
/// Internal, not public: it confers nothing. The capturing constructor throws on a null argument.
/// </para>
/// </summary>
internal sealed class RequestContentAccess : IContentAccess
{
    private readonly RequestContentView _view;
    private readonly ActingSubject _actor;
    private readonly IContentStores _stores;
    private readonly ContentSubject? _captured;

    /// <summary>
    /// Only this constructor sets the fields; the caller's actor is rebuilt from its kind, id and
    /// user name so later checks read those three values as captured here.
    /// </summary>
    internal RequestContentAccess(RequestContentView view, ActingSubject actor, IContentStores stores, ContentSubject? captured = null)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
        ArgumentNullException.ThrowIfNull(actor);

        // The acting subject is held as its own new instance, so every later subject and
        // provenance comparison is made against the kind, id and name taken at construction.
        _actor = new ActingSubject(actor.Kind, actor.SubjectId, actor.UserName);
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
        _captured = captured;
    }

    /// <summary>
    /// The session subject captured at dispatch, the fallback a caller may pass explicitly; it
    /// names the actor a request was governed for.
    /// </summary>
    internal ContentSubject? Captured => _captured;

    public bool MayRead(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayRead(reference, who));

    public bool MayEdit(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayEdit(reference, who));

    public bool MayWriteLocale(string storeId, string locale, ContentSubject? subject = null)
        => Ask(storeId, subject, (face, who) => face.MayWriteLocale(storeId, locale, who));

    /// <inheritdoc />
    public bool MayReadLocale(string storeId, string locale, ContentSubject? subject = null)
        => Ask(storeId, subject, (face, who) => face.MayReadLocale(storeId, locale, who));

    public bool MayCreate(ContentRef parent, string? typeKey = null, ContentSubject? subject = null)
        => Ask(parent, subject, (face, who) => face.MayCreate(parent, typeKey, who));

    public bool MayWriteInWorkflow(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayWriteInWorkflow(reference, who));

    public bool MayLock(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayLock(reference, who));

    public bool MayDelete(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayDelete(reference, who));

    public bool MayRename(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayRename(reference, who));

    public bool MayWriteLocale(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayWriteLocale(reference, who));

    /// <inheritdoc />
    public bool MayReadLocale(ContentRef reference, ContentSubject? subject = null)
        => Ask(reference, subject, (face, who) => face.MayReadLocale(reference, who));

    /// <summary>
    /// Read access for an item fetched at an exact request pin. A store the request does not hold,
    /// an incoherent content address, or a refusal answers false.
    /// </summary>
    internal bool MayReadAt(string storeId, Guid itemId, string locale, int version, ContentSubject? subject = null)
    {
        // Checked before any reference is built: an unregistered store, or a non-zero version on a
        // proof-scoped store, denies without asking any face.
        if (!Holds(storeId, version))
        {
            return false;
        }

        // requireExplicitVersion makes the pinned version part of the address; a null reference
        // means the address did not resolve and is a denial.
        var reference = AccessRefs.ForRead(_stores, storeId, itemId, locale, version, defaultForBlankLocale: false);

        return reference is not null && MayRead(reference, subject);
    }

    /// <summary>
    /// Item-and-language pair access for an exact pinned value: both the item read and the read of
    /// its locale must be granted.
    /// </summary>
    internal bool MayReadPairAt(string storeId, Guid itemId, string locale, int version, ContentSubject? subject = null)
    {
        if (!Holds(storeId, version))
        {
            return false;
        }

        var reference = AccessRefs.ForRead(_stores, storeId, itemId, locale, version, defaultForBlankLocale: false);

        // Both checks must pass; the locale check is skipped when the item read is already
        // refused.
        return reference is not null
            && MayRead(reference, subject)
            && MayReadLocale(reference.StoreId, reference.Locale, subject);
    }

    /// <summary>
    /// The item-level check for whole-item reads, where no locale is at issue.
    /// </summary>
    internal bool MayRead(ContentItemDescriptor? item, ContentSubject? subject = null)
    {
        // Holds runs first so a null item falls to an empty store id, which no registration
        // matches, before the explicit null check below.
        if (!Holds(item?.StoreId, item?.Version ?? 0))
        {
            return false;
        }

        if (item is null)
        {
            return false;
        }

        // A fetched item carries its own version, so no explicit pin is demanded here, unlike the
        // pinned overloads.
        var reference = AccessRefs.ForRead(_stores, item.StoreId, item.Id, item.LanguageName, item.Version, defaultForBlankLocale: false);

        return reference is not null && MayRead(reference, subject);
    }

    /// <summary>
    /// Item-and-language pair access for a fetched item: both the item read and the read of its
    /// locale must be granted.
    /// </summary>
    internal bool MayReadPair(ContentItemDescriptor? item, ContentSubject? subject = null)
    {
        if (!Holds(item?.StoreId, item?.Version ?? 0))
        {
            return false;
        }

        if (item is null)
        {
            return false;
        }

        var reference = AccessRefs.ForRead(_stores, item.StoreId, item.Id, item.LanguageName, item.Version, defaultForBlankLocale: false);

        return reference is not null
            && MayRead(reference, subject)
            && MayReadLocale(reference.StoreId, reference.Locale, subject);
    }

    /// <summary>
    /// A store the view does not register holds nothing; a store that requires proof holds only a
    /// version-zero request.
    /// </summary>
    private bool Holds(string? storeId, int version)
    {
        // A null store id is looked up as an empty string, so it can only match a registration
        // with that id.
        var registration = _view.Find(storeId ?? string.Empty);

        // Version zero always passes this gate; any other version passes only on a store that does
        // not require proof.
        return registration is not null && (version == 0 || !RequestProjections.RequiresProof(registration));
    }

    /// <summary>
    /// Whether the named registered store may be read: a store that requires proof needs an
    /// authorized registration.
    /// </summary>
    internal bool CanReadStore(string? storeId)
    {
        var registration = _view.Find(storeId);

        // Unlike Ask, this checks only the store, with no subject match and no provenance test for
        // a particular reference.
        return registration is not null && (!RequestProjections.RequiresProof(registration) || HasAuthorizedRegistration(registration));
    }

    /// <summary>
    /// Asks a surface against the registration the reference names. False on every path that would
    /// have to fail open: no registration, a subject that is not the actor, a proof-scoped store
    /// without an authorized registration or whose provenance does not hold the reference, or no
    /// face to ask.
    /// </summary>
    private bool Ask(ContentRef? reference, ContentSubject? subject, Func<IContentAccess, ContentSubject?, bool> question)
        => Ask(reference?.StoreId, reference, subject, question);

    /// <summary>
    /// Locale-level questions carry no reference, so a proof-scoped store skips the provenance test
    /// and relies only on the authorized registration.
    /// </summary>
    private bool Ask(string? storeId, ContentSubject? subject, Func<IContentAccess, ContentSubject?, bool> question)
        => Ask(storeId, null, subject, question);

    private bool Ask(string? storeId, ContentRef? reference, ContentSubject? subject, Func<IContentAccess, ContentSubject?, bool> question)
    {
        var registration = _view.Find(storeId);

        // A subject other than the actor denies before any store is opened; a null subject counts
        // as the actor.
        if (registration is null
            || !MatchesSubject(subject))
        {
            return false;
        }

        var scoped = RequestProjections.RequiresProof(registration);

        if (scoped)
        {
            // Without an authorized registration nothing is asked; with a reference, it must also
            // lie inside the provenance set.
            if (!HasAuthorizedRegistration(registration) || reference is not null && !ProjectionHolds(registration, reference))
            {
                return false;
            }
        }

        IContentAccess? face;

        try
        {
            // A proof-scoped projection answers through its own narrow face; any other store
            // through the store's own access face.
            face = scoped ? RequestProjections.AccessOf(registration) : _stores.Resolve(registration.Store.Id)?.Access;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A supplier fault opening the store is a denial, not a 5xx.
            return false;
        }

        if (face is null)
        {
            return false;
        }

        try
        {
            // On a scoped store a missing subject is replaced by the captured one only when that
            // subject is authenticated, then given the actor's stable id; elsewhere a missing
            // subject falls back to the captured one, which may also be null.
            return question(face, scoped ? WithStableId(subject is null && _captured is { IsAuthenticated: true } captured ? captured : subject) : subject ?? _captured);
        }
        catch (Exception ex) when (AccessRefs.IsRefusal(ex))
        {
            // The envelope itself refused.
            return false;
        }
    }

    private ContentSubject WithStableId(ContentSubject? subject)
    {
        if (subject is null)
        {
            // With no subject at all, an authenticated non-administrator subject is synthesized
            // from the actor's name and id; a missing name becomes an empty string.
            return new ContentSubject(_actor.UserName ?? string.Empty, false, null, null, null, true, _actor.SubjectId);
        }

        // An existing stable id is kept; only a blank one is filled with the actor's id, keeping
        // every other field.
        return string.IsNullOrWhiteSpace(subject.SubjectId)
            ? new ContentSubject(subject.UserName, subject.IsAdministrator, subject.RoleNames, subject.DisplayName, subject.Email, subject.IsAuthenticated, _actor.SubjectId)
            : subject;
    }

    /// <summary>
    /// The addressed content is inside the set the projection's provenance holds. A nil item
    /// identity, a pinned version, or no provenance is a denial.
    /// </summary>
    private static bool ProjectionHolds(ContentStoreRegistration registration, ContentRef reference)
    {
        // Only moving or unversioned references may pass; a reference pinned to a specific version
        // never lies inside the provenance set.
        if (reference.ItemId == Guid.Empty || !reference.Version.IsMoving && !reference.Version.IsUnversioned)
        {
            return false;
        }

        try
        {
            // A missing provenance answers false, and any provenance fault other than cancellation
            // is a denial too.
            return RequestProjections.ProvenanceOf(registration)?.Holds(reference) ?? false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the acting subject is the one the projection's provenance names for this store; a
    /// writable store must also carry the projection's writes.
    /// </summary>
    private bool HasAuthorizedRegistration(ContentStoreRegistration registration)
    {
        // Only a humanoid actor with a non-blank subject id can hold an authorized registration.
        if (_actor.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(_actor.SubjectId))
        {
            return false;
        }

        // A writable store whose projection carries no writes is refused outright, even for the
        // named subject.
        if (registration.Store.CanWrite && RequestProjections.WritesOf(registration) is null)
        {
            return false;
        }

        var provenance = RequestProjections.ProvenanceOf(registration);

        // Store id and subject id are compared ordinally, so case differences deny.
        return provenance is not null
            && string.Equals(provenance.StoreId, registration.Store.Id, StringComparison.Ordinal)
            && string.Equals(provenance.SubjectId, _actor.SubjectId, StringComparison.Ordinal);
    }

    private bool MatchesSubject(ContentSubject? subject)
        => subject is null || subject.IsAuthenticated && MatchesName(subject.UserName);

    /// <summary>
    /// A blank name on either side never matches, so two blank names do not count as the same user.
    /// </summary>
    private bool MatchesName(string? userName)
        => !string.IsNullOrWhiteSpace(userName)
            && !string.IsNullOrWhiteSpace(_actor.UserName)
            && string.Equals(userName, _actor.UserName, StringComparison.Ordinal);
}
