using System.IO;

namespace System.Web.Mvc;

/// <summary>
/// Streams a file from disk to the response body.
/// </summary>
public class FilePathResult : FileResult
{
    public FilePathResult(string fileName, string contentType)
        : base(contentType)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentException("The file name is null or empty.", nameof(fileName));
        }

        FileName = fileName;
    }

    public string FileName { get; }

    protected override void WriteFile(HttpResponseBase response)
    {
        // A missing file throws FileNotFoundException, which the dispatcher turns into a 500.
        using var file = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        file.CopyTo(response.OutputStream);
    }
}
