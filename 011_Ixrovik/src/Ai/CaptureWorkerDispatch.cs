using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.CaptureSidecar;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.Ai;

/// <summary>
/// The place that hands a call with NO open editor to a capture worker — the consumer that turns a request
/// for a worker-captured result into browser-bound work, and decides how its answer (or its absence)
/// reads.
/// </summary>
internal static class CaptureWorkerDispatch
{
    /// <summary>
    /// Error code reported when no worker is connected; paired with the message below.
    /// </summary>
    internal const string WorkerUnavailableCode = "capture-worker-unavailable";

    internal const string WorkerUnavailableMessage =
        "No capture worker is connected to this Ixrovik node, and a call without an open editor " +
        "has no browser to capture the page in. An administrator connects one under Settings > Capture service.";

    /// <summary>
    /// Screenshot scopes that need the live editor in the browser; matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> BrowserScopes = new(StringComparer.OrdinalIgnoreCase)
    {
        "editor-ui",
        "selection"
    };

    /// <summary>
    /// Whether the named call is a capture the worker performs — the two capture calls only.
    /// </summary>
    internal static bool IsWorkerDialogType(string dialogType) =>
        string.Equals(dialogType, "capture-page-screenshot", StringComparison.OrdinalIgnoreCase)
        || string.Equals(dialogType, "capture-page-dom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The parameters are the named call's raw JSON body, so the worker can find the payload
    /// it consumes without taking a dependency on the UI-shape class the controller reads
    /// privately. Returns false on a body that carries no parselable target: the caller then rejects the request up
    /// front rather than queue work that cannot resolve.
    /// </summary>
    internal static bool TryReadTarget(object parameters, out CapturePageTargetContext target, out string scope)
    {
        target = null;
        scope = null;
        if (parameters is null)
            return false;
        JObject wire;
        try
        {
            // The body arrives as an arbitrary object, so it is reshaped into JSON; a body that
            // cannot be serialised counts as no target.
            wire = JObject.FromObject(parameters);
        }
        catch (Exception)
        {
            return false;
        }
        scope = wire.Value<string>("scope");
        // The target is read from the "targetContext" property alone; a missing property leaves it
        // null and fails the check below.
        target = wire["targetContext"]?.ToObject<CapturePageTargetContext>();
        // Only coordinate version 1 is accepted; the item id must parse as a Guid.
        return target is not null
               && target.CoordinateVersion == 1
               && !string.IsNullOrWhiteSpace(target.Store)
               && Guid.TryParse(target.ItemId, out _)
               && !string.IsNullOrWhiteSpace(target.Language)
               // Acknowledged revision token, not an implicit "latest" selector.
               && target.Version.HasValue;
    }

    /// <summary>
    /// The worker performs the capture scopes that need no open editor: the whole page by version,
    /// or the parsed field DOM by resolving the same version server-side. Browser-bound selections stay local.
    /// </summary>
    internal static bool IsWorkerScope(string dialogType, string scope, bool targetOpenInSessionOfAccount)
    {
        // Only the screenshot capture has scopes that may stay in the browser; every other capture is worker-performed outright.
        // A "viewport" screenshot of a target open in the account's own session stays with the browser so the frontend captures
        // what the editor is showing.
        if (!string.Equals(dialogType, "capture-page-screenshot", StringComparison.OrdinalIgnoreCase))
            return true;
        // An explicit editor-ui or selection scope always stays in the browser, whether or not the
        // target is open.
        if (!string.IsNullOrWhiteSpace(scope) && BrowserScopes.Contains(scope))
            return false;
        // A missing scope counts as viewport, so a screenshot with no scope of an open target also
        // stays in the browser.
        var opaqueViewport = string.IsNullOrWhiteSpace(scope) || string.Equals(scope, "viewport", StringComparison.OrdinalIgnoreCase);
        return !(opaqueViewport && targetOpenInSessionOfAccount);
    }

    /// <summary>
    /// Resolves the target under the submitting account's authority, awaiting the resolution when impersonation flows across awaits
    /// and otherwise falling back to <see cref="ResolveAs"/>.
    /// </summary>
    internal static async Task<PageResolveOutcome> ResolveAsAsync(PageResolveService resolver, CaptureIdentity identity, CapturePageTargetContext target)
    {
        // Where impersonation would not survive an await, the synchronous path keeps the whole
        // call inside the impersonation scope.
        if (!ContentSubjects.ImpersonationFlowsAcrossAwaits)
            return ResolveAs(resolver, identity, target);
        if (resolver is null || identity is null || target is null || !Guid.TryParse(target.ItemId, out Guid itemId))
            return null;
        PageResolveOutcome outcome;
        // The await sits inside the using block so the resolution runs under the submitting
        // account throughout.
        using (ContentSubjects.ImpersonateAccount(identity.AccountName))
        {
            outcome = await resolver.ResolveAsync(new ResolvePageRequest
                                                  {
                                                      Store = target.Store,
                                                      ItemId = itemId,
                                                      Language = target.Language,
                                                      Version = target.Version,
                                                      SiteName = target.Site
                                                  })
                                    .ConfigureAwait(false);
        }
        // An outcome that is not Resolved, or carries no preview URL, counts as no rendering.
        return outcome?.Status == PageResolveStatus.Resolved && !string.IsNullOrWhiteSpace(outcome.Result?.PreviewUrl) ? outcome : null;
    }

    /// <summary>
    /// Resolves the target under the SUBMITTING account's authority, applied as the account, not as an anonymous identity.
    /// Null on any failure, and when the resolution does not complete at once: the caller answers that no page rendering is available.
    /// </summary>
    internal static PageResolveOutcome ResolveAs(PageResolveService resolver, CaptureIdentity identity, CapturePageTargetContext target)
    {
        if (resolver is null || identity is null || target is null || !Guid.TryParse(target.ItemId, out Guid itemId))
            return null;
        Task<PageResolveOutcome> pending;
        // Only the start of the resolution runs under impersonation; whatever continues after the
        // scope ends is not covered, which is why an incomplete task is not awaited.
        using (ContentSubjects.ImpersonateAccount(identity.AccountName))
        {
            pending = resolver.ResolveAsync(new ResolvePageRequest
                                            {
                                                Store = target.Store,
                                                ItemId = itemId,
                                                Language = target.Language,
                                                Version = target.Version,
                                                SiteName = target.Site
                                            });
        }
        // A resolution that is still running is given up at once instead of blocking on it.
        if (!pending.IsCompleted)
        {
            // A late failure is observed so it does not surface as an unobserved task exception.
            pending.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return null;
        }
        // Faulted, cancelled, unresolved or URL-less results all answer null.
        if (pending.Status != TaskStatus.RanToCompletion
            || pending.Result?.Status != PageResolveStatus.Resolved
            || string.IsNullOrWhiteSpace(pending.Result.Result?.PreviewUrl))
            return null;
        return pending.Result;
    }

    /// <summary>
    /// Assembles a worker job from content already resolved by <see cref="PageResolveService"/> under the submitting account's authority, not re-resolved here.
    /// </summary>
    internal static CaptureJob BuildJob(string callbackId, string dialogType, object parameters, CaptureIdentity identity, PageResolveOutcome resolved,
                                        IReadOnlyList<RenderingHostEntry> hosts = null)
    {
        // Assumes a resolved outcome with a result and a page item; ResolveAs and ResolveAsAsync
        // only return outcomes with a result carrying a preview URL.
        ItemDescriptor page = resolved.Result.PageItem;
        var target = new CaptureJobTarget
                     {
                         Store = page.Database,
                         ItemId = page.Id,
                         NativeId = page.NativeId,
                         Language = page.Language,
                         Version = page.Version,
                         Site = resolved.Result.Site?.Name
                     };
        string hostName = resolved.Result.RenderingHost?.Name;
        // Normalised against the configured rendering hosts, not passed through, so a base served through a proxy route
        // is fetched at that route's address.
        string previewUrl = WorkerPreviewUrl(resolved.Result.PreviewUrl, hostName, hosts);
        var requestHeaders = new List<string>();
        // The authority comes from the normalised address, so a proxy-route path, being relative,
        // adds no host header.
        string hostPort = HostPortOf(previewUrl);
        if (hostPort is not null)
            requestHeaders.Add(hostPort);
        // The host entry is derived from the normalised address so a proxy route names its own
        // host rather than the selected one.
        return new CaptureJob(callbackId, "cms", identity, dialogType, parameters, target, previewUrl, resolved.Result.RenderContext, HostEntryOf(previewUrl, hostName),
            requestHeaders);
    }

    /// <summary>
    /// Collapses the page's captured render address to the value a browser AT THE SERVER can follow. Bases the
    /// rendering-host configuration serves through a proxy map to their proxy addresses, and a value
    /// that is already relative is returned unchanged. A rendering host selected by name decides alone; otherwise
    /// the deepest holding proxy wins unless a directly serving base holds the URL at least as deep. The proxy address then carries
    /// the same content path inside the entry's name as the captured value carries inside its base.
    /// </summary>
    internal static string WorkerPreviewUrl(string previewUrl, string selectionName, IReadOnlyList<RenderingHostEntry> hosts)
    {
        // Relative addresses are already server-followable and pass through untouched, as do blank
        // ones.
        if (string.IsNullOrWhiteSpace(previewUrl) || previewUrl.StartsWith("/", StringComparison.Ordinal))
            return previewUrl;
        if (!Uri.TryCreate(previewUrl, UriKind.Absolute, out Uri page))
            return previewUrl;
        // The query and fragment are cut from the raw text, not from the Uri, so they are carried
        // over exactly as captured.
        int boundary = previewUrl.IndexOfAny(['?', '#']);
        string suffix = boundary < 0
                            ? string.Empty
                            : previewUrl.Substring(boundary);
        // A captured address already inside a gateway route needs no normalisation: the route key is parsed back off the path.
        if (CaptureCookieRules.ProxyHostOf(page.AbsolutePath) is not null)
            return page.AbsolutePath + suffix;
        IReadOnlyList<RenderingHostEntry> candidates = hosts ?? Array.Empty<RenderingHostEntry>();
        // A name with the "ixrovik.host." prefix is matched on the remainder, so
        // "ixrovik.host.web" selects the entry named "web".
        string hostName = selectionName is not null && selectionName.StartsWith("ixrovik.host.", StringComparison.OrdinalIgnoreCase)
                              ? selectionName.Substring("ixrovik.host.".Length)
                              : selectionName;
        // A selection by NAME is authoritative: its proxy route is used when it holds the URL, and otherwise the URL stays as captured.
        if (!string.IsNullOrWhiteSpace(hostName)
            && candidates.FirstOrDefault(entry => entry is not null && string.Equals(entry.Name, hostName, StringComparison.OrdinalIgnoreCase)) is { } selected)
        {
            int selectedAt = BasePathHolding(selected, page);
            // A named direct host, or a named proxy that does not hold the URL, leaves the URL as
            // captured; the depth contest below is skipped.
            if (selected.Mode == RenderingHostMode.Proxy && selectedAt >= 0)
                return ProxyPathOf(selected, page, selectedAt, suffix);
            return previewUrl;
        }

        // Among every entry whose base holds this URL, a DIRECT serving base at least as deep as every proxy's
        // wins and leaves the URL untouched; otherwise the deepest proxy (first declaration on a tie) gives the address.
        RenderingHostEntry proxyWinner = null;
        int proxyDepth = -1;
        int directDepth = -1;
        foreach (RenderingHostEntry entry in candidates)
        {
            // Entries without a name cannot form a proxy route, so they are ignored entirely.
            int depth = entry is null || string.IsNullOrWhiteSpace(entry.Name) ? -1 : BasePathHolding(entry, page);
            if (depth < 0)
            {
                continue;
            }

            if (entry.Mode != RenderingHostMode.Proxy)
            {
                directDepth = Math.Max(directDepth, depth);
            }
            else if (depth > proxyDepth)
            {
                proxyWinner = entry;
                proxyDepth = depth;
            }
        }

        // A tie goes to the direct base: direct at depth 5 against proxy at depth 5 leaves the URL
        // as captured.
        if (proxyWinner is null || directDepth >= proxyDepth)
            return previewUrl;
        return ProxyPathOf(proxyWinner, page, proxyDepth, suffix);
    }

    /// <summary>
    /// Whether the entry's base holds the URL, not a text prefix test: the URL must begin with the base's OWN path, so a
    /// Space whose base is the path "/deploy/site1" does not capture a sibling "/deploy/site2" URL. Returns the number of
    /// base-path characters the URL's path begins with, or -1 when this entry does not hold the URL.
    /// </summary>
    private static int BasePathHolding(RenderingHostEntry entry, Uri page)
    {
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out Uri configured))
        {
            // An unreadable base holds nothing.
            return -1;
        }

