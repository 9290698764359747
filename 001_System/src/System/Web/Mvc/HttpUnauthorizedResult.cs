/*
 * Fixes the status at 401; without a description the base sets only the status code and no reason
 * phrase.
 */
using System.Net;

namespace System.Web.Mvc;

/// <summary>
/// A 401 Unauthorized answer.
/// </summary>
public class HttpUnauthorizedResult : HttpStatusCodeResult
{
    public HttpUnauthorizedResult()
        : this(null)
    {
    }

    public HttpUnauthorizedResult(string statusDescription)
        : base(HttpStatusCode.Unauthorized, statusDescription)
    {
    }
}
