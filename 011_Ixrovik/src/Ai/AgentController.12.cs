namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
    }
}
