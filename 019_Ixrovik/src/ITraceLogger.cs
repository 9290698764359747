/*
 * Minimal logger handed to tracing callbacks, offering only debug output.
 */
namespace Ixrovik;

public interface ITraceLogger
{
	void Debug(string message);
}
