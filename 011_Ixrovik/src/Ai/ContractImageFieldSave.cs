using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Media;
using Ixrovik.FieldSerializers;
using Ixrovik.Operations;

namespace Ixrovik.Ai;

/// <summary>
/// The image-field arm of a contract-tier agent edit: a media pick is rewritten into the bound
/// field's canonical image JSON so that it can ride the contract write lane.
/// <para>
/// When no rendition is named, the field's first named rendition is used, otherwise
/// "<see cref="DefaultRenditionName"/>".
/// </para>
/// </summary>
internal static class ContractImageFieldSave
{
  internal const string DefaultRenditionName = "Landscape";

  /// <summary>
  /// Rewrites a contract-save media pick into the canonical image JSON of the bound field.
  /// False when the save is not that shape or carries no bindable reference.
  /// </summary>
  internal static async Task<bool> TryMarkCanonicalAsync(EditFieldOperation operation, string storeId, Guid itemId,
                                                         string locale, int version, Guid fieldId, Guid mediaId,
                                                         string renditionName = null, string fieldTypeKey = null,
                                                         IContentExtensions extensions = null)
  {
    // An operation that already carries an expected coordinate or revision has been marked before,
    // so it is left as it is rather than re-fenced.
    if (operation is null || operation.ExpectedCoordinate != null
        || !string.IsNullOrWhiteSpace(operation.ExpectedRevision))
      return false;

    if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || fieldId == Guid.Empty || mediaId == Guid.Empty
        || string.IsNullOrWhiteSpace(locale) || version < 0)
      return false;
    // The null-forgiving operator only silences the analyzer; the whitespace check above already
    // excludes null.
    var store = storeId!;

    // Stores that save unfenced keep the plain media-id write.
    if (UnfencedAgentSave.StoreSavesUnfenced(extensions ?? Extensions(), store))
      return false;

    ContentBackend backend;
    // A store that fails to resolve, or throws while resolving, falls back to the plain write
    // instead of failing the save.
    try { backend = ContractAgentReads.Stores?.Resolve(store); } catch (Exception) { return false; }
    // Only backends that can browse and route media-reference reads over the contract tier take
    // this path; every other backend keeps the plain media-id write.
    if (backend?.Browse is null
        || !ContractEditingRoute.Decide(backend, ContentOperation.Read,
                                        new[] { ContentFieldKind.Image }).IsContract) return false;

    AgentEditingView view;
    try { view = await ContractAgentReads.EditingViewOf(store, itemId, locale, version).ConfigureAwait(false); }
    catch (Exception) { return false; }
    var editing = view?.View;
    // The view must be editable, not moving, and for this same item, because its revision becomes
    // the fence on the write.
    if (editing?.Revision is null || !view!.SavesOnContract || !editing.CanEdit || editing.Reference.IsMoving
        || editing.Reference.ItemId != itemId)
      return false;

    var field = editing.Field(fieldId);
    if (field is null || field.Kind != ContentFieldKind.Image || !field.CanWrite) return false;

    // The asset is resolved in the view's locale, which may differ from the requested locale.
    var asset = AssetOf(backend, store, mediaId, editing.Reference.Locale);
    if (asset is null) return false;
    // The shape lookup runs lazily, so the store is asked only when the current value has no
    // renditions.
    var value = ImageWith(field.CanonicalValue, asset, renditionName,
                          () => StoreMediaFields.ShapeOf(store, new MediaFieldFacts(
                                   fieldId, field.Name, fieldTypeKey
                                     ?? ContractAgentMedia.FieldTypeKeyOf(store, itemId, locale, fieldId)))
                                == MediaFieldShape.Renditions);
    // Null means the current value was not an image document, so nothing is overwritten.
    if (value is null) return false;

