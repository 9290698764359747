/*
 * String constants for status message severity levels: info, warning and error.
 */
namespace Ixrovik;

public static class StatusMessageSeverity
{
	public const string Info = "info";

	public const string Warning = "warning";

	public const string Error = "error";
}
