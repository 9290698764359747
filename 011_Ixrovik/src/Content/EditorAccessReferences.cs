namespace Ixrovik.Content
{
	using Ixrovik.Content.Contracts;
	using Ixrovik.Content.Editor;
	using Ixrovik.Media;

	/// <summary>Read references an Editor authority derives before using public item or media reads.</summary>
	internal static class EditorAccessReferences
	{
		/// <summary>Builds the address named by the caller; record revision is never mapped onto a content version selector.</summary>
		internal static ContentRef? Of(EditorContentReadOperation operation, ContentItemDescriptor? item)
		{
			if (operation == null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			// A null item gives a null reference, which MayRead and MayReadPair treat as denied.
			return item == null ? null : Of(operation, item.StoreId, item.Id, item.LanguageName, item.Version);
		}

		/// <summary>Builds a non-current version selector only when the provider advertises exactly that persisted version.</summary>
		internal static ContentRef? Of(EditorContentReadOperation operation, string? storeId, Guid itemId, string? locale, int version)
		{
			if (operation == null)
			{
				throw new ArgumentNullException(nameof(operation));
			}

			// Any malformed coordinate gives null rather than an exception, so callers deny access
			// instead of failing.
			if (!ContentMediaPreview.ValidStore(storeId) || itemId == Guid.Empty || !ContentMediaPreview.ValidLocale(locale) || version < 0)
			{
				return null;
			}

			// Version 0 means the current version and always maps to the current selector.
			var selector = VersionSelector.Current;
			if (version > 0)
			{
				// Only a store whose editable capability maps persisted versions gets a
				// non-current selector; any other store reads the current version.
				var writer = operation.FindRegistration(storeId!)?.GetCapability<IEditableContent>();
				if (writer != null)
				{
					try
					{
						selector = writer.SelectorForPersistedVersion(version);
					}
					catch (Exception)
					{
						selector = VersionSelector.Current;
					}
				}
			}

			return new ContentRef(storeId!, itemId, locale!, selector);
		}

		/// <summary>True only when the active authority permits the content record itself.</summary>
		internal static bool MayRead(EditorContentReadOperation operation, ContentItemDescriptor? item)
		{
			var reference = Of(operation, item);
			// A null subject leaves the choice of subject to the access context.
			return reference != null && operation.Access.MayRead(reference, subject: null);
		}

		/// <summary>Media owners require both object-record read and locale read independently of list/materialization grants.</summary>
		internal static bool MayReadPair(EditorContentReadOperation operation, ContentItemDescriptor? item)
		{
			// Both the record check and the locale check must pass; a grant on one alone does not
			// reveal the media.
			var reference = Of(operation, item);
			return reference != null
				&& operation.Access.MayRead(reference, subject: null)
				&& operation.Access.MayReadLocale(reference.StoreId, reference.Locale, subject: null);
		}
	}

	/// <summary>
	/// A disposable reader context through which the editor's content
	/// reads flow.
	/// </summary>
	public abstract class EditorContentReadOperation : IAsyncDisposable
	{
		/// <summary>The acting subject of these reads.</summary>
		public abstract ActingSubject Subject { get; }

		/// <summary>Read access context through which every read in the block flows.</summary>
		public abstract Ixrovik.Content.Contracts.IContentAccess Access { get; }

		/// <summary>Reads one visible item through the active authority.</summary>
		public abstract IEditorContentItemLoader ItemLoader { get; }

		/// <summary>Reads visible item models through the active authority.</summary>
		public abstract IEditorItemModelBuilder ItemModels { get; }

		/// <summary>Field renderers, invariant to this request.</summary>
		public abstract ComponentProviders.ComponentsProviderFactory Components { get; }

		/// <summary>Field schemas, invariant to this request.</summary>
		public abstract ComponentProviders.SchemaProviders.SchemaFactory Schemas { get; }

		/// <summary>Indexed value lookup through the active authority.</summary>
		public abstract Ixrovik.Search.ISearchService Search { get; }

		/// <summary>Every store configured by the host composition (root inventory).</summary>
		public abstract IReadOnlyList<Providers.ContentStoreRegistration> Registrations { get; }

		/// <summary>A store configured by the host composition by id, or null.</summary>
		public abstract Providers.ContentStoreRegistration? FindRegistration(string? storeId);

		/// <summary>Releases the read operation.</summary>
		public abstract ValueTask DisposeAsync();

		/// <summary>
		/// The authoring access this read operation contributes; throws
		/// where the operation has none.
		/// </summary>
		public virtual Ixrovik.Content.Contracts.IContentAccess AuthoringAccess
			=> throw new NotSupportedException("This read operation has no authoring authority.");

		/// <summary>The editable reader paired with these reads; throws where there is none.</summary>
		public virtual IEditableEditorItemModelBuilder EditableItemModels
			=> throw new NotSupportedException("This read operation has no paired editable reader.");

		/// <summary>Reads the search host partitions a text query actually needs.</summary>
		public virtual Ixrovik.Search.SearchStoreReads SearchReads => Ixrovik.Search.SearchStoreReads.Registry;
	}
}
