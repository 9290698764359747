/*
 * A base class for the API controllers, which filters every action and supplies shared helpers.
 * Before an action runs, OnActionExecuting marks the answer no-store and builds CsrfRequestFacts
 * from the request. It then runs RealtimeCsrfPolicy, writes the cookies that policy asks for, and
 * answers 410 to preview guests whose review has ended; either check can end the request before
 * the action runs. After the action, OnActionExecuted turns two known exceptions into JSON error
 * answers. The ErrorResult family, the license and feature gates, and the access checks on the
 * ambient user are helpers that derived actions call themselves.
 */
using Ixrovik.Content;
using Ixrovik.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Security;
using ServiceLocator = Ixrovik.DependencyInjection.ServiceLocator;

namespace Ixrovik
{
    /// <summary>
    /// Base for Ixrovik API controllers. Before each action it marks the answer no-store, runs the
    /// CSRF policy, sets its cookies and checks the review guest's standing, in that order.
    /// </summary>
    public class BaseController : Controller
    {
        /// <summary>
        /// Sent as the Summary of the 409 answer that OnActionExecuted builds for a
        /// SessionOwnershipException.
        /// </summary>
        public const string SessionOwnershipConflictSummary = "Session belongs to a different user";

        /// <summary>
        /// Copied into CsrfRequestFacts on each request, so a derived controller can override it to
        /// let RealtimeCsrfPolicy accept requests without the X-Ixrovik-Request header.
        /// </summary>
        protected virtual bool RequireIxrovikRequestHeader => true;

        protected override void OnActionExecuting(System.Web.Mvc.ActionExecutingContext filterContext)
        {
            // This runs first, so even a CSRF rejection or a review-ended answer goes out marked
            // no-store.
            MarkAnswerNoStore(filterContext);
            var request = filterContext.HttpContext.Request;
            var realtimeCsrfPolicy = RealtimeCsrfPolicy.Evaluate(CreateCsrfFacts(request));
            // The guard mode is read from host settings on each request and is used here only in
            // the log line.
            var csrfGuardMode = CsrfGuardPolicy.ParseMode(HostSettings.GetSetting("Ixrovik.CsrfGuard.Mode"));
            // Only refused decisions on unsafe methods are logged. Whether the request is then
            // rejected depends on realtimeCsrfPolicy.Allowed, checked below.
            if (realtimeCsrfPolicy.Decision?.IsUnsafeMethod == true && !realtimeCsrfPolicy.Decision.Allowed)
            {
                LogCsrfDecision(filterContext, csrfGuardMode, realtimeCsrfPolicy.Decision);
            }

            if (realtimeCsrfPolicy.CookieNames is not null)
            {
                // The header is written before the allow check, so the client learns the readable
                // cookie name even when this request is rejected.
                filterContext.HttpContext.Response.Headers["X-Ixrovik-CSRF-Cookie"] = realtimeCsrfPolicy.CookieNames.Readable;
            }

            if (!realtimeCsrfPolicy.Allowed)
            {
                // Setting Result stops MVC from running the action. Returning here also skips the
                // cookie writes and the review check.
                filterContext.Result = CreateCsrfRejection(filterContext, realtimeCsrfPolicy.Error!);
                return;
            }

            // Cookies are only written for requests the policy allowed.
            ApplyCookieInstructions(realtimeCsrfPolicy.Cookies);

            // All three conditions must hold, and the review lookup runs last, only for a
            // logged-in preview user on a controller that has not opted out.
            if (ChecksReviewGuestStanding
                && PreviewUserHelper.IsPreviewUserLoggedIn()
                && !ReviewGuestHasAssignment())
            {
                filterContext.HttpContext.Response.Headers["X-Ixrovik-Review-Ended"] = "true";
                // This gives the same status, message and reason as the
                // PreviewReviewEndedException branch in OnActionExecuted, so the client sees one
                // shape whether the check fails here or inside the action.
                filterContext.Result = ErrorResult(
                    HttpStatusCode.Gone,
                    "This review no longer exists: it was removed, or your invitation to it was withdrawn. Ask the person who invited you for a new link.",
                    "preview-review-ended");
                return;
            }

            base.OnActionExecuting(filterContext);
        }

