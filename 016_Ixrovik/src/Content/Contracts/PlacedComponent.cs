using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// One component placed on a page, as a composition mutation reports it.
/// </summary>
public sealed class PlacedComponent
{
    /// <summary>
    /// The three keys are required; data source, settings revision and type name are optional.
    /// </summary>
    public PlacedComponent(string instanceKey, string componentKey, string displayName,
        ContentRef? dataSource = null, string? settingsRevision = null, string? typeName = null)
    {
        InstanceKey = ContentArguments.Required(instanceKey, nameof(instanceKey));
        ComponentKey = ContentArguments.Required(componentKey, nameof(componentKey));
        DisplayName = ContentArguments.Required(displayName, nameof(displayName));
        DataSource = dataSource;
        // Null means no parameters or rules; blank is refused so an empty hash is never compared
        // as a revision.
        if (settingsRevision is not null && string.IsNullOrWhiteSpace(settingsRevision))
            throw new ArgumentException(
                "A settings revision cannot be blank; omit it instead.", nameof(settingsRevision));
        SettingsRevision = settingsRevision;
        if (typeName is not null && string.IsNullOrWhiteSpace(typeName))
            throw new ArgumentException(
                "A type name cannot be blank; omit it instead.", nameof(typeName));
        TypeName = typeName;
    }

    /// <summary>The placement's own key on the page.</summary>
    public string InstanceKey { get; }

    /// <summary>The key of the component that was placed.</summary>
    public string ComponentKey { get; }

    public string DisplayName { get; }

    /// <summary>The placement's data source; null when it has none.</summary>
    public ContentRef? DataSource { get; }

    /// <summary>The hash of the placement's parameters and rules; null when it has neither.</summary>
    public string? SettingsRevision { get; }

    public string? TypeName { get; }
}
