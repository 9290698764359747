/*
 * Routes extracted PDF images to the media library when media saving is requested or a folder id
 * is non-blank, and otherwise to the agent document store.
 */
namespace Ixrovik.Ai.Functions;

public static class PdfImagePersistenceRouting
{
    public const string MediaLibrary = "mediaLibrary";
    public const string AgentDocumentStore = "agentDocumentStore";

    public static string DetermineDestination(string? targetFolderId, bool saveToMedia = false)
    {
        if (saveToMedia || !string.IsNullOrWhiteSpace(targetFolderId))
        {
            return MediaLibrary;
        }

        return AgentDocumentStore;
    }

    public static bool RequiresAgentContext(bool discoveryOnly, string? targetFolderId, bool saveToMedia = false)
    {
        // Only a non-discovery call routed to the agent store needs agent context.
        return !discoveryOnly
               && string.Equals(DetermineDestination(targetFolderId, saveToMedia), AgentDocumentStore, StringComparison.Ordinal);
    }
}
