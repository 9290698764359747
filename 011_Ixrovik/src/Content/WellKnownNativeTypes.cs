using System;

namespace Ixrovik.Content
{
	/// <summary>
	/// The template identities of well-known native content types, set at startup.
	/// </summary>
	public static class WellKnownNativeTypes
	{
		/// <summary>
		/// The template identities of the image native types.
		/// </summary>
		/// <remarks>
		/// Setting <c>null</c> leaves the list empty.
		/// </remarks>
		public static System.Collections.Generic.IReadOnlyList<System.Guid> Images
		{
			get { return _images; }
			// Assigning null stores an empty array, so readers never need a null check.
			set { _images = value ?? new System.Guid[0]; }
		}

		static System.Collections.Generic.IReadOnlyList<System.Guid> _images = new System.Guid[0];

		/// <summary>
		/// The template identity of the field-type native type — the built-in template
		/// from which user-defined field types are built.
		/// </summary>
		public static System.Guid FieldTypeDefinition
		{
			get { return _fieldTypeDefinition; }
			set { _fieldTypeDefinition = value; }
		}

		static System.Guid _fieldTypeDefinition;

		/// <summary>
		/// The template identity of the folder native type.
		/// </summary>
		public static System.Guid Folder
		{
			get;
			set;
		}
	}
}