        /// <summary>
        /// Every answer is no-store unless its action or controller declares otherwise.
        /// </summary>
        private void MarkAnswerNoStore(System.Web.Mvc.ActionExecutingContext filterContext)
        {
            // The attribute on the action or anywhere in the controller's type hierarchy (inherit:
            // true) leaves the cache headers to that code.
            var declaresItself = filterContext.ActionDescriptor?.IsDefined(typeof(OwnsResponseCachingAttribute), inherit: true) == true
                || GetType().IsDefined(typeof(OwnsResponseCachingAttribute), inherit: true);
            if (declaresItself)
            {
                return;
            }

            var cache = filterContext.HttpContext.Response.Cache;
            cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            cache.SetNoStore();
        }

        /// <summary>
        /// A controller may opt out of the review-ended notice.
        /// </summary>
        protected virtual bool ChecksReviewGuestStanding => true;

        /// <summary>
        /// Whether the preview guest's review still stands at this request.
        /// </summary>
        private static bool ReviewGuestHasAssignment()
        {
            var access = ServiceLocator.ServiceProvider?.GetService(typeof(Reviews.ReviewAccessService)) as Reviews.ReviewAccessService;
            // When no ReviewAccessService is registered, the guest counts as still having a
            // review, so no review-ended answer is sent.
            return access is null || access.HasOpenReviewFromContext();
        }

        private static ContentResult CreateCsrfRejection(
            System.Web.Mvc.ActionExecutingContext filterContext,
            string reason)
        {
            // The 403 carries the policy's reason as plain text, not the JSON ErrorSummaryResponse
            // that the ErrorResult methods produce.
            filterContext.HttpContext.Response.StatusCode = 403;
            filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
            return new ContentResult
            {
                Content = reason,
                ContentType = "text/plain"
            };
        }

        protected bool IsSameOriginRequest()
        {
            // With no request or no URL there is nothing to compare, and the check passes.
            var request = HttpContext?.Request;
            if (request?.Url is null)
            {
                return true;
            }

            var result = RealtimeCsrfPolicy.IsSameOrigin(CreateCsrfFacts(request));
            if (!result)
            {
                // The log shows the scheme and authority of the request URL, not the Origin
                // header.
                TraceLogResolver.Resolve().Warn<BaseController>(
                    $"Same-origin check failed: RawOrigin={request.Url?.GetLeftPart(UriPartial.Authority)}");
            }

            return result;
        }

        protected CsrfRequestFacts CreateCsrfFacts(HttpRequestBase request)
        {
            // ServerVariables can throw in some hosting setups. The catch keeps that from failing
            // the request, and the address then comes from UserHostAddress below.
            string remoteAddress = null;
            try
            {
                remoteAddress = request.ServerVariables?["REMOTE_ADDR"];
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(remoteAddress))
            {
                remoteAddress = request.UserHostAddress;
            }

            // ReadCookie is a delegate over the live cookie collection, so the policy reads only
            // the cookies it asks for, at the time it asks.
            return new CsrfRequestFacts
            {
                RawRequestUri = request.Url,
                HttpMethod = request.HttpMethod,
                Origin = request.Headers["Origin"],
                Referer = request.Headers["Referer"],
                IxrovikRequestHeader = request.Headers["X-Ixrovik-Request"],
                ReadCookie = name => request.Cookies[name]?.Value,
                HeaderToken = request.Headers["X-Ixrovik-CSRF-Token"],
                RequireIxrovikRequestHeader = RequireIxrovikRequestHeader,
                RemoteAddress = remoteAddress,
                ForwardedProto = request.Headers["X-Forwarded-Proto"],
                ForwardedHost = request.Headers["X-Forwarded-Host"],
                ForwardedPort = request.Headers["X-Forwarded-Port"],
            };
        }

