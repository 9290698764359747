namespace Ixrovik.Contentful;

/// <summary>What one locale's cell of a link field holds.</summary>
internal enum ContentfulCellState
{
    /// <summary>No cell, or one that lets locale fallback go on.</summary>
    Missing,

    /// <summary>An explicit null in a single-link field.</summary>
    Null,

    /// <summary>An empty list.</summary>
    Empty,

    /// <summary>Every value is a readable link.</summary>
    Links,

    /// <summary>One placed block.</summary>
    One,

    /// <summary>Several placed blocks.</summary>
    Many,

    /// <summary>A value that is not a readable link.</summary>
    Unreadable,
}
