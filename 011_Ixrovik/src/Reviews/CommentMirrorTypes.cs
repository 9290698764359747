namespace Ixrovik.Reviews
{
    /// <summary>
    /// Comment ids first seen and adopted by a mirror refresh.
    /// </summary>
    public sealed class CommentMirrorSeen
    {
        public CommentMirrorSeen(
            IReadOnlyList<Guid> firstSeen,
            IReadOnlyList<Guid> adopted)
        {
            // Null lists become empty arrays, so both properties are never null.
            FirstSeen = firstSeen ?? Array.Empty<Guid>();
            Adopted = adopted ?? Array.Empty<Guid>();
        }

        public IReadOnlyList<Guid> FirstSeen { get; }
        public IReadOnlyList<Guid> Adopted { get; }
    }

    /// <summary>
    /// Page of comment entries plus the optional refresh outcome and its background work.
    /// </summary>
    public sealed class CommentMirrorPage
    {
        /// <summary>
        /// An empty page with no refresh outcome and background work that has already completed.
        /// </summary>
        public static readonly CommentMirrorPage None =
            new CommentMirrorPage(Array.Empty<CommentEntry>(), null, Task.CompletedTask);

        public CommentMirrorPage(
            IReadOnlyList<CommentEntry> entries,
            CommentMirrorRefresh pageRefresh,
            Task background)
        {
            // Entries must be provided, while a null background is replaced by a completed task so
            // callers can always await it.
            Entries = entries ?? throw new ArgumentNullException(nameof(entries));
            PageRefresh = pageRefresh;
            Background = background ?? Task.CompletedTask;
        }

        public IReadOnlyList<CommentEntry> Entries { get; }
        public CommentMirrorRefresh PageRefresh { get; }
        public Task Background { get; }
    }
}
