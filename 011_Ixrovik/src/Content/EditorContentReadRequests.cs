namespace Ixrovik.Content
{
	using Ixrovik.Content.Contracts;
	using Ixrovik.Media;
	using Ixrovik.Operations;

	/// <summary>Reads items named by editor requests through a read operation's configured stores and authority.</summary>
	internal static class EditorContentReadRequests
	{
		/// <summary>Reads the requested item; null when the request is malformed, the store is unknown, the answer does not match the request, or the authority hides it.</summary>
		internal static ContentItemDescriptor? ReadItem(EditorContentReadOperation operation, Ixrovik.Operations.ItemDescriptor? request)
		{
			if (operation == null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			var id = Guid.Empty;
			// Version 0 asks for the current version; negative versions are rejected.
			if (request == null || !request.TryGetId(out id) || id == Guid.Empty
				|| !ContentMediaPreview.ValidStore(request.Database) || !ContentMediaPreview.ValidLocale(request.Language)
				|| request.Version < 0)
			{
				return null;
			}

			var storeId = RequestedStore(operation, request.Database);
			if (storeId == null)
			{
				return null;
			}

			// When the wire name was resolved to a different store id, the request is copied under
			// the configured id so the loader addresses the right store.
			var addressed = string.Equals(storeId, request.Database, StringComparison.Ordinal)
				? request
				: new Ixrovik.Operations.ItemDescriptor(id, request.Language, request.Version) { Database = storeId };

			var item = operation.ItemLoader.GetItem(addressed);
			// The loaded item is checked against the request on id, store, locale and, for
			// non-zero versions, version, so a loader that returns some other item yields null.
			// Access is checked last, on the item actually loaded.
			if (item == null || item.Id != id
				|| !string.Equals(item.StoreId, storeId, StringComparison.Ordinal)
				|| !string.Equals(item.LanguageName, request.Language, StringComparison.Ordinal)
				|| (request.Version != 0 && item.Version != request.Version)
				|| !EditorAccessReferences.MayRead(operation, item))
			{
				return null;
			}

			return item;
		}

		/// <summary>Describes a navigation-only parent of the current version; null when the request or the store's answer does not match.</summary>
		internal static ContentItemDescriptor? ReadNavigationParent(EditorContentReadOperation operation, Ixrovik.Operations.ItemDescriptor? request)
		{
			if (operation == null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			var id = Guid.Empty;
			// Navigation parents describe only the current version, so any explicit version is
			// rejected.
			if (request == null || !request.TryGetId(out id) || id == Guid.Empty || request.Version != 0
				|| !ContentMediaPreview.ValidStore(request.Database) || !ContentMediaPreview.ValidLocale(request.Language))
			{
				return null;
			}

			var storeId = RequestedStore(operation, request.Database);
			if (storeId == null)
			{
				return null;
			}

			var stub = Ixrovik.Operations.ContractBrowseTree.Describe(storeId, id, request.Language);
			// Only stubs flagged navigation-only and matching id, store and locale are accepted,
			// so a full item is never described through this path.
			if (stub == null || !stub.NavigationOnly || stub.Reference.ItemId != id
				|| !string.Equals(stub.Reference.StoreId, storeId, StringComparison.Ordinal)
				|| !string.Equals(stub.Reference.Locale, request.Language, StringComparison.Ordinal))
			{
				return null;
			}

			// Version 0 and an empty template-like Guid mark this as a synthetic descriptor built
			// from the stub, not from a stored item.
			return new ContentItemDescriptor(id, stub.Name, stub.DisplayName, stub.Place, storeId, request.Language, 0, Guid.Empty,
				stub.Schema.DisplayName, stub.Parent?.ItemId ?? Guid.Empty, stub.HasChildren)
			{
				TypeKey = stub.Type
			};
		}

		/// <summary>The configured store a wire store name addresses, directly or by name; null when none is configured.</summary>
		internal static string? RequestedStore(EditorContentReadOperation operation, string? wireStore)
		{
			if (operation == null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			if (!ContentMediaPreview.ValidStore(wireStore))
			{
				return null;
			}

			// A store id given directly wins over a store whose name matches it.
			if (operation.FindRegistration(wireStore) != null)
			{
				return wireStore;
			}

			// A name only counts when it resolves to a store that this operation also has
			// configured.
			var storeId = Ixrovik.Operations.ContractBrowseTree.StoreIdNamed(wireStore!);
			if (storeId == null || operation.FindRegistration(storeId) == null)
			{
				return null;
			}

			return storeId;
		}
	}
}
