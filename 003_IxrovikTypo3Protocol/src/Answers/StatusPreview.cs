/*
 * Immutable record carrying a single flag named Render.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record StatusPreview(bool Render);
