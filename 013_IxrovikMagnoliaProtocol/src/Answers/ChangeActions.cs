/*
 * Defines the fixed set of action strings a change entry may carry. All gathers them into a set
 * for membership checks, and it compares ordinally, so "Created" does not match "created".
 */
namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>The closed set on the wire.</summary>
public static class ChangeActions
{
    public const string Created = "created";
    public const string Saved = "saved";
    public const string Moved = "moved";
    public const string Renamed = "renamed";
    public const string Deleted = "deleted";
    public const string Published = "published";
    public const string Unpublished = "unpublished";

    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            Created,
            Saved,
            Moved,
            Renamed,
            Deleted,
            Published,
            Unpublished,
        };
}
