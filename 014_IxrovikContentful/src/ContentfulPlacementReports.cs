using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// The reports one placement write carries to the space: the block ids it made and the ones it unmade.
/// </summary>
internal static class ContentfulPlacementReports
{
    internal static ContentfulPlacementWrite Reported(ContentfulItemProvider space, ContentfulPlacementWrite write)
    {
        // A null space or an unreadable payload skips reporting; the write is still returned
        // unchanged.
        if (space is not null && ContentfulPlacementPayload.Read(write.Payload) is { } body)
        {
            // Only non-empty reports reach the space.
            if (body.Made.Count > 0 || body.Unmade.Count > 0)
            {
                space.ReportOwnBlocks(body.Made, body.Unmade);
            }
        }

        return write;
    }
}
