/*
 * Constants for a scheme label, a header name and a body size cap.
 */
namespace Ixrovik.Typo3.Protocol;

/// <summary>
/// Transport constants.
/// </summary>
public static class ConnectorTransport
{
	public const string SchemeLabel = "IXROVIK-T3-SIG-1";
	public const string WorkspaceHeader = "X-Ixrovik-Workspace";
	/// <summary>
	/// Works out to 16,777,216 bytes, which is 16 MiB.
	/// </summary>
	public const int MaxBodyBytes = 16 * 1024 * 1024;
}
