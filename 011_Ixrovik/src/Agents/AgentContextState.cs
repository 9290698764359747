/*
 * Three-valued state of an agent context: absent, present or malformed.
 */
namespace Ixrovik.Agents;

public enum AgentContextState
{
    Absent,
    Present,
    Malformed
}
