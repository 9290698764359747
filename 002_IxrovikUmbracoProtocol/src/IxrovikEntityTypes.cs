namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     The protocol's own entity-type labels.
/// </summary>
public static class IxrovikEntityTypes
{
    /// <summary>The concrete "document" label.</summary>
    public const string Document = "document";

    /// <summary>The concrete "media" label.</summary>
    public const string Media = "media";
}
