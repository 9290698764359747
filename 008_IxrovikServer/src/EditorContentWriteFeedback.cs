using Ixrovik.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server;

/// <summary>
/// Where the content integrations report a write the CMS refused: the server's log, naming the
/// integration, store, item and person, so an editor's lost save can be traced.
/// </summary>
internal sealed class EditorContentWriteFeedback(ILogger<EditorContentWriteFeedback> logger) : IContentWriteFeedback
{
    public void WriteFailed(ContentWriteFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        logger.LogWarning(
            "{Integration} refused a write of item {ItemName} ({ItemId}) in {Database} by {UserName}: {Reason}",
            failure.IntegrationName,
            failure.ItemName ?? "(unnamed)",
            failure.ItemId,
            failure.DatabaseName,
            failure.UserName ?? "(unknown)",
            failure.Reason);
    }
}
