using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Users
{
	/// <summary>
	/// Backend-agnostic role directory. Uses the ambient user directory and
	/// falls back to the native role directory when no ambient directory is
	/// installed.
	/// </summary>
	public static class RoleDirectory
	{
		/// <summary>
		/// Resolved again on every access, with no caching.
		/// </summary>
		private static INativeRoleDirectory Native
		{
			get { return NativeAdapterAccess.Create<INativeRoleDirectory>( "Native role directory" ); }
		}

		public static IReadOnlyList<string> GetAllNames()
		{
			var directory = AmbientUserDirectory.Current;

			if( directory == null )
			{
				return Native.GetAllNames();
			}

			// Blocks on the asynchronous call; unlike Exists, any failure here reaches the caller.
			return directory.GetAllRolesAsync()
				.GetAwaiter().GetResult();
		}

		public static bool Exists( string roleName )
		{
			if( string.IsNullOrWhiteSpace( roleName ) )
			{
				return false;
			}

			try
			{
				var directory = AmbientUserDirectory.Current;

				if( directory == null )
				{
					return Native.Exists( roleName );
				}

				return directory.RoleExistsAsync( roleName )
					.GetAwaiter().GetResult();
			}
			catch
			{
				// A directory that cannot be asked is not evidence that
				// the role exists.
				return false;
			}
		}

		/// <summary>
		/// Human-readable form of a role name: a qualified name such as
		/// <c>DOMAIN\RoleName</c> is reduced to the bare role name.
		/// </summary>
		public static string DisplayName( string roleName )
		{
			if( string.IsNullOrWhiteSpace( roleName ) )
			{
				return roleName;
			}

			int slash = roleName.LastIndexOf( '\\' );

			// A trailing backslash, as in "DOMAIN\", returns the name unchanged instead of an
			// empty string.
			return slash >= 0 && slash < ( roleName.Length - 1 )
				? roleName.Substring( slash + 1 )
				: roleName;
		}
	}
}
