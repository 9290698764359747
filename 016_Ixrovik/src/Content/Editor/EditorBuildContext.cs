using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Ixrovik.Content.Editor
{
    /// <summary>
    /// Per-build settings for editor models. Database and language names are required; the other
    /// collaborators are optional and may be null.
    /// </summary>
    public sealed class EditorBuildContext
    {
        public EditorBuildContext(
            string databaseName,
            string languageName,
            string? requestOrigin = null,
            IEditorReferenceResolver? references = null,
            IContentAccess? access = null,
            Func<string, ContentStoreRegistration?>? findRegistration = null)
        {
            DatabaseName = databaseName
                ?? throw new ArgumentNullException(nameof(databaseName));
            LanguageName = languageName ?? throw new ArgumentNullException(nameof(languageName));
            RequestOrigin = requestOrigin;
            References = references;
            FindRegistration = findRegistration;
            Access = access;
        }

        public string DatabaseName { get; }

        public string LanguageName { get; }

        public string? RequestOrigin { get; }

        // Store-keyed resolution for contexts that already know which store every
        // item belongs to. Null falls back to the web context's resolution.
        public Func<string, ContentStoreRegistration?>? FindRegistration { get; }

        // The access path that read the source.
        public IContentAccess? Access { get; }

        public IEditorReferenceResolver? References { get; }

        /// <summary>
        /// The only mutable member, so it can be set after construction while the rest stay fixed.
        /// </summary>
        public string? ItemPath { get; set; }
    }
}
