/*
 * Validates notification targets and keeps item-scoped context tied to one exact content store.
 * Create normalizes a target; BindItemContext writes store and item into a context after checking
 * existing values; ContextStore reads the store back under the same rule. RequireStore is the
 * shared check.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Notifications;

internal sealed class NotificationTargetIdentity
{
	private NotificationTargetIdentity(string type, string id, string? storeId)
	{
		TargetType = type;
		TargetId = id;
		StoreId = storeId;
	}

	internal string TargetType { get; }
	internal string TargetId { get; }
	internal string? StoreId { get; }

	/// <summary>
	/// Type is trimmed and lowercased first, so " Item " counts as "item". Item targets need a
	/// store and a non-empty GUID, re-emitted in "D" form so differently written equal GUIDs match.
	/// Other types must have no store.
	/// </summary>
	internal static NotificationTargetIdentity Create(string type, string id, string? storeId)
	{
		type = (type ?? string.Empty).Trim().ToLowerInvariant();
		if (NotificationEventTypes.GetDefaultEventTypesForTarget(type).Count == 0)
		{
			throw new ArgumentException("Unsupported notification target type.", nameof(type));
		}
		if (string.IsNullOrWhiteSpace(id))
		{
			throw new ArgumentException("A target ID is required.", nameof(id));
		}
		if (type == "item")
		{
			RequireStore(storeId);
			if (!Guid.TryParse(id, out Guid itemId) || itemId == Guid.Empty)
			{
				throw new ArgumentException("Content notification targets require an item GUID, not a path.", nameof(id));
			}
			return new NotificationTargetIdentity(type, itemId.ToString("D"), storeId);
		}
		if (storeId is not null)
		{
			throw new ArgumentException("Application notification targets cannot have a content store.", nameof(storeId));
		}
		return new NotificationTargetIdentity(type, id.Trim(), null);
	}

	/// <summary>
	/// Rejects blank IDs, IDs over 450 characters, padded IDs and embedded NUL characters; " main"
	/// fails because trimming changes it. Valid IDs return unchanged.
	/// </summary>
	internal static string RequireStore(string? storeId)
	{
		if (string.IsNullOrWhiteSpace(storeId) || storeId.Length > 450 ||
			storeId != storeId.Trim() || storeId.IndexOf('\0') >= 0)
		{
			throw new ArgumentException("An explicit exact content store is required.", nameof(storeId));
		}
		return storeId;
	}

	internal static JObject BindItemContext(
		object? context,
		string storeId,
		Guid itemId,
		string? language = null,
		int? version = null)
	{
		RequireStore(storeId);
		// Existing context values must agree with the requested store and item before being
		// overwritten, so a context built for one item is not retargeted.
		JObject bound = context == null ? new JObject() : JObject.FromObject(context);
		string? existingStore = (string?)bound["contextStoreId"];
		if (existingStore != null && !string.Equals(existingStore, storeId, StringComparison.Ordinal))
		{
			throw new ArgumentException("Notification context belongs to a different store.", nameof(context));
		}
		if (bound["itemId"] != null && (!Guid.TryParse((string?)bound["itemId"], out Guid existingItem) || existingItem != itemId))
		{
			throw new ArgumentException("Notification context belongs to a different item.", nameof(context));
		}
		if (string.Equals((string?)bound["targetType"], "item", StringComparison.OrdinalIgnoreCase) && bound["targetId"] != null &&
			(!Guid.TryParse((string?)bound["targetId"], out Guid existingTarget) || existingTarget != itemId))
		{
			throw new ArgumentException("Notification target context belongs to a different item.", nameof(context));
		}
		bound["contextStoreId"] = storeId;
		bound["itemId"] = itemId.ToString("D");
		if (language != null) bound["language"] = language;
		if (version != null)
		{
			if (version < 0) throw new ArgumentException("Notification version must be nonnegative.");
			bound["version"] = version.Value;
		}
		return bound;
	}

	internal static string? ContextStore(object? context)
	{
		if (context == null) return null;
		JObject bound = JObject.FromObject(context);
		string? storeId = (string?)bound["contextStoreId"];
		// A context is item-bound when itemId is a JSON string or targetType is item; it then
		// needs a valid store, while a store without item binding is rejected.
		bool itemBound = bound["itemId"]?.Type == JTokenType.String ||
			string.Equals((string?)bound["targetType"], "item", StringComparison.OrdinalIgnoreCase);
		if (itemBound) return RequireStore(storeId);
		if (storeId != null) throw new ArgumentException("A content store requires an explicit content-item context.", nameof(context));
		return null;
	}
}
