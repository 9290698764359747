using System;
using System.Linq;
using Ixrovik.Mcp.Server;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// Whether a user may connect MCP clients: checked when a client asks to be authorized and again
	/// each time one of the user's tokens is used.
	/// </summary>
	public static class McpUserAccessPolicy
	{
		/// <summary>The membership and role store behind the policy, replaceable for the permission review's fixtures.</summary>
		internal static IMcpAccountFaces Accounts { get; set; }

		/// <summary>Null when the user may connect MCP clients.</summary>
		public static string GetDenialReason(string userName, McpAccessSettings settings)
		{
			// Every denial is a message string; null is the only allow.
			if (String.IsNullOrWhiteSpace(userName) || settings == null) return "No user.";

			if (settings.ExcludePreviewAndDemoUsers && IsPreviewOrDemoUser(userName))
			{
				return "This account cannot connect MCP clients.";
			}

			// Without an injected store, the product's own membership is used.
			var accounts = Accounts ?? ProductAccounts.Instance;
			ContentSubject subject;
			try
			{
				if (!accounts.Exists(userName)) return "The user does not exist.";
				subject = accounts.Describe(userName);
				if (subject == null) return "The user could not be resolved.";
				if (!accounts.IsEnabled(userName)) return "The user is disabled or locked out.";
			}
			catch (Exception)
			{
				// Any failure while looking the user up denies rather than allows.
				return "The user could not be resolved.";
			}

			// Administrators may always connect.
			if (subject.IsAdministrator) return null;

			// Configured role names are qualified before the membership check.
			if (settings.AllowedRoles.Any(role => SafeIsInRole(accounts, userName, Users.AccountNames.Qualify(role))))
			{
				return null;
			}
			return "Your account is not allowed to connect MCP clients. Ask an administrator.";
		}

		/// <summary>
		/// The preview links account and demo_ accounts, with or without a domain prefix.
		/// </summary>
		public static bool IsPreviewOrDemoUser(string userName)
		{
			// Only the part after the first backslash is compared, so DOMAIN\demo_x counts as a
			// demo account.
			string bare = userName.Contains("\\") ? userName.Substring(userName.IndexOf('\\') + 1) : userName;
			return String.Equals(bare, "Preview_Links", StringComparison.OrdinalIgnoreCase)
				|| bare.StartsWith("demo_", StringComparison.OrdinalIgnoreCase);
		}

		private static bool SafeIsInRole(IMcpAccountFaces accounts, string userName, string role)
		{
			// A blank role never matches and a throwing role check counts as not in role, so one
			// bad configured role cannot deny or crash the rest.
			try { return !String.IsNullOrWhiteSpace(role) && accounts.IsInRole(userName, role.Trim()); }
			catch (Exception) { return false; }
		}

		// The membership and role store the policy reads.
		internal interface IMcpAccountFaces
		{
			bool Exists(string userName);
			ContentSubject Describe(string userName);
			bool IsEnabled(string userName);
			bool IsInRole(string userName, string role);
		}

		private sealed class ProductAccounts : IMcpAccountFaces
		{
			public static readonly ProductAccounts Instance = new ProductAccounts();
			public bool Exists(string userName) { return ContentSubjects.ExistsAccount(userName); }
			public ContentSubject Describe(string userName) { return ContentSubjects.DescribeAccount(userName); }
			public bool IsEnabled(string userName)
			{
				var user = System.Web.Security.Membership.GetUser(userName);
				// A user unknown to membership counts as enabled; Exists above has already ruled
				// on existence.
				return user == null || (user.IsApproved && !user.IsLockedOut);
			}
			public bool IsInRole(string userName, string role) { return ContentSubjects.IsAccountInRole(userName, role); }
		}
	}
}
