/*
 * Base record for every edit in the history ledger and the realtime stream. DbIgnore keeps a
 * property out of the typed ledger columns. ServerHistoryOnly properties are hidden from
 * System.Text.Json, and Newtonsoft skips most nullable ones when null. Together these separate
 * client-visible fields from server-side evidence such as receipts, fences and composition
 * history. As an IRealtimeIdentityFrame, it names candidate stores and projects itself to an
 * EditOperationNotice instead of broadcasting itself.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Realtime;
using Ixrovik.Serialization;
using Ixrovik.Utils;

namespace Ixrovik.Operations;

public class EditOperation : IRealtimeIdentityFrame
{
	private string _title;

	/// <summary>
	/// Any of the three entries may be null when the main item or a coordinate is absent; the array
	/// keeps those nulls, so it always has exactly three slots.
	/// </summary>
	IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new string[] { MainItem?.Database, RecordedTargetCoordinate?.Item?.StoreId, ExpectedCoordinate?.Item?.StoreId };

	/// <summary>
	/// The realtime frame is the reduced notice, so none of this class's history evidence travels
	/// in it.
	/// </summary>
	object IRealtimeIdentityFrame.IdentityFrame() => EditOperationNotice.Of(this);

	[DbIgnore]
	public string Id { get; set; } = Guid.NewGuid().ToString();

	[DbIgnore]
	public Guid SessionId { get; set; }

	[DbIgnore]
	public string Type { get; set; }

	[DbIgnore]
	public User User { get; set; }

	[DbIgnore]
	public DateTime Date { get; set; }

	[DbIgnore]
	public bool Undone { get; set; }

	[DbIgnore]
	public ItemDescriptor MainItem { get; set; }

	[DbIgnore]
	public string MainItemPath { get; set; }

	[DbIgnore]
	public string Title
	{
		get => _title;
		// Titles longer than 255 characters are cut to their first 255, so a 300-character title
		// keeps 255; null and shorter values pass unchanged.
		set => _title = (value != null && value.Length > 255) ? value.Substring(0, 255) : value;
	}

	[DbIgnore]
	public string Description { get; set; }

	[DbIgnore]
	public DateTime? UndoDate { get; set; }

	[DbIgnore]
	public bool CanRedo { get; set; }

	[DbIgnore]
	public bool CanUndo { get; set; }

	[DbIgnore]
	public string Focus { get; set; }

	// The editing agent's tool-call id.
	[DbIgnore]
	public string ToolCallId { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string ExpectedRevision { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public Ixrovik.Content.ContentEditCoordinate ExpectedCoordinate { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentEditCoordinate RecordedTargetCoordinate { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string ExpectedLayoutKind { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public string PreviousConditionalLayoutPayload { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public Ixrovik.Content.ContentConditionalWriteReceipt ContentWriteReceipt { get; set; }

	/// <summary>
	/// Kept out of ledger columns but still sent in both JSON forms whenever it is non-null.
	/// </summary>
	[DbIgnore]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string FencedRevision { get; set; }

	/// <summary>
	/// Defaults to "completed", so an operation whose status is never set reads as finished.
	/// </summary>
	public string ExecutionStatus { get; set; } = "completed";

	public string StatusMessage { get; set; }

	public int? Progress { get; set; }

	public DateTime? ExecutionStarted { get; set; }

	public DateTime? ExecutionCompleted { get; set; }

	public string ErrorMessage { get; set; }

	// Whether undo/redo can reverse this operation.
	[DbIgnore]
	public bool UndoSupported { get; set; } = true;

	// A user-visible reason to attach to an undo-disabled operation.
	[DbIgnore]
	public string UndoNotSupportedReason { get; set; }

	/// <summary>
	/// Exact, case-sensitive comparison of Type against seven type names; any other value, null
	/// included, gives false. Virtual, so subclasses may override it.
	/// </summary>
	[DbIgnore]
	public virtual bool IsLongRunning => Type == "delete-items" || Type == "import-items" || Type == "copy-items" || Type == "clone-items" || Type == "move-items" || Type == "publish-item" || Type == "unpublish-item";

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public ContractHistoryEnvelope ContractHistory { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public CompositionHistory CompositionHistory { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public System.Collections.Generic.List<HistoryOwnStep> OwnSteps { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public HistoryWriteFence WriteFence { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string HistoryUnavailableReason { get; set; }
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public OutsideEditMark Outside { get; set; }

	/// <summary>
	/// Not stored in ledger columns, but serialized by both JSON libraries when non-null.
	/// </summary>
	[DbIgnore]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public List<HistoryRevisionEcho> HistoryRevisions { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.Layout.ContentLayoutLeafDeletePartialEvidence ComponentDatasourcePartialEvidence { get; set; }

	/// <summary>
	/// Nullable, so Newtonsoft omits it when no guarantee was recorded.
	/// </summary>
	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentWriteGuarantee? ComponentDatasourceWriteGuarantee { get; set; }
}
