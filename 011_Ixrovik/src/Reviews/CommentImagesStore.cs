/*
 * Stores uploaded comment images as binary rows in one SQL Server table and links them to saved
 * comments. Each image has a scope. Review images are tied to an exact store, item, language and
 * version, while task images are tied to an id only. RequireScope enforces this before an insert
 * and before a review link, and BindScope writes the three coordinate columns the same way for
 * both statements. An image can be inserted with no comment, referenced in comment text through
 * GetImageUrl, found again by ExtractImageIds, and then claimed by LinkToCommentAsync once the
 * comment id is known. Each call opens and disposes its own connection, so the store keeps no
 * state except the connection string.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Storage for comment images stored directly in SQL Server.
    /// </summary>
    public class CommentImagesStore
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes, declared as a long like the FileSize values it would
        /// be compared with.
        /// </summary>
        public const long MaxImageBytes = 5 * 1024 * 1024;
        /// <summary>
        /// Review and task are the only two scopes IsKnownScope accepts, and the comparison is
        /// case-sensitive.
        /// </summary>
        public const string ReviewScope = "review";
        public const string TaskScope = "task";
        /// <summary>
        /// This must match the literal path in ImageReferencePattern, or URLs built by GetImageUrl
        /// would not be found again by ExtractImageIds.
        /// </summary>
        public const string ImageUrlPrefix = "/ixrovik/comments/image?id=";

        /// <summary>
        /// Captures a GUID in hyphenated D form after the image URL path, accepting hex in either
        /// case; the escaped ? matches the literal query mark. The pattern is not anchored, so a
        /// URL inside Markdown image syntax still matches.
        /// </summary>
        private static readonly Regex ImageReferencePattern = new Regex(
            @"/ixrovik/comments/image\?id=([0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private readonly string _connectionString;

        public CommentImagesStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The comparison is ordinal, so null, an empty string or "Review" all return false.
        /// </summary>
        public static bool IsKnownScope(string scope)
        {
            return string.Equals(scope, ReviewScope, StringComparison.Ordinal)
                || string.Equals(scope, TaskScope, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only review-scope images can match, so task images always return false. Every coordinate
        /// must be equal, so an image uploaded against version 3 does not match a comment on
        /// version 4 of the same item.
        /// </summary>
        public static bool MatchesReviewOwner(CommentImage image, Comment comment)
        {
            return image != null && comment != null
                && image.Scope == ReviewScope
                && CommentIdentity.IsFullyQualified(comment)
                && image.ScopeId == comment.MainItemId
                && image.ScopeStore == comment.MainItemStore
                && image.ScopeLanguage == comment.Language
                && image.ScopeVersion == comment.Version;
        }

        /// <summary>
        /// Throws ArgumentException instead of returning false, so InsertAsync and
        /// LinkToCommentAsync stop before touching the database. For example, ("review", id, store,
        /// lang, 0) passes if the store and language checks pass, but version null or -1 fails.
        /// ("task", id, null, null, null) passes, while ("task", id, "x", null, null) throws.
        /// </summary>
        internal static void RequireScope(string scope, Guid? id, string store, string language, int? version)
        {
            // Guid.Empty is treated as missing, the same as null.
            if (!IsKnownScope(scope) || id == null || id == Guid.Empty)
            {
                throw new ArgumentException("An explicit comment image scope is required.");
            }

            if (scope == ReviewScope
                && (!CommentIdentity.IsStore(store)
                    || !CommentIdentity.IsLanguage(language)
                    || version == null
                    || version < 0))
            {
                throw new ArgumentException("Review images require the exact store/item/locale/version of the composer.");
            }

            // Task images must leave all three coordinate columns null.
            if (scope == TaskScope && (store != null || language != null || version != null))
            {
                throw new ArgumentException("Task image scope is an application identity, not a content coordinate.");
            }
        }

        /// <summary>
        /// Adds the three coordinate parameters with explicit SQL types and sizes and maps null to
        /// DBNull, so insert and link bind them identically.
        /// </summary>
        private static void BindScope(
            SqlCommand command,
            string store,
            string language,
            int? version)
        {
            command.Parameters.Add("@ScopeStore", SqlDbType.NVarChar, 450).Value = (object)store ?? DBNull.Value;
            command.Parameters.Add("@ScopeLanguage", SqlDbType.NVarChar, 50).Value = (object)language ?? DBNull.Value;
            command.Parameters.Add("@ScopeVersion", SqlDbType.Int).Value = (object)version ?? DBNull.Value;
        }

        /// <summary>
        /// Canonical URL used by both the Markdown renderer and managed review editors.
        /// Kept here so rendering, ownership recovery, and storage compare one spelling.
        /// </summary>
        public static string GetImageUrl(Guid imageId)
        {
            // The D format gives lowercase hex groups joined by hyphens, which is the shape
            // ImageReferencePattern expects.
            return ImageUrlPrefix + imageId.ToString("D");
        }

        /// <summary>
        /// Parses native comment body text for our own image URLs. Results are distinct and
        /// ordered by first appearance so callers can link deterministically.
        /// </summary>
        public static IReadOnlyList<Guid> ExtractImageIds(string commentText)
        {
            // Null or empty text yields an empty list, not null.
            if (string.IsNullOrEmpty(commentText))
            {
                return Array.Empty<Guid>();
            }

            var ids = new List<Guid>();
            foreach (Match match in ImageReferencePattern.Matches(commentText))
            {
                // TryParse guards the capture, and the all-zero GUID is skipped. Uppercase and
                // lowercase spellings of one id parse to the same Guid and collapse in Distinct.
                if (Guid.TryParse(match.Groups[1].Value, out var id) && id != Guid.Empty)
                {
                    ids.Add(id);
                }
            }

            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Inspects leading bytes for a supported image format rather than trusting the extension.
        /// </summary>
        public static string SniffImageContentType(byte[] bytes)
        {
            // Twelve bytes are required because the WebP check reads bytes 8 to 11, so shorter
            // input returns null even when it starts with a PNG signature.
            if (bytes == null || bytes.Length < 12)
            {
                return null;
            }

            // The checks run in order and the first matching signature wins; anything unrecognised
            // returns null.
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                return "image/png";
            }

            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return "image/jpeg";
            }

            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
            {
                return "image/gif";
            }

            // WebP is checked in two places, the first four bytes and bytes 8 to 11, skipping
            // bytes 4 to 7, which hold the RIFF size and vary from file to file.
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
                && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            {
                return "image/webp";
            }

            return null;
        }

        /// <summary>
        /// Validates the scope, fills in a new ImageId and a UTC upload time when they are unset,
        /// and writes one row. The passed object is modified, so the caller can read the generated
        /// ImageId afterwards.
        /// </summary>
        public async Task InsertAsync(CommentImage image)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }
            // Runs before any defaults are assigned, so an invalid scope throws and leaves the
            // image unchanged.
            RequireScope(image.Scope, image.ScopeId, image.ScopeStore, image.ScopeLanguage, image.ScopeVersion);

            if (image.ImageId == Guid.Empty)
            {
                image.ImageId = Guid.NewGuid();
            }

            if (image.UploadedAt == default)
            {
                image.UploadedAt = DateTime.UtcNow;
            }

            const string sql = @"
INSERT INTO [Ixrovik.Comments.Images] (ImageId, Scope, ScopeId, CommentId, ContentType, FileName, FileSize, Content, UploadedBy, UploadedAt, ScopeStore, ScopeLanguage, ScopeVersion)
VALUES (@ImageId, @Scope, @ScopeId, @CommentId, @ContentType, @FileName, @FileSize, @Content, @UploadedBy, @UploadedAt, @ScopeStore, @ScopeLanguage, @ScopeVersion);";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@ImageId", image.ImageId);
                command.Parameters.AddWithValue("@Scope", image.Scope);
                command.Parameters.AddWithValue("@ScopeId", (object)image.ScopeId ?? DBNull.Value);
                BindScope(command, image.ScopeStore, image.ScopeLanguage, image.ScopeVersion);
                command.Parameters.AddWithValue("@CommentId", (object)image.CommentId ?? DBNull.Value);
                command.Parameters.AddWithValue("@ContentType", image.ContentType);
                // A null FileName is stored as "image", and a null UploadedBy is stored as an
                // empty string.
                command.Parameters.AddWithValue("@FileName", image.FileName ?? "image");
                command.Parameters.AddWithValue("@FileSize", image.FileSize);
                // Size -1 maps to varbinary(max), so the content is not cut off at 8000 bytes.
                command.Parameters.Add("@Content", SqlDbType.VarBinary, -1).Value = (object)image.Content;
                command.Parameters.AddWithValue("@UploadedBy", image.UploadedBy ?? string.Empty);
                command.Parameters.AddWithValue("@UploadedAt", image.UploadedAt);

                // The connection opens only after all parameters are bound, and the using blocks
                // dispose it even if execution throws.
                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Ties images to a saved comment. Only unattached, same-scope, same-user images are
        /// accepted; stranger IDs are ignored so authorization stays recomputable.
        /// </summary>
        public async Task<int> LinkToCommentAsync(
            IEnumerable<Guid> imageIds,
            string scope,
            Guid commentId,
            string uploadedBy,
            Guid? scopeId = null,
            string scopeStore = null,
            string scopeLanguage = null,
            int? scopeVersion = null)
        {
            // Null input counts as empty, and empty GUIDs and duplicates are removed so each id
            // gets exactly one parameter.
            var distinctIds = (imageIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
            // Returns 0 without touching the database when there are no ids, the comment id is
            // empty or the scope is unknown, so callers can treat 0 as nothing linked.
            if (distinctIds.Count == 0 || commentId == Guid.Empty || !IsKnownScope(scope))
            {
                return 0;
            }
            // Only review links are validated here. Task links bind whatever coordinates were
            // passed, and the SQL ignores them for task scope.
            if (scope == ReviewScope)
            {
                RequireScope(scope, scopeId, scopeStore, scopeLanguage, scopeVersion);
            }

            // Builds the placeholders @Id0, @Id1 and so on so the IN list stays parameterised;
            // three ids give "@Id0, @Id1, @Id2".
            var idList = distinctIds.Select((_, index) => $"@Id{index}").ToList();
            // A row is updated when its scope matches, and for review rows all four coordinates
            // must match too. It must also be either unattached and uploaded by the same user
            // (ignoring case) or already linked to this comment. That last case makes re-saving a
            // comment count its images again instead of returning 0.
            string sql = @"
UPDATE [Ixrovik.Comments.Images]
SET CommentId = @CommentId
WHERE Scope = @Scope
  AND (@Scope = N'task' OR (ScopeId = @ScopeId AND ScopeStore = @ScopeStore AND ScopeLanguage = @ScopeLanguage AND ScopeVersion = @ScopeVersion))
  AND ImageId IN (" + string.Join(", ", idList) + @")
  AND ((CommentId IS NULL AND LOWER(UploadedBy) = LOWER(@UploadedBy)) OR CommentId = @CommentId);";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@CommentId", commentId);
                command.Parameters.AddWithValue("@Scope", scope);
                // Typed explicitly because a null ScopeId becomes DBNull, which carries no type
                // AddWithValue could infer.
                command.Parameters.Add("@ScopeId", SqlDbType.UniqueIdentifier).Value = (object)scopeId ?? DBNull.Value;
                BindScope(command, scopeStore, scopeLanguage, scopeVersion);
                command.Parameters.AddWithValue("@UploadedBy", uploadedBy ?? string.Empty);
                for (var i = 0; i < distinctIds.Count; i++)
                {
                    command.Parameters.AddWithValue(idList[i], distinctIds[i]);
                }

                await connection.OpenAsync();
                // Returns the number of rows updated. This can be lower than the number of ids
                // passed when some belong to other users, scopes or comments.
                return await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Gets a comment image by ID including content.
        /// </summary>
        public async Task<CommentImage> GetAsync(Guid imageId)
        {
            // Returns null when no row has this id; a found row includes the full Content blob.
            const string sql = @"
SELECT ImageId, Scope, ScopeId, CommentId, ContentType, FileName, FileSize, Content, UploadedBy, UploadedAt, ScopeStore, ScopeLanguage, ScopeVersion
FROM [Ixrovik.Comments.Images]
WHERE ImageId = @ImageId;";

            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@ImageId", imageId);

                await connection.OpenAsync();
                // SingleRow tells the provider that only the first row is needed.
                using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow))
                {
                    if (!await reader.ReadAsync())
                    {
                        return null;
                    }

                    // Only the nullable columns (ScopeId, CommentId and the three coordinates) are
                    // checked with IsDBNull; the rest are read directly and throw if the database
                    // holds NULL. FileSize must be a bigint column for GetInt64 to succeed.
                    return new CommentImage
                    {
                        ImageId = reader.GetGuid(0),
                        Scope = reader.GetString(1),
                        ScopeId = reader.IsDBNull(2) ? null : reader.GetGuid(2),
                        CommentId = reader.IsDBNull(3) ? null : reader.GetGuid(3),
                        ContentType = reader.GetString(4),
                        FileName = reader.GetString(5),
                        FileSize = reader.GetInt64(6),
                        Content = (byte[])reader["Content"],
                        UploadedBy = reader.GetString(8),
                        UploadedAt = reader.GetDateTime(9),
                        ScopeStore = reader.IsDBNull(10) ? null : reader.GetString(10),
                        ScopeLanguage = reader.IsDBNull(11) ? null : reader.GetString(11),
                        ScopeVersion = reader.IsDBNull(12) ? null : reader.GetInt32(12),
                    };
                }
            }
        }
    }
}
