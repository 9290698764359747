/*
 * Exposes the source function name a trigger is bound to, as a string.
 */
namespace Ixrovik.Triggers;

public interface IToolBoundAgentTrigger
{
    string SourceFunctionName { get; }
}
