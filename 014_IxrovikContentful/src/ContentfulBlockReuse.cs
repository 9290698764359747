namespace Ixrovik.Contentful;

/// <summary>
/// An existing block of the space that a create reuses, with the revision it was created at.
/// </summary>
internal sealed record ContentfulBlockReuse(Guid Block, string CreationRevision);
