/*
 * Declares the read-only projection's backend: an id built from the mount's store id, the
 * registration's capabilities with no store operations, locales taken from the shared entries, and
 * fixed answers for versioning, listing reach, layouts and child order. Every getter except the
 * two locale ones enters the lifetime before answering; those two read from the entries source
 * instead.
 */
namespace Ixrovik.Contentful.ReadAuthority;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Providers;

using System;
using System.Collections.Generic;

  /// <summary>
/// The per-user projection's declaration face: the shared mount's registered
/// capabilities, with no writes claimed anywhere in it.
/// </summary>
/// <remarks>Locales come out of the entries' declared locales.</remarks>
internal sealed class ContentfulAuthorizedProjectionDeclaration : IContentBackendDeclaration
{
 private readonly ContentfulAuthorizedRegistrationProvenance _provenance;
 private readonly ContentfulAuthorizedContentLifetime _lifetime;
 private readonly IContentfulPilotEntries _entries;

 public ContentfulAuthorizedProjectionDeclaration(
  ContentfulAuthorizedRegistrationProvenance provenance,
  ContentfulAuthorizedContentLifetime lifetime,
  IContentfulPilotEntries entries)
 {
  _provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
  _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
  _entries = entries ?? throw new ArgumentNullException(nameof(entries));
 }

 public string BackendId
 {
  get
  {
   EnsureLive();

   return $"contentful-authorized-view:{_provenance.Mount.StoreId}";
  }
 }

 public StoreOperationCapabilities Capabilities
 {
  get
  {
   EnsureLive();

   // With no registration, capabilities fall back to an empty set whose flag is false; the store
   // operation list is always empty, so no writes are claimed.
   return new StoreOperationCapabilities(
    _provenance.Mount.StoreId,
    _provenance.Registration?.Capabilities ?? new ContentCapabilitySet(false, Array.Empty<ContentCapabilityImplementation>()),
    Array.Empty<StoreOperationCapability>());
  }
 }

 /// <summary>
 /// Not wrapped in EnsureLive here: the default locale and locale list come straight from the
 /// entries source.
 /// </summary>
 public string? DefaultLocale => ContentfulEditableContent.DeclaredDefaultLocale(_entries);

 public IReadOnlyList<ContentStoreLocale> Locales => ContentfulEditableContent.DeclaredLocales(_entries);

 public string? NativeName
 {
  get
  {
   EnsureLive();

   return null;
  }
 }

 public ContentVersioning Versioning
 {
  get
  {
   EnsureLive();

   return ContentVersioning.Versioned;
  }
 }

 public bool ChangesCoverLocalWrites
 {
  get
  {
   EnsureLive();

   return false;
  }
 }

 public ContentListingReach ListingReach
 {
  get
  {
   EnsureLive();

   return ContentListingReach.Complete;
  }
 }

 public ContentPageLayouts PageLayouts
 {
  get
  {
   EnsureLive();

   return ContentPageLayouts.Composed;
  }
 }

 public ContentChildOrder ChildOrder
 {
  get
  {
   EnsureLive();

   return ContentChildOrder.Native;
  }
 }

 /// <summary>
 /// Disposed at once; the getters use it only to pass through the lifetime before returning their
 /// answer.
 /// </summary>
 private void EnsureLive()
 {
  using var _ = _lifetime.Enter();
 }
}
