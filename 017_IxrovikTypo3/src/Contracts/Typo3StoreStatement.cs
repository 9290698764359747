namespace Ixrovik.Typo3.Contracts;

/// <summary>The tree, Locales and Layout statements' shared, parameterless statement.</summary>
internal sealed class Typo3StoreStatement :
    ITypo3HierarchyReadStatement,
    ITypo3LocalesStatement,
    ITypo3LayoutReadStatement
{
    /// <summary>
    /// Private so the one shared instance below is the only one; the statement carries no
    /// parameters.
    /// </summary>
    private Typo3StoreStatement()
    {
    }

    public static Typo3StoreStatement Instance { get; } = new();
}
