using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Revisions;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using RefusalAnswer = Ixrovik.Typo3.Protocol.Answers.RefusalAnswer;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// A Magnolia item's version history: its saved versions and its draft, read from and moved by
/// the connector <strong>as the acting person's own linked Magnolia user</strong>.
///
/// <para>A component, like a part of a page's structured field, keeps no versions of its own:
/// its page's versions hold it, and the denial says so. A section or a folder keeps none.</para>
/// <para><see cref="VersionHistoryEntry.Id"/> is the item's address <em>plus</em> the version's
/// name (<c>mg1v.{workspace}.{uuid}.{name}</c>): a version id names only a version of its own
/// item.</para>
/// <para><strong>Restoring</strong> is exactly one connector write under the item's revision
/// fence, and the receipt's change list is read from that write's answer.</para>
/// <para><strong>The draft is a version of its own</strong> (name <c>draft</c>).
/// <strong>Restoring it writes nothing</strong>: it is already what Magnolia holds, so it is
/// restorable only while the item's revision is still the one the person checked.</para>
/// </summary>
internal sealed class MagnoliaVersionHistory : IVersionHistoryExtension
{
	/// <summary>Named where nothing is restored — a person choosing a version expects either one.</summary>
	private const string NothingRestored = "Nothing was restored.";

	private readonly MagnoliaStoreReads _reads;
	private readonly MountReader _reader;
	private readonly MagnoliaWrites _writes;
	private readonly ContentChangeFeed _changes;

	/// <summary>The version name of the item's draft.</summary>
	internal const string DraftName = "draft";

	/// <summary>A version id is this prefix + <c>{workspace}.{uuid}.{name}</c>.</summary>
	internal const string VersionIdPrefix = "mg1v.";

	internal MagnoliaVersionHistory(MagnoliaStoreReads reads, MountReader reader, MagnoliaWrites writes, ContentChangeFeed changes)
	{
		_reads = reads ?? throw new ArgumentNullException(nameof(reads));
		_reader = reader ?? throw new ArgumentNullException(nameof(reader));
		_writes = writes ?? throw new ArgumentNullException(nameof(writes));
		// The change feed may be null: the report call below runs on it directly, while only the
		// backend id is read through a null check.
		_changes = changes;
	}

	public async Task<VersionHistoryPage> ListAsync(
		ContentRef item,
		ActingSubject person,
		int page,
		int pageSize,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);
		ArgumentNullException.ThrowIfNull(person);
		VersionHistoryPage.CheckPage(page, pageSize);
		var reader = _reader.For(person);
		if (reader is null)
		{
			return new VersionHistoryPage(NotRead());
		}

		var (node, refusal) = await ItemAsync(reader, item, cancellationToken).ConfigureAwait(false);
		if (refusal is not null)
		{
			return new VersionHistoryPage(refusal);
		}

		var (versions, kept) = await ListedAsync(reader, node!, cancellationToken).ConfigureAwait(false);
		if (kept is not null)
		{
			return new VersionHistoryPage(kept);
		}

