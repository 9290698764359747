namespace Ixrovik.Contentful;

/// <summary>
/// Names the source of an observation when a value is reconciled.
/// </summary>
public enum ContentfulValueOrigin
{
    /// <summary>The snapshot loaded for the current request.</summary>
    Snapshot,

    /// <summary>Value read from the management API when a view was hydrated.</summary>
    Hydration,

    /// <summary>The acknowledgement returned to a write.</summary>
    WriteAcknowledgement,
}