        private void ApplyCookieInstructions(IxrovikCookieInstruction[] instructions)
        {
            // A null array writes nothing.
            foreach (var instruction in instructions ?? Array.Empty<IxrovikCookieInstruction>())
            {
                // Set replaces any cookie of the same name already on the response. Any SameSite
                // value other than Strict is written as Lax.
                Response.Cookies.Set(new HttpCookie(instruction.Name, instruction.Value)
                {
                    HttpOnly = instruction.HttpOnly,
                    Secure = instruction.Secure,
                    Path = instruction.Path,
                    SameSite = instruction.SameSite == IxrovikSameSite.Strict
                        ? SameSiteMode.Strict
                        : SameSiteMode.Lax
                });
            }
        }

        /// <summary>
        /// Each controller instance gets its own settings. Properties holding null are left out of
        /// the JSON rather than written as null.
        /// </summary>
        protected readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = Serialization.ClientJsonContractResolver.Api,
            NullValueHandling = NullValueHandling.Ignore,
            // When a DateTime crosses the wire, emit it in UTC.
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        protected ContentResult JsonResult(object data)
        {
            var serializedData = JsonConvert.SerializeObject(data, SerializerSettings);
            return Content(serializedData, "application/json");
        }

        protected override void OnActionExecuted(System.Web.Mvc.ActionExecutedContext filterContext)
        {
            // Only exceptions that no earlier filter has handled are mapped. Setting
            // ExceptionHandled keeps MVC from rethrowing the exception, so the JSON answer is sent
            // instead.
            if (filterContext.Exception is SessionOwnershipException && !filterContext.ExceptionHandled)
            {
                var log = TraceLogResolver.Resolve();
                // The user name falls back to "(anonymous)" when the ambient user has none.
                log.Warn<BaseController>(
                    $"Session ownership conflict; Path={filterContext.HttpContext?.Request?.RawUrl}; " +
                    $"User={AmbientUser.UserName ?? "(anonymous)"}");
                filterContext.Result = ErrorResult(HttpStatusCode.Conflict, SessionOwnershipConflictSummary);
                filterContext.ExceptionHandled = true;
            }
            else if (filterContext.Exception is PreviewReviewEndedException && !filterContext.ExceptionHandled)
            {
                var log = TraceLogResolver.Resolve();
                log.Warn<BaseController>(
                    "Review guest's review no longer exists; " +
                    $"Path={filterContext.HttpContext?.Request?.RawUrl}");
                filterContext.HttpContext.Response.Headers["X-Ixrovik-Review-Ended"] = "true";
                filterContext.Result = ErrorResult(
                    HttpStatusCode.Gone,
                    "This review no longer exists: it was removed, or your invitation to it was withdrawn. Ask the person who invited you for a new link.",
                    "preview-review-ended");
                filterContext.ExceptionHandled = true;
            }

            base.OnActionExecuted(filterContext);
        }

        /// <summary>
        /// Like the other ErrorResult overloads, this sets the status on the live Response before
        /// serializing, and the body is always JSON.
        /// </summary>
        protected ContentResult ErrorResult(HttpStatusCode statusCode, string error)
        {
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)statusCode;
            return JsonResult(new ErrorSummaryResponse { Summary = error });
        }

