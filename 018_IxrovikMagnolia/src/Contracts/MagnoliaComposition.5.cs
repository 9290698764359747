using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
///   The page's ordered component list — the one place Magnolia says "this page has these components". One Magnolia
///   page is one composition: no authoring layers, so a revision is a <see cref="MagnoliaItemRevision" />.
/// </summary>
internal sealed partial class MagnoliaComposition : IContentComposition
{
	// MARK: - Receipts

	/// <summary>
	///   The receipt for components put back into the page: each one bound to its content identity, forgotten from the
	///   cache and reported as placed again. A warning, where given, follows the recovered ones.
	/// </summary>
	private async Task<MutationReceipt> PutBackReceiptAsync(
		ContentRef exact,
		MagnoliaNode page,
		string locale,
		IReadOnlyList<(NodeAddress Address, MagnoliaItemRevision Revision, string Key, string Template)> done,
		MutationSendResult<MutationAnswer>.Answered last,
		string? warning = null)
	{
		// Binding runs before the cache is forgotten so the identities are read while the write's
		// answer is still current.
		var bound = await BindAnsweredAsync(done.Select(entry => entry.Address).ToArray()).ConfigureAwait(false);
		var pageVersion = MagnoliaItemRevision.Of(last.Answer, page.Address, page: true);
		var restored = done
			.Select(entry => (entry.Address, Content: Component(entry.Address, bound, locale), entry.Revision, entry.Template))
			.ToArray();

		// Forgetting happens after the write was answered, so a later read sees the restored
		// components rather than a cached miss.
		_reads.ForgetMissing();
		Forget(page, restored.Select(entry => entry.Address).ToArray());
		Report(page, exact);
		var revision = pageVersion.ToToken();
		var placements = restored
			.Select(entry => new PlacedComponent(
				MagnoliaPageSlots.InstanceKeyOf(entry.Address.Uuid),
				ComponentKeyOf(entry.Template ?? NoTemplate),
				TypeName(entry.Template ?? NoTemplate),
				entry.Content,
				null,
				null))
			.ToArray();
		var delta = MagnoliaCompositionPayload.Taking(page.Workspace, page.Address.Uuid, restored.Select(entry => entry.Address.Uuid).ToArray());
		// The caller's warning goes last, after any recovered ones from the answer.
		IReadOnlyList<string> warnings = warning is null ? Recovered(last) : [..Recovered(last), warning];
		return new MutationReceipt(
			ContentOperation.Undo,
			[exact, ..restored.Select(entry => entry.Content)],
			new UndoAvailability.Available(revision.Value),
			revision,
			delta.Format(),
			isConfirmed: true,
			warnings,
			placement: null,
			made: restored.Select(entry => new MadeItemRevision(entry.Content, entry.Revision.ToToken(), null)).ToArray(),
			placements: placements);
	}

	private MutationOutcome Taken(
		ContentRef exact,
		MagnoliaNode page,
		ContentOperation operation,
		MutationSendResult<MutationAnswer>.Answered answered,
		IReadOnlyList<(NodeAddress Address, ContentRef Content)> made,
		IReadOnlyList<PlacedComponent> placements,
		IReadOnlyList<string> what)
	{
		// A revision that cannot be read from the answer is not a result to report.
		var pageVersion = MagnoliaItemRevision.Of(answered.Answer, page.Address, page: true);
		// Any unreadable revision, for the page or for a made node, turns the whole result into
		// Unaccounted; no partial receipt is returned.
		if (pageVersion is null) { return Unaccounted(exact, operation, answered); }
		var newRevisions = new List<MadeItemRevision>();
		foreach (var (created, fresh) in made)
		{
			var freshVersion = MagnoliaItemRevision.Of(answered.Answer, created, page: false);
			if (freshVersion is null) { return Unaccounted(exact, operation, answered); }
			newRevisions.Add(new(fresh, freshVersion.ToToken(), null));
		}

		// Forget the old reads which are still cached.
		Forget(page, made.Select(entry => entry.Address).ToArray());
		// The cache is forgotten and the change reported only after every revision was read, so a
		// refused answer leaves the cache as it was.
		Report(page, exact);
		var revision = pageVersion.ToToken();
		var delta = MagnoliaCompositionPayload.Taking(page.Workspace, page.Address.Uuid, made.Select(entry => entry.Address.Uuid).ToArray());
		return new MutationOutcome.Succeeded(new(
			operation,
			[exact, ..made.Select(entry => entry.Content)],
			new UndoAvailability.Available(revision.Value),
			revision,
			delta.Format(),
			isConfirmed: true,
			Recovered(answered),
			placement: placements.FirstOrDefault(),
			made: newRevisions,
			placements: placements));
	}

	// MARK: - The gates

