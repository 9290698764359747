using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Workflows;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Security;

namespace Ixrovik.Operations;

/// <summary>
/// Contract-backed item reads for the readers that asked for them — the
/// Editor's item properties, the Content Editor, the client buckets, the MCP
/// tools and the data services — behind the shapes those callers already hold:
/// the canonical locale path + numeric version the editor client speaks. Each
/// returns null when it cannot answer (an unknown item, a balk, or an
/// off-contract store), so a caller falls back to its legacy path.
/// </summary>
public static class ContractItemReads
{
    /// <summary>
    /// Upper bound on outgoing references read per item by ReferencesOfAsync.
    /// </summary>
    public const int MaxReferencesRead = 1000;

    /// <summary>The item's existing locales, asked once here in place of
    /// probing each candidate locale. Null on an unknown, a balk, or no
    /// contract path, like <see cref="VersionNumbersOf(string?, Guid, string)"/>.</summary>
    public static IReadOnlyList<string>? LocalesOf(string? storeId, Guid itemId, string locale)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.LocalesOf(reference) : null;
    }

    /// <summary>Convenience over the editor's descriptor.</summary>
    public static IReadOnlyList<string>? LocalesOf(ContentItemDescriptor? item)
        => item is null ? null : LocalesOf(item.StoreId, item.Id, item.LanguageName);

    /// <summary>The item's existing locales without a locale of its own to
    /// anchor on. Null when no store answers.</summary>
    public static IReadOnlyList<string>? LocalesOf(string? storeId, Guid itemId)
    {
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return null;
        // Without an anchoring locale no ContentRef can be built, so this asks the browse surface
        // by store and item id directly.
        IContentBrowse? browse = Stores?.Resolve(storeId)?.Browse;
        return browse is null ? null : browse.LocalesOf(storeId, itemId);
    }

    /// <summary>A store's own locale defaults: the default locale plus the
    /// locales declared at the store root. Null when no content graph answers
    /// or the store declares none.</summary>
    public static IReadOnlyList<ContentStoreLocale>? StoreLocalesOf(string? storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        IReadOnlyList<ContentStoreLocale>? declared = Stores?.Resolve(storeId)?.Locales;
        // An empty declaration is reported as null so callers use their own defaults rather than
        // an empty locale set.
        return declared is { Count: > 0 } ? declared : null;
    }

    /// <summary>An item's version object numbers, oldest first.</summary>
    public static IReadOnlyList<int>? VersionNumbersOf(string? storeId, Guid itemId, string locale)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out ContentBackend? backend, out IContentBrowse? browse);
        if (reference is null || browse is null || backend is null) return null;
        IReadOnlyList<ContentVersion>? versions = browse.VersionsOf(reference, reference.Locale);
        if (versions is null) return null;
        var numbers = new List<int>(versions.Count);
        foreach (ContentVersion version in versions)
        {
            int number;
            // Any version the backend cannot map to a persisted number makes the whole list null,
            // never a partial list that would shift LatestVersionOf.
            try { number = backend.Editable.PersistedVersionOf(version.Selector); }
            catch { return null; }
            numbers.Add(number);
        }
        return numbers;
    }

    /// <summary>Convenience over the editor's descriptor.</summary>
    public static IReadOnlyList<int>? VersionNumbersOf(ContentItemDescriptor? item)
        => item is null ? null : VersionNumbersOf(item.StoreId, item.Id, item.LanguageName);

    /// <summary>The latest version's number — the last of the item's version
    /// numbers, or null when the item read balked or has no version objects.
    /// Callers own the history note's "(version "+n+")" wording.</summary>
    public static int? LatestVersionOf(string? storeId, Guid itemId, string locale)
    {
        IReadOnlyList<int>? numbers = VersionNumbersOf(storeId, itemId, locale);
        // Relies on VersionNumbersOf returning oldest first, so the last entry is the latest; e.g.
        // [1, 2, 5] yields 5.
        return numbers is { Count: > 0 } ? numbers[^1] : null;
    }

    /// <summary>The version's per-item publishing restrictions, read through
    /// the contract surface. Null marks a read that could not complete, so
    /// worker publishing cannot treat a balked restrictions read as authority
    /// to publish restricted work. The numeric version (a version object's
    /// number) is 0 = the unversioned lane.</summary>
    public static PublishingRestrictions? PublishingRestrictionsOf(string? storeId, Guid itemId, string locale, int version)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out ContentBackend? backend, out IContentBrowse? browse);
        if (reference is null || browse is null || backend is null) return null;
        ContentRef scoped;
        // Version 0 is still sent through SelectorForPersistedVersion here, unlike WorkflowOf,
        // which keeps the Current reference for 0 or less.
        try { scoped = reference.WithVersion(backend.Editable.SelectorForPersistedVersion(version)); }
        catch { return null; }
        // Exceptions from the restrictions read itself are not caught here and reach the caller.
        return browse.PublishingRestrictionsOf(scoped);
    }

    /// <summary>The item's native presentation under a locale as typed data.
    /// The icon encoding stays with the caller's format. Null onward = the
    /// fail-through.</summary>
    public static ContentPresentation? PresentationOf(string? storeId, Guid itemId, string locale)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.PresentationOf(reference) : null;
    }

    /// <summary>Convenience over the editor's descriptor.</summary>
    public static ContentPresentation? PresentationOf(ContentItemDescriptor? item)
        => item is null ? null : PresentationOf(item.StoreId, item.Id, item.LanguageName);

    /// <summary>The item's lifecycle state at a version. Null onward = the
    /// caller's legacy lifecycle provider.</summary>
    public static ContentWorkflowState? WorkflowOf(string? storeId, Guid itemId, string locale, int version)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out ContentBackend? backend, out IContentBrowse? browse);
        if (reference is null || browse is null || backend is null) return null;
        ContentRef scoped;
        // A version of 0 or less reads the workflow at the Current selector rather than a numbered
        // version.
        try { scoped = version > 0 ? reference.WithVersion(backend.Editable.SelectorForPersistedVersion(version)) : reference; }
        catch { return null; }
        // A throwing workflow read counts as a balk so the caller falls back to its legacy
        // lifecycle provider.
        try { return browse.WorkflowOf(scoped); }
        catch { return null; }
    }

    /// <summary>Convenience over the editor's descriptor (its Version).</summary>
    public static ContentWorkflowState? WorkflowOf(ContentItemDescriptor? item)
        => item is null ? null : WorkflowOf(item.StoreId, item.Id, item.LanguageName, item.Version);

    /// <summary>The commands the store's workflow offers for an item's
    /// current state. Null onward = the caller's own offer path.</summary>
    public static IReadOnlyList<WorkflowCommandDescriptor>? OfferedWorkflowCommandsOf(IContentExtensions? extensions, ContentItemDescriptor? item)
    {
        if (extensions is null || item is null) return null;
        ContentRef? reference = ReferenceFor(item.StoreId, item.Id, item.LanguageName, out ContentBackend? backend, out _);
        if (reference is null || backend is null) return null;
        var commands = extensions.Of<IWorkflowCommandsExtension>(reference.StoreId);
        if (commands is null) return null;
        ContentRef scoped;
        // Same rule as WorkflowOf: only a positive descriptor version scopes the reference to a
        // persisted version.
        try { scoped = item.Version > 0 ? reference.WithVersion(backend.Editable.SelectorForPersistedVersion(item.Version)) : reference; }
        catch { return null; }
        return commands.OfferedCommandsOf(scoped);
    }

    /// <summary>The version's own statistics. Null onward = the fail-through.</summary>
    public static ContentStatistics? StatisticsOf(string? storeId, Guid itemId, string locale, int version)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out ContentBackend? backend, out IContentBrowse? browse);
        if (reference is null || browse is null || backend is null) return null;
        ContentRef scoped;
        try { scoped = reference.WithVersion(backend.Editable.SelectorForPersistedVersion(version)); }
        catch { return null; }
        ContentStub? stub = browse.Describe(scoped);
        return stub?.Statistics;
    }

    /// <summary>Whether the typed write authority covers a locale of the
    /// store, decided without a subject. Null onward = the fail-through.</summary>
    public static bool? MayWriteLocale(string? storeId, string locale)
    {
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(locale)) return null;
        IContentAccess? access = Stores?.Resolve(storeId)?.Access;
        // The null subject asks for the store-wide rule, not any particular user's rights; no
        // access surface yields null.
        return access?.MayWriteLocale(storeId, locale, (ContentSubject?)null);
    }

    /// <summary>The item's outgoing references, read through the contract link
    /// reads and capped at <see cref="MaxReferencesRead"/>. Null when the item
    /// has no contract path.</summary>
    public static async Task<ContentLinkAnswer?> ReferencesOfAsync(
        string? storeId, Guid itemId, string locale, CancellationToken cancellationToken = default)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null
            ? await ContentLinkReads.ReadAsync(browse, reference, ContentLinkDirection.References,
                MaxReferencesRead, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>The one coordinate translation these reads share: resolve the
    /// backend that owns the store and open its browse surface. A balk (no
    /// store, no browse, a blank id or locale) is null = the fail-through. The
    /// locale is the caller's own and the version defaults to Current.</summary>
    private static ContentRef? ReferenceFor(
        string? storeId, Guid itemId, string locale,
        out ContentBackend? backend, out IContentBrowse? browse)
    {
        backend = null;
        browse = null;
        // Every reference-based read balks here on a blank store or locale, or the empty item id,
        // before touching the registry.
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale)) return null;
        backend = Stores?.Resolve(storeId);
        browse = backend?.Browse;
        // The backend is cleared too, so callers checking backend alone never see one without a
        // browse surface.
        if (browse is null) { backend = null; return null; }
        return new ContentRef(storeId, itemId, locale, VersionSelector.Current);
    }

    private static readonly LocatedOnce<IContentStores> Registry = new();

    /// <summary>The store registry these reads resolve against, seen through
    /// the current read scope.</summary>
    public static IContentStores? Stores { get => PersonReadRoute.InScope(Registry.Value); set => Registry.Value = value; }
}
