namespace Ixrovik.Agents
{
    public partial class AgentRunner
    {
    }
}
