namespace System.Web.Mvc;

/// <summary>
/// Redirects the client to <see cref="Url"/>: 301 when permanent, 302 otherwise.
/// </summary>
public class RedirectResult : ActionResult
{
    public RedirectResult(string url)
        : this(url, permanent: false)
    {
    }

    public RedirectResult(string url, bool permanent)
    {
        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("The URL is null or empty.", nameof(url));
        }

        Url = url;
        Permanent = permanent;
    }

    public bool Permanent { get; }

    public string Url { get; }

    public override void ExecuteResult(ControllerContext context)
    {
        var response = context.HttpContext.Response;
        // An application-relative "~/x" becomes "/x" on this host, which serves from the root.
        var location = Url.StartsWith("~/", StringComparison.Ordinal) ? Url.Substring(1) : Url;
        if (Permanent)
        {
            response.StatusCode = 301;
            response.Headers["Location"] = location;
        }
        else
        {
            response.Redirect(location, false);
        }
    }
}
