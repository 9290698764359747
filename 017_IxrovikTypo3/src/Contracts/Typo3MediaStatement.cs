/*
 * One stateless Media upload statement, reachable only through Instance because the constructor is
 * private.
 */
namespace Ixrovik.Typo3.Contracts;

/// <summary>The Media surface's shared statement.</summary>
internal sealed class Typo3MediaStatement : ITypo3MediaUploadStatement
{
    private Typo3MediaStatement()
    {
    }

    public static Typo3MediaStatement Instance { get; } = new();
}
