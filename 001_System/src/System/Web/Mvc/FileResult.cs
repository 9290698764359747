using Microsoft.Net.Http.Headers;

namespace System.Web.Mvc;

/// <summary>
/// Base of the results that send a file's bytes: sets the content type and, when a download name
/// is given, an attachment <c>Content-Disposition</c>, then lets the subclass write the body.
/// </summary>
public abstract class FileResult : ActionResult
{
    protected FileResult(string contentType)
    {
        if (string.IsNullOrEmpty(contentType))
        {
            throw new ArgumentException("The content type is null or empty.", nameof(contentType));
        }

        ContentType = contentType;
    }

    public string ContentType { get; }

    /// <summary>
    /// Empty or null sends the file inline, without a Content-Disposition header.
    /// </summary>
    public string FileDownloadName { get; set; }

    public override void ExecuteResult(ControllerContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var response = context.HttpContext.Response;
        response.ContentType = ContentType;
        if (!string.IsNullOrEmpty(FileDownloadName))
        {
            // SetHttpFileName writes both the quoted filename and the RFC 5987 filename* form, so
            // names outside ASCII survive.
            var disposition = new ContentDispositionHeaderValue("attachment");
            disposition.SetHttpFileName(FileDownloadName);
            response.Headers["Content-Disposition"] = disposition.ToString();
        }

        WriteFile(response);
    }

    protected abstract void WriteFile(HttpResponseBase response);
}
