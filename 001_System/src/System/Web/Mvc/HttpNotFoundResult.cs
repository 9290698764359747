/*
 * Fixes the status at 404; the parameterless constructor passes a null description, so the base
 * sets only the status code.
 */
using System.Net;

namespace System.Web.Mvc;

/// <summary>
/// A 404 Not Found answer.
/// </summary>
public class HttpNotFoundResult : HttpStatusCodeResult
{
    public HttpNotFoundResult()
        : this(null)
    {
    }

    public HttpNotFoundResult(string statusDescription)
        : base(HttpStatusCode.NotFound, statusDescription)
    {
    }
}
