namespace Ixrovik.Contentful.Contracts;

/// <summary>Which side of copy/move a payload belongs to.</summary>
internal enum ContentfulCopyPayloadKind
{
    /// <summary>Source -> destination resource.</summary>
    Made,
    /// <summary>Destination resource -> source resource.</summary>
    Unmade,
}
