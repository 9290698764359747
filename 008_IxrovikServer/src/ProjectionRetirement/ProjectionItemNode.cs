namespace Ixrovik.Server.ProjectionRetirement;

/// <summary>
/// One row of a content-tree listing as the items store serves it.
/// </summary>
public sealed class ProjectionItemNode
{
	/// <summary>
	/// Depth and Path describe the node's place in the tree as the store served it.
	/// </summary>
	public Guid Id { get; set; }
	public Guid TemplateId { get; set; }
	public Guid ParentId { get; set; }
	public string Name { get; set; } = string.Empty;
	public string Path { get; set; } = null!;
	public int SortOrder { get; set; }
	public int Depth { get; set; }
}
