using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.ComponentConversion;

/// <summary>
/// Plans the conversion of a page and builds its preview. Every outcome is explicit: a result,
/// or an error with a status code.
/// </summary>
[SessionState(SessionStateBehavior.Disabled)]
public class ComponentConversionController : BaseController
{
    private readonly ComponentConversionPlanner _planner;
    private readonly IContentStores _stores;
    private readonly ITraceLog _traceLog;

    public ComponentConversionController(
        ComponentConversionPlanner planner, ITraceLog traceLog, IContentStores? stores = null)
    {
        _planner = planner;
        _traceLog = traceLog;
        _stores = stores;
    }

    /// <summary>
    /// Builds the conversion plan against the requested page's saved state. The client sends the
    /// page and a target; the user is pinned here, and the page is only used when the signed-in
    /// user can write it.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Plan([JsonModelBinder] ConversionPlanRequest request)
    {
        // Authorization is checked before the body is looked at, so an anonymous caller gets 401
        // even with a malformed request.
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (request?.Page == null)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "A page is required.");
        }

        // LoadPage returns either a page or an error result, never both, which is why the page is
        // dereferenced with ! once the error is null.
        var (page, error) = LoadPage(request.Page);
        if (error != null)
        {
            return error;
        }

        try
        {
            // The user name comes from the ambient signed-in user, never from the request body, so
            // a client cannot plan as someone else.
            var plan = await _planner.BuildPlanAsync(
                request, page!, AmbientUser.UserName, ClientDisconnected());
            return JsonResult(plan);
        }
        catch (ConversionPlanException ex)
        {
            // Planner rule violations are the caller's problem, so their message goes back as a
            // 400 rather than being logged.
            return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // 499 is not a standard HTTP status; it marks a request the client abandoned, so the
            // cancellation is not logged as a failure.
            return new HttpStatusCodeResult(499);
        }
        catch (Exception ex)
        {
            _traceLog.Error<ComponentConversionController>(
                $"Component conversion plan failed: {ex.Message}", ex);
            return ErrorResult(
                HttpStatusCode.InternalServerError, $"The conversion could not be planned: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the preview from the request against the requested page.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Preview([JsonModelBinder] ConversionPreviewRequest request)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (request?.Page == null)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "A page is required.");
        }

        var (page, error) = LoadPage(request.Page);
        if (error != null)
        {
            return error;
        }

        try
        {
            var response = await _planner.PreviewAsync(
                request, page!, AmbientUser.UserName, ClientDisconnected());
            return JsonResult(response);
        }
        catch (OperationCanceledException)
        {
            return new HttpStatusCodeResult(499);
        }
        catch (Exception ex)
        {
            _traceLog.Error<ComponentConversionController>(
                $"Component conversion preview failed: {ex.Message}", ex);
            return ErrorResult(HttpStatusCode.InternalServerError, $"The preview failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads the page to convert. A reference that names no content store or no concrete language
    /// means no work, not a guess.
    /// </summary>
    private (ContentItemDescriptor? page, ActionResult? error) LoadPage(ItemDescriptor page)
    {
        if (string.IsNullOrWhiteSpace(page.Database))
        {
            return (null, ErrorResult(HttpStatusCode.BadRequest, "The page names no content store."));
        }

        // "*" is a wildcard rather than one language, so it is rejected along with a blank value
        // before any read happens.
        if (string.IsNullOrWhiteSpace(page.Language) || page.Language == "*")
        {
            return (null, ErrorResult(HttpStatusCode.BadRequest, "The page names no concrete language."));
        }

        ContentItemDescriptor? content;
        try
        {
            // A read that throws is logged as a warning and treated like a missing page, so both
            // cases give the caller the same 404.
            content = ContractServiceReads.Read(page, _stores, false);
        }
        catch (Exception ex)
        {
            _traceLog.Warn<ComponentConversionController>(
                $"Component conversion: the page could not be read: {ex.Message}");
            content = null;
        }

        if (content == null)
        {
            return (null, ErrorResult(HttpStatusCode.NotFound, "The page could not be loaded."));
        }

        // Write access is checked on the loaded item itself, so a page that exists but is
        // read-only to this user gives 403, not 404.
        if (!HasWriteAccess(content))
        {
            return (null, ErrorResult(HttpStatusCode.Forbidden, "You don't have write access to this page."));
        }

        return (content, null);
    }

    /// <summary>
    /// Cancellation follows the client connection; when the token cannot be read, work runs to
    /// completion instead of failing.
    /// </summary>
    private CancellationToken ClientDisconnected()
    {
        // HttpContext.Current can be unavailable on async-resumed continuations; token simply never trips.
        try
        {
            return Response.ClientDisconnectedToken;
        }
        catch
        {
            return CancellationToken.None;
        }
    }
}
