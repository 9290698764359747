using System.Collections.Generic;

namespace Ixrovik.Operations;

/// <summary>
/// Terminal form of an <see cref="EditOperation"/> with its created item ids,
/// success/failure counts, results and summary.
/// </summary>
public sealed class EditOperationTerminalSnapshot : EditOperation
{
	/// <summary>
	/// These fields add the create/success/failure outcome on top of the base operation fields.
	/// </summary>
	public List<string> CreatedItemIds { get; set; }

	public int? SuccessCount { get; set; }

	public int? FailureCount { get; set; }

	/// <summary>
	/// Typed as object, so its serialized shape depends on the runtime value.
	/// </summary>
	public object Results { get; set; }

	public string Summary { get; set; }
}