        protected ContentResult ErrorResult(HttpStatusCode statusCode, string error, string reason)
        {
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)statusCode;
            return JsonResult(new ErrorSummaryResponse { Summary = error, Reason = reason });
        }

        protected ContentResult ErrorResult(HttpStatusCode statusCode, ErrorSummaryResponse body)
        {
            // Without this IIS replaces the error status with its own page, and the
            // Summary the site wrote never reaches the client.
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)statusCode;
            return JsonResult(body);
        }

        protected ContentResult ContentWriteErrorResult(ContentWriteException error)
        {
            // The status comes from the failure body itself, not from the caller, so it matches
            // what ContentWriteFailureResponse.From chose.
            var body = ContentWriteFailureResponse.From(error);
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = body.StatusCode;
            return JsonResult(body);
        }

        protected ContentResult ConflictResult(object payload)
        {
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = (int)HttpStatusCode.Conflict;
            return JsonResult(payload);
        }

        protected static IEnumerable<string> GetUserRoleNames(ContentSubject user)
        {
            // A null user or a null RoleNames gives an empty list. Blank names are dropped, and
            // case-insensitive duplicates keep their first spelling, e.g. ["Editors", "editors", "
            // "] becomes ["Editors"].
            return user?.RoleNames?
                   .Where(r => !string.IsNullOrWhiteSpace(r))
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToList() ?? new List<string>();
        }

        protected static bool IsAuthorized()
        {
            if (AmbientUser.IsAuthenticated) return true;
            // An unauthenticated user still passes if the current host sign-in ticket can be
            // renewed. If there is no current ticket, the check fails.
            return Ixrovik.Security.HostSignInTickets.Current?.TryRenew() == true;
        }

        private static void LogCsrfDecision(
            System.Web.Mvc.ActionExecutingContext filterContext,
            CsrfGuardMode mode,
            CsrfGuardDecision decision)
        {
            var request = filterContext.HttpContext.Request;
            var userName = AmbientUser.UserName ?? "(anonymous)";
            var message =
                $"[IxrovikCsrfGuard] Mode={mode}; " +
                $"Reason={decision.Reason}; " +
                $"Method={request.HttpMethod}; " +
                $"Path={request.RawUrl}; " +
                $"User={userName}; " +
                $"RemoteIp={request.UserHostAddress}; " +
                $"HeaderPresent={decision.HeaderPresent}; " +
                $"OriginPresent={decision.OriginPresent}; " +
                $"RefererPresent={decision.RefererPresent}";

            TraceLogResolver.Resolve().Warn<BaseController>(message);
        }

        protected static bool HasWriteAccess(ContentItemDescriptor mainItem)
            => IsAmbientAdministrator() || AmbientCan(mainItem, Ixrovik.Content.Security.ContentAccessRight.Write);

        protected static bool HasReadAccess(ContentItemDescriptor mainItem)
            => IsAmbientAdministrator() || AmbientCan(mainItem, Ixrovik.Content.Security.ContentAccessRight.Read);

        protected static bool IsAmbientAdministrator()
            => ContentSubjects.DescribeAmbient()?.IsAdministrator == true;

        /// <summary>
        /// The getter runs on each access, so every use sees the user context registered for the
        /// current request.
        /// </summary>
        protected static Users.IUserContext AmbientUser => Users.RegisteredUserContext.Require();

        protected static string AmbientLanguageOrDefault
            => Globalization.AmbientLanguage.CurrentOrDefault("en");

        /// <summary>
        /// The descriptor gate for the ambient user. It answers Read and Write only.
        /// </summary>
        protected static bool AmbientCan(ContentItemDescriptor item, Ixrovik.Content.Security.ContentAccessRight right)
        {
            if (item is null)
                return false;

            // Anything other than a true answer from ContractAccess denies access. Note that Write
            // is checked with MayEdit, not with a Write-named call.
            return right switch
            {
                Ixrovik.Content.Security.ContentAccessRight.Read => Operations.ContractAccess.MayReadAt(
                    item.StoreId, item.Id, item.LanguageName, item.Version) == true,
                Ixrovik.Content.Security.ContentAccessRight.Write => Operations.ContractAccess.MayEdit(
                    item.StoreId, item.Id, item.LanguageName, item.Version) == true,
                _ => throw new ArgumentOutOfRangeException(nameof(right), right,
                    "The ambient descriptor gate answers Read and Write only."),
            };
        }

        /// <summary>
        /// Whether the current user is authorized and an administrator.
        /// </summary>
        protected bool EnsureAdministrator()
        {
            // This answers false rather than throwing, so the caller chooses the error response.
            if (!IsAuthorized())
            {
                return false;
            }
            return IsAmbientAdministrator();
        }

        /// <summary>
        /// Passed with the setup state to LicenseGatePolicy, so a derived controller can override
        /// it to stay usable while setup is incomplete.
        /// </summary>
        protected virtual bool AllowsSetupModeLicenseBypass => false;

        /// <summary>
        /// Ensures the current license has no validation errors.
        /// Throws an UnauthorizedAccessException when the license is invalid.
        /// </summary>
        protected void EnsureValidLicense()
        {
            var licenseService = GetLicenseService();
            var validationError = GetLicenseValidationError(licenseService);
            if (validationError != null)
            {
                // A null validation error means the license passed, e.g. through the setup-mode
                // bypass.
                throw new UnauthorizedAccessException(validationError);
            }
        }

        /// <summary>
        /// Ensures a specific feature is enabled/available on the current license.
        /// Throws an UnauthorizedAccessException if not authorized to perform such an operation.
        /// </summary>
        /// <param name="feature">Name of the feature to check for</param>
        protected void EnsureFeature(string feature)
        {
            if (!IsFeatureEnabled(feature, out var validationError))
            {
                throw new UnauthorizedAccessException(validationError);
            }
        }

        protected bool IsFeatureEnabled(string feature)
        {
            return IsFeatureEnabled(feature, out _);
        }

        protected bool IsFeatureEnabled(string feature, out string validationError)
        {
            validationError = GetFeatureValidationError(feature);
            return validationError == null;
        }

        private string GetFeatureValidationError(string feature)
        {
            // A blank feature name throws instead of producing a validation message, so both
            // IsFeatureEnabled overloads throw on it too.
            if (string.IsNullOrWhiteSpace(feature))
            {
                throw new ArgumentException("Feature name is required", nameof(feature));
            }

            var licenseService = GetLicenseService();
            var validationError = GetLicenseValidationError(licenseService);
            // A license error takes priority, so its message is returned and the feature lookup is
            // never made.
            if (validationError != null)
            {
                return validationError;
            }

            if (!licenseService.HasFeature(feature))
            {
                return $"Feature '{feature}' is not available with your current license.";
            }

            return null;
        }

        private static Licensing.LicenseService GetLicenseService()
        {
            var licenseService = ServiceLocator.ServiceProvider.GetService(typeof(Licensing.LicenseService))
                as Licensing.LicenseService;
            if (licenseService == null)
            {
                // With no registered LicenseService, every license and feature check throws rather
                // than answering.
                throw new InvalidOperationException("LicenseService not available");
            }

            return licenseService;
        }

        private string GetLicenseValidationError(Licensing.LicenseService licenseService)
        {
            // ValidateLicense is handed over as a delegate, so the policy decides whether license
            // validation runs at all.
            return Licensing.LicenseGatePolicy.Evaluate(
                ResolveSetupState(),
                AllowsSetupModeLicenseBypass,
                () => licenseService.ValidateLicense());
        }

        /// <summary>
        /// Resolves the current setup-state snapshot from the registered provider.
        /// An unresolvable provider fails closed as store-unavailable.
        /// </summary>
        private static Setup.SetupState ResolveSetupState()
        {
            try
            {
                var provider = ServiceLocator.ServiceProvider.GetService(typeof(Setup.ISetupStateProvider))
                    as Setup.ISetupStateProvider;

                // A missing provider, or a provider that returns null, gives the same
                // StoreUnavailable state as an exception thrown while reading it.
                return provider?.Get() ?? new Setup.SetupState.StoreUnavailable(
                    "settings-store-unavailable",
                    "ISetupStateProvider is not registered.");
            }
            catch (Exception ex)
            {
                return new Setup.SetupState.StoreUnavailable(
                    "settings-store-unavailable",
                    ex.Message);
            }
        }
    }
}
