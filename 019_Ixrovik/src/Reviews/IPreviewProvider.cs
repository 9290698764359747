using Sitecore.Data.Items;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Provider that resolves the preview context and sends review invitations.
    /// </summary>
    public interface IPreviewProvider
    {
        /// <summary>
        /// Resolves the preview context.
        /// </summary>
        PreviewContext GetContext();

        /// <summary>
        /// Dispatches a review-link invitation for the supplied main item to the supplied recipient. The implementor
        /// chooses the transport — callers stay transport-agnostic.
        /// </summary>
        void SendInvitation(Item mainItem, PreviewRecipient recipient);
    }
}
