namespace System.Web.Mvc;

/// <summary>
/// Writes a string to the response body. The status code is left as the action set it, so an
/// action may set an error status and still answer with a body.
/// </summary>
public class ContentResult : ActionResult
{
    public string Content { get; set; }

    /// <summary>
    /// Null leaves the response's content type untouched.
    /// </summary>
    public string ContentType { get; set; }

    public override void ExecuteResult(ControllerContext context)
    {
        var response = context.HttpContext.Response;
        if (!string.IsNullOrEmpty(ContentType))
        {
            response.ContentType = ContentType;
        }

        // A null Content answers with an empty body.
        if (Content != null)
        {
            response.Write(Content);
        }
    }
}
