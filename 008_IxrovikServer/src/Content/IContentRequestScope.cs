using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Content;

/// <summary>
/// A scope around a content request: runs the rest of the pipeline for the request.
/// </summary>
public interface IContentRequestScope
{
    /// <summary>
    /// Implementations must call next for the request to go on through the pipeline.
    /// </summary>
    Task InvokeAsync(HttpContext context, RequestDelegate next);
}
