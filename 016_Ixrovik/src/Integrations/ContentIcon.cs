using System;

namespace Ixrovik.Integrations
{
    /// <summary>
    /// An image the content agent serves as an icon.
    /// </summary>
    public sealed class ContentIcon
    {
        /// <param name="content">The image itself; never null.</param>
        /// <param name="contentType">The image's media type; never null.</param>
        /// <param name="cacheDuration">Overrides the agent's default for how long a browser may keep the image.</param>
        public ContentIcon(byte[] content, string contentType, TimeSpan? cacheDuration = null)
        {
            // The array is kept as given, so later changes to it by the caller show through.
            Content = content ?? throw new ArgumentNullException(nameof(content));
            ContentType = contentType ?? throw new ArgumentNullException(nameof(contentType));
            // Null keeps the agent's default; a value replaces it for this icon only.
            CacheDuration = cacheDuration;
        }

        public byte[] Content { get; }

        public string ContentType { get; }

        /// <summary>
        /// Null means the agent's default.
        /// </summary>
        public TimeSpan? CacheDuration { get; }
    }
}
