using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// One indicating question about content, read from the active engine's model. Asking is
    /// READ-ONLY. Exact Verbs never join this read API. Cache/store no
    /// results.
    /// </summary>
    public interface IContentValidation
    {
        /// <summary>
        /// A pending patch, when given, is validated together with the stored content; per the
        /// summary, results are not to be cached.
        /// </summary>
        Task<ContentValidationAnswer> ValidateAsync(
            ContentRef reference,
            ContentValidationMoment moment,
            FieldPatch? pending = null,
            CancellationToken cancellationToken = default);
    }
}
