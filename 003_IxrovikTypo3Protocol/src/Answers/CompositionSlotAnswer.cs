using System.Collections.Generic;

namespace Ixrovik.Typo3.Protocol.Answers
{
    /// <summary>One container's elements in one colPos.</summary>
    public sealed record CompositionSlotAnswer(
        int ColPos,
        long Container,
        IReadOnlyList<CompositionElement> Elements
    );
}
