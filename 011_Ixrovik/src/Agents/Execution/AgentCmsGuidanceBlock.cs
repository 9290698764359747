namespace Ixrovik.Agents.Execution;

/// <summary>
/// The CMS guidance built for one turn: the text sent as a hidden system message before the
/// per-item context.
/// </summary>
public sealed class AgentCmsGuidanceBlock
{
    public string Text { get; set; }
}
