namespace Ixrovik.Reviews;

/// <summary>
/// Optional review contract for a translation subsystem: render an entry's page in a named language.
/// </summary>
public interface IPreviewProvider
{
    /// <summary>
    /// The page this invocation matters to, best effort.
    /// </summary>
    PreviewContext GetContext();

    /// <summary>
    /// Sends the review invitation to a recipient.
    /// </summary>
    void SendInvitation(Ixrovik.Content.ContentItemDescriptor mainItem, PreviewRecipient recipient);
}
