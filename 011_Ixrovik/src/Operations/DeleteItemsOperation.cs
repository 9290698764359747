/*
 * Describes a bulk delete and gathers per-item undo notices. ForAsync walks the item descriptors
 * and resolves each database name to a store id. It then finds that store's deletion-undo
 * extension, builds a contract reference from store, id, language and version, and asks the
 * extension for a notice. Only non-blank notices are kept. An item that fails any step is skipped
 * rather than failing the call. DeleteItemsOperation carries the deleted items and optional root
 * and descendant backups, which both JSON serializers omit when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// A notice reported by a deletion-undo extension for a deleted item.
public sealed class DeletionUndoNotice
{
	/// <summary>
	/// ItemId and Notice must be non-null or the constructor throws; Database may be null.
	/// </summary>
	public DeletionUndoNotice(string itemId, string database, string notice)
	{
		ItemId = itemId ?? throw new ArgumentNullException(nameof(itemId));
		Database = database;
		Notice = notice ?? throw new ArgumentNullException(nameof(notice));
	}

	public string ItemId { get; }
	public string Database { get; }
	public string Notice { get; }
}

public static class DeletionUndoNotices
{
	/// <summary>
	/// Returns an empty list when any of the three inputs is null; extensions are awaited one after
	/// another in item order, each receiving the same cancellation token.
	/// </summary>
	public static async System.Threading.Tasks.Task<IReadOnlyList<DeletionUndoNotice>> ForAsync(
		Ixrovik.Content.Contracts.IContentStores stores,
		Ixrovik.Content.Contracts.IContentExtensions extensions,
		System.Collections.Generic.IEnumerable<ItemDescriptor> items,
		System.Threading.CancellationToken cancellationToken = default)
	{
		var notices = new System.Collections.Generic.List<DeletionUndoNotice>();
		if (stores == null || extensions == null || items == null) return notices;
		foreach (var item in items)
		{
			// Ids that are not parseable Guids, or are Guid.Empty, are skipped.
			if (item == null || !Guid.TryParse(item.Id, out var itemId) || itemId == Guid.Empty) continue;
			string storeId = StoreIdOf(stores, item.Database);
			if (storeId == null) continue;
			var extension = Ixrovik.Content.PersonReadRoute.ExtensionFor<Ixrovik.Extensions.Structure.IDeletionUndoExtension>(
				extensions,
				storeId);
			if (extension == null) continue;
			// A null language becomes the empty string; a null reference skips the item.
			var reference = ContractCoordinates.ToReference(
				stores,
				new Ixrovik.Content.ContentEditCoordinate(
					new Ixrovik.Content.ContentItemAddress(storeId, itemId),
					item.Language ?? string.Empty,
					item.Version));
			if (reference == null) continue;
			string notice = await extension.UndoNoticeAsync(reference, cancellationToken).ConfigureAwait(false);
			if (!string.IsNullOrWhiteSpace(notice))
				notices.Add(new DeletionUndoNotice(item.Id, item.Database, notice));
		}
		return notices;
	}

	/// <summary>
	/// Prefers the Id of the store found by name; failing that, the name itself is returned if
	/// Resolve finds something for it. Any exception yields null, so one bad name skips only its
	/// own item.
	/// </summary>
	private static string StoreIdOf(Ixrovik.Content.Contracts.IContentStores stores, string name)
	{
		if (string.IsNullOrWhiteSpace(name)) return null;
		try
		{
			string id = stores.StoreNamed(name)?.Id;
			if (!string.IsNullOrWhiteSpace(id)) return id;
			return stores.Resolve(name) != null ? name : null;
		}
		catch (Exception)
		{
			return null;
		}
	}
}

public class DeleteItemsOperation : EditOperation
{
	public List<ItemDescriptor> Items { get; set; }

	public string SerializedItems { get; set; }

	/// Subtree backups across all deleted roots.
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Ixrovik.Content.ContentRootBackup RootBackup { get; set; }

	/// Descendant backup requests for the deleted roots.
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public List<Ixrovik.Content.ContentRootRestoreRequest> DescendantBackups { get; set; }

	public bool HardDelete { get; set; }
}
