using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar;

/// <summary>Judges run-as paths: /ixrovik/proxy/&lt;host entry&gt;/... and /-/media/... Everything else is refused (no admin, no login).</summary>
public static class CaptureCookieRules
{
    public const string CookieInvalid = "capture-cookie-invalid";
    public const string AttemptEnded = "capture-attempt-ended";
    public const string PageMismatch = "capture-page-mismatch";
    private const string ProxyPrefix = "/ixrovik/proxy/";

    /// <summary>The one check per request: cookie signature and expiry → attempt still live → subject stamp still current.
    /// A bad cookie refuses with capture-cookie-invalid, an ended attempt with capture-attempt-ended and a stale stamp with
    /// capture-identity-changed.</summary>
    public static async Task<CaptureCookieDecision> ValidateAsync(CaptureService service, string? cookieValue, DateTime utcNow, CancellationToken cancellationToken)
    {
        if (service is null)
            throw new ArgumentNullException(nameof(service));
        // A null payload covers every cookie the signer will not vouch for (absent, forged or past
        // expiry), so all of them share one refusal code.
        var payload = service.Cookies.Read(cookieValue, utcNow);
        if (payload is null)
            return CaptureCookieDecision.Refuse(CookieInvalid);
        var job = service.Jobs.FindJob(payload.JobId);
        // The job must still be on offer and this exact attempt its live worker owner; a cookie
        // from a reclaimed or lease-expired attempt stops here even before its own expiry.
        if (job is null || !service.Jobs.IsAttemptActive(payload.JobId, payload.AttemptId))
            return CaptureCookieDecision.Refuse(AttemptEnded);
        // Checked last because it may await the subject store; a password, role or sign-out change
        // moves the stamp, and every cookie that carries the old one is refused.
        if (!await service.Subjects.IsCurrentAsync(payload.SubjectId, payload.SecurityStamp, cancellationToken).ConfigureAwait(false))
            return CaptureCookieDecision.Refuse("capture-identity-changed");
        return CaptureCookieDecision.Admit(new CaptureCookieGrant(payload, job));
    }

    /// <summary>Is the path one the browser may run as? Serve and media paths only, never a write verb.</summary>
    public static bool IsRunAsPath(string? method, string? path)
    {
        // Only GET and HEAD pass, so a run-as cookie can read but never drive a write, whatever
        // the path.
        if (string.IsNullOrEmpty(path) || (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && !string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase)))
            return false;
        return path.StartsWith(ProxyPrefix, StringComparison.OrdinalIgnoreCase) || IsMediaPath(path);
    }

    /// <summary>The shared media root: nothing is rewritten under it, so serving it is plain forwarding.</summary>
    public static bool IsMediaPath(string path)
    {
        return path.StartsWith("/-/media/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/~/media/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/-/media", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/~/media", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The scope gate for run-as serves; null admits, otherwise the reason code. Media belongs to every grant;
    /// proxy paths must be on the granted host entry and, for documents, be exactly the granted job preview (no navigation).</summary>
    public static string? CheckScope(CaptureCookieGrant grant, string path, bool isDocument)
    {
        if (grant is null)
            throw new ArgumentNullException(nameof(grant));
        // Media is admitted before the host check, so every grant may read the shared media root
        // regardless of host entry.
        if (IsMediaPath(path))
            return null;
        var host = ProxyHostOf(path);
        // The host segment is compared with the one signed into the cookie, so a grant for one
        // host entry cannot reach another.
        if (host is null || !string.Equals(host, grant.Payload.HostEntry, StringComparison.OrdinalIgnoreCase))
            return PageMismatch;
        // Subresources on the granted host pass; only a document load is pinned to the preview
        // page.
        if (!isDocument)
            return null;
        var preview = PathOf(grant.Job.PreviewUrl);
        // Both sides drop trailing slashes, so "/ixrovik/proxy/h/page/" matches
        // "/ixrovik/proxy/h/page"; the preview is unescaped because the request path arrives
        // decoded.
        if (preview is null || !string.Equals(Uri.UnescapeDataString(preview).TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return PageMismatch;
        return null;
    }

    /// <summary>The host entry of a proxy path, or null for any other shape.</summary>
    public static string? ProxyHostOf(string path)
    {
        if (!path.StartsWith(ProxyPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var rest = path.Substring(ProxyPrefix.Length);
        var slash = rest.IndexOf('/');
        var host = slash < 0 ? rest : rest.Substring(0, slash);
        // "/ixrovik/proxy/" alone or "/ixrovik/proxy//x" yields an empty host, which is reported
        // as null and so refused.
        return host.Length == 0 ? null : host;
    }

    internal static string? PathOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var trimmed = url.Trim();
        // Relative paths are cut at the first '?' or '#' by hand; anything else must parse as an
        // absolute URI, whose AbsolutePath already excludes query and fragment.
        if (!trimmed.StartsWith("/", StringComparison.Ordinal))
        {
            return Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute) ? absolute.AbsolutePath : null;
        }

        var q = trimmed.IndexOfAny(new[] { '?', '#' });
        return q < 0 ? trimmed : trimmed.Substring(0, q);
    }
}

/// <summary>The plain error answer: the stable code plus a readable line.</summary>
[PreserveNames]
public sealed class CaptureErrorAnswer
{
    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }
}
