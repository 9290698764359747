using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using System;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Builds a content item descriptor from a contract content stub:  the display name falls
	/// back to the name, the version is the persisted one (0 when there is none), and the item
	/// is never marked hidden.
	/// </summary>
	public static class ImageJobDescriptors
	{
		public static ContentItemDescriptor Of(ContentStub stub)
		{
			// A null stub gives a null descriptor instead of throwing.
			if (stub == null) return null;
			var reference = stub.Reference;
			return new ContentItemDescriptor(
				reference.ItemId,
				stub.Name,
				string.IsNullOrWhiteSpace(stub.DisplayName) ? stub.Name : stub.DisplayName,
				stub.Place,
				reference.StoreId,
				reference.Locale,
				ContractPublishReads.PersistedVersionOf(stub) ?? 0,
				Guid.Empty,
				stub.Schema?.DisplayName,
				stub.Parent?.ItemId ?? Guid.Empty,
				false,
				stub.IsMediaItem);
		}
	}
}
