using Ixrovik.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixrovik.Content.Contracts {
	#region Media writes

	/// <summary>
	/// The alt text a source makes editable on its medium items, and where an
	/// editor writes it.
	/// </summary>
	public sealed class ContentMediaAltText {
		ContentMediaAltText(ContentMediaAltTextPlace place, Guid? mediumFieldId) {
			Place = place;
			MediumFieldId = mediumFieldId;
		}

		/// <summary>The image's alt is carried by its own value, not a medium's one.</summary>
		public static ContentMediaAltText OnImageValue { get; }
			= new(ContentMediaAltTextPlace.ImageValue, null);

		/// <summary>The source offers no alt text upstream of its media.</summary>
		public static ContentMediaAltText None { get; }
			= new(ContentMediaAltTextPlace.None, null);

		/// <summary>Alt text is a field on each of the source's medium items, named by id.</summary>
		public static ContentMediaAltText OnMedium(Guid fieldId) {
			// The empty id is refused, so MediumFieldId is non-empty exactly when the place is
			// Medium. The other two places are shared singletons with a null id.
			if (fieldId == Guid.Empty)
				throw new ArgumentException(
					"A medium's alt text field is named by its id.",
					nameof(fieldId));

			return new ContentMediaAltText(ContentMediaAltTextPlace.Medium, fieldId);
		}

		/// <summary>Where the editable alt text lives.</summary>
		public ContentMediaAltTextPlace Place { get; }

		/// <summary>
		/// The medium's alt text field, present exactly when the place is
		/// <see cref="ContentMediaAltTextPlace.Medium"/>.
		/// </summary>
		public Guid? MediumFieldId { get; }
	}

	/// <summary>
	/// New octets for an existing medium.
	/// </summary>
	public sealed class ContentMediaReplacement {
		public ContentMediaReplacement(
			string fileName, string mimeType, Stream data, long? declaredSize = null,
			string? alternateText = null, RevisionToken? expected = null) {
			FileName = ContentArguments.Required(fileName, nameof(fileName));
			MimeType = ContentArguments.Required(mimeType, nameof(mimeType));
			Data = data ?? throw new ArgumentNullException(nameof(data));

			// Readability is checked when the request is built, so a write-only stream fails
			// before any store work starts.
			if (!data.CanRead) {
				throw new ArgumentException(
					"The replacement's data must be readable.",
					nameof(data));
			}

			// Null passes this pattern, leaving the stream as the only measure of size. Zero is
			// allowed.
			if (declaredSize is < 0) throw new ArgumentOutOfRangeException(nameof(declaredSize));

			DeclaredSize = declaredSize;
			AlternateText = alternateText;
			Expected = expected;
		}

		/// <summary>The file the caller handed over.</summary>
		public string FileName { get; }

		/// <summary>The media type of the new octets.</summary>
		public string MimeType { get; }

		/// <summary>The picture's new octets.</summary>
		public Stream Data { get; }

		/// <summary>The size declared up front; null when the stream itself is the only word.</summary>
		public long? DeclaredSize { get; }

		public string? AlternateText { get; }

		/// <summary>The revision the caller read the medium at, or null.</summary>
		public RevisionToken? Expected { get; }
	}

	/// <summary>
	/// What one picture becomes when a caller hands it over.
	/// </summary>
	public sealed class ContentMediaUpload {
		/// <remarks>
		/// The folder's own store and locale name where the picture lands.
		/// </remarks>
		public ContentMediaUpload(
			ContentRef folder, string name, string fileName, string mimeType,
			Stream data, long? declaredSize = null, string? alternateText = null,
			bool versioned = false)
			: this(
				folder ?? throw new ArgumentNullException(nameof(folder)),
				folder.StoreId, folder.Locale, name, fileName, mimeType, data,
				declaredSize, alternateText, versioned) {
		}

		/// <summary>
		/// Both public routes end here. Folder is null only when the request comes through Into,
		/// and StoreId and Locale are then required on their own.
		/// </summary>
		ContentMediaUpload(
			ContentRef? folder, string storeId, string locale, string name,
			string fileName, string mimeType, Stream data, long? declaredSize,
			string? alternateText, bool versioned) {
			Folder = folder;
			StoreId = ContentArguments.Required(storeId, nameof(storeId));
			Locale = ContentArguments.Required(locale, nameof(locale));
			Name = ContentArguments.Required(name, nameof(name));
			FileName = ContentArguments.Required(fileName, nameof(fileName));
			MimeType = ContentArguments.Required(mimeType, nameof(mimeType));
			Data = data ?? throw new ArgumentNullException(nameof(data));

			if (!data.CanRead) {
				throw new ArgumentException(
					"The upload's data must be readable.",
					nameof(data));
			}

			// Null passes, and only a declared negative size is refused.
			if (declaredSize is < 0) throw new ArgumentOutOfRangeException(nameof(declaredSize));

			DeclaredSize = declaredSize;
			AlternateText = alternateText;
			Versioned = versioned;
		}

		/// <summary>
		/// The picture lands in the given store and locale rather than under a folder.
		/// </summary>
		public static ContentMediaUpload Into(
			string storeId, string locale, string name, string fileName,
			string mimeType, Stream data, long? declaredSize = null,
			string? alternateText = null, bool versioned = false)
			=> new(
				null, storeId, locale, name, fileName, mimeType, data, declaredSize,
				alternateText, versioned);

		/// <summary>
		/// The folder the picture is archived under; null when the upload names
		/// a store and locale instead.
		/// </summary>
		public ContentRef? Folder { get; }

		/// <summary>The store the picture lands in.</summary>
		public string StoreId { get; }

		/// <summary>The locale its name is written in.</summary>
		public string Locale { get; }

		/// <summary>The medium item's own name.</summary>
		public string Name { get; }

		/// <summary>The file the caller handed over.</summary>
		public string FileName { get; }

		/// <summary>The media type, declared by the caller.</summary>
		public string MimeType { get; }

		/// <summary>The picture's octets.</summary>
		public Stream Data { get; }

		/// <summary>The size declared up front; null when the stream itself is the only word.</summary>
		public long? DeclaredSize { get; }

		/// <summary>The first alternative text, for the locale the upload names.</summary>
		public string? AlternateText { get; }

		public bool Versioned { get; }
	}

	#endregion

	#region Media reads

	/// <summary>
	/// What a medium item tells an application about the picture it stands for,
	/// without opening the picture itself.
	/// </summary>
	public sealed class ContentMediaFacts {
		public ContentMediaFacts(
			ContentRef reference, string typeKey, string mimeType, long size,
			string? extension = null, int? width = null, int? height = null,
			string? previewAddress = null, string? alternateText = null,
			string? caption = null) {
			Reference = reference ?? throw new ArgumentNullException(nameof(reference));

			// Facts describe a written coordinate, so a moving selector is refused.
			if (reference.IsMoving) {
				throw new ArgumentException(
					"Media facts name the exact coordinate that was written.",
					nameof(reference));
			}

			// Blank text is refused while null means none. The same rule applies to the extension
			// and the preview address below.
			if (caption != null && caption.Trim().Length == 0)
				throw new ArgumentException(
					"A medium either carries a caption or carries none; use null for none.",
					nameof(caption));

			Caption = caption;
			TypeKey = ContentArguments.Required(typeKey, nameof(typeKey));
			MimeType = ContentArguments.Required(mimeType, nameof(mimeType));

			if (size < 0)
				throw new ArgumentOutOfRangeException(nameof(size));

			Size = size;

			if (extension != null && extension.Trim().Length == 0)
				throw new ArgumentException(
					"A medium either has an extension or has none; use null for none.",
					nameof(extension));

			Extension = extension;

			// Null passes this pattern, so an unknown dimension stays null while zero is accepted.
			if (width is < 0) throw new ArgumentOutOfRangeException(nameof(width));
			if (height is < 0) throw new ArgumentOutOfRangeException(nameof(height));

			Width = width;
			Height = height;

			if (previewAddress != null && previewAddress.Trim().Length == 0)
				throw new ArgumentException(
					"A preview address is an address or null.",
					nameof(previewAddress));

			PreviewAddress = previewAddress;
			AlternateText = alternateText;
		}

		public ContentRef Reference { get; }
		public string TypeKey { get; }
		public string MimeType { get; }

		/// <summary>The picture's size, never negative.</summary>
		public long Size { get; }

		/// <remarks>
		/// Null when the medium names its file without an extension.
		/// </remarks>
		public string? Extension { get; }

		public int? Width { get; }
		public int? Height { get; }

		/// <summary>An address a client may fetch, or null when the source has none.</summary>
		public string? PreviewAddress { get; }

		public string? AlternateText { get; }
		public string? Caption { get; }

		/// <summary>True on every instance.</summary>
		public bool IsMediaItem => true;
	}

	/// <summary>
	/// One picture opened for reading.
	/// </summary>
	public sealed class ContentMediaBinary {
		/// <summary>
		/// Each Open call runs this delegate again. The binary keeps no stream of its own.
		/// </summary>
		readonly Func<Stream> _open;

		public ContentMediaBinary(
			ContentRef reference, string mimeType, Func<Stream> open,
			RevisionToken? revision = null, long? size = null,
			string? fileName = null) {
			Reference = reference ?? throw new ArgumentNullException(nameof(reference));

			if (reference.IsMoving) {
				throw new ArgumentException(
					"A binary is served for an exact coordinate.",
					nameof(reference));
			}

			// A null or whitespace media type falls back to the generic binary type instead of
			// failing.
			MimeType = string.IsNullOrWhiteSpace(mimeType)
				? "application/octet-stream"
				: mimeType;

			_open = open ?? throw new ArgumentNullException(nameof(open));
			Revision = revision;

			// A null size compares false here, so only a negative length is refused.
			if (size < 0)
				throw new ArgumentOutOfRangeException(nameof(size));

			Size = size;
			FileName = fileName;
		}

		/// <summary>The exact item the picture was opened from.</summary>
		public ContentRef Reference { get; }

		/// <summary>The media type, or application/octet-stream when none was named.</summary>
		public string MimeType { get; }

		/// <summary>The edition the bytes belong to, or null.</summary>
		public RevisionToken? Revision { get; }

		/// <summary>Null when the source cannot cheaply name the length up front.</summary>
		public long? Size { get; }

		/// <summary>A suggested file name, for sources that record one alongside the octets.</summary>
		public string? FileName { get; }

		/// <summary>Opens the octets.</summary>
		public Stream Open() => _open();
	}

	/// <summary>
	/// How an application would like a picture scaled when it renders it.
	/// </summary>
	public sealed class ContentMediaPreviewOptions {
		public ContentMediaPreviewOptions(
			int? maxWidth = null, int? maxHeight = null, int? width = null,
			int? height = null, bool thumbnail = false, string? backgroundColor = null,
			bool includeServerUrl = false, bool protectUrl = false, string? origin = null) {
			// Lifted comparisons with null are false, so only a dimension that is present and
			// negative fails. Zero passes.
			if (maxWidth < 0 || maxHeight < 0 || width < 0 || height < 0)
				throw new ArgumentOutOfRangeException("A dimension is not negative.");

			MaxWidth = maxWidth;
			MaxHeight = maxHeight;
			Width = width;
			Height = height;
			Thumbnail = thumbnail;
			BackgroundColor = backgroundColor;
			IncludeServerUrl = includeServerUrl;
			ProtectUrl = protectUrl;
			Origin = origin;
		}

		/// <summary>The default request: the picture as it is.</summary>
		public static ContentMediaPreviewOptions Default { get; }
			= new(null, null, null, null, false, null, false, false, null);

		public int? MaxWidth { get; }
		public int? MaxHeight { get; }
		public int? Width { get; }
		public int? Height { get; }
		public bool Thumbnail { get; }
		public string? BackgroundColor { get; }
		public bool IncludeServerUrl { get; }
		public bool ProtectUrl { get; }

		/// <summary>The website a preview may be resolved against.</summary>
		public string? Origin { get; }
	}

	#endregion

	#region Creation and structural changes

	/// <summary>
	/// What every creation names: the exact parent and the new item's name.
	/// </summary>
	public abstract class ContentCreationRequest {
		/// <summary>
		/// Every creation shares these checks, so a subclass cannot accept a moving or null parent.
		/// </summary>
		private protected ContentCreationRequest(ContentRef parent, string name) {
			Parent = parent ?? throw new ArgumentNullException(nameof(parent));

			if (parent.IsMoving) {
				throw new ArgumentException(
					"A creation names the exact parent it was read from; a moving selector is a lookup request.",
					nameof(parent));
			}

			Name = ContentArguments.Required(name, nameof(name));
		}

		public ContentRef Parent { get; }
		public string Name { get; }

		/// <summary>
		/// Null passes unchanged and lets the store choose. Only the empty identity is refused.
		/// </summary>
		private protected static Guid? CheckedIdentity(Guid? requested, string argument) {
			if (requested == Guid.Empty) {
				throw new ArgumentException(
					"A requested identity names an item; the empty identity names none. Pass null to let the store choose.",
					argument);
			}

			return requested;
		}
	}

	/// <summary>A new item of a type, optionally with initial content and a requested id.</summary>
	public sealed class ContentCreation : ContentCreationRequest {
		public ContentCreation(
			ContentRef parent, string typeKey, string name,
			FieldPatch? initialContent = null, Guid? requestedItemId = null)
			: base(parent, name) {
			TypeKey = ContentArguments.Required(typeKey, nameof(typeKey));
			InitialContent = initialContent;
			RequestedItemId = CheckedIdentity(requestedItemId, nameof(requestedItemId));
		}

		public string TypeKey { get; }
		public FieldPatch? InitialContent { get; }
		public Guid? RequestedItemId { get; }
	}

	/// <summary>A copy of an exact source, optionally with its descendants.</summary>
	public sealed class ContentCopy : ContentCreationRequest {
		public ContentCopy(
			ContentRef source, ContentRef parent, string name,
			bool includeDescendants = false, int? position = null,
			IReadOnlyDictionary<Guid, Guid>? requestedIdentities = null,
			IEnumerable<Guid>? excludedItemIds = null)
			: base(parent, name) {
			Source = source ?? throw new ArgumentNullException(nameof(source));

			if (source.IsMoving) {
				throw new ArgumentException(
					"A copy names the exact source it was read from; a moving selector is a lookup request.",
					nameof(source));
			}

			IncludeDescendants = includeDescendants;

			// A null position passes, while zero counts as the first child.
			if (position is < 0) {
				throw new ArgumentOutOfRangeException(
					nameof(position),
					"A position counts from the first child; it is never negative.");
			}

			Position = position;
			RequestedIdentities = CheckedIdentities(requestedIdentities);
			// Exclusions are checked against the source and flag already stored above, so the
			// source must be validated first.
			ExcludedItemIds = CheckedExclusions(source, includeDescendants, excludedItemIds);
		}

		/// <summary>Requested copy ids, keyed by the id of the item they copy.</summary>
		public IReadOnlyDictionary<Guid, Guid> RequestedIdentities { get; }

		/// <summary>Descendants left out of a subtree copy.</summary>
		public IReadOnlyCollection<Guid> ExcludedItemIds { get; }

		/// <summary>The id requested for the source's own copy, or null.</summary>
		public Guid? RequestedItemId
			=> RequestedIdentities.TryGetValue(Source.ItemId, out var copyId) ? copyId : null;

		/// <summary>True when the copy states anything per item.</summary>
		public bool IsPerItem => RequestedIdentities.Count > 0 || ExcludedItemIds.Count > 0;

		static IReadOnlyDictionary<Guid, Guid> CheckedIdentities(IReadOnlyDictionary<Guid, Guid>? requested) {
			var identities = new Dictionary<Guid, Guid>();

			if (requested is null)
				return identities;

			// Later entries overwrite earlier ones in the copy, though a dictionary argument
			// cannot repeat a key anyway.
			foreach (var (sourceId, copyId) in requested) {
				if (sourceId == Guid.Empty || copyId == Guid.Empty) {
					throw new ArgumentException(
						"A requested identity names an item and is named by one; the empty identity names none.",
						"requestedIdentities");
				}

				if (sourceId == copyId) {
					throw new ArgumentException(
						"A copy cannot carry the identity of the item it is copied from.",
						"requestedIdentities");
				}

				identities[sourceId] = copyId;
			}

			// Keys are unique but values need not be. The request {a→x, b→x} asks for two copies
			// under x and is refused here.
			if (identities.Values.Distinct().Count() != identities.Count) {
				throw new ArgumentException(
					"Two copies cannot be requested under one identity.",
					"requestedIdentities");
			}

			return identities;
		}

		static IReadOnlyCollection<Guid> CheckedExclusions(
			ContentRef source, bool includeDescendants, IEnumerable<Guid>? excluded) {
			var exclusions = new List<Guid>();

			// A null list means no exclusions. Repeats are dropped silently, so the order of first
			// appearance is kept.
			foreach (var itemId in excluded ?? Array.Empty<Guid>()) {
				if (itemId == Guid.Empty) {
					throw new ArgumentException(
						"An exclusion names an item; the empty identity names none.",
						"excludedItemIds");
				}

				if (itemId == source.ItemId) {
					throw new ArgumentException(
						"A copy that leaves out its own source copies nothing; do not copy instead.",
						"excludedItemIds");
				}

				if (!exclusions.Contains(itemId))
					exclusions.Add(itemId);
			}

			// This check runs after the loop, so an invalid id is reported before the subtree rule
			// is.
			if (exclusions.Count > 0 && !includeDescendants) {
				throw new ArgumentException(
					"Only a subtree copy has descendants to leave out.",
					"excludedItemIds");
			}

			return exclusions.AsReadOnly();
		}

		public int? Position { get; }
		public ContentRef Source { get; }
		public bool IncludeDescendants { get; }
	}

	/// <summary>A new item made from a branch.</summary>
	public sealed class ContentBranchCreation : ContentCreationRequest {
		public ContentBranchCreation(
			ContentRef parent, string branchKey, string name, Guid? requestedItemId = null)
			: base(parent, name) {
			BranchKey = ContentArguments.Required(branchKey, nameof(branchKey));
			RequestedItemId = CheckedIdentity(requestedItemId, nameof(requestedItemId));
		}

		public string BranchKey { get; }
		public Guid? RequestedItemId { get; }
	}

	/// <summary>
	/// What every structural change names: the exact target and the revision
	/// it was read at.
	/// </summary>
	public abstract class ContentChangeRequest {
		/// <summary>
		/// Every structural change needs a revision it was read at, so a null revision is refused
		/// here once for all subclasses.
		/// </summary>
		private protected ContentChangeRequest(ContentRef target, RevisionToken expectedRevision) {
			Target = target ?? throw new ArgumentNullException(nameof(target));

			if (target.IsMoving) {
				throw new ArgumentException(
					"A structural change names the exact coordinate it was read from.",
					nameof(target));
			}

			ExpectedRevision = expectedRevision ?? throw new ArgumentNullException(nameof(expectedRevision));
		}

		public ContentRef Target { get; }
		public RevisionToken ExpectedRevision { get; }
	}

	/// <summary>Moves an item under a new parent, optionally renaming it.</summary>
	public sealed class ContentMove : ContentChangeRequest {
		public ContentMove(
			ContentRef target, RevisionToken expectedRevision, ContentRef newParent,
			string? newName = null)
			: base(target, expectedRevision) {
			NewParent = newParent ?? throw new ArgumentNullException(nameof(newParent));

			if (newParent.IsMoving) {
				throw new ArgumentException(
					"A move names the exact parent it was read from.",
					nameof(newParent));
			}

			// Null keeps the current name, while blank text is refused rather than read as "keep
			// it".
			if (newName != null && newName.Trim().Length == 0) {
				throw new ArgumentException(
					"A move either gives the item a new name or keeps its own; use null to keep it.",
					nameof(newName));
			}

			NewName = newName;
		}

		/// <summary>The new name, or null to keep the item's own.</summary>
		public string? NewName { get; }

		public ContentRef NewParent { get; }
	}

	public sealed class ContentRename : ContentChangeRequest {
		public ContentRename(ContentRef target, RevisionToken expectedRevision, string newName)
			: base(target, expectedRevision) {
			NewName = ContentArguments.Required(newName, nameof(newName));
		}

		public string NewName { get; }
	}

	public sealed class ContentDeletion : ContentChangeRequest {
		public ContentDeletion(ContentRef target, RevisionToken expectedRevision, bool permanent = false)
			: base(target, expectedRevision) {
			IsPermanent = permanent;
		}

		public bool IsPermanent { get; }
	}

	/// <summary>Puts back what a confirmed delete removed.</summary>
	public sealed class ContentRestore {
		public ContentRestore(MutationReceipt deletion) {
			Deletion = deletion ?? throw new ArgumentNullException(nameof(deletion));

			// The order matters: the operation is checked before confirmation, so a non-delete
			// receipt is reported as the wrong kind.
			if (deletion.Operation != ContentOperation.Delete) {
				throw new ArgumentException(
					"Only a delete's receipt restores what a delete removed.",
					nameof(deletion));
			}

			if (!deletion.IsConfirmed) {
				throw new ArgumentException(
					"An unconfirmed delete has nothing to put back yet; resolve its probe.",
					nameof(deletion));
			}
		}

		public MutationReceipt Deletion { get; }

		/// <summary>The first item the delete touched.</summary>
		public ContentRef Target => Deletion.Touched[0];
	}

	/// <summary>A new version based on an exact version, in a locale.</summary>
	public sealed class ContentVersionCreation {
		public ContentVersionCreation(
			ContentRef basedOn, string locale, IEnumerable<string>? carriedFields = null) {
			BasedOn = basedOn ?? throw new ArgumentNullException(nameof(basedOn));

			if (basedOn.IsMoving) {
				throw new ArgumentException(
					"A version is made from the exact version the caller read; a moving selector is a lookup request.",
					nameof(basedOn));
			}

			Locale = ContentArguments.Required(locale, nameof(locale));

			var carried = new List<string>();

			// A null list means nothing is carried. Duplicate names are dropped and the first
			// order is kept.
			foreach (var field in carriedFields ?? Array.Empty<string>()) {
				var checkedField = ContentArguments.Required(field, nameof(carriedFields));

				if (!carried.Contains(checkedField))
					carried.Add(checkedField);
			}

			// This runs after the fields are gathered, so blank entries are refused even in the
			// same-locale case. Locale equality ignores case, so "en" and "EN" count as the same
			// locale.
			if (IsSameLocale && carried.Count > 0) {
				throw new ArgumentException(
					"A new version in the base's own locale is a copy of the base; nothing is carried into a copy.",
					nameof(carriedFields));
			}

			CarriedFields = carried.AsReadOnly();
		}

		public ContentRef BasedOn { get; }
		public string Locale { get; }
		public IReadOnlyList<string> CarriedFields { get; }

		/// <summary>True when the new version is in the base's own locale, ignoring case.</summary>
		public bool IsSameLocale
			=> string.Equals(Locale, BasedOn.Locale, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Moves an item to a position under a new parent.</summary>
	public sealed class ContentPositionedMove : ContentChangeRequest {
		public ContentPositionedMove(
			ContentRef target, RevisionToken expectedRevision, ContentRef newParent,
			RevisionToken expectedParentRevision, int position)
			: base(target, expectedRevision) {
			NewParent = newParent ?? throw new ArgumentNullException(nameof(newParent));

			if (newParent.IsMoving) {
				throw new ArgumentException(
					"A positioned move names the exact parent it was read from.",
					nameof(newParent));
			}

			// The parent's revision is required as well as the target's, because a positioned move
			// also depends on the parent's child order.
			ExpectedParentRevision = expectedParentRevision
				?? throw new ArgumentNullException(nameof(expectedParentRevision));

			// Unlike a copy, a positioned move always states a position, and zero is the first
			// child.
			if (position < 0) {
				throw new ArgumentOutOfRangeException(
					nameof(position),
					"A position counts from the first child; it is never negative.");
			}

			Position = position;
		}

		public ContentRef NewParent { get; }
		public RevisionToken ExpectedParentRevision { get; }
		public int Position { get; }
	}

	public sealed class ContentVersionRemoval : ContentChangeRequest {
		public ContentVersionRemoval(ContentRef version, RevisionToken expectedRevision)
			: base(version, expectedRevision) {
		}
	}

	public sealed class ContentTypeChange : ContentChangeRequest {
		public ContentTypeChange(ContentRef target, RevisionToken expectedRevision, string typeKey)
			: base(target, expectedRevision) {
			TypeKey = ContentArguments.Required(typeKey, nameof(typeKey));
		}

		public string TypeKey { get; }
	}

	/// <summary>Which copy the store made for which source item.</summary>
	public sealed class ContentCopyIdentity {
		public ContentCopyIdentity(Guid sourceItemId, ContentRef copy) {
			if (sourceItemId == Guid.Empty) {
				throw new ArgumentException(
					"A copy is made from an item; the empty identity names none.",
					nameof(sourceItemId));
			}

			SourceItemId = sourceItemId;
			Copy = copy ?? throw new ArgumentNullException(nameof(copy));

			// A copy is reported at the exact coordinate made, so a moving selector is refused.
			if (copy.IsMoving) {
				throw new ArgumentException(
					"A copy is answered at the exact coordinate the store made.",
					nameof(copy));
			}
		}

		public Guid SourceItemId { get; }
		public ContentRef Copy { get; }
	}

	/// <summary>
	/// Exported items written back into one store as one tree, ordered from
	/// the root down.
	/// </summary>
	public sealed class ContentImport {
		public ContentImport(IReadOnlyList<ContentExportItem> items, bool replaceExisting = false) {
			if (items is null)
				throw new ArgumentNullException(nameof(items));

			var all = items.ToList();

			// An empty list is refused before the first item's store is read below.
			if (all.Count == 0)
				throw new ArgumentException("An import writes at least one item.", nameof(items));

			// Null items are refused before any member is dereferenced.
			if (all.Any(item => item is null))
				throw new ArgumentException("An imported item cannot be null.", nameof(items));

			// Every item is compared against the first one's store, so the store that item names
			// is the one the whole import is bound to.
			var storeId = all[0].Item.StoreId;

			if (all.Any(item => !string.Equals(item.Item.StoreId, storeId, StringComparison.Ordinal)))
				throw new ArgumentException("One import writes into one store.", nameof(items));

			// Item ids must be unique before the tree is built. The root search and the walk below
			// both look items up by parent id, so a repeated id would make a parent ambiguous.
			var ids = new HashSet<Guid>();

			foreach (var item in all) {
				if (!ids.Add(item.Item.ItemId))
					throw new ArgumentException("Each item is imported once.", nameof(items));
			}

			// A root is any item whose parent is absent or lies outside the import. With items A
			// (parent P, not imported), B (parent A) and C (parent B), only A qualifies. Two
			// unrelated subtrees would give two roots and be rejected.
			var roots = all
				.Where(item => item.Parent is null || !ids.Contains(item.Parent.ItemId))
				.ToList();

			if (roots.Count != 1) {
				throw new ArgumentException(
					"An import has exactly one root — the one item whose parent is not among the items.",
					nameof(items));
			}

			Root = roots[0];

			// The single root still needs a parent the store already holds. An item with no parent
			// at all would stand for a store's own root.
			if (Root.Parent is null) {
				throw new ArgumentException(
					"An import is written under a parent the store holds; a store's own root is not imported.",
					nameof(items));
			}

			// The receipt names the root's version, so the root must carry at least one version in
			// some locale.
			if (!Root.Locales.Any(locale => locale.Versions.Count > 0)) {
				throw new ArgumentException(
					"An import's root carries at least one version: the receipt names it there.",
					nameof(items));
			}

			// Breadth-first walk from the root. The list grows while it is read, so each appended
			// child is visited in turn, and every parent comes before its children. The example
			// above yields A, B, C.
			var ordered = new List<ContentExportItem> { Root };

			for (var index = 0; index < ordered.Count; index++) {
				var parentId = ordered[index].Item.ItemId;

				// Each item has one parent id and ids are unique, so an item is appended at most
				// once. The ReferenceEquals guard keeps the root from being appended a second
				// time.
				ordered.AddRange(all.Where(item =>
					item.Parent is not null &&
					item.Parent.ItemId == parentId &&
					!ReferenceEquals(item, Root)));
			}

			// Items the walk never reached are not below the root. For example, X and Y naming
			// each other as parent are not roots, yet no walk reaches them, so the counts differ.
			if (ordered.Count != all.Count) {
				throw new ArgumentException(
					"Every imported item hangs below the root; the items form one tree.",
					nameof(items));
			}

			Items = ordered.AsReadOnly();
			ReplaceExisting = replaceExisting;
		}

		public string StoreId => Root.Item.StoreId;
		public ContentExportItem Root { get; }
		public IReadOnlyList<ContentExportItem> Items { get; }
		public bool ReplaceExisting { get; }
	}

	/// <summary>Sets or clears an item's thumbnail.</summary>
	public sealed class ContentThumbnailChange : ContentChangeRequest {
		public ContentThumbnailChange(
			ContentRef target, RevisionToken expectedRevision, ContentRef? medium,
			string? alternateText = null)
			: base(target, expectedRevision) {
			// Alt text only has meaning alongside a medium, while a medium without alt text is
			// allowed.
			if (medium is null && alternateText is not null) {
				throw new ArgumentException(
					"A cleared thumbnail has no picture to describe.",
					nameof(alternateText));
			}

			Medium = medium;
			AlternateText = alternateText;
		}

		/// <summary>The thumbnail's medium, or null to clear it.</summary>
		public ContentRef? Medium { get; }

		public string? AlternateText { get; }
	}

	/// <summary>Links a type to the item that holds its defaults.</summary>
	public sealed class ContentTypeDefaultsLink : ContentChangeRequest {
		public ContentTypeDefaultsLink(ContentRef type, RevisionToken expectedRevision, Guid holderItemId)
			: base(type, expectedRevision) {
			if (holderItemId == Guid.Empty) {
				throw new ArgumentException(
					"A type's defaults are held by an item; the empty identity names none.",
					nameof(holderItemId));
			}

			// This compares against the type's item id, so a type can never name itself as its
			// holder.
			if (holderItemId == type.ItemId) {
				throw new ArgumentException(
					"A type does not hold its own defaults.",
					nameof(holderItemId));
			}

			HolderItemId = holderItemId;
		}

		public Guid HolderItemId { get; }
	}

	/// <summary>
	/// The mutation operations, and questions asked of a store's capabilities
	/// about them.
	/// </summary>
	public static class MutationOperations {
		/// <summary>
		/// Only these seven operations count as declared mutations. Declared and Contains both read
		/// this array.
		/// </summary>
		static readonly ContentOperation[] All = {
			ContentOperation.Create,
			ContentOperation.CreateFromBranch,
			ContentOperation.Copy,
			ContentOperation.Move,
			ContentOperation.Rename,
			ContentOperation.Delete,
			ContentOperation.Restore,
		};

		/// <summary>
		/// The array is wrapped read-only, so callers cannot change the shared list.
		/// </summary>
		public static IReadOnlyList<ContentOperation> Declared => Array.AsReadOnly(All);

		public static bool Contains(ContentOperation operation) => Array.IndexOf(All, operation) >= 0;

		/// <summary>True when a delete also removes the item's descendants.</summary>
		public static bool DeletesDescendants(StoreOperationCapabilities capabilities) {
			if (capabilities is null)
				throw new ArgumentNullException(nameof(capabilities));

			// Both capabilities are needed. Subtree deletion without plain delete still answers
			// false.
			return capabilities.Supports(ContentOperation.Delete)
				&& capabilities.Supports(ContentOperation.DeleteSubtree);
		}

		/// <summary>True when the creation is supported and honours a requested id.</summary>
		public static bool HonoursRequestedIdentity(
			StoreOperationCapabilities capabilities, ContentOperation creation) {
			if (capabilities is null)
				throw new ArgumentNullException(nameof(capabilities));

			// Any other operation is a caller error rather than a false answer, since a requested
			// id only qualifies these two creations.
			if (creation != ContentOperation.Create && creation != ContentOperation.CreateFromBranch) {
				throw new ArgumentException(
					"A requested identity qualifies a creation: Create or CreateFromBranch.",
					nameof(creation));
			}

			// The identity capability counts only together with the creation it qualifies.
			return capabilities.Supports(creation)
				&& capabilities.Supports(ContentOperation.CreateWithIdentity);
		}

		public static bool AnyDeclared(StoreOperationCapabilities capabilities) {
			if (capabilities is null)
				throw new ArgumentNullException(nameof(capabilities));

			// This is true as soon as one of the listed operations is supported. DeleteSubtree and
			// CreateWithIdentity are not listed, so they alone never make it true.
			foreach (var operation in All) {
				if (capabilities.Supports(operation))
					return true;
			}

			return false;
		}
	}

	#endregion

	#region Publication schedules

	/// <summary>A request to publish or unpublish at a UTC instant.</summary>
	public sealed class ContentPublicationScheduleRequest {
		public ContentPublicationScheduleRequest(
			ContentRef target, PublicationScheduleAction action, DateTime at,
			PublicationScheduleScopes scope = PublicationScheduleScopes.Item) {
			Target = target ?? throw new ArgumentNullException(nameof(target));
			Check(target, action, scope);
			Action = action;
			At = Instant(at, nameof(at));
			Scope = scope;
		}

		public ContentRef Target { get; }
		public PublicationScheduleAction Action { get; }
		public DateTime At { get; }
		public PublicationScheduleScopes Scope { get; }

		/// <summary>
		/// Only these three single values pass. Combined or other scope values are refused by
		/// Check.
		/// </summary>
		internal static bool IsSingle(PublicationScheduleScopes scope)
			=> scope == PublicationScheduleScopes.Item
			|| scope == PublicationScheduleScopes.Locale
			|| scope == PublicationScheduleScopes.Version;

		/// <summary>
		/// Local or unspecified kinds are refused rather than converted, so the stored instant is
		/// always UTC.
		/// </summary>
		internal static DateTime Instant(DateTime at, string name) {
			if (at.Kind != DateTimeKind.Utc)
				throw new ArgumentException("A booking's instant is stated in UTC.", name);

			return at;
		}

		internal static void Check(
			ContentRef target, PublicationScheduleAction action, PublicationScheduleScopes scope) {
			// Casting an integer to the enum could give an undefined action, so the value is
			// checked against the defined members.
			if (!Enum.IsDefined(typeof(PublicationScheduleAction), action)) {
				throw new ArgumentOutOfRangeException(
					nameof(action),
					"A booking publishes or unpublishes.");
			}

			if (!IsSingle(scope)) {
				throw new ArgumentOutOfRangeException(
					nameof(scope),
					"A booking covers exactly one scope: the item, a locale or a version.");
			}

			// A moving target is allowed for item and locale bookings, but a version booking must
			// name its exact version.
			if (scope == PublicationScheduleScopes.Version && target.IsMoving) {
				throw new ArgumentException(
					"A booking of one version names that exact version.",
					nameof(target));
			}
		}
	}

	/// <summary>A booking the store reports, under its key.</summary>
	public sealed class ContentPublicationSchedule {
		public ContentPublicationSchedule(
			string key, ContentRef target, PublicationScheduleAction action, DateTime at,
			PublicationScheduleScopes scope) {
			Key = ContentArguments.Required(key, nameof(key));
			Target = target ?? throw new ArgumentNullException(nameof(target));

			// A reported booking is stricter than a request, since a moving target is refused for
			// every scope.
			if (target.IsMoving) {
				throw new ArgumentException(
					"A booking the store reports names an exact coordinate.",
					nameof(target));
			}

			// This reuses the request's rules, so reported and requested bookings accept the same
			// action, scope and instant.
			ContentPublicationScheduleRequest.Check(target, action, scope);
			Action = action;
			At = ContentPublicationScheduleRequest.Instant(at, nameof(at));
			Scope = scope;
		}

		public string Key { get; }
		public ContentRef Target { get; }
		public PublicationScheduleAction Action { get; }
		public DateTime At { get; }
		public PublicationScheduleScopes Scope { get; }
	}

	#endregion
}
