using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.CaptureSidecar;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.Capture;

/// <summary>
/// Xác thực một lượt capture bằng chính cookie đã phát cho job: cookie mang tài khoản
/// và job id; danh tính được nạp lại từ tài khoản đó, không từ người dùng hiện tại.
/// </summary>
internal static class CaptureAuthentication
{
    public const string Scheme = "Ixrovik.Capture";

    public const string JobClaim = "ixrovik:capture-job";

    /// <summary>
    /// Header mang lý do từ chối của cookie capture, đi kèm 401.
    /// </summary>
    public const string RefusalHeader = "X-Ixrovik-Capture-Refusal";

    /// <summary>
    /// Chọn scheme capture chỉ khi đường dẫn là đường chạy của capture, request có cookie
    /// capture và host có dịch vụ capture; ngược lại trả <c>null</c>.
    /// </summary>
    public static string Select(HttpContext context)
    {
        // All three must hold; a missing cookie or a host without a capture service leaves the
        // request to the other schemes.
        if (!CaptureCookieRules.IsRunAsPath(context.Request.Method, context.Request.Path.Value)
            || !context.Request.Cookies.ContainsKey("ixrovik-capture")
            || context.RequestServices.GetService<CaptureService>() is null)
        {
            return null;
        }
        return Scheme;
    }

    public static AuthenticationBuilder AddIxrovikCaptureAuthentication(this AuthenticationBuilder builder)
        => builder.AddScheme<AuthenticationSchemeOptions, CaptureAuthenticationHandler>(Scheme, _ => { });
}

/// <summary>
/// Xác thực lượt chạy bằng cookie capture: kiểm cookie, kiểm phạm vi đường dẫn, nạp lại
/// danh tính của tài khoản và gắn claim job.
/// </summary>
internal sealed class CaptureAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public CaptureAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Both services are optional, so a host without capture falls through with no result
        // instead of failing.
        var captures = Context.RequestServices.GetService<CaptureService>();
        var principals = Context.RequestServices.GetService<ICapturePrincipals>();
        if (captures is null || principals is null
            || !Request.Cookies.TryGetValue("ixrovik-capture", out var token))
        {
            // Không có cookie capture: để các scheme khác xử lý.
            return AuthenticateResult.NoResult();
        }

        // The current UTC time is passed in so expiry is judged against the request's moment.
        var decision = await CaptureCookieRules.ValidateAsync(
                captures, token, DateTime.UtcNow, Context.RequestAborted)
            .ConfigureAwait(false);
        var grant = decision.Grant;
        if (grant is null)
        {
            return Refuse(decision.Refusal ?? "capture-cookie-invalid");
        }

        // Scope is checked before the identity is loaded, so an out-of-scope path is refused
        // without a user-store lookup.
        var scope = CaptureCookieRules.CheckScope(
            grant, Request.Path.Value ?? string.Empty, RuntimeAuthenticationPipeline.IsDocumentNavigation(Request));
        if (scope is not null)
        {
            return Refuse(scope);
        }

        // The identity is rebuilt from the frozen subject and stamp, never from the caller's own
        // session.
        var principal = await principals.PrincipalOfAsync(
                grant.Payload.SubjectId, grant.Payload.SecurityStamp, Context.RequestAborted)
            .ConfigureAwait(false);
        // A null here covers a disabled account, a missing one and a stamp changed during the
        // capture.
        if (principal is null)
        {
            // Tài khoản bị khoá hoặc đổi stamp trong lượt capture.
            return Refuse("capture-identity-changed");
        }

        ((ClaimsIdentity)principal.Identity)
            .AddClaim(new Claim(CaptureAuthentication.JobClaim, grant.Payload.JobId));

        // The ticket carries the job claim added above, so later handlers can tell which job made
        // the request.
        return AuthenticateResult.Success(new AuthenticationTicket(principal, CaptureAuthentication.Scheme));
    }

    /// <summary>
    /// Ghi log lý do từ chối và ghim nó vào header khi response chưa bắt đầu.
    /// </summary>
    private AuthenticateResult Refuse(string code)
    {
        // The refusal code appears in both the log and the header, so a refused worker can report
        // why.
        Logger.LogInformation(
            "[Capture] A capture cookie was not honoured for {Method} {Path}: {Refusal}.",
            Request.Method, Request.Path, code);
        // Headers cannot be set once the response has started; setting them then would throw.
        if (!Response.HasStarted)
        {
            Response.Headers[CaptureAuthentication.RefusalHeader] = code;
        }
        return AuthenticateResult.Fail(code);
    }
}