        if (!string.Equals(page.Scheme, configured.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(page.Host, configured.Host, StringComparison.OrdinalIgnoreCase)
            || page.Port != configured.Port)
        {
            return -1;
        }
        string basePath = configured.AbsolutePath.TrimEnd('/');
        // An empty base path, the host root, holds every path on that host with depth 0.
        if (basePath.Length > 0
            && !string.Equals(page.AbsolutePath, basePath, StringComparison.Ordinal)
            && !page.AbsolutePath.StartsWith(basePath + "/", StringComparison.Ordinal))
            return -1;
        return basePath.Length;
    }

    /// <summary>
    /// The proxy address for the content path below the entry's base, followed by the captured query and fragment.
    /// </summary>
    private static string ProxyPathOf(RenderingHostEntry entry, Uri page, int basePathLength, string suffix)
    {
        string rest = page.AbsolutePath.Substring(basePathLength);
        return "/ixrovik/proxy/" + entry.Name + (rest.Length == 0 ? "/" : rest) + suffix;
    }

    /// <summary>
    /// The rendering host the normalised address really lands on, for the cookie shedding (<see cref="CaptureCookieRules.Apply"/>)
    /// and the job's host entry: the proxy route's own name when the address is a proxy route, otherwise the selection name.
    /// </summary>
    internal static string HostEntryOf(string previewUrl, string selectionName)
    {
        string addressPath = CaptureCookieRules.PathOf(previewUrl);
        string proxyHost = addressPath is null ? null : CaptureCookieRules.ProxyHostOf(addressPath);
        return proxyHost ?? selectionName;
    }

