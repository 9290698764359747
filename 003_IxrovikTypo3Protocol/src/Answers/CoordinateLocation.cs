namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// The live structural facts of a coordinate record: its position among
/// its siblings, its place in the tree. Storage and container are the
/// cache tags a conditional read or a
/// <see cref="Commands.Coordinate.Navigation.QueryRequest"/> depends on; page
/// and folder are what a
/// <see cref="Commands.Coordinate.CoordinateWriteRequest"/> for a new record
/// goes against.
/// </summary>
public sealed record CoordinateLocation(
    long Pid,
    int? ColPos = null,
    long? Container = null,
    long? Storage = null,
    string? Folder = null);
