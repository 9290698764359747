using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Web.Mvc.Hosting;

/// <summary>
/// An optional ambient scope wrapped around an action invocation, so framework services can
/// run the downstream action in a shared execution context.
/// </summary>
public interface IMvcActionScope
{
    /// <summary>
    /// An implementation must await the action exactly once for the action to run, and may wrap
    /// code around that call.
    /// </summary>
    Task InvokeAsync(HttpContext context, Func<Task> action);
}
