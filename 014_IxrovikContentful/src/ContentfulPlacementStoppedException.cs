/*
 * Exception that carries the completed placement write and an Uncertain flag, using the reason as
 * its message and an optional inner cause.
 */
namespace Ixrovik.Contentful;

internal sealed class ContentfulPlacementStoppedException(
    string reason,
    ContentfulPlacementWrite completed,
    bool uncertain,
    System.Exception? inner = null) : System.Exception(reason, inner)
{
    public ContentfulPlacementWrite Completed { get; } = completed;

    public bool Uncertain { get; } = uncertain;
}
