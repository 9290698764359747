namespace Ixrovik.Content
{
	using Ixrovik.Content.Contracts;
	using Ixrovik.Content.Editor;

	/// <summary>
	/// Item identifier semantics presented by the editor, importers, and
	/// addressing paths. Hosts that recognise no item identifier convention
	/// accept a bare GUID as sent.
	/// </summary>
	internal static class ItemIdFormat
	{
		/// <summary>
		/// Parses an item identifier; a non-identifier raises in both modes.
		/// </summary>
		public static Guid Parse(string id)
		{
			if (!NameFormats.Native(out var native))
			{
				// In default mode only a GUID string is accepted; a null id fails to parse and
				// throws FormatException.
				if (!Guid.TryParse(id, out var guid))
				{
					throw new FormatException("'" + id + "' is not a valid item ID.");
				}

				return guid;
			}

			return native!.ParseId(id);
		}
	}

	/// <summary>
	/// One native-name-format resolution for the editor's format helpers;
	/// the whole authority set answers together, so a format member is
	/// never mixed with the portable default of another.
	/// </summary>
	internal static class NameFormats
	{
		/// <summary>
		/// Every call asks the registry again, so each helper checks once per call and does not mix
		/// the native format with the defaults within that call.
		/// </summary>
		internal static bool Native(out INativeNameFormats? native)
			=> NativeAdapterRegistry.TryCreate(out native);
	}
}
