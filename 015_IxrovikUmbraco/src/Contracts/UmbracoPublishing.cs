using System.Globalization;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Umbraco connection's publishing contract: the multi-culture content lifecycle.
/// <para>
/// Umbraco publishes and unpublishes <b>one culture of one page</b> — its cultures are independent draft and published
/// languages — so a request names <see cref="Content.Contracts.ContentRef.Locale"/>. Publishing a language may also
/// publish the page's pending shared (invariant) changes, depending on the site's
/// <c>AllowEditInvariantFromNonDefault</c> setting; the receipt then names every published language those changes show in.
/// A publish with the pages below it hands them to Umbraco's branch publish, one background job that names only the
/// pages it could not publish. Unpublishing a mandatory language takes the whole page offline in every language.
/// </para>
/// </summary>
internal sealed partial class UmbracoPublishing(
    UmbracoStoreReads reads, UmbracoReader reader, UmbracoWriterRights writers,
    ItemWriteLanes<Guid> lanes, ContentChangeFeed? changes,
    IReadOnlyList<UmbracoLanguage> languages, bool? sharedChangesPublishWithAnyLanguage, TimeProvider? time = null) : IContentPublishing
{
	/// <summary>
	/// Umbraco's permission to publish content.
	/// </summary>
	public const string PublishPermission = "Umb.Document.Publish";

	/// <summary>
	/// Umbraco's permission to unpublish content.
	/// </summary>
	public const string UnpublishPermission = "Umb.Document.Unpublish";

	/// <summary>
	/// Why a publish or unpublish receipt is not replayed.
	/// </summary>
	internal const string NoReplayReason = "Publication is reversed by unpublishing (or publishing again), not by replaying this receipt.";

	private const string NothingPublished = "Nothing was published.";

	private readonly UmbracoStoreReads reads = reads ?? throw new ArgumentNullException(nameof(reads));
	private readonly UmbracoReader reader = reader ?? throw new ArgumentNullException(nameof(reader));
	private readonly UmbracoWriterRights writers = writers ?? throw new ArgumentNullException(nameof(writers));
	private readonly ItemWriteLanes<Guid> lanes = lanes ?? throw new ArgumentNullException(nameof(lanes));
	private readonly IReadOnlyList<UmbracoLanguage> languages = languages ?? throw new ArgumentNullException(nameof(languages));
	private readonly TimeProvider time = time ?? TimeProvider.System;

	/// <summary>
	/// How long to wait between two reads of a running branch publish.
	/// </summary>
	internal TimeSpan BranchPollInterval { get; init; } = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// How long a branch publish is followed before its outcome is reported as unknown.
	/// </summary>
	internal TimeSpan BranchPollBudget { get; init; } = TimeSpan.FromMinutes(5);

	/// <summary>
	/// The one publication target: the Umbraco published site.
	/// </summary>
	public static ContentPublishTarget Site { get; } = new("umbraco:published", "Umbraco published site", true, null, null);

	/// <summary>
	/// The publishing operations this connection declares, with their guarantees.
	/// </summary>
	internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
	[
		new StoreOperationCapability(ContentOperation.Publish, OperationGuarantee.Atomic),
		new StoreOperationCapability(ContentOperation.PublishDescendants, OperationGuarantee.BestEffort),
		new StoreOperationCapability(ContentOperation.Unpublish, OperationGuarantee.BestEffort),
		new StoreOperationCapability(ContentOperation.PublishTargets, OperationGuarantee.Atomic),
		new StoreOperationCapability(ContentOperation.SchedulePublication, OperationGuarantee.BestEffort),
	];

	/// <summary>
	/// Why publishing <paramref name="locale"/> also publishes a page's pending shared (invariant) changes.
	/// </summary>
	/// <param name="locale">The culture the caller named.</param>
	/// <param name="sharedWithAnyLanguage">The site's <c>allowEditInvariantFromNonDefault</c>, or <see langword="null"/> when it is unknown.</param>
	/// <param name="defaultLocale">This site's default language.</param>
	/// <returns>The receipt note for that request, or <see langword="null"/> when the request meets no shared changes.</returns>
	internal static string? SharedChangesNote(string locale, bool? sharedWithAnyLanguage, string defaultLocale)
	{
		// A null setting gets a hedged note rather than none, since shared changes may or may not
		// go with this language.
		if (sharedWithAnyLanguage is not bool any)
		{
			return "Publishing " + locale
				+ " may also publish this page's pending shared (invariant) changes in every published language"
				+ " (the Umbraco site did not report its AllowEditInvariantFromNonDefault setting).";
		}

		// With the setting on, every language carries the shared changes, so the note applies
		// whatever locale was named.
		if (any)
		{
			return "Publishing " + locale
				+ " also publishes this page's pending shared (invariant) changes, which then show in every published language.";
		}

		// With the setting off, only the default language carries shared changes; the match
		// ignores case, so "en-US" and "en-us" both count as the default.
		bool isDefault = string.Equals(locale, defaultLocale, StringComparison.OrdinalIgnoreCase);

		return isDefault
			? "Publishing " + locale + " also publishes this page's pending shared (invariant) changes,"
				+ " which then show in every published language."
			: null; // Shared changes publish only with the default language, and this one is not it
	}

	/// <summary>
	/// What Umbraco does to a page's pending shared (invariant) changes when a language is published.
	/// </summary>
	/// <param name="sharedWithAnyLanguage">The site's <c>allowEditInvariantFromNonDefault</c>, or <see langword="null"/> when it is unknown.</param>
	/// <param name="defaultLocale">This site's default language.</param>
	/// <returns>The sentence of the card.</returns>
	internal static string SharedChangesRule(bool? sharedWithAnyLanguage, string defaultLocale)
	{
		// Unknown is worded as a possibility, not a rule, so the card never states a setting the
		// site did not report.
		if (sharedWithAnyLanguage is not bool any)
		{
			return "Not reported by the Umbraco site: publishing a language may also publish a page's pending"
				+ " shared (invariant) changes.";
		}

		return any
			? "Publishing any language also publishes a page's pending shared (invariant) changes"
				+ " (AllowEditInvariantFromNonDefault on)."
			: "A page's shared (invariant) changes are published only with " + defaultLocale
				+ ", the default language (AllowEditInvariantFromNonDefault off).";
	}

	/// <summary>
	/// The one publication target there is — the published site — unavailable when the caller may not publish the
	/// reference's language, and carrying a note when publishing it also publishes the page's shared changes.
	/// </summary>
	public IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference)
	{
		ArgumentNullException.ThrowIfNull(reference);

		// A coordinate this store does not serve, or one that is not a readable page, gets no
		// targets at all rather than an unavailable one.
		UmbracoItem? item = Serves(reference) ? Page(reference.ItemId, nameof(TargetsFor)) : null;

		if (item is null)
		{
			return [];
		}

		try
		{
			// Rights are checked before anything else about the page, so an account without
			// publish rights sees the same refusal on every page.
			UmbracoCurrentUser user = writers.Of(reader);

			if (!UmbracoWriterRights.May(user, PublishPermission))
			{
				return new[] { Unavailable("Your Umbraco account may not publish (its user groups do not grant " + PublishPermission + ").") };
			}

			// The language right is checked separately from the permission: a user may publish in
			// general but not in the named locale.
			if (!user.MayWriteLocale(reference.Locale))
			{
				return new[] { Unavailable("Your Umbraco account may not publish " + reference.Locale + " (its user groups do not allow that language).") };
			}

			// The note depends on whether the page varies; an invariant page has no shared changes
			// apart from its one version, so it never gets one.
			bool varies = Varies(item);
			string? note = SharedChangesNoteFor(item, reference.Locale, varies);

			return note is null
				? [Site]
				: [new ContentPublishTarget(Site.Key, Site.DisplayName, true, null, note)];
		}
		catch (UmbracoRefusedException refused)
		{
			// A refused rights read still yields one target, marked unavailable with Umbraco's
			// reason, rather than an empty list that would look like "nothing to publish".
			return new[] { Unavailable("Umbraco could not say what your account may publish (" + refused.Refusal.Reason + ").") };
		}
	}

	/// <summary>
	/// The content hash of <paramref name="page"/>'s snapshot when that snapshot is at <paramref name="revision"/>,
	/// otherwise <see langword="null"/>.
	/// </summary>
	private static string? HashAt(UmbracoItem page, long revision) =>
		page.Snapshot?.Revision == revision ? page.Snapshot.ContentHash : null;

	/// <summary>
	/// Unavailable targets keep the site's key and name, so callers can match them to Site while
	/// still reading the reason.
	/// </summary>
	private static ContentPublishTarget Unavailable(string reason) => new(Site.Key, Site.DisplayName, false, reason, null);

	/// <summary>
	/// The publication state of a coordinate on this site: the state Umbraco holds for its language, read from the page
	/// (a block answers with the page that holds it; the root or a foreign coordinate is not published).
	/// </summary>
	public ContentPublishState StateOf(ContentRef reference, ContentPublishTarget target)
	{
		ArgumentNullException.ThrowIfNull(reference);
		ArgumentNullException.ThrowIfNull(target);

		// A target other than Site, or a coordinate this store does not serve, is reported as not
		// published rather than refused.
		if (!Serves(reference) || !Site.Equals(target))
		{
			return ContentPublishState.Draft;
		}

		// A block is not a page here; it answers with the page that holds it.
		Guid page = reads.Blocks.DocumentOf(reference.ItemId) is { } owner ? owner : reference.ItemId;
		// The holding page is passed on, not the block; Page returns null for any block id, so
		// reading the block itself would always answer not published.
		UmbracoItem? item = Page(page, nameof(StateOf));

		// A missing variant for the locale counts as not published, the same as a page that cannot
		// be read.
		return item?.VariantFor(reference.Locale)?.Publication ?? ContentPublishState.Draft;
	}

	/// <summary>
	/// The page at <paramref name="id"/>, or <see langword="null"/> when the identity is not a page of this site this
	/// caller may read — the root, a block (which is published with its page), an item that is not a document, a
	/// trashed page and a page whose read is denied are all not pages here.
	/// </summary>
	private UmbracoItem? Page(Guid id, string member)
	{
		// Roots and blocks are filtered before the read, so no request is spent on an item that
		// can never be a page.
		if (UmbracoStoreIds.IsRoot(id) || reads.Blocks.DocumentOf(id) is not null)
		{
			return null;
		}

		// The read may return an item whose read was refused; that decision is checked below
		// rather than thrown.
		UmbracoItem? item = reads.Point(reader, id, member, false);

		// Trashed and refused items count as absent, so callers treat them the same as a page that
		// does not exist.
		return item is null || item.Kind != UmbracoItemKind.Document || item.IsTrashed || item.Decision == UmbracoReadDecision.Refused
			? null
			: item;
	}

	/// <summary>
	/// All three conditions must hold: the coordinate belongs to this store, names one of the
	/// site's locales (compared case-insensitively), and the package is installed.
	/// </summary>
	private bool Serves(ContentRef reference) =>
		ContentRefGate.Serves(reads.StoreId, reference)
		&& reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase)
		&& reads.PackagePresent;

	/// <summary>
	/// Publish <paramref name="request"/>.<see cref="ContentPublishRequest.Reference"/>'s culture now, no schedule, as one
	/// call fenced by the confirmed revision. With <see cref="ContentPublishRequest.IncludeDescendants"/>, the pages below
	/// follow through Umbraco's branch publish, read until it finishes or <see cref="BranchPollBudget"/> has passed.
	/// </summary>
	public async Task<MutationOutcome> PublishAsync(ContentPublishRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		ContentRef reference = request.Reference;

		// Request-shape refusals come first, before any rights or page read, so a malformed
		// request never costs a round trip.
		if (Refusal(reference, request.Target, "publish", NothingPublished) is { } refused)
		{
			return refused;
		}

		long? shown = null;

		// With no token, the fence uses the page's current revision as PrepareAsync finds it.
		if (request.ExpectedRevision is not null)
		{
			// A token names an exact revision of THIS page. Any other answer — a malformed token, or one minted for
			// another page — is stale for this request; never fall back to the ref's unversioned "current" version.
			if (!UmbracoRevisionTokens.TryRead(request.ExpectedRevision, out Guid tokenPage, out long tokenRevision) || tokenPage != reference.ItemId)
			{
				return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.RevisionMismatch);
			}

			// The token's revision becomes the fence; a snapshot at that revision is preferred in
			// PrepareAsync so the hash matches what the caller saw.
			shown = tokenRevision;
		}

		// Rights, the page, its revision and whether it varies are all settled here, before the
		// write lane is entered.
		Prepared prepared = await PrepareAsync(reference, PublishPermission, "publish", NothingPublished, shown, cancellationToken).ConfigureAwait(false);

		if (prepared.Refusal is not null)
		{
			return prepared.Refusal;
		}

		UmbracoItem page = prepared.Page!;
		long revision = prepared.Revision;
		bool varies = prepared.Varies;
		ContentRef exact = Exact(page.Id, reference.Locale);
		// An invariant page is published with a null culture; sending a culture for it would be a
		// mismatched request.
		string? culture = varies ? reference.Locale : null;
		MutationReceipt receipt;

		// The lane serialises writes to one page; the branch publish below runs after the lane is
		// left.
		using (ItemWriteLane lane = await lanes.EnterAsync(page.Id, cancellationToken).ConfigureAwait(false))
		{
			// A barred lane means an earlier send's outcome is unknown, so every later write to
			// the page is refused until the mount reconnects.
			if (lane.IsBarred)
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written"
					+ " to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
			}

			UmbracoWriteAck ack;

			try
			{
				// The journal records the write against the fenced revision and its hash, so a
				// send whose outcome is uncertain can be probed afterwards.
				ack = await reads.Journal.WriteAsync("document", page.Id, revision, HashAt(page, revision), [],
					() => reader.Gateways.Management.PublishDocumentAsync(page.Id,
						[new UmbracoPublishSchedule(culture, null, null, false)], new UmbracoFence(page.Id, revision), cancellationToken),
					cancellationToken).ConfigureAwait(false);
			}
			catch (UmbracoRefusedException failure)
			{
				// A refusal after sending goes through AfterSend, which tells a validation failure
				// from an uncertain send.
				return AfterSend(failure, exact, page.Id, revision, ContentOperation.Publish, "publish", NothingPublished);
			}

			receipt = Published(ContentOperation.Publish, page, exact, ack, varies);
		}

		// Without descendants the page's receipt is the whole answer; with them, the page is
		// already published even if the branch later fails.
		if (!request.IncludeDescendants)
		{
			return new MutationOutcome.Succeeded(receipt);
		}

		// The branch publish starts only after the page's own publish is confirmed, so its result
		// can be reported as the root step of a partial outcome.
		return await PublishBranchAsync(page, exact, culture, receipt, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Unpublish <paramref name="request"/>.<see cref="ContentPublishRequest.Reference"/>'s culture: the request
	/// names no schedule, so this is the no-schedule call with a culture — Umbraco unpublishes the culture only.
	/// A request that sets <paramref name="request"/>.<see cref="ContentPublishRequest.IncludeDescendants"/> is refused
	/// whole — Umbraco's no-schedule unpublish takes out one page on the named line (and, when the named language is one
	/// of the site's mandatory languages, every culture of it).
	/// </summary>
	public async Task<MutationOutcome> UnpublishAsync(ContentPublishRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		ContentRef reference = request.Reference;

		if (Refusal(reference, request.Target, "unpublish", "Nothing was unpublished.") is { } refused)
		{
			return refused;
		}

		// Descendants are refused before any read, so nothing is unpublished at all when the
		// request asks for them.
		if (request.IncludeDescendants)
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
				"Umbraco unpublishes one page, not the pages below it (they stay published, but are no longer reachable"
				+ " through it). Unpublish the page alone, or each page below it. Nothing was unpublished.");
		}

		Prepared prepared = await PrepareAsync(reference, UnpublishPermission, "unpublish", "Nothing was unpublished.", null, cancellationToken)
			.ConfigureAwait(false);

		if (prepared.Refusal is not null)
		{
			return prepared.Refusal;
		}

		UmbracoItem page = prepared.Page!;
		long revision = prepared.Revision;
		bool varies = prepared.Varies;
		ContentRef exact = Exact(page.Id, reference.Locale);

		using (ItemWriteLane lane = await lanes.EnterAsync(page.Id, cancellationToken).ConfigureAwait(false))
		{
			if (lane.IsBarred)
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written"
					+ " to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
			}

			UmbracoWriteAck ack;
			// The loop retries at most once: only attempt 0 catches a Changed refusal, and any
			// later refusal goes to AfterSend.
			int attempt = 0;

			// The retry stays inside the lane, so no other write to the page can slip between the
			// re-read and the second send.
			while (true)
			{
				try
				{
					ack = await reads.Journal.WriteAsync("document", page.Id, revision, HashAt(page, revision), [],
						() => reader.Gateways.Management.UnpublishDocumentAsync(
							page.Id, varies ? [reference.Locale] : null, new UmbracoFence(page.Id, revision), cancellationToken),
						cancellationToken).ConfigureAwait(false);
					// Breaking here skips the attempt++ below, so a success on the first send
					// leaves attempt at 0.
					break;
				}
				catch (UmbracoRefusedException changed) when (attempt == 0 && changed.Refusal.Kind == UmbracoRefusalKind.Changed)
				{
					// The page changed since it was read: read it again and try once more against its new revision.
					reads.Forget(page.Id);
					// The re-read can now refuse the request, for instance when the page was
					// trashed or the language removed meanwhile.
					prepared = await PrepareAsync(reference, UnpublishPermission, "unpublish", "Nothing was unpublished.", null, cancellationToken)
						.ConfigureAwait(false);

					if (prepared.Refusal is not null)
					{
						return prepared.Refusal;
					}

					page = prepared.Page!;
					revision = prepared.Revision;
					varies = prepared.Varies;
				}
				catch (UmbracoRefusedException failure)
				{
					// The refusal reported names the revision of the last send, which is the
					// re-read one after a retry.
					return AfterSend(failure, exact, page.Id, revision, ContentOperation.Unpublish, "unpublish", "Nothing was unpublished.");
				}

				attempt++;
			}

			// The cached place is dropped, so later reads do not show the page as still published.
			reads.ForgetPlace([page.Id]);
			ContentChangeFeed.Report(changes, changes?.Notice(exact, ContentChangeKind.Deleted));

			// Unpublishing one of the site's mandatory languages takes the whole page offline in every language.
			bool extra = varies && languages.Any(l => l.IsMandatory && string.Equals(l.IsoCode, reference.Locale, StringComparison.OrdinalIgnoreCase));

			List<ContentRef> touched = [exact];
			List<string> warnings = [];

			if (extra)
			{
				// Only languages that were published before the unpublish are added; cultures
				// already offline were not changed by it.
				touched.AddRange(OtherPublished(page, reference.Locale).Select(culture => Exact(page.Id, culture)));
				warnings.Add(reference.Locale + " is a mandatory language of this Umbraco site, so Umbraco took the whole page offline in every language.");
			}

			// A missing new revision leaves the receipt without a token, so the caller must
			// re-read before its next fenced write.
			long? after = ack.RevisionOf(page.Id);

			if (after is null)
			{
				warnings.Add("Umbraco confirmed the unpublish without naming the page's new revision.");
			}

			return new MutationOutcome.Succeeded(new MutationReceipt(
				ContentOperation.Unpublish, touched, new UndoAvailability.Unavailable(NoReplayReason),
				after is { } revisionAfter ? UmbracoRevisionTokens.Issue(page.Id, revisionAfter) : null,
				null, true, warnings, null, null, null, null, null, MovesOf(page, ack)));
		}
	}

	/// <summary>
	/// The revision move of every coordinate <paramref name="page"/> covers, from the revision Umbraco based the write on
	/// to the one it produced, or <see langword="null"/> when Umbraco names no change of the page's revision.
	/// </summary>
	private IReadOnlyList<PublicationRevisionMove>? MovesOf(UmbracoItem page, UmbracoWriteAck ack)
	{
		// Null is returned when either revision is missing or the two are equal; a move that
		// changes nothing is not reported.
		if (ack.BaseOf(page.Id) is not { } before || ack.RevisionOf(page.Id) is not { } after || before == after)
		{
			return null;
		}

		RevisionToken from = UmbracoRevisionTokens.Issue(page.Id, before);
		RevisionToken to = UmbracoRevisionTokens.Issue(page.Id, after);

		// One move is reported per covered coordinate, all sharing the same from and to tokens,
		// because a block's revision is its page's.
		return CoveredBy(page).Select(coordinate => new PublicationRevisionMove(coordinate, from, to)).ToList();
	}

	/// <summary>
	/// The coordinates <paramref name="page"/> covers: the page in each of this site's languages, then each block its
	/// values hold, in the languages those values carry, each named once.
	/// </summary>
	private IEnumerable<ContentRef> CoveredBy(UmbracoItem page)
	{
		// Locales are de-duplicated case-insensitively, so a site listing "en-US" and "en-us"
		// yields one page coordinate for that language.
		string[] locales = reads.Locales.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

		foreach (string locale in locales)
		{
			yield return Exact(page.Id, locale);
		}

		HashSet<(Guid, string)> stated = [];

		foreach (UmbracoValue value in page.Snapshot?.Values ?? Array.Empty<UmbracoValue>())
		{
			if (UmbracoBlockPlaces.BlocksOf(value.EditorAlias, value.Value) is not { } blocks)
			{
				continue; // Not a block property.
			}

			// An invariant block value belongs to every language; a culture-bound one only to its
			// matching locale, or to none when the site does not keep that culture.
			string[] cultures = value.Culture is null
				? locales
				: locales.Where(locale => string.Equals(locale, value.Culture, StringComparison.OrdinalIgnoreCase)).ToArray();

			foreach (Guid key in UmbracoBlockIndex.ContentKeys(blocks))
			{
				foreach (string culture in cultures)
				{
					// The key is lower-cased, so the same block met in two values, or with
					// different casing, is named once.
					if (stated.Add((key, culture.ToLowerInvariant())))
					{
						yield return Exact(key, culture);
					}
				}
			}
		}
	}

	/// <summary>
	/// Refuse <paramref name="reference"/> when it cannot be served at all: the shared request checks, a site without
	/// the package, the root of the tree, or a block (which is published with its page).
	/// </summary>
	private MutationOutcome.Rejected? Refusal(ContentRef reference, ContentPublishTarget target, string verb, string nothing) =>
		PublishRequestChecks.Refusal(reads.StoreId, "Umbraco", Site, reference, target, verb, nothing,
			locale => reads.Locales.Contains(locale, StringComparer.OrdinalIgnoreCase))
		?? (!reads.PackagePresent
			? UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				"The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.")
			: UmbracoStoreIds.IsRoot(reference.ItemId)
				? UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "A root container of the Umbraco tree is not published. " + nothing)
				: reads.Blocks.DocumentOf(reference.ItemId) is not null
					? UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "A block is published with its page: " + verb + " the page that holds it. " + nothing)
					: null);

	/// <summary>
	/// The page a publish or unpublish acts on, its revision and whether it varies by culture — or the refusal that
	/// stops the request before anything is sent: missing rights, a page that is not there, not readable or trashed, or
	/// a language the page has no version in.
	/// </summary>
	private async Task<Prepared> PrepareAsync(ContentRef reference, string permission, string verb, string nothing, long? shown, CancellationToken cancellationToken)
	{
		try
		{
			// The current user is read on every call; the publish or unpublish permission is
			// checked before the page is read at all.
			UmbracoCurrentUser user = await writers.OfAsync(reader, cancellationToken).ConfigureAwait(false);

			if (!UmbracoWriterRights.May(user, permission))
			{
				return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
					$"Your Umbraco account may not {verb} (its user groups do not grant {permission}). {nothing}"));
			}

			if (!user.MayWriteLocale(reference.Locale))
			{
				return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
					$"Your Umbraco account may not {verb} {reference.Locale} (its user groups do not allow that language). {nothing}"));
			}

			Guid id = reference.ItemId;
			// A shown revision is served from the snapshot cache when that exact revision is held,
			// so the hash sent in the fence matches the caller's view.
			UmbracoItem? page = shown is { } named ? reads.Snapshots.At(reader.Key, id, named) : null;

			// Failing that, the latest cached revision is used, and only after both miss is the
			// page read fresh from the site.
			if (page is null && reads.Snapshots.RevisionOf(reader.Key, id) is { } latest)
			{
				page = reads.Snapshots.At(reader.Key, id, latest);
			}

			page ??= await reads.ReadFreshAsync(reader, id, cancellationToken).ConfigureAwait(false);

			if (page is null || page.Kind != UmbracoItemKind.Document)
			{
				return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"This is not a page of this Umbraco site (or it no longer exists). " + nothing));
			}

			// A refused read or a missing snapshot both mean no revision can be fenced, so they
			// share the unauthorized refusal.
			if (page.Decision == UmbracoReadDecision.Refused || page.Snapshot is null)
			{
				return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, "Your Umbraco account may not read this page. " + nothing));
			}

			if (page.IsTrashed)
			{
				return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This page is in Umbraco's recycle bin. " + nothing));
			}

			// A snapshot without a revision means the package is not reporting one, which is the
			// same condition as a site without the package.
			if (page.Snapshot.Revision is not { } current)
			{
				return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco."));
			}

			// A caller's revision wins over the current one, so a stale token fails at Umbraco's
			// fence instead of being silently refreshed.
			long revision = shown ?? current;

			// The type is loaded before Varies, which otherwise falls back to the page's own
			// invariant flag.
			await reads.Types.EnsureAsync([page.TypeId], [], false, cancellationToken).ConfigureAwait(false);
			bool varies = Varies(page);

			if (varies)
			{
				// Only varying pages need the language to exist; an invariant page has one version
				// whatever locale was named.
				UmbracoVariantInfo? variant = page.Variants.FirstOrDefault(v => string.Equals(v.Culture, reference.Locale, StringComparison.OrdinalIgnoreCase));

				if (variant is null || !variant.Exists)
				{
					return Declined(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
						$"This page has no {reference.Locale} version to {verb}: name it in {reference.Locale} first. {nothing}"));
				}
			}

			return new Prepared(page, revision, varies, null);
		}
		catch (UmbracoRefusedException refused)
		{
			// Refusals met before any write are safe to state plainly; nothing was sent, so no
			// probe is needed.
			return Declined((MutationOutcome.Rejected)UmbracoWriteAnswers.BeforeWrite(refused, nothing, "page"));
		}
	}

	/// <summary>
	/// The receipt of a confirmed publish: the page in the published language and, when its shared changes went with
	/// it, every other published language of the page.
	/// </summary>
	private MutationReceipt Published(ContentOperation operation, UmbracoItem page, ContentRef exact, UmbracoWriteAck ack, bool varies)
	{
		// The cache is dropped and the change feed notified before the receipt is built, so any
		// reader the feed wakes sees the new state.
		reads.ForgetPlace([page.Id]);
		ContentChangeFeed.Report(changes, changes?.Notice(exact, ContentChangeKind.Saved));

		List<ContentRef> touched = [exact];
		List<string> warnings = [];
		string? note = SharedChangesNoteFor(page, exact.Locale, varies);

		if (note is not null)
		{
			// Shared changes show in every other published language, so those coordinates are
			// counted as touched too.
			touched.AddRange(OtherPublished(page, exact.Locale).Select(culture => Exact(page.Id, culture)));
			warnings.Add(note);
		}

		long? after = ack.RevisionOf(page.Id);

		if (after is null)
		{
			warnings.Add("Umbraco confirmed the publish without naming the page's new revision.");
		}

		return new MutationReceipt(operation, touched, new UndoAvailability.Unavailable(NoReplayReason),
			after is { } revisionAfter ? UmbracoRevisionTokens.Issue(page.Id, revisionAfter) : null,
			null, true, warnings, null, null, null, null, null, MovesOf(page, ack));
	}

	/// <summary>
	/// The note for publishing <paramref name="locale"/> of a varying page that has shared properties, or
	/// <see langword="null"/> when the publish carries no shared changes.
	/// </summary>
	private string? SharedChangesNoteFor(UmbracoItem page, string locale, bool varies)
	{
		if (!varies || !HasSharedProperties(page))
		{
			return null;
		}

		return SharedChangesNote(locale, sharedChangesPublishWithAnyLanguage, reads.DefaultLocale);
	}

	/// <summary>
	/// A type that cannot be found falls back to the page's own invariant flag.
	/// </summary>
	private bool Varies(UmbracoItem page) => reads.Types.Find(page.TypeId)?.VariesByCulture ?? !page.IsInvariant;

	/// <summary>
	/// Whether the page's type has a property that does not vary by culture; assumed so when the type is unknown.
	/// </summary>
	private bool HasSharedProperties(UmbracoItem page)
	{
		UmbracoTypeInfo? type = reads.Types.Find(page.TypeId);

		// An unknown type is assumed to have shared properties, so the publish note is shown
		// rather than lost.
		return type is null || type.Properties.Any(p => !p.VariesByCulture);
	}

	/// <summary>
	/// The page's published cultures other than <paramref name="locale"/>.
	/// </summary>
	private static IEnumerable<string> OtherPublished(UmbracoItem page, string locale) =>
		page.Variants
			.Where(v => v.Culture is not null && !string.Equals(v.Culture, locale, StringComparison.OrdinalIgnoreCase)
				&& v.State is "Published" or "PublishedPendingChanges")
			.Select(v => v.Culture!);

	private ContentRef Exact(Guid id, string locale) =>
		new ContentRef(reads.StoreId, id, locale, VersionSelector.Unversioned).WithNativeId(UmbracoStoreIds.NativeIdOf(id));

	/// <summary>
	/// Publishes the pages below <paramref name="page"/> through Umbraco's branch publish and follows the background job
	/// until it finishes. The job names only the pages it could not publish, so a finished job answers with the page's own
	/// receipt; a job that was refused, cancelled or not finished in time answers partial.
	/// </summary>
	private async Task<MutationOutcome> PublishBranchAsync(UmbracoItem page, ContentRef exact, string? culture, MutationReceipt root, CancellationToken cancellationToken)
	{
		string name = page.NameFor(exact.Locale, reads.DefaultLocale);
		MutationStep rootStep = new($"'{name}' ({page.Id:D})", root);
		string below = "the pages below '" + name + "'";
		UmbracoManagementGateway management = reader.Gateways.Management;

		// A cancellation before the job starts leaves the page published and the branch untouched;
		// the answer is partial, not a failure.
		if (cancellationToken.IsCancellationRequested)
		{
			return Unfinished([new MutationStep(below + ": not published, the publish was cancelled before Umbraco's branch publish was started.", null)]);
		}

		UmbracoPublishTask task;

		try
		{
			// An invariant page sends an empty culture list rather than a null culture.
			task = await management.PublishDocumentWithDescendantsAsync(page.Id, culture is null ? [] : [culture], true, cancellationToken).ConfigureAwait(false);
		}
		catch (UmbracoRefusedException refused)
		{
			return Unfinished([new MutationStep(below + ": Umbraco refused to start the branch publish (" + refused.Refusal.Reason + ").", null)]);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return Unfinished([new MutationStep(below + ": the publish was cancelled while Umbraco's branch publish was being started;"
				+ " it may have started — check the pages in Umbraco.", null)]);
		}

		// The deadline comes from the injected TimeProvider, so a fake clock can drive both the
		// wait and the budget.
		DateTimeOffset deadline = time.GetUtcNow() + BranchPollBudget;

		while (!task.IsComplete)
		{
			// The budget is checked before each wait; with the defaults, 500 ms polls over 5
			// minutes make at most about 600 reads.
			if (time.GetUtcNow() >= deadline)
			{
				return Unfinished([new MutationStep($"{below}: Umbraco's branch publish (task {task.TaskId:D}) had not finished after"
					+ $" {BranchPollBudget.TotalSeconds:0} seconds; it may still finish — check the pages in Umbraco.", null)]);
			}

			try
			{
				await Task.Delay(BranchPollInterval, time, cancellationToken).ConfigureAwait(false);
				task = await management.GetPublishWithDescendantsResultAsync(page.Id, task.TaskId, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				return Unfinished([new MutationStep($"{below}: the publish was cancelled while Umbraco's branch publish (task {task.TaskId:D}) ran;"
					+ " it may still finish — check the pages in Umbraco.", null)]);
			}
			catch (UmbracoRefusedException refused) when (refused.Refusal.FailedItems is { Count: > 0 } failed)
			{
				// The failed pages' cached places are dropped along with the root's, since their
				// state is not the one cached.
				reads.ForgetPlace([page.Id, .. failed.Select(f => f.Id)]);

				MutationStep branch = new(below + ", except the pages named", new MutationReceipt(ContentOperation.Publish, exact,
					new UndoAvailability.Unavailable(NoReplayReason), null, null, true,
					["Umbraco published " + below + " in one background job and names only the pages it could not publish."],
					null, null, null, null, null, null));

				return new MutationOutcome.Partial([rootStep, branch],
					failed.Select(f => new MutationStep(
						$"page {f.Id:D}: Umbraco could not publish it ({BranchReason(f.OperationStatus)}); the pages below it were skipped.", null)),
					null);
			}
			catch (UmbracoRefusedException refused)
			{
				return Unfinished([new MutationStep($"{below}: the outcome of Umbraco's branch publish (task {task.TaskId:D}) could not be read"
					+ $" ({refused.Refusal.Reason}); check the pages in Umbraco.", null)]);
			}
		}

		// A finished job names no published pages, so only the root's cache is dropped and the
		// receipt keeps the root's own coordinates.
		reads.ForgetPlace([page.Id]);

		return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Publish, root.Touched, root.Undo, root.NewRevision, null, true,
			root.Warnings.Append("Umbraco published " + below + " in one background job; it names no page it published, so this receipt names the page itself."),
			null, null, null, null, null, root.PublicationMoves));

		// Every unfinished path drops the root's cached place, then reports the confirmed page as
		// the one done step.
		MutationOutcome Unfinished(IEnumerable<MutationStep> remaining)
		{
			reads.ForgetPlace([page.Id]);
			return new MutationOutcome.Partial([rootStep], remaining, null);
		}
	}

	/// <summary>
	/// Why Umbraco's branch publish could not publish a page, from its operation status.
	/// </summary>
	private static string BranchReason(string? status) => status switch
	{
		"CultureAwaitingRelease" or "AwaitingRelease" => "it is booked to be published later",
		"CultureHasExpired" or "HasExpired" => "its unpublish time has passed",
		"ContentInvalid" => "its values do not pass Umbraco's validation",
		"MandatoryCultureMissing" => "a mandatory language of it is not published",
		"CancelledByEvent" => "a handler on the Umbraco site cancelled it",
		"PathNotPublished" => "its parent is not published",
		null => "no reason given",
		_ => status,
	};

	/// <summary>
	/// The answer to a publish or unpublish Umbraco refused after it was sent: invalid fields are named, and a send whose
	/// outcome is uncertain forgets the page's cached place before the shared after-send answer.
	/// </summary>
	private MutationOutcome AfterSend(UmbracoRefusedException refused, ContentRef exact, Guid page, long revision, ContentOperation operation, string verb, string nothing)
	{
		UmbracoRefusal refusal = refused.Refusal;

		// A validation failure is answered here, before AfterSend, so each invalid field is named
		// in the rejection.
		if (refusal.Kind == UmbracoRefusalKind.BadRequest && refusal.OperationStatus == "ContentInvalid")
		{
			// With no invalid properties named, the message falls back to the page as a whole.
			FieldRejection[] fields = (refusal.InvalidProperties ?? Array.Empty<string>())
				.Select(alias => new FieldRejection(alias, "does not pass Umbraco's validation"))
				.ToArray();

			return new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
				"Umbraco refused to publish: "
				+ (fields.Length == 0
					? "the page's values do not pass its validation"
					: "these fields do not pass its validation: " + string.Join(", ", fields.Select(f => f.Field)))
				+ ". " + nothing,
				fields);
		}

		// These kinds can leave the write landed or not; only a send known to have gone out drops
		// the cached place.
		bool uncertain = refused.Kind is UmbracoRefusalKind.Unreachable
			or UmbracoRefusalKind.ServerError or UmbracoRefusalKind.Unavailable;

		if (uncertain && !UmbracoWriteAnswers.NotSent(refused))
		{
			reads.ForgetPlace([page]);
		}

		// The probe key joins the verb, the page and the fenced revision, such as
		// "umb1-probe:publish:<page>@42", so a probe matches one attempt.
		return UmbracoWriteAnswers.AfterSend(refused, reads, lanes, exact, page, operation,
			"umb1-probe:" + verb + ":" + page.ToString("D") + "@" + revision.ToString(CultureInfo.InvariantCulture),
			page, nothing, r => BadRequestReason(r, verb, exact.Locale, nothing), "page");
	}

	/// <summary>
	/// The refusal text for a publish or unpublish Umbraco answered as a bad request.
	/// </summary>
	private static string BadRequestReason(UmbracoRefusal refusal, string verb, string locale, string nothing) => refusal.OperationStatus switch
	{
		"PathNotPublished" => "Umbraco publishes a page only under a published parent: publish the parent first. " + nothing,
		"MandatoryCultureMissing" => "Umbraco requires the site's mandatory languages to be published with (or before) " + locale + ". " + nothing,
		"CultureAwaitingRelease" or "AwaitingRelease" =>
			"This page is booked to be published in " + locale + " later; Umbraco does not publish it now. Cancel the booking first. " + nothing,
		"CultureHasExpired" or "HasExpired" =>
			"This page's unpublish time in " + locale + " has passed; Umbraco does not publish it again. Cancel that booking first. " + nothing,
		"InTrash" => "This page is in Umbraco's recycle bin. " + nothing,
		"NothingToPublish" => "Umbraco found nothing to publish in " + locale + ". " + nothing,
		"CannotUnpublishWhenReferenced" =>
			"Other content refers to this page, and the Umbraco site is set to refuse unpublishing referenced content. " + nothing,
		"CancelledByEvent" => $"A handler on the Umbraco site cancelled the {verb} ({refusal.Reason}). {nothing}",
		"InvalidCulture" or "CultureMissing" or "CannotPublishInvariantWhenVariant" or "CannotPublishVariantWhenNotVariant" =>
			$"Umbraco did not accept the language {locale} for this page ({refusal.Reason}). {nothing}",
		"UnsavedChanges" or "ConcurrencyViolation" => $"Umbraco refused the {verb} ({refusal.Reason}); reload the page and try again. {nothing}",
		_ => $"Umbraco refused to {verb} ({refusal.Reason}). {nothing}",
	};

	/// <summary>
	/// Whether <paramref name="document"/> varies by culture — its content type's own flag, or, when the type is
	/// unknown, whether any of its variants names a culture.
	/// </summary>
	private async Task<bool> VariesAsync(UmbracoDocument document, CancellationToken cancellationToken)
	{
		await reads.Types.EnsureAsync([document.DocumentType.Id], [], false, cancellationToken).ConfigureAwait(false);
		UmbracoTypeInfo? type = reads.Types.Find(document.DocumentType.Id);

		// Without a type, any culture-named variant counts as varying.
		return type is null ? document.Variants.Any(v => v.Culture is not null) : type.VariesByCulture;
	}

	/// <summary>
	/// Only segment-less variants match; a null culture matches the invariant variant.
	/// </summary>
	private static UmbracoDocumentVariant? Variant(UmbracoDocument document, string? culture) =>
		document.Variants.FirstOrDefault(v => v.Segment is null && string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// The kind is forced to Utc, so the instant compares and formats as UTC later on.
	/// </summary>
	private static DateTime Utc(DateTimeOffset instant) => DateTime.SpecifyKind(instant.UtcDateTime, DateTimeKind.Utc);

	/// <summary>
	/// Whole Unix seconds, the precision a booking key names.
	/// </summary>
	private static long Seconds(DateTimeOffset instant) => instant.ToUnixTimeSeconds();

	/// <summary>
	/// The product key naming a booking: the culture (<c>*</c> for the invariant page), the action and the instant in
	/// Unix seconds.
	/// </summary>
	internal static string Key(string? culture, PublicationScheduleAction action, DateTimeOffset at) =>
		(culture ?? "*") + ":" + (action == PublicationScheduleAction.Unpublish ? "unpublish" : "publish") + ":"
			+ Seconds(at).ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Reads a key minted by <see cref="Key"/>, or <see langword="false"/> when it names no booking of a page.
	/// </summary>
	internal static bool TryReadKey(string? key, out string? culture, out PublicationScheduleAction action, out DateTime at)
	{
		culture = null;
		action = PublicationScheduleAction.Publish;
		at = default;

		// A culture holding a colon would split into four parts and be rejected, so such a key
		// never reads back.
		string[]? parts = key?.Split(':');

		// NumberStyles.None refuses signs and spaces, so instants before the Unix epoch never read
		// back.
		if (parts is null || parts.Length != 3 || parts[0].Length == 0
			|| parts[1] is not ("publish" or "unpublish")
			|| !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long seconds))
		{
			return false;
		}

		// "*" maps back to null, the invariant page, matching how Key writes it.
		culture = parts[0] == "*" ? null : parts[0];
		action = parts[1] == "unpublish" ? PublicationScheduleAction.Unpublish : PublicationScheduleAction.Publish;
		at = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
		return true;
	}

	/// <summary>
	/// A declined result carries no page, so callers must check Refusal before using Page or
	/// Revision.
	/// </summary>
	private static Prepared Declined(MutationOutcome.Rejected refusal) => new(null, 0, false, refusal);

	/// <summary>
	/// The page a publish or unpublish acts on, or the refusal that stops it.
	/// </summary>
	private sealed record Prepared(UmbracoItem? Page, long Revision, bool Varies, MutationOutcome.Rejected? Refusal);
}
