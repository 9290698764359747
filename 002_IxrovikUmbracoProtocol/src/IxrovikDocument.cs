/*
 * Immutable document snapshot combining a revision and two hashes with type, trash flag, nullable
 * parent and template, ancestors, values and variants.
 */
namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikDocument(
    Guid Id,
    long Revision,
    string ContentHash,
    string StateHash,
    IxrovikDocumentType DocumentType,
    bool IsTrashed,
    IxrovikReference? Parent,
    IReadOnlyList<IxrovikAncestor> Ancestors,
    IxrovikReference? Template,
    IReadOnlyList<IxrovikDocumentValue> Values,
    IReadOnlyList<IxrovikDocumentVariant> Variants);
