/*
 * Gives each browser a stable identifier kept in an HttpOnly cookie, and reports whether a
 * separate bypass cookie is present. ResolveRequest reads both cookie values from the request, and
 * ResolveFacts decides from those raw values without touching the response: an existing id is
 * kept, while a missing one gets a fresh GUID plus an instruction to set the cookie. Resolve
 * chains the two, applies that instruction to the response through Apply, and returns the id.
 */
using System;
using System.Web;
using Ixrovik.Security;

namespace Ixrovik.Operations
{
    public static class BrowserIdentityCookie
    {
        public const string CookieName = "_phx";
        public const string BypassCookieName = "_phx_bypass";

        public static string Resolve(HttpContextBase context)
        {
            var facts = ResolveRequest(context);
            if (facts?.Cookie != null)
                Apply(context, facts.Cookie);
            return facts?.BrowserId;
        }

        public static BrowserIdentityFacts ResolveRequest(HttpContextBase context)
        {
            if (context == null)
                return null;

            return ResolveFacts(
                context.Request?.Cookies?[CookieName]?.Value,
                context.Request?.Cookies?[BypassCookieName]?.Value,
                context.Request?.IsSecureConnection ?? false);
        }

        public static BrowserIdentityFacts ResolveFacts(string existingValue, string bypassValue, bool secure)
        {
            // A blank or whitespace-only value counts as absent, so it is replaced by a new
            // 32-hex-digit id, since the "N" format has no dashes.
            var id = string.IsNullOrWhiteSpace(existingValue)
                ? Guid.NewGuid().ToString("N")
                : existingValue;
            // Cookie stays null when the browser already sent an id, so a cookie is only issued
            // the first time the browser is seen.
            return new BrowserIdentityFacts
            {
                BrowserId = id,
                BypassOwnership = !string.IsNullOrWhiteSpace(bypassValue),
                Cookie = string.IsNullOrWhiteSpace(existingValue)
                    ? new IxrovikCookieInstruction
                    {
                        Name = CookieName,
                        Value = id,
                        HttpOnly = true,
                        Path = "/",
                        Secure = secure,
                        SameSite = IxrovikSameSite.Lax
                    }
                    : null
            };
        }

        public static bool IsOwnershipBypassRequested(HttpContextBase context)
        {
            if (context == null)
                return false;

            // Only presence matters: any non-blank value counts as a request, the same rule
            // ResolveFacts uses for BypassOwnership.
            return !string.IsNullOrWhiteSpace(context.Request?.Cookies?[BypassCookieName]?.Value);
        }

        public static void Apply(HttpContextBase context, IxrovikCookieInstruction instruction)
        {
            if (context == null || instruction == null)
                return;

            // Any SameSite value other than Strict becomes Lax.
            var response = new HttpCookie(instruction.Name, instruction.Value)
            {
                HttpOnly = instruction.HttpOnly,
                Path = instruction.Path,
                Secure = instruction.Secure,
                SameSite = instruction.SameSite == IxrovikSameSite.Strict ? SameSiteMode.Strict : SameSiteMode.Lax
            };
            // Removing first keeps the response from carrying two cookies with the same name if
            // one was already added.
            context.Response?.Cookies?.Remove(instruction.Name);
            context.Response?.Cookies?.Add(response);
        }
    }

    public sealed class BrowserIdentityFacts
    {
        public string BrowserId { get; set; }
        public bool BypassOwnership { get; set; }
        public IxrovikCookieInstruction Cookie { get; set; }
    }
}
