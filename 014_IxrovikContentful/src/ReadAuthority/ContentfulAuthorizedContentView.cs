namespace Ixrovik.Contentful.ReadAuthority;

using Ixrovik.Content;
using Ixrovik.Security;

using System;
using System.Collections.Immutable;
using System.Text.Json;

  /// <summary>
 /// One closed authority document wrapping caller-owned Contentful resources.
 /// </summary>
 /// <remarks>
 /// Holds the swept locales, content types, assets and entries of one mount
 /// as read by one subject through one credential.
 /// </remarks>
 internal sealed class ContentfulAuthorizedContentView
 {
  internal ContentfulAuthorizedContentView(
   ContentfulMountIdentity mount,
   ContentfulReadAccessMode accessMode,
   ActingSubject subject,
   string credentialIdentity,
   long? linkedCredentialId,
   ImmutableArray<ContentfulAuthorizedViewResource> locales,
   ImmutableArray<ContentfulAuthorizedViewResource> contentTypes,
   ImmutableArray<ContentfulAuthorizedViewResource> assets,
   ImmutableArray<ContentfulAuthorizedViewResource> entries,
   ImmutableArray<ContentfulAuthorizedViewResource>? editorInterfaces = null)
  {
   Mount = mount ?? throw new ArgumentNullException(nameof(mount));
   ArgumentNullException.ThrowIfNull(subject, nameof(subject));

   if (subject.Kind != ActingSubjectKind.System || accessMode != ContentfulReadAccessMode.ServiceGrant)
   {
    if (subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
    {
     throw new ArgumentException("A captured verified person subject is required.", nameof(subject));
    }
   }

   if (string.IsNullOrWhiteSpace(credentialIdentity))
   {
    throw new ArgumentException("A non-secret credential identity is required.", nameof(credentialIdentity));
   }

   AccessMode = accessMode;
   Subject = new ActingSubject(subject.Kind, subject.SubjectId, subject.UserName);
   CredentialIdentity = credentialIdentity;
   LinkedCredentialId = linkedCredentialId;
   Locales = locales;
   ContentTypes = contentTypes;
   Assets = assets;
   Entries = entries;
   EditorInterfaces = editorInterfaces is { IsDefault: false } interfaces
    ? interfaces
    : null;
  }

  public ContentfulMountIdentity Mount
  {
   get;
  }

  public ContentfulReadAccessMode AccessMode
  {
   get;
  }

  /// <summary>
  /// Gets a copied capture of the subject that owns this projection.
  /// </summary>
  /// <remarks>
  /// The copy keeps later changes to the caller's subject from retargeting
  /// this view.
  /// </remarks>
  public ActingSubject Subject
  {
   get;
  }

  /// <summary>
  /// The non-secret credential occurrence the view was rendered from.
  /// </summary>
  public string CredentialIdentity
  {
   get;
  }

  public long? LinkedCredentialId
  {
   get;
  }

  public ImmutableArray<ContentfulAuthorizedViewResource> Locales
  {
   get;
  }

  public ImmutableArray<ContentfulAuthorizedViewResource> ContentTypes
  {
   get;
  }

  public ImmutableArray<ContentfulAuthorizedViewResource> Assets
  {
   get;
  }

  public ImmutableArray<ContentfulAuthorizedViewResource> Entries
  {
   get;
  }

  /// <summary>
  /// When the sweep that produced this view started, if known.
  /// </summary>
  public DateTimeOffset? SweepStartedUtc
  {
   get;
   init;
  }

  /// <summary>
  /// Editor Interface resources swept with the view — NULL when none were
  /// supplied.
  /// </summary>
  public ImmutableArray<ContentfulAuthorizedViewResource>? EditorInterfaces
  {
   get;
  }

  public override string ToString()
  {
   return $"ContentfulAuthorizedContentView {{ Mount = {Mount}, AccessMode = {AccessMode}, " +
     $"SubjectId = {Subject.SubjectId}, CredentialIdentity = {CredentialIdentity}, " +
     $"Locales = {Locales.Length}, ContentTypes = {ContentTypes.Length}, " +
     $"Assets = {Assets.Length}, Entries = {Entries.Length} }}";
  }
 }

 /// <summary>
 /// One caller-owned Contentful resource document.
 /// </summary>
 internal sealed class ContentfulAuthorizedViewResource
 {
  internal ContentfulAuthorizedViewResource(string id, JsonElement document)
  {
   if (string.IsNullOrWhiteSpace(id))
   {
    throw new ArgumentException("A Contentful resource identity is required.", nameof(id));
   }

   if (document.ValueKind != JsonValueKind.Object)
   {
    throw new ArgumentException("A Contentful resource document must be an object.", nameof(document));
   }

   Id = id;
   Document = document.Clone();
  }

  public string Id
  {
   get;
  }

  public JsonElement Document
  {
   get;
  }
 }
