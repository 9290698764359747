/*
 * Creates an AmbientScope whose carried value is true.
 */
namespace Ixrovik.Operations
{
	public class VersionAddedNotificationDisabler : AmbientScope<bool, VersionAddedNotificationDisabler>
	{
		public VersionAddedNotificationDisabler() : base(true) { }
	}
}
