using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

/// <summary>
/// Captures an entry's published state before it is deleted, so that undoing the delete can bring
/// the publication back; and the names the state is stored under in a backup.
/// </summary>
internal static class ContentfulPublishedCapture
{
    private const string DraftSpelling = "draft";
    private const string PublishedSpelling = "published";
    private const string ChangedSpelling = "changed";
    private const string ArchivedSpelling = "archived";
    private const string DraftOnlySpelling = "draftOnly";

    /// <summary>
    /// Reads the state from the entry as admitted; a changed entry's published fields are read
    /// through the gateway. A published state that cannot be read completely is captured as draft
    /// only, with the reason, rather than refused.
    /// </summary>
    public static async Task<ContentfulCapture> CaptureAsync(
        ICmaGateway? gateway,
        string entryId,
        string contentTypeId,
        CmaEntry pair,
        CmaCallContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pair);
        var state = pair.SysState;
        if (state is null || state.PublicationUnknown)
        {
            return new ContentfulCapture(ContentfulRestoreState.DraftOnly,
                IncompleteReason: "the entry's publication state was not reported");
        }
        if (state.ArchivedVersion is not null)
        {
            return new ContentfulCapture(ContentfulRestoreState.Archived);
        }
        if (state.PublishedVersion is not { } publishedVersion)
        {
            return new ContentfulCapture(ContentfulRestoreState.Draft);
        }
        // Publishing bumps the version by one, so a draft one past the published version is the
        // published state itself.
        if (state.Version == publishedVersion + 1)
        {
            return new ContentfulCapture(ContentfulRestoreState.Published);
        }
        if (gateway is not ICmaPublishedEntryGateway published)
        {
            return new ContentfulCapture(ContentfulRestoreState.DraftOnly,
                IncompleteReason: "the gateway reads no published entries");
        }

        CmaPublishedEntry read;
        try
        {
            read = await published.GetPublishedEntryAsync(entryId, cancellationToken, context).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new ContentfulCapture(ContentfulRestoreState.DraftOnly,
                IncompleteReason: "the published entry could not be read: " + exception.Message);
        }
        if (read.Fields is not JsonObject fields)
        {
            return new ContentfulCapture(ContentfulRestoreState.DraftOnly,
                IncompleteReason: "the published entry holds no fields");
        }
        var publishedType = read.Sys?["contentType"]?["sys"]?["id"]?.GetValue<string>();
        if (publishedType is not null && !string.Equals(publishedType, contentTypeId, StringComparison.Ordinal))
        {
            return new ContentfulCapture(ContentfulRestoreState.DraftOnly,
                IncompleteReason: "the published entry is of another content type");
        }
        return new ContentfulCapture(ContentfulRestoreState.Changed, (JsonObject)fields.DeepClone());
    }

    /// <summary>The name a state is stored under in a backup.</summary>
    public static string Spelling(ContentfulRestoreState state) => state switch
    {
        ContentfulRestoreState.Draft => DraftSpelling,
        ContentfulRestoreState.Published => PublishedSpelling,
        ContentfulRestoreState.Changed => ChangedSpelling,
        ContentfulRestoreState.Archived => ArchivedSpelling,
        ContentfulRestoreState.DraftOnly => DraftOnlySpelling,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Not a restore state."),
    };

    /// <summary>The state a stored name stands for; null for a name this store does not know.</summary>
    public static ContentfulRestoreState? Parse(string spelling) => spelling switch
    {
        DraftSpelling => ContentfulRestoreState.Draft,
        PublishedSpelling => ContentfulRestoreState.Published,
        ChangedSpelling => ContentfulRestoreState.Changed,
        ArchivedSpelling => ContentfulRestoreState.Archived,
        DraftOnlySpelling => ContentfulRestoreState.DraftOnly,
        _ => null,
    };
}
