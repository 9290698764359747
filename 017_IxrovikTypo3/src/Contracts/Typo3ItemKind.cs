namespace Ixrovik.Typo3.Contracts;

/// <summary>The item shapes the provider recognizes.</summary>
internal enum Typo3ItemKind
{
    /// <summary>A page.</summary>
    Page,

    /// <summary>A record or file reference.</summary>
    Element,

    /// <summary>An inline child of a record.</summary>
    Owned,

    /// <summary>A file.</summary>
    File,
}
