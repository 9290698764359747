/*
 * Serves the media of one Magnolia mount: reading an asset's or upload field's file, its facts and
 * its preview address, and uploading, replacing and deleting assets. Every read and write first
 * resolves a ContentRef through the shared MagnoliaStoreReads and the caller's MountReader, so
 * refusals are decided before any bytes are read or sent. Writes go through MagnoliaWrites.
 * Unanswered sends become outcomes via MagnoliaWriteAnswers. Answered ones are followed by
 * evicting the cached nodes they changed, so later reads see Magnolia's new state. Replace and
 * delete share one set of checks that requires a revision fence from the caller. Upload fences on
 * nothing, because its target does not exist yet.
 */
using System.Globalization;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Media;
using RejectionKind = Ixrovik.Content.Contracts.MutationOutcome.RejectionKind;

namespace Ixrovik.Magnolia.Contracts;

internal sealed class MagnoliaContentMedia : IContentMedia
{
	/// <summary>
	/// Returned by WritableAssetAsync when a replace or delete arrives without an expected
	/// revision, since the write is fenced on that token.
	/// </summary>
	internal const string FenceRequiredReason = "Magnolia replaces or deletes an asset only against the revision it was read at; reload the asset and try again. Nothing was changed.";
	/// <summary>
	/// Chosen over AssetResourceReason when a field file is not recognised by
	/// MagnoliaAssetTypes.IsResource as an asset's resource.
	/// </summary>
	internal const string FieldFileReason = "This file belongs to a Magnolia upload field: save the field with another file, or empty it, to change it. Nothing was changed.";
	internal const string AssetResourceReason = "This is the file of a Magnolia asset: replace the asset's file, or delete the asset, in the Media Browser. Nothing was changed.";

	/// <summary>
	/// The operations this store declares, each with an Atomic guarantee.
	/// </summary>
	internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
	[
		new StoreOperationCapability(ContentOperation.MediaUpload, OperationGuarantee.Atomic),
		new StoreOperationCapability(ContentOperation.PreviewMedia, OperationGuarantee.Atomic),
		new StoreOperationCapability(ContentOperation.MediaReplace, OperationGuarantee.Atomic),
		new StoreOperationCapability(ContentOperation.ReadMedia, OperationGuarantee.Atomic),
	];

	/// <summary>
	/// The refusal text used when BytesOfAsync returns null because the caller's stream passed the
	/// byte ceiling.
	/// </summary>
	internal static readonly string TooLargeReason = "The file is larger than Magnolia's connector takes in one request (11 MiB); nothing was sent.";

	/// <summary>
	/// Node, root and identity cache plus the connector client; shared by every read and write here
	/// and evicted after each answered write.
	/// </summary>
	private readonly MagnoliaStoreReads _reads;
	/// <summary>
	/// The caller's linked Magnolia user; its Reads flag gates every mutation, and its User is the
	/// identity each request is sent as.
	/// </summary>
	private readonly MountReader _reader;
	private readonly MagnoliaWrites _writes;

	internal MagnoliaContentMedia(MagnoliaStoreReads reads, MountReader reader, MagnoliaWrites writes)
	{
		_reads = reads ?? throw new ArgumentNullException(nameof(reads));
		_reader = reader ?? throw new ArgumentNullException(nameof(reader));
		_writes = writes ?? throw new ArgumentNullException(nameof(writes));
	}

	#region Reads

	/// <summary>
	/// Moving references get null here, because Asset is called without allowMoving. The returned
	/// stream factory fetches the bytes only when invoked, and fetches them again on each call.
	/// </summary>
	public ContentMediaBinary? OpenBinary(ContentRef reference)
	{
		MagnoliaNode? asset = Asset(reference);
		if (asset is null)
		{
			return null;
		}
		NodeRecord resource = ResourceOf(asset);
		// The asset's record token becomes the revision only when it parses as an ItemToken;
		// otherwise the binary carries no revision.
		RevisionToken? revision = ItemToken.TryParse(asset.Record.Token, out _) ? RevisionToken.From(asset.Record.Token) : null;
		return new ContentMediaBinary(Exact(reference, asset), MagnoliaAssetTypes.MimeTypeOf(resource),
			() => MagnoliaStoreReads.Run(() => BytesAsync(asset)), revision, SizeOf(resource), MagnoliaAssetTypes.FileNameOf(resource));
	}

