namespace Ixrovik.Umbraco.Management;

/// <summary>
/// One recorded version of a document with its values and variants, as it stood when it was
/// saved. Document names the document the version belongs to.
/// </summary>
public sealed record UmbracoDocumentVersionValues(
    Guid Id,
    UmbracoReference? Document,
    UmbracoTypeReference DocumentType,
    IReadOnlyList<UmbracoValue> Values,
    IReadOnlyList<UmbracoDocumentVariant> Variants);
