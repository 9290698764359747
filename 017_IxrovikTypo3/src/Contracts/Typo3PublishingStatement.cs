/*
 * One stateless publishing statement; the private constructor makes the static Instance its only
 * value.
 */
namespace Ixrovik.Typo3.Contracts;

/// <summary>The Publishing surface's shared statement.</summary>
internal sealed class Typo3PublishingStatement : ITypo3PublishingStatement
{
    private Typo3PublishingStatement()
    {
    }

    public static Typo3PublishingStatement Instance { get; } = new();
}
