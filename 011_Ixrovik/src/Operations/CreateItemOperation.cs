/*
 * Records one item-creation edit: the parent, template, type key, optional branch, name and
 * initial field values, plus evidence the server captures while the create runs. Every
 * ServerHistoryOnly property is hidden from System.Text.Json. Most of them are also skipped by
 * Newtonsoft when null, so receipts, partial evidence and result snapshots stay with the stored
 * history. The live CreationResult descriptor is kept out of both JSON serializers and the ledger
 * columns. CreateItemResultSnapshot is its plain-data counterpart: From builds it from a
 * descriptor and ToDescriptor rebuilds one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Serialization;

namespace Ixrovik.Operations;

/// <summary>
/// Satisfies IPromoteItemId through ItemId, which is excluded from ledger columns, while
/// CreatedItemId is a plain string that does reach them.
/// </summary>
public class CreateItemOperation : EditOperation, IPromoteItemId
{
	public Guid ParentId { get; set; }

	public Guid TemplateId { get; set; }

	public string TypeKey { get; set; }

	// Target branch; null for a non-branch create.
	public Guid? BranchId { get; set; }

	public string Name { get; set; }

	public Dictionary<string, string> InitialFields { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentEditCoordinate RequestedParentCoordinate { get; set; }

	/// <summary>
	/// Carries no NullValueHandling attribute, and a Guid is never null, so Newtonsoft always
	/// writes it, Guid.Empty included; the same holds for the bool on RequestedItemIdWasExplicit.
	/// </summary>
	[ServerHistoryOnly]
	[System.Text.Json.Serialization.JsonIgnore]
	public Guid RequestedItemId { get; set; }

	[ServerHistoryOnly]
	[System.Text.Json.Serialization.JsonIgnore]
	public bool RequestedItemIdWasExplicit { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentCreationReceipt CreationReceipt { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentCreationPartialEvidence CreationPartialEvidence { get; set; }

	/// <summary>
	/// Hidden from ledger columns and both JSON serializers, so it is lost on any round trip;
	/// CreationResultSnapshot holds the same data in a form that survives serialization.
	/// </summary>
	[DbIgnore, JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentItemDescriptor CreationResult { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public CreateItemResultSnapshot CreationResultSnapshot { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentConditionalWriteReceipt CreationUndoReceipt { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentCreatedGraphReceipt CreatedGraphReceipt { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentCreatedGraphPartialEvidence CreatedGraphPartialEvidence { get; set; }

	[ServerHistoryOnly]
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore]
	public Ixrovik.Content.ContentCreatedGraphReceipt CreatedGraphUndoReceipt { get; set; }

	[DbIgnore]
	public Guid ItemId { get; set; }

	public string CreatedItemId { get; set; }
}

/// <summary>
/// From flattens the descriptor's optional statistics object into HasStatistics plus three scalar
/// fields, and ToDescriptor reverses that, so the snapshot holds only serializable primitives.
/// </summary>
public sealed class CreateItemResultSnapshot
{
	// Plain-data copy of a created item descriptor.
	public Guid Id { get; set; }
	public string Name { get; set; }
	public string DisplayName { get; set; }
	public string Path { get; set; }
	public string StoreId { get; set; }
	public string LanguageName { get; set; }
	public int Version { get; set; }
	public Guid TemplateId { get; set; }
	public string TypeKey { get; set; }
	public string TemplateName { get; set; }
	public Guid ParentId { get; set; }
	public bool HasChildren { get; set; }
	public bool IsMediaItem { get; set; }
	public Guid BranchId { get; set; }
	/// <summary>
	/// Distinguishes absent statistics from statistics whose dates happen to be default; without it
	/// ToDescriptor could not tell the two apart.
	/// </summary>
	public bool HasStatistics { get; set; }
	public DateTime StatisticsCreated { get; set; }
	public DateTime StatisticsUpdated { get; set; }
	public string StatisticsUpdatedBy { get; set; }

	public static CreateItemResultSnapshot From(Ixrovik.Content.ContentItemDescriptor item)
	{
		// A null descriptor gives a null snapshot, so a missing CreationResult can be passed
		// straight in.
		if (item == null) return null;
		return new CreateItemResultSnapshot
		{
			Id = item.Id,
			Name = item.Name,
			DisplayName = item.DisplayName,
			Path = item.Path,
			StoreId = item.StoreId,
			LanguageName = item.LanguageName,
			Version = item.Version,
			TemplateId = item.TemplateId,
			TypeKey = item.TypeKey,
			TemplateName = item.TemplateName,
			ParentId = item.ParentId,
			HasChildren = item.HasChildren,
			IsMediaItem = item.IsMediaItem,
			BranchId = item.BranchId,
			HasStatistics = item.Statistics != null,
			StatisticsCreated = item.Statistics?.Created ?? default,
			StatisticsUpdated = item.Statistics?.Updated ?? default,
			StatisticsUpdatedBy = item.Statistics?.UpdatedBy
		};
	}

	public Ixrovik.Content.ContentItemDescriptor ToDescriptor()
	{
		// Statistics are rebuilt only when HasStatistics is true; for example, a snapshot with
		// HasStatistics false and StatisticsUpdatedBy set still yields null statistics.
		Ixrovik.Content.ContentItemStatistics statistics = HasStatistics ? new Ixrovik.Content.ContentItemStatistics(StatisticsCreated, StatisticsUpdated, StatisticsUpdatedBy) : null;
		// BranchId and TypeKey are not constructor arguments, so they are applied through the
		// initializer after construction.
		return new Ixrovik.Content.ContentItemDescriptor(Id, Name, DisplayName, Path, StoreId, LanguageName, Version, TemplateId, TemplateName, ParentId, HasChildren, IsMediaItem, statistics) { BranchId = BranchId, TypeKey = TypeKey };
	}
}
