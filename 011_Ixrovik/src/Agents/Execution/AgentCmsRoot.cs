namespace Ixrovik.Agents.Execution;

/// <summary>
/// A content root of one store that the reader may open, as the item picker offers it.
/// </summary>
public sealed class AgentCmsRoot
{
    public string Store { get; set; }
    public Guid ItemId { get; set; }
    public string Locale { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
}
