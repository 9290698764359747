using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Reviews;

namespace Ixrovik.Analytics;

/// <summary>
/// Reporting endpoints for content analytics.
/// </summary>
[SessionState(SessionStateBehavior.Disabled)]
public class AnalyticsController : BaseController
{
    private readonly AnalyticsService _service;
    private readonly ITraceLog _traceLog;

    public AnalyticsController(AnalyticsService service, ITraceLog traceLog)
    {
        _service = service;
        _traceLog = traceLog;
    }

    /// <summary>
    /// Analytics for one content item over a date range, optionally compared with another range.
    /// </summary>
    /// <param name="itemId">The item's id.</param>
    /// <param name="language">The language of the item to report on.</param>
    /// <param name="days">A trailing window length, used when neither explicit date is supplied.</param>
    /// <param name="compare">The comparison to make with the requested range.</param>
    /// <param name="store">The analytics store to read; defaults to the connection's.</param>
    [HttpGet]
    public Task<ActionResult> Page(Guid itemId, string language, string site = null, bool search = true,
        int? days = null, string start = null, string end = null, string compare = null,
        string compareStart = null, string compareEnd = null, string store = null)
    {
        var range = new AnalyticsRangeRequest
        {
            Days = days,
            StartDate = start,
            EndDate = end,
            Compare = compare,
            CompareStartDate = compareStart,
            CompareEndDate = compareEnd
        };
        return RunAsync(false, userName => _service.GetPageAnalyticsAsync(store, itemId, language, site, userName,
            search, range, System.Threading.CancellationToken.None));
    }

    /// <summary>
    /// Ranks the most-visited content, or searches a site.
    /// </summary>
    [HttpGet]
    public Task<ActionResult> Pages(string site = null, Guid? itemId = null, string language = null,
        string sort = null, int minViews = 100, int limit = 20, int days = 28, string store = null)
    {
        return RunAsync(false, userName => _service.FindPagesAsync(site, store, itemId, language, sort, minViews,
            limit, userName, System.Threading.CancellationToken.None, days: days));
    }

    /// <summary>
    /// Checks that a site's analytics store is configured and reachable. Requires administrator access.
    /// </summary>
    [HttpGet]
    public Task<ActionResult> Test(string site) => RunAsync(true, userName => _service.TestConnectionAsync(site, userName, System.Threading.CancellationToken.None));

    private async Task<ActionResult> RunAsync<T>(bool requireAdministrator, Func<string, Task<T>> action)
    {
        // Preview-user sessions are refused even when the caller is otherwise authorized.
        if ((requireAdministrator ? !EnsureAdministrator() : !IsAuthorized()) || PreviewUserHelper.IsPreviewUserLoggedIn())
        {
            return new HttpUnauthorizedResult();
        }
        var user = AmbientUser.UserName;
        try
        {
            var result = await action(user);
            return JsonResult(result);
        }
        catch (AnalyticsRangeException ex)
        {
            return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
        }
        catch (AnalyticsAccessException ex)
        {
            // Denied returns 403; every other lookup status returns 404.
            return ErrorResult(ex.Status == AnalyticsLookupStatus.Denied ? HttpStatusCode.Forbidden : HttpStatusCode.NotFound, ex.Message);
        }
        catch (Exception ex)
        {
            _traceLog.Error<AnalyticsController>("Analytics request failed", ex);
            // The exception message is included in the 500 response body as well as in the trace
            // log.
            return ErrorResult(HttpStatusCode.InternalServerError, "Analytics request failed: " + ex.Message);
        }
    }
}
