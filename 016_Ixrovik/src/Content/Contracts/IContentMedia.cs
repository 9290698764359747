/*
 * Contract for media items. Upload, replace and delete are asynchronous and return a
 * MutationOutcome, while binary access, preview addresses, facts, folder type and alt text are
 * synchronous reads.
 */
using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    public interface IContentMedia
    {
        Task<MutationOutcome> UploadAsync(
            ContentMediaUpload request,
            CancellationToken cancellationToken = default);

        ContentMediaBinary OpenBinary(ContentRef reference);

        string PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options);

        Task<MutationOutcome> ReplaceAsync(
            ContentRef medium,
            ContentMediaReplacement replacement,
            CancellationToken cancellationToken = default);

        ContentMediaFacts FactsOf(ContentRef reference);

        /// <summary>
        /// Deletion is conditional on the RevisionToken the caller expects, and permanent is false
        /// when omitted.
        /// </summary>
        Task<MutationOutcome> DeleteAsync(
            ContentRef medium,
            RevisionToken expected,
            bool permanent = false,
            CancellationToken cancellationToken = default);

        ContentMediaFolderType FolderType();

        ContentMediaAltText AltText();
    }
}
