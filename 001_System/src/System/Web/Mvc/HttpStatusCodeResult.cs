using System.Net;

using Microsoft.AspNetCore.Http.Features;

namespace System.Web.Mvc;

/// <summary>
/// Answers with a status code and an optional status description, and no body.
/// </summary>
public class HttpStatusCodeResult : ActionResult
{
    public HttpStatusCodeResult(int statusCode)
        : this(statusCode, null)
    {
    }

    public HttpStatusCodeResult(HttpStatusCode statusCode)
        : this((int)statusCode, null)
    {
    }

    public HttpStatusCodeResult(HttpStatusCode statusCode, string statusDescription)
        : this((int)statusCode, statusDescription)
    {
    }

    public HttpStatusCodeResult(int statusCode, string statusDescription)
    {
        StatusCode = statusCode;
        StatusDescription = statusDescription;
    }

    public int StatusCode { get; }

    public string StatusDescription { get; }

    public override void ExecuteResult(ControllerContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var response = context.HttpContext.Response;
        response.StatusCode = StatusCode;
        if (StatusDescription == null)
        {
            return;
        }

        response.StatusDescription = StatusDescription;
        // The description travels as the HTTP reason phrase, as under IIS. A reason phrase is one
        // line of visible ASCII, so any other description stays on the response object only.
        var feature = context.HttpContext.Inner?.Features.Get<IHttpResponseFeature>();
        if (feature != null && !context.HttpContext.Inner.Response.HasStarted && IsReasonPhrase(StatusDescription))
        {
            feature.ReasonPhrase = StatusDescription;
        }
    }

    private static bool IsReasonPhrase(string text)
    {
        foreach (var c in text)
        {
            if (c < 0x20 || c > 0x7E)
            {
                return false;
            }
        }

        return true;
    }
}
