namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// The composition of a content-containing page, observed as a layout fact
/// — block addresses never leave the TYPO3 process.
/// </summary>
public sealed record CoordinateComposition(
    int Language, IReadOnlyList<CompositionSlotAnswer> Slots);
