namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One entry of the schema's conflicts list. No consumer reads a member of it; it is present so
/// the list binds as a list of objects.
/// </summary>
public sealed record SchemaConflict;
