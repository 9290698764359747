/*
 * Declares image-dimension probing from a seekable stream and media-path resolution against a
 * named database.
 */
using System.Collections.Concurrent;

namespace Ixrovik.Media;

public interface IImageDimensionsProbe
{
    (int Width, int Height)? TryGetDimensions(Stream seekableSpool, string extension);
}

public interface IMediaResolver
{
    MediaBinary Resolve(MediaRequestPath request, string databaseName);
}
