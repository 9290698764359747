using System;
using Newtonsoft.Json;

namespace Ixrovik.Operations;

/// <summary>
/// Field edit carrying both the new value and the old value.
/// </summary>
public class EditFieldOperation : EditOperation, IPromoteItemId, IPromoteFieldId
{
	[DbIgnore]
	public Guid ItemId { get; set; }

	[DbIgnore]
	public Guid FieldId { get; set; }

	public string Value { get; set; }

	public string OldValue { get; set; }

	// The edited field's name. [DbIgnore] keeps it out of the typed ledger.
	[DbIgnore]
	public string FieldName { get; set; }

	// The containing item's display name, so a history label can name BOTH the item
	// and the field. [DbIgnore] keeps it out of the typed ledger.
	[DbIgnore]
	public string ItemName { get; set; }

	[DbIgnore]
	public string FieldType { get; set; }

	[DbIgnore]
	public string ValueKind { get; set; }

	/// <summary>
	/// BaseValueHash and BaseRevision are DbIgnore, so they stay out of the ledger columns.
	/// </summary>
	[DbIgnore]
	public string BaseValueHash { get; set; }

	[DbIgnore]
	public string BaseRevision { get; set; }

	/// <summary>
	/// A client-supplied value, cleared by EditOperationIdentity.StripClientIdentity.
	/// </summary>
	public string ExecutionSubjectId { get; set; }

	/// <summary>
	/// Also cleared by StripClientIdentity. JsonIgnore stops Newtonsoft from serializing it.
	/// </summary>
	[DbIgnore]
	[JsonIgnore]
	public string ExecutionUserName { get; set; }
}
