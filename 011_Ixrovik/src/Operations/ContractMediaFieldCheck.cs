/*
 * Decides whether a text value written into an attachment field may stand, returning a refusal
 * message or null. An image-shaped value is checked asset by asset: the main asset, then each
 * variant's asset and video. Any other value is split into media by the store's media codec. Each
 * medium or asset found is described and passed to the store's stub refusal rules, and the first
 * refusal returned wins.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Media;
using Ixrovik.FieldSerializers;

namespace Ixrovik.Operations;

internal static class ContractMediaFieldCheck
{
    internal static string? Refusal(
        ContentBackend backend,
        ContentRef reference,
        FieldValue? loaded,
        string fieldName,
        string value)
    {
        if (backend is null) throw new ArgumentNullException(nameof(backend));
        if (reference is null) throw new ArgumentNullException(nameof(reference));
        // Only attachment fields with a non-blank value are checked; every other write passes with
        // null.
        if (loaded?.Kind != ContentFieldKind.Attachment || string.IsNullOrWhiteSpace(value))
            return null;

        if (CanonicalFieldValues.TryParseImage(value, out CanonicalImage? image))
        {
            foreach (var item in AssetsOf(image!))
            {
                // Assets that name another store are skipped, so only same-store references are
                // resolved and described.
                if (!string.Equals(item.Key.Store, reference.StoreId, StringComparison.Ordinal))
                    continue;
                ContentRef? existing;
                try
                {
                    existing = backend.Browse?.ResolveReference(item.Key, reference.Locale);
                }
                catch
                {
                    // A resolve that throws counts as no item, so StubRefusal receives a null
                    // description.
                    existing = null;
                }
                var refusal = StoreMediaFields.StubRefusal(
                    fieldName,
                    backend,
                    reference.StoreId,
                    existing is null ? null : Describe(backend, existing),
                    item.Value);
                if (refusal != null) return refusal;
            }
            return null;
        }

        // A failed codec lookup refuses the write, while a successful lookup that yields no codec
        // lets it through.
        if (!StoreMediaFields.TryCodecOf(StoreMediaFields.Extensions, reference.StoreId, out IMediaFieldCodecExtension? codec))
            return StoreMediaFields.CodecUnavailableRefusal(fieldName);
        if (codec is null) return null;
        var facts = new MediaFieldFacts(loaded.FieldId ?? Guid.Empty, fieldName, null);
        foreach (var medium in codec.MediaOf(facts, value))
        {
            // Braces are trimmed so both braced and bare GUID spellings parse; one unparsable
            // spelling refuses the whole value.
            if (!Guid.TryParse(medium.Spelling.Trim('{', '}'), out Guid mediaId))
                return "Field '" + fieldName + "' contains an invalid media ID.";
            if (mediaId == Guid.Empty) continue;
            var stub = Describe(
                backend,
                new ContentRef(reference.StoreId, mediaId, reference.Locale, VersionSelector.Current));
            var refusal = StoreMediaFields.StubRefusal(
                fieldName, backend, reference.StoreId, stub, StoreMediaFields.KindOf(medium.Kind));
            if (refusal != null) return refusal;
        }
        return null;
    }

    private static IEnumerable<KeyValuePair<ContentReferenceValue, string>> AssetsOf(CanonicalImage image)
    {
        if (image.Asset is not null)
            yield return new(image.Asset, "image");
        if (image.Variants is null) yield break;
        foreach (var variant in image.Variants)
        {
            if (variant.Asset is not null) yield return new(variant.Asset, "image");
            if (variant.Video is not null) yield return new(variant.Video, "video");
        }
    }

    private static ContentStub? Describe(ContentBackend backend, ContentRef reference)
    {
        // Any browse failure becomes null, the same as an item that is not found.
        try { return backend.Browse?.Describe(reference); }
        catch { return null; }
    }
}
