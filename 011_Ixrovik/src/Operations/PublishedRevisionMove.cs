/*
 * Holds a published item's coordinate with its position strings before and after a move; the
 * parameterless constructor leaves all three null until the properties are set.
 */
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>A published item's position before and after a move.</summary>
    public sealed class PublishedRevisionMove
    {
        public PublishedRevisionMove()
        {
        }

        public PublishedRevisionMove(ContentEditCoordinate coordinate, string before, string after)
        {
            Coordinate = coordinate;
            Before = before;
            After = after;
        }

        public ContentEditCoordinate Coordinate { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
    }
}
