namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The settings a person's authorized view of a mount is projected with, taken from the mount's
/// options when the view is composed: the reserved field names, the home types, the name fields,
/// the root's name and how far the search index may lag.
/// </summary>
public sealed class ContentfulAuthorizedContentProjectionOptions
{
    private readonly ContentfulOptions _source;

    public ContentfulAuthorizedContentProjectionOptions(ContentfulOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A copy, so later changes to the mount's options do not reach a view composed earlier.
        _source = options.DeepClone();
        SlugField = _source.SlugField;
        ParentField = _source.ParentField;
        OwnerField = _source.OwnerField;
        SortOrderField = _source.SortOrderField;
        HomeTypes = _source.HomeTypes;
        NameFields = _source.NameFields;
        RootName = _source.RootName;
        SearchIndexLagAllowance = TimeSpan.FromSeconds(Math.Max(0, _source.SearchIndexLagAllowanceSeconds));
    }

    public string SlugField { get; }

    public string ParentField { get; }

    public string OwnerField { get; }

    public string SortOrderField { get; }

    public IReadOnlyList<string> HomeTypes { get; }

    /// <summary>
    /// The content type the mount's page tree hangs from: its first home type, or null when the
    /// mount names none. Its entries are parents, never owned blocks.
    /// </summary>
    public string? ParentModelId => HomeTypes.Count > 0 ? HomeTypes[0] : null;

    public IReadOnlyList<string> NameFields { get; }

    public string RootName { get; }

    /// <summary>How long after a write the search index may still answer without it.</summary>
    public TimeSpan SearchIndexLagAllowance { get; }

    /// <summary>
    /// The options a snapshot of this view is built with: the mount's own, bound to the space and
    /// concrete environment the mount resolved to.
    /// </summary>
    public ContentfulOptions ToSnapshotOptions(ContentfulMountIdentity mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        var options = _source.WithConcreteEnvironment(mount.EnvironmentId);
        options.SpaceId = mount.SpaceId;
        options.MountKey = mount.MountKey;
        return options;
    }
}
