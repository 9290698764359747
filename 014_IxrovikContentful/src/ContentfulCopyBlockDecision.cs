namespace Ixrovik.Contentful;

/// <summary>
/// What a copy did with one block it reached: copied it, or kept linking the original, and why.
/// </summary>
internal sealed record ContentfulCopyBlockDecision(Guid ItemId, string Name, bool Copied, string Reason);