		// One list, for the person: the draft first, then the saved versions as Magnolia listed them.
		var entries = new List<VersionHistoryEntry> { Draft(node!, versions!) };
		// Entries drops the draft and any name that is not a version name, so the draft appears
		// once, first.
		entries.AddRange(Entries(node!.Address, versions!));
		return new VersionHistoryPage(
			entries.Skip(page * pageSize).Take(pageSize).ToArray(),
			entries.Count,
			page,
			pageSize);
	}

	public async Task<VersionHistoryValues> ReadAsync(
		ContentRef item,
		string versionId,
		ActingSubject person,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);
		ArgumentNullException.ThrowIfNull(person);
		if (string.IsNullOrWhiteSpace(versionId))
		{
			throw new ArgumentException("Name a version.", nameof(versionId));
		}

		var reader = _reader.For(person);
		if (reader is null)
		{
			return new VersionHistoryValues(versionId, NotRead());
		}

		var (node, refusal) = await ItemAsync(reader, item, cancellationToken).ConfigureAwait(false);
		if (refusal is not null)
		{
			return new VersionHistoryValues(versionId, refusal);
		}

		// A version id of another item, or one whose tail is not a version name, is answered as no
		// such version, not as malformed.
		var name = NameOf(versionId, node!.Address);
		if (name is null)
		{
			return new VersionHistoryValues(versionId, NoSuchVersion());
		}

		try
		{
			if (name == DraftName)
			{
				var head = await HeadAsync(reader, node, cancellationToken).ConfigureAwait(false);
				return head is null
					? new VersionHistoryValues(versionId, NotFound("This item no longer exists in Magnolia, or your Magnolia user may not read it."))
					: new VersionHistoryValues(versionId, node.Name, FieldsOf(node, head, item.Locale));
			}

			// The saved version is read as the person's own Magnolia user, so a version that user
			// may not read is refused by Magnolia.
			var version = (await _reads.Client.GetAsync<VersionAnswer>(ConnectorPaths.Version(node.Workspace, node.Address.Uuid, name), reader.User, cancellationToken).ConfigureAwait(false)).Node;
			return version is null
				? new VersionHistoryValues(versionId, NoSuchVersion())
				: new VersionHistoryValues(versionId, version.Name, FieldsOf(node, version, item.Locale));
		}
		catch (ConnectorRefusedException refused)
		{
			// A not-found from the connector here means the version, not the item, because the
			// item was just read.
			return new VersionHistoryValues(versionId, refused.Is("not-found") ? NoSuchVersion() : RefusalOf(refused));
		}
		catch (HttpRequestException)
		{
			return new VersionHistoryValues(versionId, Unavailable());
		}
	}

	public async Task<VersionRestoreResult> RestoreAsync(
		ContentRef item,
		string versionId,
		RevisionToken expectedRevision,
		ActingSubject person,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);
		ArgumentNullException.ThrowIfNull(person);
		ArgumentNullException.ThrowIfNull(expectedRevision);
		if (string.IsNullOrWhiteSpace(versionId))
		{
			throw new ArgumentException("Name a version.", nameof(versionId));
		}

		var reader = _reader.For(person);
		if (reader is null)
		{
			return new VersionRestoreResult(MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, NotRead().Message + " " + NothingRestored));
		}

		// An item of this mount, not its root, in a language its site declares.
		if (!ContentRefGate.Serves(_reads.StoreId, item) || _reads.Roots.IsRoot(item.ItemId) || !_reads.Schema.Declares(item.Locale))
		{
			return new VersionRestoreResult(MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, "Name an item of this Magnolia mount in one of its site's languages. " + NothingRestored));
		}

		// The expected revision must be this item's, wherever the item's address is known.
		if (!MagnoliaItemRevision.TryParse(expectedRevision, out var fence) || (_reads.Identities.Known(item.ItemId) is { } onItem && !fence.Names(onItem)))
		{
			return new VersionRestoreResult(new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));
		}

		var (node, readRefused) = await ItemAsync(reader, item, cancellationToken).ConfigureAwait(false);
		if (readRefused is not null)
		{
			return new VersionRestoreResult(MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, readRefused.Message + " " + NothingRestored));
		}

		// The fence must name the item read, and be a page's fence exactly when the item is a page.
		var page = node!.Kind == MagnoliaNodeKind.Page;
		// Both checks hold: the fence must name this exact address, and a fence with a composition
		// belongs to a page while one without belongs to anything else. A page's fence on a
		// component, or the reverse, is a mismatch even when the address agrees.
		if (!fence.Names(node.Address) || (fence.Composition is null) == page)
		{
			return new VersionRestoreResult(new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));
		}

		var name = NameOf(versionId, node.Address);
		if (name is null)
		{
			return new VersionRestoreResult(MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, "This is not a version of this item. " + NothingRestored));
		}

		if (name == DraftName)
		{
			return await DraftRestoreAsync(reader, item, node, fence, cancellationToken).ConfigureAwait(false);
		}

		var (listed, listRefused) = await ListedAsync(reader, node, cancellationToken).ConfigureAwait(false);

		// The saved date is the selected record in the answer Magnolia already handed us.
		var savedAt = listed?.FirstOrDefault(entry => string.Equals(entry.VersionId, name, StringComparison.Ordinal))?.Created;
		var exact = item.WithVersion(VersionSelector.Unversioned).WithNativeId(node.Address.ToString());

		// One write: the connector restores the version under the item's revision fence.
		var writeResult = await _writes.RunAsync(
			node.Address,
			fence.Item,
			ConnectorPaths.Restore(node.Workspace, node.Address.Uuid),
			new RestoreRequest(name, LocaleOf(item.Locale), [fence.Item.ToString()]),
			reader.User,
			null,
			cancellationToken).ConfigureAwait(false);
		if (writeResult is not MutationSendResult<MutationAnswer>.Answered answered)
		{
			return new VersionRestoreResult(await RefusedAsync(writeResult, reader, node, exact, page, cancellationToken).ConfigureAwait(false));
		}

		// The restore moved the item, so the cached reads for it and everything beneath it are stale.
		_reads.ForgetSubtrees(new[] { node.Id });
		_reads.ForgetNodes(new[] { node.Id });

		var answer = answered.Answer;
		// Null when the answer names no new revision; the receipt then carries no token and warns
		// the person to reload.
		var revision = MagnoliaItemRevision.Of(answer, node.Address, page);

		// What the restore moved, field by field, from the changes its answer names.
		var changes = await ChangesAsync(reader, node, name, answer.Changes ?? Array.Empty<RestoreChange>(), item.Locale, cancellationToken).ConfigureAwait(false);
		ContentChangeFeed.Report(_changes, new ChangeNotice(
			exact.ToAddress(),
			exact.Locale,
			null,
			ContentChangeKind.Saved,
			new ChangeObservation(
				ChangeOrigin.Local,
				null,
				new ChangeImage(node.Name, node.Path, Guid.Empty, _reads.Types.TypeOf(node).Key, page),
				default,
				null,
				null,
				null,
				false,
				(string?)null,
				false,
				false),
			_changes?.BackendId));

		var messages = new List<string>();
		if (answered.Recovered)
		{
			messages.Add("Magnolia's answer to this restore was lost on the way; Ixrovik asked Magnolia and it confirmed the restore.");
		}
		if (revision is null)
		{
			messages.Add("Magnolia confirmed the restore without naming the item's new revision: reload before the next save.");
		}
		if (answer.Untouched is { Count: > 0 } untouched)
		{
			messages.Add("Values outside the item's form were left as they are: " + string.Join(", ", untouched) + ".");
		}

		// A restore is undone only by restoring another version.
		var receipt = new MutationReceipt(
			ContentOperation.Restore,
			exact,
			new UndoAvailability.Unavailable("A restored version is undone by restoring another version."),
			revision?.ToToken(),
			null,
			true,
			messages);

		// The draft flag is null, not false, when the listing could not be read, so the caller can
		// tell unknown from no.
		return new VersionRestoreResult(new MutationOutcome.Succeeded(receipt), changes, null, savedAt, listed is null ? (bool?)null : DraftKept(listed));
	}

	/// <summary>
	/// Reads one item and refuses, as a version, the kinds Magnolia keeps no versions of:
	/// a component or a part of a structured field (a page's version holds it), a section or a
	/// folder. A missing item and one the person may not read refuse alike.
	/// </summary>
	private async Task<(MagnoliaNode? Node, VersionHistoryRefusal? Refusal)> ItemAsync(
		MountReader reader,
		ContentRef item,
		CancellationToken cancellationToken)
	{
		// Store ids are compared ordinally. The mount's root is not an item and keeps no versions.
		if (!StringComparer.Ordinal.Equals(item.StoreId, _reads.StoreId) || _reads.Roots.IsRoot(item.ItemId))
		{
			return (null, NotFound("This is not an item of this Magnolia site."));
		}

		// The locale must be named on the reference and declared by the site before anything is
		// read.
		if (!ContentRefGate.NamesLocale(item) || !_reads.Schema.Declares(item.Locale))
		{
			return (null, NotFound(item.Locale + " is not a language of this Magnolia site."));
		}

		MagnoliaNode? node;
		try
		{
			node = await _reads.ItemAsync(reader, item.ItemId, item.Locale, cancellationToken).ConfigureAwait(false);
		}
		catch (ContentWriteUnavailableException)
		{
			return (null, Unavailable());
		}

		if (node is null)
		{
			return (null, NotFound("This item no longer exists in Magnolia, or your Magnolia user may not read it."));
		}

		if (node.Kind == MagnoliaNodeKind.Component)
		{
			return (null, NotFound("A component keeps no versions of its own: its page's versions hold it."));
		}

		if (node.Kind == MagnoliaNodeKind.Part)
		{
			return (null, NotFound("A part of a structured field keeps no versions of its own: its page's versions hold it."));
		}

		// Anything outside the item tree, and any folder, keeps no versions; components and parts
		// get their own messages first.
		if (!node.IsTreeItem || node.Kind == MagnoliaNodeKind.Folder)
		{
			return (null, NotFound("Magnolia keeps no versions of this node."));
		}

		return (node, null);
	}

	/// <summary>Asks Magnolia for the item's versions, as the same person that asked for them.</summary>
	private async Task<(IReadOnlyList<VersionEntry>? Versions, VersionHistoryRefusal? Refusal)> ListedAsync(
		MountReader reader,
		MagnoliaNode node,
		CancellationToken cancellationToken)
	{
		try
		{
			var versions = await _reads.Client.GetAsync<List<VersionEntry>>(ConnectorPaths.Versions(node.Workspace, node.Address.Uuid), reader.User, cancellationToken).ConfigureAwait(false);
			return (versions, null);
		}
		catch (ConnectorRefusedException refused)
		{
			return (null, RefusalOf(refused));
		}
		catch (HttpRequestException)
		{
			return (null, Unavailable());
		}
	}

	/// <summary>
	/// The item's saved versions, in the order Magnolia listed them, without the draft and
	/// without any entry whose name is not a version name.
	/// </summary>
	internal static IReadOnlyList<VersionHistoryEntry> Entries(NodeAddress item, IReadOnlyList<VersionEntry> versions)
	{
		return versions
			.Where(version => ConnectorPaths.IsVersionId(version.VersionId) && version.VersionId != DraftName)
			.Select(version => new VersionHistoryEntry(IdOf(item, version.VersionId), version.Created ?? DateTimeOffset.MinValue, version.User, false, version.Published))
			.ToArray();
	}

	/// <summary>
	/// The item's draft, as a version of its own. Its date is the later of the item's last
	/// modification and its newest saved version; its author is the item's last modifier.
	/// </summary>
	private static VersionHistoryEntry Draft(MagnoliaNode node, IReadOnlyList<VersionEntry> versions)
	{
		// A lastModified that is not a string or does not parse counts as the earliest date, so
		// the draft then takes its date from the newest saved version. A value without an offset
		// is read as UTC.
		var modified = node.Property("mgnl:lastModified")?.Value?.ValueKind == JsonValueKind.String
			&& DateTimeOffset.TryParse(node.Property("mgnl:lastModified")!.Value!.Value.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
				? at
				: DateTimeOffset.MinValue;
		// With no saved versions the max is taken over a single minimum date, not an empty
		// sequence, which would throw.
		var saved = versions.Select(version => version.Created ?? DateTimeOffset.MinValue).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
		var user = node.Property("mgnl:lastModifiedBy")?.Value is { ValueKind: JsonValueKind.String } by ? by.GetString() : null;
		// The draft is dated by whichever is later, the last modification or the newest saved
		// version, and carries whether a saved version is still marked the head.
		return new VersionHistoryEntry(IdOf(node.Address, DraftName), modified > saved ? modified : saved, user, true, false, DraftKept(versions));
	}

	/// <summary>
	/// Whether the listing marks a saved version, other than the draft, as the item's head.
	/// </summary>
	internal static bool DraftKept(IReadOnlyList<VersionEntry> versions)
	{
		// The draft itself and names that are not version names never count, even when the listing
		// marks them as head.
		return versions.Any(version => version.IsHead && ConnectorPaths.IsVersionId(version.VersionId) && version.VersionId != DraftName);
	}

	/// <summary>
	/// The item's current state as if it were a version: the item's page as it stands now,
	/// with the components it owns.
	/// </summary>
	private async Task<VersionNode?> HeadAsync(MountReader reader, MagnoliaNode node, CancellationToken cancellationToken)
	{
		// The tree is read with no extra fields requested; a missing page reads as a missing item.
		var page = (await _reads.ItemTreeAsync(reader, node.Address, Array.Empty<string>(), cancellationToken).ConfigureAwait(false))?.Page;
		if (page is null)
		{
			return null;
		}

		return new VersionNode(
			page.Address.Uuid,
			page.Name,
			page.Record.PrimaryType,
			page.Record.Template,
			null,
			page.Record.Properties,
			(page.Record.Owned ?? Array.Empty<NodeRecord>()).Select(owned => new VersionNode(owned.Uuid, owned.Name, owned.PrimaryType, owned.Template, owned.Parent, owned.Properties, null)).ToArray());
	}

	/// <summary>
	/// Restoring <c>draft</c>: nothing is written, because the draft <em>is</em> what Magnolia
	/// currently holds. It is restorable only while the item's revision, read fresh, is still
	/// the one the person checked.
	/// </summary>
	private async Task<VersionRestoreResult> DraftRestoreAsync(
		MountReader reader,
		ContentRef item,
		MagnoliaNode node,
		MagnoliaItemRevision fence,
		CancellationToken cancellationToken)
	{
		var onNow = await _reads.FreshAsync(reader, node.Address, cancellationToken).ConfigureAwait(false);
		// A node that exists but yields no revision refuses like a missing one, since there is
		// nothing to hold the fence against.
		if (onNow is null || MagnoliaItemRevision.Of(onNow.Record) is not { } current)
		{
			return new VersionRestoreResult(MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, "This item no longer exists in Magnolia, or your Magnolia user may not read it. " + NothingRestored));
		}

		// The draft is judged against the item as it stands: a fence taken before the item
		// moved names nothing Magnolia still holds.
		if (!string.Equals(current.ToString(), fence.ToString(), StringComparison.Ordinal))
		{
			// The conflict carries the revision read now, so the person can reload against it
			// without another read.
			return new VersionRestoreResult(new MutationOutcome.Conflict(current.ToToken(), ContentRevisionConflictKind.Changed));
		}

		var refreshed = item.WithVersion(VersionSelector.Unversioned).WithNativeId(node.Address.ToString());
		var receipt = new MutationReceipt(
			ContentOperation.Restore,
			refreshed,
			new UndoAvailability.Unavailable("A restored version is undone by restoring another version."),
			current.ToToken(),
			null,
			true,
			new[] { "The draft already holds this entry's values: nothing was written." });
		return new VersionRestoreResult(new MutationOutcome.Succeeded(receipt), Array.Empty<VersionRestoreChange>(), null, null, null);
	}

	/// <summary>
	/// The stable <see cref="VersionHistoryEntry.Id"/> of a version of <paramref name="item"/>:
	/// its address and the connector's name for it.
	/// </summary>
	internal static string IdOf(NodeAddress item, string name)
		=> VersionIdPrefix + item.Workspace + "." + item.Uuid.ToLowerInvariant() + "." + name;

	/// <summary>
	/// The name in <paramref name="versionId"/>, when it is a version of <paramref name="item"/>;
	/// otherwise <c>null</c>. The workspace and uuid are part of the id because the name alone
	/// identifies no item.
	/// </summary>
	internal static string? NameOf(string versionId, NodeAddress item)
	{
		// The uuid is lowered exactly as IdOf lowers it, so an id built here parses back; the
		// match after it is ordinal.
		var prefix = VersionIdPrefix + item.Workspace + "." + item.Uuid.ToLowerInvariant() + ".";
		if (!versionId.StartsWith(prefix, StringComparison.Ordinal))
		{
			return null;
		}

		var name = versionId.Substring(prefix.Length);
		// The tail must itself be a version name, so an id with extra dots or an empty name after
		// the prefix is refused.
		return ConnectorPaths.IsVersionId(name) ? name : null;
	}

	/// <summary>
	/// The item's fields as <paramref name="frozen"/> holds them: its own fields, then each owned
	/// component's form fields, labelled by the component's template and addressed by the
	/// component and field uuids.
	/// </summary>
	private IReadOnlyList<VersionHistoryField> FieldsOf(MagnoliaNode head, VersionNode frozen, string locale)
	{
		var fields = new List<VersionHistoryField>();
		var node = Frozen(head, frozen);
		var type = _reads.Types.TypeOf(node);
		foreach (var field in MagnoliaFieldProjection.DefinitionsOf(node, type, _reads.Schema))
		{
			fields.Add(new VersionHistoryField(
				field.FieldId.ToString("D"),
				field.Label ?? field.Name,
				TextOf(node, field, locale),
				null));
		}

		foreach (var owned in frozen.Owned ?? Array.Empty<VersionNode>())
		{
			// A component with no template or no uuid that parses cannot be given a field id, so
			// it is left out rather than shown under a guessed one.
			if (owned.Template is null || !Guid.TryParse(owned.Uuid, out var ownerId))
			{
				continue;
			}

			var part = Frozen(head, owned);
			var partType = _reads.Types.TypeOf(part);
			// Components with no form have no fields to show.
			if (!partType.HasForm)
			{
				continue;
			}

			var templateName = MagnoliaTypeCatalog.NameOf(owned.Template);
			foreach (var field in partType.Fields)
			{
				fields.Add(new VersionHistoryField(
					OwnedFieldId(ownerId, field.FieldId),
					templateName + " › " + (field.Label ?? field.Name),
					TextOf(part, field, locale),
					null));
			}
		}

		return fields;
	}

	/// <summary>
	/// The addressable id of a field of a component the item <em>owns</em>: the component's and
	/// the field's own uuids, which is what <see cref="ChangesAsync"/> reads a change back as.
	/// </summary>
	internal static string OwnedFieldId(Guid owned, Guid field)
		=> owned.ToString("D") + "/" + field.ToString("D");

	/// <summary>
	/// The head node re-filed under the version's own uuid, name, type and properties, for
	/// projection. Where the version's uuid is the head's, the node id is the head's.
	/// </summary>
	private MagnoliaNode Frozen(MagnoliaNode head, VersionNode frozen)
	{
		var record = new NodeRecord(
			head.Workspace,
			frozen.Uuid,
			head.Path,
			frozen.Name,
			frozen.Parent ?? head.Record.Parent,
			frozen.PrimaryType,
			frozen.Template,
			null,
			null,
			null,
			null,
			frozen.Properties,
			null,
			null);
		// A version uuid that does not parse as an address falls back to the head's address. A
		// component's own uuid gives it its own node id, so projected fields are not filed under
		// the page.
		var address = NodeAddress.TryParse(head.Workspace + ":" + frozen.Uuid, out var parsed) ? parsed : head.Address;
		return new MagnoliaNode(
			address.Equals(head.Address) ? head.Id : Guid.TryParse(frozen.Uuid, out var identity) ? identity : head.Id,
			address,
			MagnoliaNode.KindOf(record, head.Workspace, _reads.Schema),
			record);
	}

	/// <summary>The single text field value: the canonical value, else the native one.</summary>
	private string? TextOf(MagnoliaNode node, MagnoliaFieldDefinition field, string locale)
	{
		var value = MagnoliaFieldProjection.FieldOf(node, field, _reads, locale, true, false, false);
		return value.CanonicalValue ?? value.NativeValue;
	}

	/// <summary>
	/// What the restore moved, paired by field: <c>before</c> is what the item held, <c>after</c>
	/// what the restore put in its place. Each change is named by the field's addressable id
	/// (<see cref="OwnedFieldId"/> for a component's field).
	///
	/// <para>Where any written change cannot be told apart, read, or shown as a change of its
	/// text, nothing is reported at all (<c>null</c>): a restore's receipt must never describe a
	/// write the restore did not make.</para>
	/// </summary>
	private async Task<IReadOnlyList<VersionRestoreChange>?> ChangesAsync(
		MountReader reader,
		MagnoliaNode head,
		string versionId,
		IReadOnlyList<RestoreChange> written,
		string locale,
		CancellationToken cancellationToken)
	{
		// A component's field is found by its template, as the named version holds it.
		var ownedTemplates = (Dictionary<string, string?>?)null;
		var changes = new List<VersionRestoreChange>();
		foreach (var change in written)
		{
			// A field named "owner/field" belongs to a component; a name with no slash is the
			// item's own stored property. The split is at the first slash.
			var cut = change.Field.IndexOf('/');
			var ownerUuid = cut < 0 ? null : change.Field[..cut];
			var stored = cut < 0 ? change.Field : change.Field[(cut + 1)..];

			string? templateName;
			if (ownerUuid is null)
			{
				templateName = head.Record.Template;
			}
			else
			{
				// The version is read once, on the first component field, and reused for every
				// later one; a write that changes only the item's own fields never reads it.
				ownedTemplates ??= await OwnedTemplatesAsync(reader, head, versionId, cancellationToken).ConfigureAwait(false);
				// A component the version does not own, or a version that cannot be read, leaves
				// the whole report null rather than a partial one.
				if (ownedTemplates is null || !ownedTemplates.TryGetValue(ownerUuid, out templateName))
				{
					return null;
				}
			}

			// The item's own fields use its current type; a component's use the template the
			// version holds for it, and a component with no template finds no form.
			var form = ownerUuid is null ? _reads.Types.TypeOf(head) : templateName is null ? null : _reads.Types.Find(templateName);
			var field = form is null ? null : FieldOfStored(form, stored, locale);
			if (field is null)
			{
				return null;
			}

			if (!PropertyOf(change.Before, out var priorProperty) || !PropertyOf(change.After, out var updatedProperty))
			{
				return null;
			}

			var before = Text(field, priorProperty);
			var after = Text(field, updatedProperty);
			// A change whose text reads the same before and after cannot be shown as a change, so
			// the report is dropped rather than list it.
			if (string.Equals(before, after, StringComparison.Ordinal))
			{
				return null;
			}

			var name = ownerUuid is null
				? field.FieldId.ToString("D")
				: Guid.TryParse(ownerUuid, out var ownerIdentity)
					? OwnedFieldId(ownerIdentity, field.FieldId)
					: null;
			// Two written changes that map to one field id would make the report ambiguous, so it
			// is dropped.
			if (name is null || changes.Any(existing => existing.FieldId == name))
			{
				return null;
			}

			var label = ownerUuid is null
				? field.Label ?? field.Name
				: MagnoliaTypeCatalog.NameOf(templateName!) + " › " + (field.Label ?? field.Name);
			changes.Add(new VersionRestoreChange(name, label, before, after));
		}

		return changes;
	}

	/// <summary>
	/// Every component the named version owns, by uuid, with its template. Null when the
	/// version cannot be read: the caller names nothing rather than guess a component's template.
	/// </summary>
	private async Task<Dictionary<string, string?>?> OwnedTemplatesAsync(
		MountReader reader,
		MagnoliaNode head,
		string versionId,
		CancellationToken cancellationToken)
	{
		var version = (VersionAnswer?)null;
		try
		{
			version = await _reads.Client.GetAsync<VersionAnswer>(ConnectorPaths.Version(head.Workspace, head.Address.Uuid, versionId), reader.User, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception refused) when (refused is ConnectorRefusedException or HttpRequestException)
		{
			return null;
		}

		var tree = version.Node;
		// Uuids are grouped without regard to case and the first entry wins, so a listing that
		// repeats a uuid in another case still yields one template per component.
		return (tree?.Owned ?? Array.Empty<VersionNode>()).GroupBy(owned => owned.Uuid, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First().Template, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The type's field whose stored property answers to <paramref name="stored"/>, with
	/// localised fields matched under <paramref name="locale"/>.
	/// </summary>
	private MagnoliaFieldDefinition? FieldOfStored(MagnoliaTypeInfo type, string stored, string locale)
	{
		return type.Fields.FirstOrDefault(field => string.Equals(field.PropertyIn(_reads.Schema, locale), stored, StringComparison.Ordinal));
	}

	/// <summary>
	/// One property of a restore change, as the connector frames it: an object carrying its own
	/// <c>type</c>. An absent or <c>null</c> value is "not held" and answers with no property.
	/// Any other shape is not a property, and answers <c>false</c>.
	/// </summary>
	private static bool PropertyOf(JsonElement? encoded, out NodeProperty? property)
	{
		property = null;
		// An absent or JSON null value means the field was not held on that side, which is a valid
		// change, for example a value that the restore adds.
		if (encoded is not { } element || element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
		{
			return true;
		}

		// Only an object with its own type member is decoded; a bare string or number would decode
		// to a property with no type.
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("type", out var _))
		{
			return false;
		}

		property = JsonSerializer.Deserialize<NodeProperty>(element, ConnectorClient.Json);
		return property is not null;
	}

	/// <summary>The single text value a property frames, or null when it is empty.</summary>
	private string? Text(MagnoliaFieldDefinition field, NodeProperty? property)
	{
		if (property is null)
		{
			return null;
		}

		var read = MagnoliaValueCodec.Read(field, property, _reads.StoreId, _reads.Identities.Known);
		var text = read.IsCovered ? read.Canonical : MagnoliaValueCodec.Native(property);
		// An empty text is reported as null, so an empty value and an absent one compare equal.
		return text is { Length: > 0 } value ? value : null;
	}

	/// <summary>The locale as the mount declares it.</summary>
	private string LocaleOf(string locale)
		=> _reads.Locales.FirstOrDefault(code => string.Equals(code, locale, StringComparison.OrdinalIgnoreCase)) ?? locale;

	/// <summary>What the connector refused, or could not be asked, said in Ixrovik's own terms.</summary>
	private async Task<MutationOutcome> RefusedAsync(
		MutationSendResult<MutationAnswer> result,
		MountReader reader,
		MagnoliaNode node,
		ContentRef exact,
		bool page,
		CancellationToken cancellationToken)
	{
		if (result is MutationSendResult<MutationAnswer>.Refused { Refusal: var refused })
		{
			// Known refusal codes get a message of their own; any other code falls through to the
			// general verdict.
			MutationOutcome? refusal = refused.Refusal switch
			{
				"structure-differs"
					=> MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, "This version's areas or components differ from the item's now (added, removed, moved or of another template). A restore of one language cannot bring them back, because every language shares them (structure-differs). Nothing was restored."),
				"shared-value-denied"
					=> SharedValueDenied(refused.BodyAs<RefusalAnswer>()?.Field),
				"descendant-denied"
					=> MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, "This version holds content your Magnolia user may not read (descendant-denied), so it is not restored. Nothing was restored."),
				"not-found"
					=> MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, "This is not a version of this item (Magnolia may have pruned it), or your Magnolia user may no longer read the item. Nothing was restored."),
				"bad-request"
					=> MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation, "Magnolia did not take this restore in " + exact.Locale + " (bad-request). Nothing was restored."),
				"access-denied"
					=> MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, "Your Magnolia user may not change this item's values in this language (access-denied). Nothing was restored."),
				_ => null,
			};
			if (refusal is not null)
			{
				return refusal;
			}

			MutationOutcome SharedValueDenied(string? field)
			{
				const string shared = "a value every language shares, which your Magnolia user may not change here";
				var where = field ?? "a shared value";
				var reasons = new FieldRejection(where, shared);
				return new MutationOutcome.Rejected(
					MutationOutcome.RejectionKind.Authorization,
					"This version holds another value in '" + where + "', " + shared + " (shared-value-denied); restoring it would change it. " + NothingRestored,
					[reasons]);
			}
		}

		var verdict = MagnoliaWriteAnswers.Of(result, exact, ContentOperation.Restore, "item", !page);

		// A stale conflict on a page names no current revision: the page is read again, and
		// the conflict carries the revision it holds now, when it can be read.
		if (page
			&& verdict is MutationOutcome.Conflict { CurrentRevision: null, Kind: ContentRevisionConflictKind.Changed } stale
			&& await _reads.FreshAsync(reader, node.Address, cancellationToken).ConfigureAwait(false) is { } onNow
			&& MagnoliaItemRevision.Of(onNow.Record) is { } current)
		{
			return new MutationOutcome.Conflict(current.ToToken(), stale.Kind);
		}

		return verdict;
	}

	private static VersionHistoryRefusal NotRead()
		=> new(VersionHistoryRefusalReason.Unauthorized, "This Magnolia view reads for another person: Magnolia's versions are read as your own linked Magnolia user.");

	private static VersionHistoryRefusal NoSuchVersion()
		=> NotFound("This item has no such version in Magnolia.");

	private static VersionHistoryRefusal NotFound(string message)
		=> new(VersionHistoryRefusalReason.NotFound, message);

	private static VersionHistoryRefusal Unavailable()
		=> new(VersionHistoryRefusalReason.Unavailable, "Magnolia could not answer this item's versions now. Try again in a moment.");

	/// <summary>
	/// What Magnolia refused, in Ixrovik's terms: a missing item, content the person may not
	/// read, a linked user Magnolia does not know or will not act as; anything else is
	/// unavailability.
	/// </summary>
	private static VersionHistoryRefusal RefusalOf(ConnectorRefusedException refused)
		=> refused.Refusal switch
		{
			"not-found" or "workspace-not-allowed" => NotFound("This item no longer exists in Magnolia, or your Magnolia user may not read it."),
			"descendant-denied" => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "This item's versions hold content your Magnolia user may not read, so they are not shown (Magnolia does not filter a version by your rights)."),
			"subject-unknown" or "subject-disabled" => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "Magnolia does not know your linked Magnolia user as an active user (" + refused.Refusal + "): link your Magnolia user again."),
			"subject-required" or "subject-privileged" or "subject-not-enabled" => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "Magnolia does not let Ixrovik act as your linked Magnolia user (" + refused.Refusal + ")."),
			_ => Unavailable(),
		};
}
