using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Best-practice embedding hash helpers for composite memory content.
    ///
    /// This SDK intentionally does not download image bytes or vision-describe
    /// live image URLs. The app should resolve bytes/description first. Here we only build and hash
    /// deterministic text payloads without changing non-image content/hash
    /// behavior. Image-backed content is expected to include a stable
    /// media/blob identity seed, matching the
    /// Ixrovik content-hash contract.
    /// </summary>
    public static class EmbeddingContentHash
    {
        /// <summary>
        /// Fixed per-image token count used as a budget estimate; it does not depend on the image's
        /// size.
        /// </summary>
        public const int ImageTokenEstimate = 258;

        /// <summary>
        /// Hash a text-only embedding payload.
        ///
        /// This MUST remain exactly equivalent to
        /// EmbeddingService.ComputeHash(string):
        ///   SHA256.Create()
        ///   UTF8 encode
        ///   ComputeHash
        ///
        /// Do not add prefixes, newline suffixes, trimming, normalization,
        /// or metadata to this path.
        /// </summary>
        public static byte[] ForText(string text)
        {
            using SHA256 sha256 = SHA256.Create();
            // A null text hashes the same as an empty string, so a missing text and "" produce one
            // hash.
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// Canonical identity seed for hashing image-backed content.
        ///
        /// The identity must be the durable media/blob identifier, not the
        /// generated SAS URL. Generated URLs intentionally rotate over time, so
        /// including the raw URL in the hash would make image-backed memories
        /// stale-looking even when the same image and text are still represented.
        /// </summary>
        public static string? CanonicalBlobIdentity(
            string? blobIdentity
            )
        {
            if( string.IsNullOrWhiteSpace( blobIdentity ) ) return null;

            // Trimming before the parse lets padded spellings of one identity reach the same seed.
            string identity = blobIdentity.Trim();

            // Any accepted GUID spelling (N, D, braced) becomes the hyphenated "D" form, so "N"
            // and "D" spellings of one media id hash alike. Non-GUID identities pass through
            // trimmed but otherwise unchanged.
            return Guid.TryParse( identity, out Guid mediaId )
                ? mediaId.ToString( "D" )
                : identity;
        }

        /// <summary>
        /// Hash image-backed embedding content.
        ///
        /// Keep-text contract:
        ///   EmbeddingMemoryBuilder.Build(...) already appends the source media
        ///   description/caption/last-known text into result.Text when present.
        ///
        /// Blob seed:
        ///   We hash only the canonical blob identity, not provider response text,
        ///   captions, SAS URLs, signatures, timestamps, or storage metadata. The
        ///   live dependency for image descriptions is the media/blob content, so
        ///   rotating SAS tokens and changed model captions must not trigger a
        ///   re-embed by themselves.
        ///
        /// Identity dependency:
        ///   Callers should pass a durable identity such as:
        ///     source.ExpectedMediaId.Value.ToString("N")
        ///   If content identity changes, the hash changes and the stored
        ///   embedding should be refreshed by the normal embedding lifecycle.
        /// </summary>
        public static byte[] ForImage(
            string? text,
            string? blobIdentity
            )
        {
            return ImageTextSha256( text, blobIdentity );
        }

        /// <summary>
        /// Compatibility path for the original image-hash spelling only.
        ///
        /// This must not be used when seeding a different document.  The current
        /// writer should use ForImage( text, rawBlobIdentity ) so equivalent GUID
        /// spellings converge on one document id.
        /// </summary>
        public static byte[] ForImageRawBlobSpelling(
            string? text,
            string? blobIdentity
            )
        {
            // Uses the identity exactly as given, with no trimming or GUID canonicalisation, so it
            // reproduces hashes written that way. A GUID passed in "N" form here yields a
            // different hash from ForImage, which uses the "D" form.
            return Sha256(
                ( text ?? string.Empty )
                + "\n#blob:"
                + ( blobIdentity ?? string.Empty )
                );
        }

        /// <summary>
        /// Compare stored hash against current hash, with an optional legacy
        /// hash for migration/backfill scenarios.
        /// </summary>
        public static bool IsUnchanged(
            byte[]? storedHash,
            byte[]? currentHash,
            byte[]? legacyHash = null
            )
        {
            // A missing stored hash always counts as changed, so content that was never hashed is
            // always embedded.
            if( storedHash == null ) return false;

            return
                ( currentHash != null && storedHash.SequenceEqual( currentHash ) )
                ||
                ( legacyHash != null && storedHash.SequenceEqual( legacyHash ) );
        }

        /// <summary>
        /// True only when a stored hash matches the accepted legacy path but not
        /// the current path, so the live writer can replace a single old-schema
        /// document in place and then retire its sibling.
        ///
        /// Current and legacy seeds coincide for blobs stored without a GUID
        /// spelling, and a temporarily unchanged blob identity must not demote a
        /// correct document to "legacy" - it would then fall outside every
        /// freshness window and get deleted as stale.
        /// </summary>
        public static bool ShouldPromote(
            byte[]? storedHash,
            byte[]? currentHash,
            byte[] legacyHash
            )
        {
            // The final check rejects any stored hash that equals the current hash. When the
            // current and legacy seeds coincide this returns false, so a correct document is never
            // promoted as if it were legacy.
            return legacyHash != null
                && currentHash != null
                && IsUnchanged( storedHash, currentHash, legacyHash )
                && !IsUnchanged( storedHash, currentHash );
        }

        private static byte[] Sha256(
            string value
            )
        {
            using SHA256 sha256 = SHA256.Create();
            return sha256.ComputeHash( Encoding.UTF8.GetBytes( value ) );
        }

        private static byte[] ImageTextSha256(
            string? text,
            string? blobIdentity
            )
        {
            // The "\n#blob:" marker is appended even for a null or blank identity. An image hash
            // therefore never equals ForText of the same text.
            return Sha256(
                ( text ?? string.Empty )
                + "\n#blob:"
                + ( CanonicalBlobIdentity( blobIdentity ) ?? string.Empty )
                );
        }
    }
}
