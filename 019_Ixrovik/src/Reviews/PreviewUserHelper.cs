/*
 * Manages one shared Sitecore account used for preview links. On first use it creates the account
 * with a random password and its matching role; it then signs the account in with a persistent
 * login and runs the loggedin pipeline. Creation and role setup happen only when the account is
 * missing, so later calls just load the existing user. IsPreviewUserLoggedIn is the check other
 * classes use to tell this account apart from real users.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using Sitecore;
using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;
using Sitecore.Security.Authentication;
using Sitecore.Pipelines.LoggedIn;
using Sitecore.Pipelines;
using User = Sitecore.Security.Accounts.User;

namespace Ixrovik.Reviews
{
    public static class PreviewUserHelper
    {
        public const string PreviewUserName = "Preview_Links";
        private const string PreviewUserRole = "Preview_Links";

        private static User GetOrCreatePreviewUser()
        {
            // Role setup runs only inside this branch, on first creation of the account.
            if (!User.Exists(PreviewUserName))
            {
                var user = User.Create(PreviewUserName, CreatePassword());
                user.Profile.StartUrl = "Default";
                user.Profile.Save();
                AddRoles();
            }
            // Passing true returns the user object marked as authenticated.
            return User.FromName(PreviewUserName, true);
        }

        public static bool IsPreviewUserLoggedIn()
        {
            // Comparing LocalName as well as Name lets a domain-qualified account name still match
            // the bare constant.
            return Context.User.IsAuthenticated &&
                   (Context.User.Name == PreviewUserName || Context.User.LocalName == PreviewUserName);
        }

        public static void LoginPreviewUser()
        {
            var user = GetOrCreatePreviewUser();

            AuthenticationManager.Login(user.Name, true, true);

            // The pipeline args wrap HttpContext.Current, so this needs a live request.
            var args = new LoggedInArgs(new HttpContextWrapper(HttpContext.Current))
            {
                Username = user.Name,
                StartUrl = "/sitecore/shell",
                Persist = true
            };
            PipelineFactory.GetPipeline("loggedin").Start(args);
        }

        private static string CreatePassword()
        {
            // Sixteen bytes from the cryptographic generator become a GUID formatted with "N",
            // giving a 32-character hex password.
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            var guid = new Guid(bytes);
            return guid.ToString("N");
        }

        private static void AddRoles()
        {
            var roles = new[] { PreviewUserRole };
            CreateMissingRoles(roles);
            Roles.AddUserToRoles(PreviewUserName, roles);
        }

        private static void CreateMissingRoles(string[] roles)
        {
            foreach (var role in roles)
            {
                // Only absent roles are created, so repeated calls never try to create a role that
                // already exists.
                if (!Roles.RoleExists(role))
                {
                    Roles.CreateRole(role);
                }
            }
        }
    }
}
