namespace Ixrovik.Agents.Execution;

/// <summary>
/// The CMS guidance built for one turn: the text sent as a hidden system message before the
/// per-item context, and the line naming the roots the item picker may open.
/// </summary>
public sealed class AgentCmsGuidanceBlock
{
    public string Text { get; set; }
    public string PickerRootsLine { get; set; }
}
