namespace Ixrovik.Server.ProjectionRetirement;

/// <summary>
/// One version of an item in a language, with its field values.
/// </summary>
public sealed class ProjectionItemVersionExport
{
	/// <summary>
	/// Fields are keyed by field name for this language and version only.
	/// </summary>
	public string Language { get; set; } = string.Empty;
	public int Version { get; set; }
	public Dictionary<string, string> Fields { get; set; } = [];
}

/// <summary>
/// The SQL items store's export view of one item — structure row, shared values, and every
/// version.
/// </summary>
public sealed class ProjectionItemExport
{
	/// <summary>
	/// Revision is the item's store revision as a string, empty when unset.
	/// </summary>
	public Guid Id { get; set; }
	public Guid TemplateId { get; set; }
	public Guid ParentId { get; set; }
	public string Name { get; set; } = string.Empty;
	public string Path { get; set; } = null!;
	public int SortOrder { get; set; }
	public int Depth { get; set; }
	public string Revision { get; set; } = string.Empty;
	/// <summary>
	/// Shared values apply to every language and version; per-version values live in Versions.
	/// </summary>
	public Dictionary<string, string> SharedFields { get; set; } = [];
	public List<ProjectionItemVersionExport> Versions { get; set; } = [];
}
