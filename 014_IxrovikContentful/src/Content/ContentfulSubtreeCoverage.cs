namespace Ixrovik.Content;

/// <summary>How much of an entry's subtree a Contentful store sees when it walks it.</summary>
public enum ContentfulSubtreeCoverage
{
    /// <summary>Every entry, read with the service credential.</summary>
    Complete,

    /// <summary>Only the entries the acting person's own credential can read.</summary>
    VisibleOnly,
}