    // Every field is set only after all checks pass, so a false return leaves the operation
    // untouched.
    operation.FieldId = fieldId;
    operation.FieldName = field.Name;
    operation.ValueKind = field.Kind.ToString();
    operation.Value = value;
    // The coordinate and revision fence the write against the exact version that was read.
    operation.ExpectedCoordinate = new ContentEditCoordinate(new ContentItemAddress(store, itemId),
                                                             editing.Reference.Locale, view!.Version);
    operation.ExpectedRevision = editing.Revision.Value;
    return true;
  }

  /// <summary>
  /// The document to save for <paramref name="asset"/> through the field's <paramref name="current"/>
  /// value, or null when that value is not an image document.
  /// <para>
  /// <paramref name="holdsRenditions"/> says whether the field type holds renditions at all; it is asked
  /// only when the current value carries no renditions.
  /// </para>
  /// </summary>
  internal static string ImageWith(string current, ContentReferenceValue asset, string renditionName,
                                   Func<bool> holdsRenditions)
  {
    // An empty or null current value parses as no image and takes the renditioned or plain path
    // below.
    if (asset is null) throw new ArgumentNullException(nameof(asset));

    CanonicalImage image = null;
    if (!string.IsNullOrEmpty(current) && !CanonicalFieldValues.TryParseImage(current, out image))
      return null;

    // A document that already holds renditions keeps them and only swaps or adds the one that was
    // named.
    if (image?.Variants != null)
      return CanonicalFieldValues.FormatImage(WithRendition(image, asset, renditionName));

    // No prior renditions on a field that holds renditions: build a first-rendition document.
    if (holdsRenditions())
      return CanonicalFieldValues.FormatImage(new CanonicalImage(
        asset: null, image?.Alt, null, null,
        variants: new[] { new CanonicalImageVariant(RenditionName(renditionName, null), asset,
                                                    video: null, crop: null) },
        false, false));

    // Image-without-renditions, or a field that holds no renditions: replace the bound image.
    return CanonicalFieldValues.FormatImage(new CanonicalImage(asset, image?.Alt, image?.Width,
                                                               image?.Height, variants: null,
                                                               false, false));
  }

  // The named rendition gets the picked asset; an unmatched name is appended as a new rendition.
  private static CanonicalImage WithRendition(CanonicalImage image, ContentReferenceValue asset, string renditionName)
  {
    // Matching is case-insensitive and only the first match is replaced; for example, with
    // "Landscape" and "landscape" both present, only the first changes.
    var name = RenditionName(renditionName, image.Variants);
    var variants = new List<CanonicalImageVariant>();
    var replaced = false;
    foreach (var variant in image.Variants)
    {
      if (!replaced && string.Equals(variant.Name, name, StringComparison.OrdinalIgnoreCase))
      {
        variants.Add(new CanonicalImageVariant(variant.Name, asset, variant.Video, variant.Crop));
        replaced = true;
      }
      else
      {
        variants.Add(variant);
      }
    }

    if (!replaced) variants.Add(new CanonicalImageVariant(name, asset, video: null, crop: null));
    // The top-level image is cleared because a renditioned document carries its asset inside each
    // rendition.
    return new CanonicalImage(asset: null, image.Alt, image.Width, image.Height, variants, image.Loop, image.Autoplay);
  }

  private static string RenditionName(string requested, IReadOnlyList<CanonicalImageVariant> variants)
  {
    // A requested name is trimmed, so " Hero " and "Hero" pick the same rendition.
    if (!string.IsNullOrWhiteSpace(requested)) return requested.Trim();
    if (variants != null)
      foreach (var variant in variants)
        if (!string.IsNullOrWhiteSpace(variant.Name)) return variant.Name;
    return DefaultRenditionName;
  }

  // The picked asset as a reference at the bound store, or null.
  private static ContentReferenceValue AssetOf(ContentBackend backend, string storeId, Guid mediaId, string locale)
  {
    try
    {
      var reference = backend.Browse.ReferenceOf(
        new ContentRef(storeId, mediaId, locale, VersionSelector.Current), ContentReferenceKind.Asset);
      // A reference from another store, or of a non-asset kind, is rejected so that the field can
      // only point into its own store.
      return reference is { Kind: ContentReferenceKind.Asset }
             && string.Equals(reference.Store, storeId, StringComparison.Ordinal)
        ? reference : null;
    }
    catch (Exception) { return null; }
  }

  private static IContentExtensions Extensions()
  {
    // Any failure to resolve the service yields null, which is handed to the unfenced-store check.
    try { return ServiceLocator.ServiceProvider?.GetService(typeof(IContentExtensions)) as IContentExtensions; }
    catch (Exception) { return null; }
  }
}
