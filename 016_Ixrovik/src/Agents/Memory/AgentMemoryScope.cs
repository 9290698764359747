/*
 * Memory scope kinds; an unset value reads as Unsupported, the zero member.
 */
namespace Ixrovik.Agents.Memory;

public enum AgentMemoryScope
{
    Unsupported,
    Personal,
    Subtree
}
