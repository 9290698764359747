using System;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Builds and reads the editor's <see cref="ItemDescriptor"/> of a content item.
	/// </summary>
	public static class ItemDescriptors
	{
		/// <summary>
		/// The descriptor of the item version: id, language and version, with its name, path and
		/// store; null for a null item.
		/// </summary>
		public static ItemDescriptor From(ContentItemDescriptor item)
		{
			if (item == null)
				return null;
			return new ItemDescriptor(item.Id, item.LanguageName, item.Version)
			{
				Name = item.Name,
				Path = item.Path,
				Database = item.StoreId
			};
		}

		/// <summary>
		/// The descriptor's id as a Guid; false when it has none or it is not a Guid.
		/// </summary>
		public static bool TryGetId(this ItemDescriptor descriptor, out Guid id)
		{
			id = Guid.Empty;
			return descriptor?.Id != null && Guid.TryParse(descriptor.Id, out id);
		}
	}
}
