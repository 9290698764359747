using System;

using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Content;

/// <summary>
/// Item descriptors built from the stored content rows.
/// </summary>
internal static class PageDescriptors
{
	/// <summary>The descriptor of a stored content row (a Page); null when nothing is stored for the reference.</summary>
	internal static ContentItemDescriptor? Of(ContractRow? page)
	{
		if (page == null) return null;
		// Stub is dereferenced without a check, so a non-null row is expected to carry one.
		var faces = page.Stub;
		// A blank or whitespace display name falls back to Name; the parent id is Guid.Empty for a
		// row without a parent.
		return new ContentItemDescriptor(
			page.ItemId, page.Name, string.IsNullOrWhiteSpace(page.DisplayName) ? page.Name : page.DisplayName!,
			page.Place, page.StoreId, page.Locale, page.Version, Guid.Empty, page.TypeName,
			faces.Parent?.ItemId ?? Guid.Empty, false, faces.IsMediaItem)
		{
			TypeKey = faces.Type,
			NativeId = faces.Reference.NativeId
		};
	}
}
