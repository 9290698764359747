namespace Ixrovik.Content
{
	using Ixrovik.Content.Contracts;
	using Ixrovik.Media;
	using Ixrovik.Providers;
	using Ixrovik.Search;

	/// <summary>Turns caller picker coordinates into the absolute address of the latest media put through an editor read operation's authority.</summary>
	internal static class EditorMediaPreviewAddresses
	{
		/// <summary>Returns null when the reader hides the item/locale or advertises no such binary; otherwise the matching pre-byte address is returned without fetching image bytes.</summary>
		internal static string? PreviewAddressOf(EditorContentReadOperation operation, string? storeId, Guid itemId, string? locale, int version, ContentMediaPreviewOptions options)
		{
			if (operation == null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}

			if (!ContentMediaPreview.ValidStore(storeId) || itemId == Guid.Empty || !ContentMediaPreview.ValidLocale(locale) || version < 0)
			{
				return null;
			}

			// Reader discovery alone grants nothing; the configured store and
			// the cited item version name what this operation may preview.
			var registration = operation.FindRegistration(storeId!);
			// The exact id is compared after the lookup so a registration found under another
			// spelling of the id is not accepted.
			if (registration == null || !string.Equals(registration.Store.Id, storeId, StringComparison.Ordinal))
			{
				return null;
			}

			// The active authority precedes preview metadata and URLs.
			var reference = EditorAccessReferences.Of(operation, storeId, itemId, locale, version);
			if (reference == null || !operation.Access.MayRead(reference, subject: null)
				|| !operation.Access.MayReadLocale(reference.StoreId, reference.Locale, subject: null))
			{
				return null;
			}

			var reads = operation.SearchReads;
			// The media reference is built only after both access checks pass, and no image bytes
			// are read.
			return reads == null ? null : reads.PreviewAddressOf(reads.MediaReferenceFor(storeId, itemId, locale!, version), options);
		}
	}
}
