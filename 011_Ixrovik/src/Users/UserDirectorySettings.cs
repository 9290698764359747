using System.Web.Security;
using Ixrovik.Content;
using Ixrovik.Hosting;
using Ixrovik.Security;

namespace Ixrovik.Users
{
	/// <summary>
	/// Settings for the optional Ixrovik user-directory cache, a mirror of the configured membership provider.
	/// Disable with "Ixrovik.UserDirectory.Disabled=true".
	/// </summary>
	public static class UserDirectorySettings
	{
		public const string DisabledSettingName = "Ixrovik.UserDirectory.Disabled";

		/// <summary>
		/// Defaults to false, so the directory cache runs unless the setting explicitly turns it
		/// off.
		/// </summary>
		public static bool DirectoryDisabled
		{
			get { return HostSettings.GetBoolSetting( DisabledSettingName, false ); }
		}
	}
}
