namespace Ixrovik.Media;

/// <summary>
/// An upload's bytes, held in memory or in a spool file, seekable so they can be measured and then sent. Disposing
/// deletes the spool file.
/// </summary>
public sealed class MediaSpool : IDisposable
{
    private readonly string? _path;

    internal MediaSpool(Stream stream, string? path)
    {
        Stream = stream;
        _path = path;
    }

    public Stream Stream { get; }

    /// <summary>The number of bytes held.</summary>
    public long Length => Stream.Length;

    /// <summary>Moves back to the first byte.</summary>
    public void Rewind() => Stream.Position = 0;

    public void Dispose()
    {
        Stream.Dispose();
        if (_path != null)
        {
            try { File.Delete(_path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