	/// <summary>
	///   The gates BEFORE the body: a foreign page, an authoring layer, a mount that cannot edit and an unreadable
	///   revision are refused before the page is read at all.
	/// </summary>
	private async Task<(MagnoliaNode? Page, MagnoliaItemRevision? Version, MutationOutcome? Refusal)> BeginAsync(
		CompositionRequest request,
		CancellationToken cancellationToken)
	{
		// The store id is compared ordinally, so ids differing only in case name different mounts.
		if (!StringComparer.Ordinal.Equals(request.Page.StoreId, _reads.StoreId))
		{
			return (null, null, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This page does not belong to this Magnolia mount."));
		}

		// A Magnolia page has exactly ONE composition: there is no draft/authored/published shape to author, so a layer
		// is refused rather than silently ignored.
		if (request.Layer is not null)
		{
			return (null, null, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "A Magnolia page has one composition; it advertises no authoring layer. Nothing was changed."));
		}

		if (!_reader.Reads)
		{
			return (null, null, MagnoliaWriteAnswers.Refuse(
				MutationOutcome.RejectionKind.Authorization,
				"Magnolia is edited only as your own linked Magnolia user; open this item in your own view. Nothing was changed."));
		}

		// An expected revision lacking a composition part cannot be checked against the tree, so
		// it is treated as changed rather than refused.
		if (!MagnoliaItemRevision.TryParse(request.ExpectedRevision, out var expected) || expected.Composition is null)
		{
			return (null, null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed));
		}

		var page = await PageAsync(request.Page.ItemId, cancellationToken).ConfigureAwait(false);
		if (page is null)
		{
			return (null, null, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This page no longer exists in Magnolia, or your Magnolia user may not read it. Nothing was changed."));
		}

		// This check uses the page just read, so it runs only after the read succeeded.
		if (!expected.Names(page.Address))
		{
			// A moved address names a different page: the same refusal as a changed revision.
			return (null, null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed));
		}

		// Read access says YOU may see the page; it does not say you may CHANGE it.
		if (page.Record.Access is not { Write: true })
		{
			return (null, null, MagnoliaWriteAnswers.Refuse(
				MutationOutcome.RejectionKind.Authorization,
				"Your Magnolia user may read this page but not change its components; ask a Magnolia administrator for write access, or edit it in Magnolia. Nothing was changed."));
		}

