/*
 * Abstract base for MVC-style controllers. The request, response and server accessors read through
 * ControllerContext and give null until it is set. The two virtual hooks do nothing unless
 * overridden, and the protected helpers only construct result objects, so nothing is written to
 * the response here. Dispose follows the standard pattern, with an empty Dispose(bool) for
 * subclasses to override.
 */
using System.IO;
using System.Text;

using Microsoft.AspNetCore.Http;

using Newtonsoft.Json;

namespace System.Web.Mvc;

public abstract class Controller : IDisposable
{
    /// <summary>
    /// The setter is internal, so only code in this assembly assigns the context; until then the
    /// accessors below return null.
    /// </summary>
    public ControllerContext ControllerContext { get; internal set; }
    public HttpContextBase HttpContext => ControllerContext?.HttpContext;
    public HttpRequestBase Request => HttpContext?.Request;
    public HttpResponseBase Response => HttpContext?.Response;
    public HttpServerUtilityBase Server => HttpContext?.Server;

    protected internal virtual void OnActionExecuting(ActionExecutingContext filterContext) { }
    protected internal virtual void OnActionExecuted(ActionExecutedContext filterContext) { }

    /// <summary>
    /// Defaults to AllowGet, unlike the other overloads, which leave JsonRequestBehavior unset.
    /// </summary>
    protected internal JsonResult Json(object data)
        => new JsonResult { Data = data, JsonRequestBehavior = JsonRequestBehavior.AllowGet };

    protected internal JsonResult Json(object data, JsonRequestBehavior behavior)
        => new JsonResult { Data = data, JsonRequestBehavior = behavior };

    protected internal JsonResult Json(object data, string contentType)
        => new JsonResult { Data = data, ContentType = contentType };

    protected internal JsonResult Json(object data, JsonSerializerSettings settings)
        => new JsonResult { Data = data, SerializerSettings = settings };

    protected internal ContentResult Content(string content)
        => new ContentResult { Content = content };

    protected internal ContentResult Content(string content, string contentType)
        => new ContentResult { Content = content, ContentType = contentType };

    /// <summary>
    /// Appends the encoding's WebName as the charset, so "text/plain" with UTF-8 becomes
    /// "text/plain; charset=utf-8". A null encoding throws NullReferenceException.
    /// </summary>
    protected internal ContentResult Content(string content, string contentType, Encoding contentEncoding)
        => new ContentResult { Content = content, ContentType = contentType + "; charset=" + contentEncoding.WebName };

    protected internal FileContentResult File(byte[] fileContents, string contentType)
        => new FileContentResult(fileContents, contentType);

    protected internal FileContentResult File(byte[] fileContents, string contentType, string fileDownloadName)
        => new FileContentResult(fileContents, contentType) { FileDownloadName = fileDownloadName };

    protected internal FilePathResult File(string fileName, string contentType)
        => new FilePathResult(fileName, contentType);

    protected internal FileStreamResult File(Stream fileStream, string contentType)
        => new FileStreamResult(fileStream, contentType);

    protected internal FileStreamResult File(Stream fileStream, string contentType, string fileDownloadName)
        => new FileStreamResult(fileStream, contentType) { FileDownloadName = fileDownloadName };

    /// <summary>
    /// Always a temporary redirect; no permanent variant is offered here.
    /// </summary>
    protected internal RedirectResult Redirect(string url)
        => new RedirectResult(url, permanent: false);

    protected internal HttpNotFoundResult HttpNotFound()
        => new HttpNotFoundResult();

    protected internal HttpNotFoundResult HttpNotFound(string statusDescription)
        => new HttpNotFoundResult(statusDescription);

    protected virtual void Dispose(bool disposing) { }

    public void Dispose()
    {
        Dispose(true);
        // Suppressing finalization does no harm without a finalizer, and it stops a finalizer
        // added by a derived type from running after Dispose.
        GC.SuppressFinalize(this);
    }
}
