using System;
using System.IO;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Security;

namespace Ixrovik.Operations
{
	public partial class EditService
	{
		/// <summary>
		/// Rename an item's own name through the contract dispatcher, routed to
		/// the store that owns the item. Returns (shown, error): shown true = the
		/// outcome (an error, or null on success) is the caller's to show;
		/// shown false = step aside to the ordinary rename.
		/// </summary>
		public async Task<(bool shown, string error)> RenameContractItemAsync(RenameItemOperation rename, ContentSubject executionAccount = null)
		{
			// The dispatcher is read once so a concurrent change cannot swap it between the null
			// check and the rename.
			var dispatcher = ContractDispatcher;
			if (dispatcher == null)
			{
				return (true, NoContractRegistry("renamed"));
			}

			// A request with no main item is not this path's to show: returning shown false lets
			// the ordinary rename handle it.
			if (rename == null || rename.MainItem == null)
			{
				return (false, null);
			}

			if (string.IsNullOrWhiteSpace(rename.NewName))
			{
				return (true, "The new name cannot be empty; nothing was renamed.");
			}

			// A missing item or one with no owning store cannot be routed, so it is refused before
			// any read of siblings.
			var current = GetContentItem(rename, rename.ItemId);
			if (current == null || string.IsNullOrWhiteSpace(current.StoreId))
			{
				return (true, "Item not found");
			}

			// The sibling check runs against the contract's reads of the item's
			// own parent BEFORE anything is sent: a taken name is refused here.
			var siblingTaken = await SiblingNamedAsync(current.StoreId, current.Id, current.LanguageName, rename.NewName);
			// A null answer means the parent's children could not be read; the rename is refused
			// rather than risk a duplicate name.
			if (!siblingTaken.HasValue)
			{
				return (true, ChildrenUnavailable);
			}
			if (siblingTaken.GetValueOrDefault())
			{
				return (true, $"An item named '{rename.NewName}' already exists in the same folder{(ContractParentPlaceOf(current) is { } parentPath ? $" ('{parentPath}')" : "")}. Choose a different name.");
			}

			// The main item's path is read under the originating operator before
			// the rename moves it.
			var mainItem = GetContentItem(rename.MainItem, executionAccount);
			// The path is captured now because after the rename the main item's display path may
			// no longer be the old one.
			var mainItemPath = mainItem == null ? null : DisplayPathOf(mainItem);

			var outcome = await dispatcher
				.TryRenameAsync(rename, new ContentEditCoordinate(new ContentItemAddress(current.StoreId, current.Id), current.LanguageName, current.Version));

			// The operation is filled in only on success, so a failed rename leaves the caller's
			// record unchanged.
			if (outcome.Error == null)
			{
				if (mainItem != null)
				{
					rename.MainItem = ItemDescriptors.From(mainItem);
					rename.MainItemPath = mainItemPath;
				}

				// OldName must be set before Title, which is built from it.
				rename.OldName = current.Name;
				CaptureRecordedTarget(rename, current);
				rename.Title = $"Rename {rename.OldName} to {rename.NewName}";
				rename.Description = DisplayPathOf(current);
				rename.Focus = current.Id.ToString();

				BroadcastRenamedItemChanged(current);
			}

			return (true, outcome.Error);
		}

		/// <summary>
		/// The upload apply leg: refuses a redo and an empty or unaddressed
		/// upload, then writes the medium through the owning store's editable
		/// authority under the operator's own subject and records the stored
		/// medium on the operation. Returns (handled, error).
		/// </summary>
		private async Task<(bool handled, string error)> ApplyContractUploadAsync(EditOperation operation, bool isRedo, ContentSubject executionAccount)
		{
			if (!(operation is UploadMediaOperation upload))
			{
				return (false, null);
			}

			// A redo is always refused, because the bytes are released after the first write.
			if (isRedo)
			{
				return (true, UploadRedoUnavailableReason);
			}

			// Both a null and a zero-length payload are refused before any store is looked up.
			if (upload.Data == null || upload.Data.Length == 0)
			{
				return (true, "The upload carries no bytes; nothing was made.");
			}
			if (string.IsNullOrWhiteSpace(upload.StoreId) || string.IsNullOrWhiteSpace(upload.Locale))
			{
				return (true, "The upload names no store and locale; nothing was made.");
			}

			var backend = OwnBackendOf(upload.StoreId);
			if (backend?.Media == null || !backend.Capabilities.Supports(ContentOperation.MediaUpload))
			{
				return (true, $"The store '{upload.StoreId}' takes no upload; nothing was made.");
			}

			// A store with folders takes the medium into the named folder; a
			// store without folders takes it by store and locale.
			var hasFolders = backend.Capabilities.Supports(ContentOperation.MediaFolders);
			// A folder store needs a real folder: a missing FolderId and Guid.Empty are refused
			// alike.
			if (hasFolders && upload.FolderId.GetValueOrDefault() == Guid.Empty)
			{
				return (true, $"The store '{upload.StoreId}' keeps its media in folders: name the media folder; nothing was made.");
			}
			// A store without folders refuses any FolderId, even Guid.Empty.
			if (!hasFolders && upload.FolderId.HasValue)
			{
				return (true, $"The store '{upload.StoreId}' keeps its media without folders: name no folder; nothing was made.");
			}
			// Fallbacks chain: a blank FileName takes the name, which itself falls back to
			// "medium".
			var name = string.IsNullOrWhiteSpace(upload.Name) ? "medium" : upload.Name;
			var fileName = string.IsNullOrWhiteSpace(upload.FileName) ? name : upload.FileName;
			var mimeType = string.IsNullOrWhiteSpace(upload.MimeType) ? "application/octet-stream" : upload.MimeType;
			using var stream = new MemoryStream(upload.Data, writable: false);
			var request = hasFolders
				? new ContentMediaUpload(
					new ContentRef(upload.StoreId, upload.FolderId!.Value, upload.Locale, VersionSelector.Current),
					name, fileName, mimeType, stream, upload.Data.Length,
					alternateText: upload.AlternateText, versioned: false)
				: ContentMediaUpload.Into(
					upload.StoreId, upload.Locale, name, fileName, mimeType, stream, upload.Data.Length,
					alternateText: upload.AlternateText, versioned: false);

			// The write runs under the operator's own captured subject.
			var outcome = await UnderCapturedSubject(
				executionAccount,
				() => backend.Media.UploadAsync(request)).ConfigureAwait(false);
			var facts = ContractMediaReads.FactsOf(outcome);
			// Null facts means the write did not yield a stored medium; the store's own failure
			// text is preferred when there is one.
			if (facts == null)
			{
				return (true, ContractMediaReads.FailureOf(outcome) ?? "The upload did not complete.");
			}

			var reference = facts.Reference;
			upload.ItemId = reference.ItemId;
			upload.MediumStoreId = reference.StoreId;
			upload.MediumLocale = reference.Locale;
			upload.MediumMimeType = facts.MimeType;
			upload.MediumSize = facts.Size;
			upload.MediumTypeKey = facts.TypeKey;
			// Only a Succeeded outcome carries a receipt, so any other outcome leaves the revision
			// null.
			upload.MediumRevision = (outcome as MutationOutcome.Succeeded)?.Receipt.NewRevision?.Value;

			// The main item names the version the store persisted.
			upload.MainItem = new ItemDescriptor(reference.ItemId, reference.Locale, backend.Editable.PersistedVersionOf(reference.Version))
			{
				Database = reference.StoreId
			};

			// The bytes are written: release the operation's own copy.
			upload.Data = null;

			return (true, null);
		}
	}
}