	/// <summary>
	/// Unlike OpenBinary, this accepts moving references. The address is built from the resolved
	/// node's id and the caller's locale, not from a re-pinned reference.
	/// </summary>
	public string? PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		MagnoliaNode? medium = Asset(reference, allowMoving: true);
		return medium is null ? null : HostAddressOf(medium.Id, reference.Locale, options);
	}

	/// <summary>
	/// A field file reports its primary type and reads the resource's own properties directly. An
	/// asset goes through the private FactsOf, which also derives the key from the MIME type. In
	/// both cases a missing size becomes 0.
	/// </summary>
	public ContentMediaFacts? FactsOf(ContentRef reference)
	{
		MagnoliaNode? medium = Asset(reference, allowMoving: true);
		if (medium is null)
		{
			return null;
		}
		NodeRecord resource = ResourceOf(medium);
		ContentRef exact = Exact(reference, medium);
		if (IsFieldFile(medium))
		{
			return new ContentMediaFacts(exact, medium.Record.PrimaryType, MagnoliaAssetTypes.MimeTypeOf(resource), SizeOf(resource) ?? 0,
				MagnoliaAssetTypes.ExtensionOf(resource), IntOf(resource, "width"), IntOf(resource, "height"),
				HostAddressOf(exact.ItemId, exact.Locale, ContentMediaPreviewOptions.Default));
		}
		return FactsOf(exact, resource, TextOf(resource, "jcr:mimeType"), SizeOf(resource) ?? 0);
	}

	public ContentMediaFolderType FolderType() => ContentMediaFolderType.Of("mgnl:folder");

	public ContentMediaAltText AltText() => ContentMediaAltText.None;

	#endregion

	#region Mutations

	/// <summary>
	/// Checks run in a fixed order: folder named, folder owned, reader linked, folder resolvable
	/// and writable. Only after all of them pass is the caller's stream read. A refused upload
	/// therefore leaves the stream untouched.
	/// </summary>
	public async Task<MutationOutcome> UploadAsync(ContentMediaUpload request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		ContentRef? folder = request.Folder;
		if (folder is null)
		{
			// The only Applicability refusal here; every other refusal in this class is
			// Authorization.
			return Refuse(RejectionKind.Applicability, "A Magnolia site keeps its assets in folders: name the folder the upload goes into.");
		}
		if (!Owns(folder))
		{
			return Refuse(RejectionKind.Authorization, "This folder does not belong to this Magnolia mount.");
		}
		if (!_reader.Reads)
		{
			return Refuse(RejectionKind.Authorization, "Magnolia is edited only as your own linked Magnolia user; open this item in your own view.");
		}

		// The folder the upload goes into: the Assets workspace root itself, or a folder that is somewhere under it.
		string? workspace = _reads.Roots.WorkspaceOf(folder.ItemId);
		string parent;
		// A non-null workspace means the reference names a workspace root rather than a node, so
		// the parent uuid comes from the root record instead of a node lookup.
		if (workspace is not null)
		{
			if (!string.Equals(workspace, "dam", StringComparison.Ordinal))
			{
				return Refuse(RejectionKind.Authorization,
					"Magnolia keeps its assets in the Assets workspace (dam).");
			}
			NodeRecord? root = await _reads.WorkspaceRootAsync(_reader, workspace, cancellationToken).ConfigureAwait(false);
			if (root is null)
			{
				return Refuse(RejectionKind.Authorization, "Your Magnolia user may not read the Assets workspace.");
			}
			parent = root.Uuid;
		}
		else
		{
			MagnoliaNode? target = await _reads.NodeAsync(_reader, folder.ItemId, cancellationToken).ConfigureAwait(false);
			// A node that is missing, not a folder, or outside dam is refused with one message, so
			// the caller cannot tell an unreadable folder from a wrong one.
			if (target is null || target.Kind != MagnoliaNodeKind.Folder || target.Workspace != "dam")
			{
				// Assets are uploaded only into folders of the Assets workspace.
				return Refuse(RejectionKind.Authorization,
					"This is no folder of Magnolia's assets, or your Magnolia user may not read it.");
			}
			if (target.Record.Access?.Write is not true)
			{
				return Refuse(RejectionKind.Authorization, "Your Magnolia user may not add assets to this folder. Nothing was uploaded.");
			}
			parent = target.Address.Uuid;
		}

		// Read the caller's bytes once, up to the connector's one-request ceiling.
		byte[]? bytes = await BytesOfAsync(request.Data, cancellationToken).ConfigureAwait(false);
		if (bytes is null)
		{
			return Refuse(RejectionKind.Authorization, TooLargeReason);
		}

		string nodeName = NodeNameOf(request.Name);
		// ParseExact with "D" throws a FormatException if the parent uuid is not in hyphenated
		// 36-character form. The address is sent with no fence, because a new asset has no
		// revision to check.
		NodeAddress folderAddress = NodeAddress.Of("dam", Guid.ParseExact(parent, "D"));
		MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(folderAddress, null, "media",
			MediaRequest.Upload(parent, nodeName, request.FileName, request.MimeType, bytes), _reader.User, null, cancellationToken).ConfigureAwait(false);

		// An upload's reference until Magnolia has named the new asset: the folder's.
		ContentRef fallback = folder.WithVersion(VersionSelector.Unversioned);
		// Not answered means Magnolia's result is unknown or failed; the outcome is mapped against
		// the folder's reference, since no asset is known yet.
		if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
		{
			return MagnoliaWriteAnswers.Of(sent, fallback, ContentOperation.MediaUpload, "asset", true);
		}

		string? named = answered.Answer.Uuid;
		// From here on Magnolia has saved the asset. Every later failure is reported as Uncertain
		// through MadeUnnamed, and never as a rejection.
		if (named is null || !Guid.TryParseExact(named, "D", out Guid id))
		{
			return MadeUnnamed(fallback, answered, "Magnolia saved the upload without naming the new asset, so Ixrovik cannot point to it; reload the folder to find it.");
		}
		NodeAddress address = NodeAddress.Of("dam", id);
		IReadOnlyDictionary<NodeAddress, Guid> bound;
		try
		{
			// Binding ignores the caller's token, so cancelling after Magnolia has saved the asset
			// cannot stop its identity from being recorded.
			bound = await _reads.Identities.BindAsync([address], CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return MadeUnnamed(fallback, answered, "Magnolia saved the upload, but Ixrovik could not record the new asset's identity just now; reload the folder to find it.");
		}
		if (!bound.TryGetValue(address, out Guid reference))
		{
			return MadeUnnamed(fallback, answered, "Magnolia saved the asset, but its identity conflicts with another item Ixrovik knows; an administrator resolves it in Magnolia.");
		}

		// Evicting the folder's cache here and in MadeUnnamed means the next listing shows the new
		// child whether or not it was named.
		ForgetFolder(folder); // the upload added a child to the folder
		ContentRef made = new ContentRef(_reads.StoreId, reference, request.Locale, VersionSelector.Unversioned).WithNativeId(address.ToString());

		// The receipt carries the new asset's facts as uploaded.
		RevisionToken? used = answered.Answer.ItemTokenOf(address.Workspace, address.Uuid) is { } token ? RevisionToken.From(token.ToString()) : null;
		return new MutationOutcome.Succeeded(new MutationReceipt(
			ContentOperation.MediaUpload, made,
			new UndoAvailability.Unavailable("An upload is not undone; delete the asset instead."),
			used, null, true, Recovered(answered), null,
			FactsOf(made, resource: null, recordedMimeType: request.MimeType, size: bytes.Length, fileName: request.FileName)));
	}

	/// <summary>
	/// WritableAssetAsync has already rejected a missing or unparsable Expected, so the
	/// null-forgiving reads of Expected and asset below rely on that order.
	/// </summary>
	public async Task<MutationOutcome> ReplaceAsync(ContentRef medium, ContentMediaReplacement replacement, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(medium);
		ArgumentNullException.ThrowIfNull(replacement);

		(MagnoliaNode? asset, MutationOutcome? refusal) = await WritableAssetAsync(medium, replacement.Expected, cancellationToken).ConfigureAwait(false);
		if (refusal is not null)
		{
			return refusal;
		}

		// Bytes are read only after the asset checks pass, so a refused replace does not consume
		// the caller's stream.
		byte[]? bytes = await BytesOfAsync(replacement.Data, cancellationToken).ConfigureAwait(false);
		if (bytes is null)
		{
			return Refuse(RejectionKind.Authorization, TooLargeReason);
		}

		string wanted = replacement.Expected!.Value!;
		ItemToken.TryParse(wanted, out ItemToken? fence);
		ContentRef exact = Exact(medium, asset!);

		// The write is fenced by the revision the asset was read at.
		MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(asset!.Address, fence, "media",
			MediaRequest.Replace(asset.Address.Uuid, replacement.FileName, replacement.MimeType, bytes, wanted),
			_reader.User, null, cancellationToken).ConfigureAwait(false);

		if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
		{
			return MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.MediaReplace, "asset", true);
		}

		// The asset changed: its cached facts and its binary are no longer what a read means now.
		_reads.ForgetNodes(WithResource(asset));

		RevisionToken? used = answered.Answer.ItemTokenOf(asset.Address.Workspace, asset.Address.Uuid) is { } token ? RevisionToken.From(token.ToString()) : null;
		return new MutationOutcome.Succeeded(new MutationReceipt(
			ContentOperation.MediaReplace, exact,
			new UndoAvailability.Unavailable("A replaced file is not put back; replace it again with the earlier file."),
			used, null, true, Recovered(answered), null,
			FactsOf(exact, resource: null, recordedMimeType: replacement.MimeType, size: bytes.Length, fileName: replacement.FileName)));
	}

	/// <summary>
	/// Shares WritableAssetAsync's checks and additionally requires the Remove right, which replace
	/// does not check.
	/// </summary>
	public async Task<MutationOutcome> DeleteAsync(ContentRef medium, RevisionToken? expected, bool permanent = false, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(medium);

		(MagnoliaNode? asset, MutationOutcome? refusal) = await WritableAssetAsync(medium, expected, cancellationToken).ConfigureAwait(false);
		if (refusal is not null)
		{
			return refusal;
		}

		NodeAccess? access = asset!.Record.Access;
		if (access?.Remove is not true)
		{
			return Refuse(RejectionKind.Authorization, "Your Magnolia user may not delete this asset. Nothing was deleted.");
		}
		ContentRef exact = Exact(medium, asset);
		// The ordinal of the expected revision is passed as the delete's fence number; a token
		// that does not parse as a MagnoliaItemRevision sends 0.
		long number = MagnoliaItemRevision.TryParse(expected!, out MagnoliaItemRevision revision) ? revision.Item.Ordinal : 0;
		MutationSendResult<MutationAnswer> sent = await _writes.DeleteAsync(asset.Address, number, "media", MediaRequest.Delete(asset.Address.Uuid, expected!.Value!), _reader.User, cancellationToken).ConfigureAwait(false);

		if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
		{
			return MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.MediaDelete, "asset", true);
		}

		// Gone: the cached asset, its binary, and the folder that counted it.
		_reads.ForgetNodes(WithResource(asset));
		// Evicting the parent folder needs the asset's chain. If building it fails for any reason
		// but cancellation, the asset's whole subtree is evicted instead.
		try
		{
			ForgetFolderOf(asset, _reads.Chain(_reader, asset));
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			_reads.ForgetSubtrees([asset.Id]);
		}

		List<string> warnings = [.. Recovered(answered)];
		// Magnolia deletes outright either way; a caller that did not ask for permanent deletion
		// is told so in a warning.
		if (!permanent)
		{
			warnings.Add("Magnolia keeps no recycle bin for assets: the asset was deleted outright.");
		}
		return new MutationOutcome.Succeeded(new MutationReceipt(
			ContentOperation.MediaDelete, exact,
			new UndoAvailability.Unavailable("Magnolia keeps no recycle bin for assets, so a deleted asset is not put back from here."),
			null, null, true, warnings));
	}

	/// <summary>
	/// Builds the Uncertain outcome for an upload Magnolia saved but that cannot be addressed. The
	/// reason is both the undo text and the first warning. The probe handle is the mutation id
	/// prefixed with "mg1-mutation:", so the change can be looked up later.
	/// </summary>
	private MutationOutcome MadeUnnamed(ContentRef folder, MutationSendResult<MutationAnswer>.Answered answered, string reason)
	{
		ForgetFolder(folder);
		return new MutationOutcome.Uncertain(
			new MutationReceipt(ContentOperation.MediaUpload, folder, new UndoAvailability.Unavailable(reason),
				null, null, false, [reason, .. Recovered(answered)]),
			MutationProbeHandle.From("mg1-mutation:" + answered.MutationId.ToString("D")));
	}

	// The folder an upload went into: the workspace root when the folder is one, else the folder's own node.
	private void ForgetFolder(ContentRef folder)
	{
		// A workspace root has no node entry to evict, so its root record for dam is dropped
		// instead.
		if (_reads.Roots.IsRoot(folder.ItemId))
		{
			_reads.ForgetWorkspaceRoot("dam");
			return;
		}
		_reads.ForgetNodes([folder.ItemId]);
	}

	// The folder a deleted asset was in: its workspace root when it sat at the top, else the last node of its chain.
	private void ForgetFolderOf(MagnoliaNode asset, IReadOnlyList<MagnoliaNode>? chain)
	{
		// A top-level asset sits directly under its workspace root, whose cached record counts it.
		if (asset.IsTopLevel)
		{
			_reads.ForgetWorkspaceRoot(asset.Workspace);
			return;
		}
		// The chain's last node is taken as the asset's folder. A null or empty chain evicts no
		// folder at all.
		if (chain is not null && chain.Count > 0)
		{
			_reads.ForgetNodes([chain[chain.Count - 1].Id]);
		}
	}

	/// <summary>
	/// Yields one warning when the send recovered a lost answer by asking Magnolia, else an empty
	/// array that callers spread into their warnings.
	/// </summary>
	private static string[] Recovered(MutationSendResult<MutationAnswer>.Answered answered)
		=> answered.Recovered
			? ["Magnolia's answer to this change was lost on the way; Ixrovik asked Magnolia and it confirmed the change."]
			: [];

	// The refusals every change of one asset shares, decided against Magnolia itself before any byte moves; the
	// first tuple member is the asset the change acts on (null on any refusal), the second the refusal to answer with.
	private async Task<(MagnoliaNode? Asset, MutationOutcome? Refusal)> WritableAssetAsync(ContentRef medium, RevisionToken? expected, CancellationToken cancellationToken)
	{
		// Each refusal pairs a null asset with its outcome. Callers test Refusal first and use
		// Asset only when it is null.
		if (!Owns(medium))
		{
			return (null, Refuse(RejectionKind.Authorization, "This medium does not belong to this Magnolia mount."));
		}
		if (!_reader.Reads)
		{
			return (null, Refuse(RejectionKind.Authorization, "Magnolia is edited only as your own linked Magnolia user; open this item in your own view."));
		}

		MagnoliaNode? asset = await _reads.NodeAsync(_reader, medium.ItemId, cancellationToken).ConfigureAwait(false);
		// The field-file test runs before the kind test, so a field's file gets its own
		// explanation instead of the generic "no Magnolia asset" refusal.
		if (asset is not null && IsFieldFile(asset))
		{
			// Magnolia keeps a field's file inside its field: it is changed through the field, not as an asset.
			return (null, Refuse(RejectionKind.Authorization, MagnoliaAssetTypes.IsResource(asset) ? AssetResourceReason : FieldFileReason));
		}
		if (asset is null || asset.Kind != MagnoliaNodeKind.Asset)
		{
			return (null, Refuse(RejectionKind.Authorization, "This is no Magnolia asset, or your Magnolia user may not read it. Nothing was changed."));
		}
		if (expected is null)
		{
			return (null, Refuse(RejectionKind.Authorization, FenceRequiredReason));
		}
		// The token must parse and name this asset's workspace and uuid, with the uuid compared
		// case-insensitively. A token from another node is reported as a Changed conflict, not as
		// a rejection.
		if (!ItemToken.TryParse(expected.Value!, out ItemToken? fence)
			|| fence.Workspace != asset.Address.Workspace
			|| !string.Equals(fence.Uuid, asset.Address.Uuid, StringComparison.OrdinalIgnoreCase))
		{
			return (null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed));
		}
		NodeAccess? access = asset.Record.Access;
		if (access?.Write is not true)
		{
			return (null, Refuse(RejectionKind.Authorization, "Your Magnolia user may not change this asset. Nothing was changed."));
		}

		return (asset, null);
	}

	#endregion

	#region Reading the medium

	// The asset the reference names, exact; null when this store did not mint it, it moved on, or Magnolia hides it.
	private MagnoliaNode? Asset(ContentRef reference, bool allowMoving = false)
	{
		ArgumentNullException.ThrowIfNull(reference);
		// Workspace roots are never media, so they resolve to null along with foreign and, unless
		// allowed, moving references.
		if (!Owns(reference) || (reference.IsMoving && !allowMoving) || _reads.Roots.IsRoot(reference.ItemId))
		{
			return null;
		}
		MagnoliaNode? node = _reads.Point(_reader, reference.ItemId, "IContentMedia");
		// Only assets and upload-field files count as media. Folders and other owned nodes resolve
		// to null.
		return node is null || (node.Kind is not MagnoliaNodeKind.Asset && !IsFieldFile(node)) ? null : node;
	}

	// True when the node is the file of an upload field rather than an asset: an owned resource or content node
	// that carries a binary jcr:data property.
	internal static bool IsFieldFile(MagnoliaNode node)
		=> node.Kind == MagnoliaNodeKind.Owned
			&& node.Record.PrimaryType is "mgnl:resource" or "mgnl:contentNode"
			&& node.Property("jcr:data") is { Type: "Binary" };

	// The identities the file writes move: the asset, and when it is bound, its file.
	private Guid[] WithResource(MagnoliaNode asset)
	{
		// The resource is the child named jcr:content. Its id is added only when the identity map
		// already knows its address, because an unbound resource has no Guid to evict.
		NodeChild? resource = (asset.Record.Children ?? []).FirstOrDefault(child => child.Name == "jcr:content");
		return resource is not null
			&& Guid.TryParse(resource.Uuid, out Guid resourceId)
			&& _reads.Identities.Known(NodeAddress.Of(asset.Workspace, resourceId)) is { } bound
				? [asset.Id, bound]
				: [asset.Id];
	}

	// The record that holds the file's facts: a field's file is its own, an asset's is its resource.
	private static NodeRecord ResourceOf(MagnoliaNode medium) => IsFieldFile(medium) ? medium.Record : MagnoliaStoreReads.ResourceOf(medium);

	// Where the browser asks for the medium's bytes: the host's own preview endpoint for the item, its locale and
	// the requested view.
	private string? HostAddressOf(Guid medium, string? locale, ContentMediaPreviewOptions options) => ContentMediaPreview.BuildUrl(new ContentEditCoordinate(new(_reads.StoreId, medium), locale, 0), new()
		{
			MaxWidth = options.MaxWidth,
			MaxHeight = options.MaxHeight,
			Width = options.Width,
			Height = options.Height,
			Thumbnail = options.Thumbnail,
			BackgroundColor = options.BackgroundColor,
			IncludeServerUrl = options.IncludeServerUrl,
			ProtectUrl = options.ProtectUrl,
		}, options.Origin);

	/// <summary>
	/// Reads through LongOf, so a width stored as the number 640 or as the string "640" both give
	/// 640.
	/// </summary>
	private static int? IntOf(NodeRecord resource, string name) => LongOf(resource, name) is { } value ? (int)value : null;

	/// <summary>
	/// Fetches the raw binary for the asset's workspace and uuid as the caller's user. Any status
	/// from 200 to 299 yields a read-only stream over the body; anything else yields null.
	/// </summary>
	private async Task<Stream?> BytesAsync(MagnoliaNode asset)
	{
		ConnectorRawAnswer answer = await _reads.Client.GetRawAsync(ConnectorPaths.Binary(asset.Workspace, asset.Address.Uuid), "", _reader.User, CancellationToken.None).ConfigureAwait(false);
		int status = (int)answer.Status;
		return status is >= 200 and < 300 ? new MemoryStream(answer.Body, false) : null;
	}

	/// <summary>
	/// The uploaded file name is consulted only when the resource has no extension property, and
	/// for the upload and replace receipts, where resource is null, it is the only source.
	/// </summary>
	private ContentMediaFacts FactsOf(ContentRef exact, NodeRecord? resource, string? recordedMimeType, long size, string? fileName = null)
	{
		// The file's extension: Magnolia's own extension property on an asset, else the uploaded file's own.
		string? extension = MagnoliaAssetTypes.ExtensionOf(resource) ?? MagnoliaAssetTypes.ExtensionOfName(fileName);
		string type = MagnoliaAssetTypes.MimeTypeOf(recordedMimeType, extension);
		return new ContentMediaFacts(exact, MagnoliaAssetTypes.KeyOf(type), type, size, extension,
			LongOf(resource, "width") is { } width ? (int)width : null, LongOf(resource, "height") is { } height ? (int)height : null,
			HostAddressOf(exact.ItemId, exact.Locale, ContentMediaPreviewOptions.Default));
	}

	/// <summary>
	/// Pins the caller's reference to the unversioned view and stamps Magnolia's workspace-and-uuid
	/// address as its native id.
	/// </summary>
	private ContentRef Exact(ContentRef reference, MagnoliaNode asset) => reference
		.WithVersion(VersionSelector.Unversioned).WithNativeId(asset.Address.ToString());

	// The node name a new upload is given: the caller's hint, else one made from the stem "asset".
	internal static string NodeNameOf(string? requested) => MagnoliaNodeNames.Of(requested, "asset");

	// The caller's bytes, read once; null when they pass the connector's one-request ceiling.
	private static async Task<byte[]?> BytesOfAsync(Stream data, CancellationToken cancellationToken)
	{
		using MemoryStream buffer = new();
		// Reads in chunks of 81920 bytes into one growing buffer.
		byte[] chunk = new byte[81920];
		int read;
		while ((read = await data.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
		{
			// The ceiling is checked before each write, so the buffer never exceeds 12533760
			// bytes. For example, with 12,500,000 bytes held, a further 81,920 makes 12,581,920,
			// and the method returns null at once, leaving the rest of the stream unread.
			if (buffer.Length + read > 12533760)
			{
				return null;
			}
			buffer.Write(chunk, 0, read);
		}
		return buffer.ToArray();
	}

	#endregion

	#region Parsing

	// The recorded size: the resource's own size property, else the size inside its jcr:data.
	private static long? SizeOf(NodeRecord? resource)
	{
		// A size property holding a number or an integer string wins. The jcr:data fallback
		// applies only when that property is absent or unparsable.
		if (LongOf(resource, "size") is { } recorded)
		{
			return recorded;
		}
		// Magnolia may report a binary's jcr:data as an object whose size member is either a JSON
		// number or a numeric string; both are accepted.
		if (resource?.Properties is { } properties && properties.TryGetValue("jcr:data", out NodeProperty? data)
			&& data.Value is { } value && value.ValueKind == JsonValueKind.Object
			&& value.TryGetProperty("size", out JsonElement size)
			&& (size.ValueKind == JsonValueKind.Number ? size.TryGetInt64(out long number) : long.TryParse(size.GetString(), out number)))
		{
			return number;
		}
		return null;
	}

	/// <summary>
	/// Only JSON string values count; a number or an object under the same name yields null.
	/// </summary>
	private static string? TextOf(NodeRecord? resource, string name) => resource?.Properties is { } properties
		&& properties.TryGetValue(name, out var property)
		&& property.Value is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

	/// <summary>
	/// Accepts a JSON number that fits in Int64, or a string parsed as an invariant-culture
	/// integer. Anything else, such as "12.5", yields null.
	/// </summary>
	private static long? LongOf(NodeRecord? resource, string name) => resource?.Properties is { } properties
		&& properties.TryGetValue(name, out var property)
		&& property.Value is { } value
		&& (value.ValueKind == JsonValueKind.Number
			? value.TryGetInt64(out long number)
			: long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
			? number : null;

	#endregion

	/// <summary>
	/// A reference belongs here only when its store id equals this mount's, compared ordinally; a
	/// null reference throws rather than returning false.
	/// </summary>
	private bool Owns(ContentRef reference)
	{
		ArgumentNullException.ThrowIfNull(reference);
		return StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId);
	}

	/// <summary>
	/// Every refusal built here carries no further detail in the third slot of Rejected.
	/// </summary>
	private static MutationOutcome.Rejected Refuse(RejectionKind kind, string message) => new(kind, message, null);
}
