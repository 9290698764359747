/*
 * Signs a named runtime user in or out of the "Ixrovik.RuntimeCookie" authentication scheme for
 * the current HTTP request, blocking on each async store and cookie call with
 * GetAwaiter().GetResult(). SignIn looks the user up, builds a principal through
 * RuntimePrincipalFactory, issues the cookie and swaps that principal into context.User. SignOut
 * clears the cookie and installs an empty principal. Both need a live HttpContext: without one,
 * SignIn returns false and SignOut does nothing.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Ixrovik.Users;

namespace Ixrovik.Server.Security
{
    /// <summary>Signs durable runtime users into the same cookie principal consumed by Ixrovik.</summary>
    internal sealed class RuntimeSignInService : ISignInService
    {
        private readonly RuntimeUserStore _users;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public RuntimeSignInService(RuntimeUserStore users, IHttpContextAccessor httpContextAccessor)
        {
            _users = users ?? throw new System.ArgumentNullException(nameof(users));
            _httpContextAccessor = httpContextAccessor ?? throw new System.ArgumentNullException(nameof(httpContextAccessor));
        }

        /// <summary>
        /// Returns false without issuing a cookie when there is no current request, no user of that
        /// name, or the user is disabled; the store is still queried before the context is checked.
        /// </summary>
        public bool SignIn(string userName, bool persistent)
        {
            HttpContext context = _httpContextAccessor.HttpContext;
            RuntimeUserRecord user = _users.FindByUserNameAsync(userName).GetAwaiter().GetResult();
            if (context is null || user is null || user.IsDisabled)
            {
                return false;
            }

            // The scheme name here has to match the one passed to SignInAsync below and to
            // SignOutAsync, or the cookie would not map back to this principal.
            System.Security.Claims.ClaimsPrincipal principal = RuntimePrincipalFactory.Create(user, "Ixrovik.RuntimeCookie");
            context.SignInAsync(
                "Ixrovik.RuntimeCookie",
                principal,
                new AuthenticationProperties
                {
                    IsPersistent = persistent,
                    AllowRefresh = true,
                }).GetAwaiter().GetResult();
            // The rest of the current request sees the signed-in principal.
            context.User = principal;

            return true;
        }

        public void SignOut()
        {
            HttpContext context = _httpContextAccessor.HttpContext;
            if (context is null)
            {
                return;
            }

            context.SignOutAsync("Ixrovik.RuntimeCookie").GetAwaiter().GetResult();
            // A principal with no identities is unauthenticated, so later code in this request no
            // longer sees the signed-out user.
            context.User = new System.Security.Claims.ClaimsPrincipal();
        }
    }
}
