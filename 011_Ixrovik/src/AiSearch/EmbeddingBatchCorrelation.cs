/*
 * Derives a repeatable batch correlation id from a staged embedding request: the same store, item,
 * request id, generation, language and content hash give the same id.
 */
using System.Security.Cryptography;
using System.Text;
using Ixrovik.Search;

namespace Ixrovik.AiSearch
{
    public static class EmbeddingBatchCorrelation
    {
        public static string CreateCustomId(StagedEmbeddingRequest request)
        {
            if (request == null)
            {
                throw new System.ArgumentNullException(nameof(request));
            }

            EmbeddingRepository.ValidateStore(request.Store);
            string language = request.Language ?? string.Empty;
            // Store and language go in with their lengths first, so a colon inside either cannot
            // make two requests produce the same text. A null language or hash becomes an empty
            // field.
            string payload = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}:{1}:{2:D}:{3}:{4}:{5}:{6}:{7}",
                request.Store.Length,
                request.Store,
                request.ItemId,
                request.Id,
                request.GenerationId,
                language.Length,
                language,
                System.Convert.ToBase64String(request.ContentHash ?? System.Array.Empty<byte>()));
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(payload));
            // The result is the prefix followed by 64 lowercase hex digits of the SHA-256 hash, 67
            // characters in all.
            return "e1_" + string.Concat(System.Linq.Enumerable.Select(hash, b => b.ToString("x2")));
        }
    }
}
