/*
 * Holds the login, logout and change-password URLs behind IHostAuthLinks; IxrovikRoutes is a ready
 * instance with fixed relative paths.
 */
using Newtonsoft.Json;

namespace Ixrovik
{
    /// <summary>Host authentication URLs used by editor login handoff.</summary>
    public sealed class HostAuthLinks : IHostAuthLinks
    {
        public static readonly HostAuthLinks IxrovikRoutes = new HostAuthLinks(
            "/ixrovik/auth/login",
            "/ixrovik/auth/logout",
            "/ixrovik/auth/change-password");

        /// <summary>
        /// Stores the three URLs exactly as given, with no null or format checks.
        /// </summary>
        public HostAuthLinks(string loginUrl, string logoutUrl, string changePasswordUrl)
        {
            this.LoginUrl = loginUrl;
            this.LogoutUrl = logoutUrl;
            this.ChangePasswordUrl = changePasswordUrl;
        }

        public string LoginUrl { get; }

        public string LogoutUrl { get; }

        public string ChangePasswordUrl { get; }
    }
}
