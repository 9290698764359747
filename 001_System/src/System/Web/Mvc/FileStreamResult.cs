using System.IO;

namespace System.Web.Mvc;

/// <summary>
/// Copies a stream to the response body and disposes the stream afterwards.
/// </summary>
public class FileStreamResult : FileResult
{
    public FileStreamResult(Stream fileStream, string contentType)
        : base(contentType)
    {
        FileStream = fileStream ?? throw new ArgumentNullException(nameof(fileStream));
    }

    public Stream FileStream { get; }

    protected override void WriteFile(HttpResponseBase response)
    {
        // The stream is copied from its current position.
        using (FileStream)
        {
            FileStream.CopyTo(response.OutputStream);
        }
    }
}