    /// <summary>
    /// Lower-cased authority (host and port) of an absolute http(s) URL for the capture job's request headers, or null for anything else.
    /// </summary>
    internal static string HostPortOf(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri address))
            return null;
        // Only http and https give a header; other absolute schemes answer null.
        if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
            return null;
        return address.Host.ToLowerInvariant() + ":" + address.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps the worker's return reason to an error code; any unknown or null reason reads as a
    /// general failure.
    /// </summary>
    internal static string ReturnedCode(string reason)
    {
        switch (reason)
        {
            case "unclaimed":
                return "capture-worker-unclaimed";
            case "lease-expired":
                return "capture-worker-timeout";
            default:
                return "capture-worker-failed";
        }
    }

    internal static string ReturnedMessage(string reason)
    {
        switch (reason)
        {
            case "unclaimed":
                return "No capture worker took the capture in time (they may all be busy or disconnected). Try again shortly.";
            case "lease-expired":
                return "The capture worker did not finish the capture within its time budget.";
            default:
                // The raw reason text is placed into the user-visible message.
                return "The capture worker could not prepare the capture (" + reason + ").";
        }
    }

    /// <summary>
    /// Compact JSON failure body with success false, the code and the message.
    /// </summary>
    internal static string FailureJson(string errorCode, string message)
    {
        return new JObject
               {
                   ["success"] = false,
                   ["errorCode"] = errorCode,
                   ["error"] = message
               }.ToString(Formatting.None);
    }

    /// <summary>
    /// Best-effort resolution of the submitting account's current subject coordinate and security stamp. When
    /// the submitting account cannot be resolved to a subject (no subject service, or the account is not a member), the identity carries the bare executing account name.
    /// Null when there is no executing user.
    /// </summary>
    internal static async Task<CaptureIdentity> ResolveIdentityAsync(ExecutionIdentity execution, ICaptureSubjects subjects, CancellationToken cancellationToken)
    {
        // No user id means no executing user, so there is no identity to capture under.
        if (execution is null || string.IsNullOrWhiteSpace(execution.UserId))
            return null;
        CaptureSubject resolved = null;
        if (subjects is not null && !string.IsNullOrWhiteSpace(execution.AccountName))
        {
            try
            {
                // Lookup failures are swallowed, cancellation included, and the identity falls
                // back to the bare execution names.
                resolved = await subjects.FindAsync(execution.AccountName, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                resolved = null;
            }
        }

        string stableName = resolved?.AccountName;
        // A resolved account name replaces both the user id and the account name, so both carry
        // the subject's stable name; subject id and stamp stay null when unresolved.
        return new CaptureIdentity(stableName ?? execution.UserId, execution.UserDisplayName, resolved?.SubjectId, resolved?.SecurityStamp, stableName ?? execution.AccountName);
    }
}
