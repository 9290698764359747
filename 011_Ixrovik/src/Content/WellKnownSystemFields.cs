using System;

namespace Ixrovik.Content
{
	/// <summary>
	/// The identities of well-known system fields, set at startup.
	/// </summary>
	public static class WellKnownSystemFields
	{
		/// <summary>
		/// The item thumbnail field.
		/// </summary>
		public static System.Guid ItemThumbnail
		{
			get { return _itemThumbnail; }
			set { _itemThumbnail = value; }
		}

		/// <summary>
		/// Whether the field is the item thumbnail.
		/// </summary>
		public static bool IsItemThumbnail(System.Guid fieldId)
		{
			// The empty-Guid check stops an unset thumbnail id from matching a field id of
			// Guid.Empty.
			return fieldId != System.Guid.Empty && fieldId == _itemThumbnail;
		}

		static System.Guid _itemThumbnail;

		/// <summary>
		/// The field of a page item that names its shared layout.
		/// </summary>
		public static System.Guid SharedLayout
		{
			get;
			set;
		}

		/// <summary>
		/// The field of a page item that names its final layout, applied on top of the shared one.
		/// </summary>
		public static System.Guid FinalLayout
		{
			get;
			set;
		}
	}
}
