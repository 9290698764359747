/*
 * Builds the seven capability faces a person's read-only Contentful projection exposes, and
 * defines the access and media faces among them. Create picks one entries source, the held
 * snapshot or the request's scoped reads, and hands that source and one access face to browse,
 * content types, media, validation and the rich-text profile. The access face grants reads only
 * for the mount's own store, a real locale and the projection's own subject, and refuses every
 * write. The media face forwards reads and rejects every write. Reads and refusals alike enter the
 * shared lifetime, except an invariant reference, which is refused before it.
 */
namespace Ixrovik.Contentful.ReadAuthority;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Thumbnails;

using System;
using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;

  /// <summary>
 /// Creates the per-user provider's capability faces over caller-owned
 /// authority.
 /// </summary>
 /// <remarks>
 /// Browse, content types, media, declaration, provenance, validation and the
 /// rich-text profile, all reading through the same entries and the same
 /// read-only access face.
 /// </remarks>
 internal static class ContentfulAuthorizedContractFaces
 {
  /// <summary>
  /// Requires a non-null projection and lifetime; the three optional services are passed through
  /// unchanged, null included.
  /// </summary>
  internal static IReadOnlyList<object> Create(
   ContentfulAuthorizedProjection projection,
   ContentfulAuthorizedContentLifetime lifetime,
   ContentfulIssuedIds? issuedIds = null,
   ContentfulAssetFiles? assetFiles = null,
   ContentfulTypeThumbnails? typeThumbnails = null)
  {
   ArgumentNullException.ThrowIfNull(projection, nameof(projection));
   ArgumentNullException.ThrowIfNull(lifetime, nameof(lifetime));

   // The provenance supplies the store id that keys both entries sources, and is shared with the
   // access, declaration and provenance faces.
   var provenance = projection.Provenance;

   // A request lens reads its scoped reads; a handed-in projection holds its
   // own snapshot.
   IContentfulPilotEntries entries = projection.Scoped == null
    ? new ContentfulSnapshotPilotEntries(
     provenance.Mount.StoreId,
     () =>
     {
      // A person's held snapshot is only live inside the cached
      // view's read lifetime.
      using var _ = lifetime.Enter();

      // The Enter handle is disposed as the lambda returns, so only the read of HeldSnapshot
      // itself runs inside the lifetime.
      return projection.HeldSnapshot;
     },
     issuedIds: issuedIds)
    : new ContentfulPersonScopedEntries(
     provenance.Mount.StoreId,
     projection,
     projection.Scoped,
     lifetime,
     issuedIds);

   // One access face serves every face below that takes one, so their read answers agree on store,
   // locale and subject.
   var access = new ContentfulAuthorizedProjectionAccess(provenance, lifetime);

   // Browse and media both get the person-projection browse values; media's read face is wrapped
   // so its writes are rejected and its reads run under the lifetime.
   return
   [
    new ContentfulContentBrowse(
     entries,
     access,
     ContentLinkCompleteness.VisibleOnly,
     null,
     ContentfulBrowseValues.OfPersonProjection(),
     typeThumbnails,
     true),
    new ContentfulContentTypes(entries, access),
    new ContentfulAuthorizedProjectionMedia(
     lifetime,
     new ContentfulContentMedia(entries, access, null, null, ContentfulBrowseValues.OfPersonProjection(), null, assetFiles)),
    new ContentfulAuthorizedProjectionDeclaration(provenance, lifetime, entries),
    new ContentfulProjectionProvenanceService(provenance, projection),
    ContentfulContentValidation.OverProjection(entries, access),
    new ContentfulRichTextProfile(entries, access)
   ];
  }
 }

 /// <summary>
 /// The per-user projection's ACCESS face: subject-bound reads against its
 /// own mount, every write refused.
 /// </summary>
 internal sealed class ContentfulAuthorizedProjectionAccess : IContentAccess
 {
  private readonly ContentfulAuthorizedRegistrationProvenance _provenance;
  /// <summary>
  /// Entered by reads and refusals, so answers follow the view's read lifetime.
  /// </summary>
  private readonly ContentfulAuthorizedContentLifetime _lifetime;

  public ContentfulAuthorizedProjectionAccess(
   ContentfulAuthorizedRegistrationProvenance provenance,
   ContentfulAuthorizedContentLifetime lifetime)
  {
   _provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
   _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
  }

  /// <summary>
  /// True only when the reference's locale is not invariant, its store is this mount's and the
  /// subject is the projection's own.
  /// </summary>
  public bool MayRead(ContentRef reference, ContentSubject? subject = null)
  {
   return Reads(reference, subject);
  }

  public bool MayReadLocale(string storeId, string locale, ContentSubject? subject = null)
  {
   return Reads(storeId, locale, subject);
  }

  /// <summary>
  /// Same rule as MayRead, applied to the reference's store and locale.
  /// </summary>
  public bool MayReadLocale(ContentRef reference, ContentSubject? subject = null)
  {
   return Reads(reference, subject);
  }

  /// <summary>
  /// Refused; a null reference throws from Refused instead of returning false.
  /// </summary>
  public bool MayEdit(ContentRef reference, ContentSubject? subject = null)
  {
   return Refused(reference);
  }

  /// <summary>
  /// Unlike the reference overload, this one does no null check and refuses any store and locale
  /// after entering the lifetime.
  /// </summary>
  public bool MayWriteLocale(string storeId, string locale, ContentSubject? subject = null)
  {
   using var _ = _lifetime.Enter();

   return false;
  }

  public bool MayCreate(ContentRef parent, string? typeKey = null, ContentSubject? subject = null)
  {
   return Refused(parent);
  }

  public bool MayWriteInWorkflow(ContentRef reference, ContentSubject? subject = null)
  {
   return Refused(reference);
  }

  public bool MayLock(ContentRef reference, ContentSubject? subject = null)
  {
   return Refused(reference);
  }

  public bool MayDelete(ContentRef reference, ContentSubject? subject = null)
  {
   return Refused(reference);
  }

  public bool MayRename(ContentRef reference, ContentSubject? subject = null)
  {
   return Refused(reference);
  }

  public bool MayWriteLocale(ContentRef reference, ContentSubject? subject = null)
  {
   return Refused(reference);
  }

  private bool Reads(ContentRef reference, ContentSubject? subject)
  {
   ArgumentNullException.ThrowIfNull(reference, nameof(reference));

   // An invariant reference is refused by short-circuit, before the lifetime is entered.
   return !ContentLocales.IsInvariant(reference) && Reads(reference.StoreId, reference.Locale, subject);
  }

  private bool Reads(string storeId, string locale, ContentSubject? subject)
  {
   using var _ = _lifetime.Enter();

   // Store ids compare ordinally, so case must match: mount store "Main" against a request for
   // "main" gives false. Blank or invariant locales are refused.
   return string.Equals(storeId, _provenance.Mount.StoreId, StringComparison.Ordinal)
    && !string.IsNullOrWhiteSpace(locale)
    && !ContentLocales.IsInvariant(locale)
    && IsProjectionSubject(subject);
  }

  private bool IsProjectionSubject(ContentSubject? subject)
  {
   // A null subject counts as the projection's own; otherwise it must be authenticated with a
   // non-blank id equal, ordinally, to the provenance subject id, so "u-1" against "U-1" fails.
   return subject == null
    || (subject.IsAuthenticated
     && !string.IsNullOrWhiteSpace(subject.SubjectId)
     && string.Equals(subject.SubjectId, _provenance.SubjectId, StringComparison.Ordinal));
  }

  /// <summary>
  /// Shared refusal for reference-taking writes: a null reference throws ArgumentNullException, any
  /// other yields false after entering the lifetime.
  /// </summary>
  private bool Refused(ContentRef reference)
  {
   ArgumentNullException.ThrowIfNull(reference, nameof(reference));

   using var _ = _lifetime.Enter();

   return false;
  }
 }

 /// <summary>
 /// The per-user projection's MEDIA face: reads delegated under the view
 /// lifetime and every write rejected.
 /// </summary>
 internal sealed class ContentfulAuthorizedProjectionMedia : IContentMedia
 {
  /// <summary>
  /// The read-only projection's write refusal text.
  /// </summary>
  internal const string ReadOnlyRefusal = "A per-user Contentful projection is read-only: media is written through the mount, not through a person's view.";

  private readonly ContentfulAuthorizedContentLifetime _lifetime;
  /// <summary>
  /// The read-side media face every read is forwarded to once the lifetime is entered.
  /// </summary>
  private readonly IContentMedia _reads;

  public ContentfulAuthorizedProjectionMedia(
   ContentfulAuthorizedContentLifetime lifetime,
   IContentMedia reads)
  {
   _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
   _reads = reads ?? throw new ArgumentNullException(nameof(reads));
  }

  public string PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
  {
   ArgumentNullException.ThrowIfNull(reference, nameof(reference));
   ArgumentNullException.ThrowIfNull(options, nameof(options));

   EnsureLive();

   return _reads.PreviewAddressOf(reference, options);
  }

  public ContentMediaFacts FactsOf(ContentRef reference)
  {
   ArgumentNullException.ThrowIfNull(reference, nameof(reference));

   EnsureLive();

   return _reads.FactsOf(reference);
  }

  public ContentMediaFolderType FolderType()
  {
   EnsureLive();

   return _reads.FolderType();
  }

  public ContentMediaAltText AltText()
  {
   EnsureLive();

   return _reads.AltText();
  }

  // The lifetime is checked again when the deferred stream is opened.
  public ContentMediaBinary OpenBinary(ContentRef reference)
  {
   ArgumentNullException.ThrowIfNull(reference, nameof(reference));

   EnsureLive();

   var binary = _reads.OpenBinary(reference);

   // A null binary passes through as null; otherwise it is rebuilt with the same reference, type,
   // revision, size and file name, but with an opener that enters the lifetime again, since the
   // stream may be opened after this call returned.
   return binary == null
    ? null
    : new ContentMediaBinary(
     binary.Reference,
     binary.MimeType,
     () =>
     {
      EnsureLive();

      return binary.Open();
     },
     binary.Revision,
     binary.Size,
     binary.FileName);
  }

  public Task<MutationOutcome> UploadAsync(ContentMediaUpload request, CancellationToken cancellationToken = default)
  {
   ArgumentNullException.ThrowIfNull(request, nameof(request));

   EnsureLive();

   // Writes never reach the read face: each returns an already completed task holding an
   // Applicability rejection with ReadOnlyRefusal, after its arguments are checked and the
   // lifetime is entered.
   return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, ReadOnlyRefusal, null));
  }

  public Task<MutationOutcome> ReplaceAsync(ContentRef medium, ContentMediaReplacement replacement, CancellationToken cancellationToken = default)
  {
   ArgumentNullException.ThrowIfNull(medium, nameof(medium));
   ArgumentNullException.ThrowIfNull(replacement, nameof(replacement));

   EnsureLive();

   return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, ReadOnlyRefusal, null));
  }

  private void EnsureLive()
  {
   // The handle is disposed at once, so no read is held open; the caller only passes through
   // whatever Enter enforces.
   using var _ = _lifetime.Enter();
  }

  public Task<MutationOutcome> DeleteAsync(ContentRef medium, RevisionToken expected, bool permanent = false, CancellationToken cancellationToken = default)
  {
   // Only the medium is null-checked; the expected revision and permanent flag are not read, since
   // the delete is rejected regardless.
   ArgumentNullException.ThrowIfNull(medium, nameof(medium));

   EnsureLive();

   return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, ReadOnlyRefusal, null));
  }
 }
