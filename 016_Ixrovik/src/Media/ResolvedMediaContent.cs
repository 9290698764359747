using Ixrovik.Content;

namespace Ixrovik.Media;

/// <summary>An upload's resolved metadata with its spooled bytes; disposing releases the spool.</summary>
public sealed class ResolvedMediaContent : IDisposable
{
    internal ResolvedMediaContent(MediaContent content, MediaSpool spool)
    {
        Content = content;
        Spool = spool;
    }

    public MediaContent Content { get; }

    public MediaSpool Spool { get; }

    public void Dispose() => Spool.Dispose();
}