		return (page, expected, null);
	}

	/// <summary>
	///   The page's children, checking its composition against the revision the caller quoted.
	/// </summary>
	private async Task<(MagnoliaItemTree? Tree, MutationOutcome? Refusal)> QuotedTreeAsync(
		MagnoliaNode page,
		MagnoliaItemRevision expected,
		IReadOnlyCollection<string> components,
		CancellationToken cancellationToken)
	{
		var tree = await _reads.ItemTreeAsync(_reader, page.Address, components, cancellationToken).ConfigureAwait(false);
		if (tree is null)
		{
			return (null, MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This page no longer exists in Magnolia, or your Magnolia user may not read it. Nothing was changed."));
		}

		var current = MagnoliaItemRevision.Of(tree.Page.Record);
		// The conflict carries the current token where one can be read, so the caller can retry
		// against it; an unreadable current revision also conflicts.
		return current?.Composition is null || !string.Equals(current.Composition.Composition, expected.Composition.Composition, StringComparison.Ordinal)
			? (null, new MutationOutcome.Conflict(current?.ToToken(), ContentRevisionConflictKind.Changed))
			: (tree, null);
	}

	/// <summary>
	///   One control request against the page's composition. A mutation, so it is spent once and never resent.
	/// </summary>
	private Task<MutationSendResult<MutationAnswer>> SendAsync(
		MagnoliaNode page,
		MagnoliaItemRevision expected,
		CompositionStepRequest body,
		CancellationToken cancellationToken)
		=> _writes.RunAsync(page.Address, expected.Item, "composition", body, _reader.User, deltas: null, cancellationToken);

	// MARK: - Templates

	/// <summary>
	///   The template of each instance, in the given order — one node read apiece. A key that is not a uuid, a node that
	///   is not found and a node with no template all read as <see cref="NoTemplate" />.
	/// </summary>
	private async Task<IReadOnlyList<string>> TemplatesAsync(IReadOnlyList<string> instanceKeys, string locale, CancellationToken cancellationToken)
	{
		var templates = new List<string>();
		foreach (var key in instanceKeys)
		{
			// Nodes are read one per key in order, so the result lines up index for index with
			// instanceKeys.
			var node = Guid.TryParse(key, out var uuid) ? await _reads.NodeAsync(_reader, uuid, cancellationToken).ConfigureAwait(false) : null;
			// An empty template string counts as none, the same as a missing node.
			templates.Add(node?.Record.Template is { Length: > 0 } template ? template : NoTemplate);
		}

		return templates;
	}

	/// <summary>
	///   The area an ADD targets, resolved against the page that actually encloses it. Returns <c>null</c> where the
	///   slot is not an area.
	/// </summary>
	private async Task<CompositionArea?> AreaAsync(MagnoliaNode page, string slotKey, CancellationToken cancellationToken)
	{
		var area = AreaOf(slotKey);
		if (area is null)
		{
			return null;
		}

		// An area owned by the page itself is already addressed by the page.
		if (string.Equals(area.Owner, page.Address.Uuid, StringComparison.OrdinalIgnoreCase))
		{
			return area;
		}

		// Asked only when the page's own read did not carry its subtree.
		var owned = page.Record.Owned ?? (await _reads.ItemTreeAsync(_reader, page.Address, Array.Empty<string>(), cancellationToken).ConfigureAwait(false))?.Page.Record.Owned
			?? [];
		return Enclosed(owned, page.Address.Uuid, area);
	}

	/// <summary>
	///   Where an area SITS, given the page's own subtree: every <c>mgnl:area</c> from the outermost one down to the
	///   named area, joined with <c>/</c>, owned by the first node above them that is not an area (or the page itself).
	/// </summary>
	internal static CompositionArea? Enclosed(IReadOnlyList<NodeRecord> owned, string page, CompositionArea area)
	{
		var byUuid = new Dictionary<string, NodeRecord>(StringComparer.OrdinalIgnoreCase);
		// TryAdd keeps the first record for a repeated uuid instead of throwing, so a duplicate in
		// the subtree cannot fail the lookup.
		foreach (var node in owned) { byUuid.TryAdd(node.Uuid, node); }
		if (!byUuid.TryGetValue(area.Owner, out var named) || named.PrimaryType != "mgnl:area")
		{
			// Not inside an area: the owner IS its addressing.
			return area;
		}

		var path = new List<string> { area.Name };
		var cursor = named;
		// Walks upward while the node is an area, prepending each name, so nested areas "outer"
		// and "inner" holding "main" give "outer/inner/main".
		while (cursor is not null && cursor.PrimaryType == "mgnl:area")
		{
			path.Insert(0, cursor.Name);
			// A parent missing from the subtree ends the walk, and the page then becomes the
			// owner.
			cursor = cursor.Parent is { } parent && byUuid.TryGetValue(parent, out var above) ? above : null;
		}

		// Where the walk ran off the subtree the cursor is null and the page owns the path.
		return new(cursor?.Uuid ?? page, string.Join('/', path));
	}

	/// <summary>The area a composition slot names, or <c>null</c> where the slot is not one of ours.</summary>
	/// <remarks>
	///   A slot is the area name, a <c>_</c>, and the owner's uuid in its hyphenated form in either case. The name must
	///   be non-empty and hold no <c>/</c>; the uuid is returned lower-cased.
	/// </remarks>
	internal static CompositionArea? AreaOf(string slotKey)
	{
		// A slot is at least one name character, a '_' and a 36-character hyphenated uuid, so
		// anything shorter than 38 cannot parse; the separator must sit exactly 37 characters from
		// the end.
		if (string.IsNullOrWhiteSpace(slotKey) || slotKey.Length < 38 || slotKey[slotKey.Length - 37] != '_')
		{
			return null;
		}

		// The last 36 characters are the owner; "D" accepts only the hyphenated form, so a braced
		// or unhyphenated uuid reads as no area.
		var ownerText = slotKey[^36..];
		if (!Guid.TryParseExact(ownerText, "D", out var owner))
		{
			return null;
		}

		// Everything before the separator is the name.
		var name = slotKey[..^37];
		// Formatting the parsed guid with "D" lower-cases it, so an owner given in upper case
		// still compares equal to the page's uuid.
		return name.Length > 0 && !name.Contains('/')
			? new(owner.ToString("D"), name)
			: null;
	}

	/// <summary>
	///   Every node the answered batch MADE, bound to its content identity. A failed binding yields an empty map rather
	///   than failing the answered write.
	/// </summary>
	private async Task<IReadOnlyDictionary<NodeAddress, Guid>> BindAnsweredAsync(IReadOnlyCollection<NodeAddress> made)
	{
		try
		{
			// CancellationToken.None is passed because the write was already answered; binding is
			// not abandoned on the caller's cancellation.
			return await _reads.Identities.BindAsync(made, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception failed) when (failed is not OperationCanceledException)
		{
			return new Dictionary<NodeAddress, Guid>();
		}
	}

	// MARK: - The body

	/// <summary>The component's content identity: the bound one where there is one, else the node's own uuid.</summary>
	private ContentRef Component(
		NodeAddress address,
		IReadOnlyDictionary<NodeAddress, Guid> bound,
		string locale)
		=> new ContentRef(_reads.StoreId, bound.TryGetValue(address, out var identity) ? identity : address.UuidValue, locale, VersionSelector.Unversioned).WithNativeId(address.ToString());
}
