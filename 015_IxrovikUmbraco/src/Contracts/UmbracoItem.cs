using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.PackageApi;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// One content node projected onto the backend-neutral contract.
/// </summary>
internal sealed record UmbracoItem(
    Guid Id,
    UmbracoItemKind Kind,
    Guid TypeId,
    string? TypeIcon,
    IReadOnlyList<UmbracoVariantInfo> Variants,
    bool? HasChildren,
    bool IsTrashed,
    bool ParentKnown,
    Guid? ParentId,
    bool Navigable,
    UmbracoReadDecision Decision,
    UmbracoSnapshot? Snapshot,
    DateTimeOffset? Created)
{
    public bool IsRoot => Kind is UmbracoItemKind.ContentRoot or UmbracoItemKind.MediaRoot;

    /// <summary>
    /// The parent id; for a top-level node, its kind's reserved root. Null for a
    /// root or when the parent is not known.
    /// </summary>
    public Guid? ParentOrRoot => IsRoot
        ? null
        : ParentKnown
            ? ParentId ?? (Kind == UmbracoItemKind.Media ? UmbracoStoreIds.MediaRoot : UmbracoStoreIds.ContentRoot)
            : null;

    /// <summary>
    /// The variant for <paramref name="locale"/>, or the invariant variant when
    /// there is no match.
    /// </summary>
    public UmbracoVariantInfo? VariantFor(string locale) =>
        Variants.FirstOrDefault(v => string.Equals(v.Culture, locale, StringComparison.OrdinalIgnoreCase))
        ?? Variants.FirstOrDefault(v => v.Culture is null);

    /// <summary>True when at least one variant carries a non-blank name.</summary>
    public bool HasName => Variants.Any(v => !string.IsNullOrWhiteSpace(v.Name));

    /// <summary>True when there are variants and none of them has a culture.</summary>
    public bool IsInvariant => Variants.Count > 0 && Variants.All(v => v.Culture is null);

    /// <summary>
    /// The node's name for <paramref name="locale"/>: the requested variant, else
    /// the default one, else any non-blank one, else the node id as the last word.
    /// Keeps an incomplete translation readable instead of throwing.
    /// </summary>
    public string NameFor(string locale, string defaultLocale)
    {
        // A blank name in the matched variant also falls through, so an untranslated locale
        // borrows the default locale's name rather than showing nothing.
        var name = VariantFor(locale)?.Name;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Variants
                .FirstOrDefault(v => string.Equals(v.Culture, defaultLocale, StringComparison.OrdinalIgnoreCase))?.Name;
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Variants.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v.Name))?.Name;
        }

        // The id is formatted as "D", e.g. 3f2504e0-4f89-11d3-9a0c-0305e82c3301, so even an
        // unnamed node has a stable label.
        return string.IsNullOrWhiteSpace(name) ? Id.ToString("D") : name;
    }

    /// <summary>
    /// The declared locale codes for which this node has an existing variant.
    /// A root and an invariant node answer the declared list unchanged.
    /// </summary>
    public IReadOnlyList<string> LocalesWithContent(IReadOnlyList<string> declared)
    {
        // A node with no variants is not invariant, so it reaches the filter below and answers an
        // empty list.
        if (IsRoot || IsInvariant)
        {
            return declared;
        }

        // The declared order is kept, and a code counts only when its variant exists.
        return declared
            .Where(code => Variants.Any(v => string.Equals(v.Culture, code, StringComparison.OrdinalIgnoreCase) && v.Exists))
            .ToArray();
    }

    // ------------------------------------------------------------ from the read model

    internal static UmbracoItem Root(Guid id) =>
        new(id, id == UmbracoStoreIds.MediaRoot ? UmbracoItemKind.MediaRoot : UmbracoItemKind.ContentRoot,
            Guid.Empty, null, Array.Empty<UmbracoVariantInfo>(), null, false, true, null, true,
            UmbracoReadDecision.Readable, null, null);

    /// <summary>
    /// A refusal knows no parent and is not navigable, so merging a later readable projection can
    /// still supply both.
    /// </summary>
    internal static UmbracoItem Refusal(Guid id, UmbracoItemKind kind) =>
        new(id, kind, Guid.Empty, null, Array.Empty<UmbracoVariantInfo>(), null, false, false, null, false,
            UmbracoReadDecision.Refused, null, null);

    /// <summary>
    /// When listed is false the decision is left at the default so that a merge keeps whatever
    /// decision was known before.
    /// </summary>
    internal static UmbracoItem FromTree(UmbracoDocumentTreeItem row, bool listed) =>
        new(row.Id, UmbracoItemKind.Document, row.DocumentType.Id, row.DocumentType.Icon,
            row.Variants.Select(v => new UmbracoVariantInfo(v.Culture, v.Name, v.State, null, null)).ToArray(),
            row.HasChildren, row.IsTrashed, true, row.Parent?.Id, true,
            listed ? row.NoAccess ? UmbracoReadDecision.Refused : UmbracoReadDecision.Readable : default(UmbracoReadDecision),
            null, row.CreateDate);

    internal static UmbracoItem FromTree(UmbracoMediaTreeItem row, bool listed) =>
        new(row.Id, UmbracoItemKind.Media, row.MediaType.Id, row.MediaType.Icon,
            row.Variants.Select(v => new UmbracoVariantInfo(v.Culture, v.Name, v.State, null, null)).ToArray(),
            row.HasChildren, row.IsTrashed, true, row.Parent?.Id, true,
            listed ? row.NoAccess ? UmbracoReadDecision.Refused : UmbracoReadDecision.Readable : default(UmbracoReadDecision),
            null, row.CreateDate);

    /// <summary>
    /// A package read knows its parent only when it carries ancestors; then a null parent means a
    /// top-level node. A missing variant name becomes an empty string, which HasName and NameFor
    /// treat as blank.
    /// </summary>
    internal static UmbracoItem FromPackage(IxrovikDocument document) =>
        new(document.Id, UmbracoItemKind.Document, document.DocumentType.Id, null,
            document.Variants.Select(v => new UmbracoVariantInfo(v.Culture, v.Name ?? "", v.State, null, v.UpdateDate)).ToArray(),
            null, document.IsTrashed, document.Ancestors is not null, document.Ancestors is null ? null : document.Parent?.Id, false,
            UmbracoReadDecision.Readable,
            new UmbracoSnapshot(UmbracoPackageValues.Of(document), document.Revision, document.ContentHash, document.Template?.Id, "package"),
            null);

    /// <summary>
    /// Management reads carry no parent, so ParentKnown is false and a merge keeps any parent
    /// learned earlier. Created is the first non-null variant creation date.
    /// </summary>
    internal static UmbracoItem FromManagement(UmbracoDocument document) =>
        new(document.Id, UmbracoItemKind.Document, document.DocumentType.Id, document.DocumentType.Icon,
            document.Variants.Select(v => new UmbracoVariantInfo(v.Culture, v.Name, v.State, v.CreateDate, v.UpdateDate)).ToArray(),
            null, document.IsTrashed, false, null, false, UmbracoReadDecision.Readable,
            new UmbracoSnapshot(document.Values, null, null, document.Template?.Id, "management"),
            document.Variants.Select(v => v.CreateDate).FirstOrDefault(d => d is not null));

    internal static UmbracoItem FromManagement(UmbracoMedia media) =>
        new(media.Id, UmbracoItemKind.Media, media.MediaType.Id, media.MediaType.Icon,
            media.Variants.Select(v => new UmbracoVariantInfo(v.Culture, v.Name, null, v.CreateDate, v.UpdateDate)).ToArray(),
            null, media.IsTrashed, false, null, false, UmbracoReadDecision.Readable,
            new UmbracoSnapshot(media.Values, null, null, null, "management"),
            media.Variants.Select(v => v.CreateDate).FirstOrDefault(d => d is not null));

    // ------------------------------------------------------------------ merging

    /// <summary>
    /// Fold a later projection of the same node onto this one, keeping what this
    /// one knows wherever the later one is silent.
    /// </summary>
    internal UmbracoItem Merge(UmbracoItem later)
    {
        // An empty later list means the later read carried no variants, so the earlier ones stand;
        // otherwise later variants lead and earlier ones fill gaps.
        var variants = later.Variants.Count > 0
            ? MergeVariants(Variants, later.Variants)
            : Variants;

        // Kind always follows the later read. Guid.Empty in TypeId and null elsewhere mean "not
        // known", so earlier values survive them. ParentId follows the later read only when it
        // knows the parent, so a known parent of null (top level) still overrides.
        return this with
        {
            Kind = later.Kind,
            TypeId = later.TypeId == Guid.Empty ? TypeId : later.TypeId,
            TypeIcon = later.TypeIcon ?? TypeIcon,
            Variants = variants,
            HasChildren = later.HasChildren ?? HasChildren,
            IsTrashed = later.IsTrashed || later.Snapshot is null && IsTrashed,
            ParentKnown = later.ParentKnown || ParentKnown,
            ParentId = later.ParentKnown ? later.ParentId : ParentId,
            Navigable = later.Navigable || Navigable,
            Decision = later.Snapshot is not null || Snapshot is null ? (later.Decision != default(UmbracoReadDecision) ? later.Decision : Decision) : Decision,
            Snapshot = later.Snapshot ?? Snapshot,
            Created = later.Created ?? Created,
        };
    }

    private static IReadOnlyList<UmbracoVariantInfo> MergeVariants(
        IReadOnlyList<UmbracoVariantInfo> earlier,
        IReadOnlyList<UmbracoVariantInfo> later) =>
        later.Select(v =>
            {
                // Cultures match case-insensitively and a null culture matches only a null
                // culture, so the invariant variant merges with the invariant one.
                var prior = earlier.FirstOrDefault(e => string.Equals(e.Culture, v.Culture, StringComparison.OrdinalIgnoreCase));
                // Name always comes from the later variant; only dates and state fall back to the
                // earlier one.
                return prior is null
                    ? v
                    : v with
                    {
                        Created = v.Created ?? prior.Created,
                        Updated = v.Updated ?? prior.Updated,
                        State = v.State ?? prior.State,
                    };
            })
            .Concat(earlier.Where(e => !later.Any(v => string.Equals(v.Culture, e.Culture, StringComparison.OrdinalIgnoreCase))))
            .ToArray();
}
