namespace System.Web.Mvc;

/// <summary>
/// Sends an in-memory byte array as the response body.
/// </summary>
public class FileContentResult : FileResult
{
    public FileContentResult(byte[] fileContents, string contentType)
        : base(contentType)
    {
        FileContents = fileContents ?? throw new ArgumentNullException(nameof(fileContents));
    }

    public byte[] FileContents { get; }

    protected override void WriteFile(HttpResponseBase response)
    {
        response.OutputStream.Write(FileContents, 0, FileContents.Length);
    }
}
