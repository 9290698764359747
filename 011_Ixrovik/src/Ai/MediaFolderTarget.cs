using System;
using Ixrovik.Content;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Folder destination of upload_url placement. Carries the exact Locale,
	/// Version, and Path selected for writing.
	/// </summary>
	public sealed class MediaFolderTarget
	{
		public MediaFolderTarget(string storeId, Guid id, string locale, int version, string path)
		{
			if (string.IsNullOrWhiteSpace(storeId))
			{
				// Store and id are required. Locale and path may be null because they pass through
				// unchecked.
				throw new ArgumentException("A folder target names its store.", nameof(storeId));
			}

			if (id == Guid.Empty)
			{
				throw new ArgumentException("A folder target names its item.", nameof(id));
			}

			StoreId = storeId;
			Id = id;
			Locale = locale;
			Version = version;
			Path = path;
		}

		/// <summary>Mount id the folder row lives in.</summary>
		public string StoreId { get; }

		/// <summary>Content item id.</summary>
		public Guid Id { get; }

		/// <summary>Language variant that owns the chosen item row.</summary>
		public string Locale { get; }

		/// <summary>Item version selected for read refresh and write pinning.</summary>
		public int Version { get; }

		/// <summary>Selected folder path; exact persisted path is not normalized.</summary>
		public string Path { get; }

		/// <summary>
		/// Converts an agent-item row. Returns null for null input, which
		/// callers treat as "no anchor destination".
		/// </summary>
		public static MediaFolderTarget From(AgentItemRow row)
		{
			// A row with an empty store or id throws here instead of returning null.
			return row != null
				? new MediaFolderTarget(row.StoreId, row.Id, row.Locale, row.Version, row.Path)
				: null;
		}

		/// <summary>Converts the typed action-target folder shape directly.</summary>
		public static MediaFolderTarget From(ContentItemDescriptor folder)
		{
			return folder != null
				? new MediaFolderTarget(folder.StoreId, folder.Id, folder.LanguageName, folder.Version, folder.Path)
				: null;
		}
	}
}
