/*
 * Books, lists and cancels Umbraco's timed publish and unpublish of a page's cultures. Every entry
 * point first passes BookingRefusal, which rejects coordinates this mount cannot serve before
 * anything is read from Umbraco. BookAsync and CancelAsync then read the account and the document,
 * check trash, scope, rights and the variant, and hand both dates of the variant to
 * ScheduleWriteAsync, which sends them inside the page's write lane. Bookings are named by keys
 * from Key and parsed back by TryReadKey, and each receipt carries a payload that
 * ReplayScheduleAsync turns into the opposite operation.
 */
using System.Globalization;

using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Umbraco's delayed publication of one culture of one page: the site holds a scheduled publish and a scheduled
/// unpublish per culture, and carries the named operation out at that instant. A varying page books per culture and
/// an invariant one books whole; the bookings shown are the ones the page's variants hold.
/// </summary>
internal sealed partial class UmbracoPublishing
{
	/// <summary>
	/// Closing sentence of every booking refusal, also passed into ScheduleWriteAsync so Umbraco's
	/// own rejections end the same way.
	/// </summary>
	private const string NothingBooked = "Nothing was booked.";

	private const string NothingCancelled = "Nothing was cancelled.";

	/// <inheritdoc />
	public PublicationScheduleScopes PublishScopes => PublicationScheduleScopes.Locale
		| PublicationScheduleScopes.Item;

	/// <inheritdoc />
	public Task<MutationOutcome> SchedulePublicationAsync(ContentPublicationScheduleRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		// A non-null refusal ends the request before any read of the account or the document.
		if (BookingRefusal(request.Target, NothingBooked) is { } refusal)
		{
			return Task.FromResult<MutationOutcome>(refusal);
		}

		return BookAsync(request.Target, request.Action, request.At, request.Scope, ContentOperation.SchedulePublication, cancellationToken);
	}

	/// <inheritdoc />
	public async Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(ContentRef item, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);

		// An empty closing sentence is passed here because a listing books nothing; the trailing
		// space this leaves in the message is trimmed off below.
		if (BookingRefusal(item, "") is { } refusal)
		{
			return ContentPublicationSchedules.Refused(refusal.Message.Trim());
		}

		try
		{
			// The document is read straight from the Management API, not from cache, so the dates
			// listed are the ones Umbraco holds now.
			UmbracoDocument document = await reader.Gateways.Management.GetDocumentAsync(item.ItemId, cancellationToken).ConfigureAwait(false);

			if (document.IsTrashed)
			{
				return ContentPublicationSchedules.Refused("This page is in Umbraco's recycle bin; it has no bookings.");
			}

			// The scope follows the same rule BookAsync enforces, so a listed booking can be
			// cancelled and rebooked under the scope it reports.
			bool varies = await VariesAsync(document, cancellationToken).ConfigureAwait(false);
			PublicationScheduleScopes scope = varies ? PublicationScheduleScopes.Locale : PublicationScheduleScopes.Item;
			List<ContentPublicationSchedule> schedules = [];

			// Segment variants are skipped, so each culture contributes at most two bookings: one
			// publish and one unpublish.
			foreach (UmbracoDocumentVariant variant in document.Variants.Where(v => v.Segment is null))
			{
				// An invariant page's single variant carries no culture, so the caller's locale
				// places it; on a varying page a variant without a culture also falls back to that
				// locale.
				string @however = varies ? variant.Culture ?? item.Locale : item.Locale;
				ContentRef placed = new(item.StoreId, item.ItemId, @however, VersionSelector.Unversioned);

				if (variant.ScheduledPublishDate is { } release)
				{
					// The key uses a null culture for an invariant page, which Key writes as "*",
					// so TryReadKey later returns a null culture for it.
					schedules.Add(new ContentPublicationSchedule(
						Key(varies ? variant.Culture : null, PublicationScheduleAction.Publish, release),
						placed, PublicationScheduleAction.Publish, Utc(release), scope));
				}

				if (variant.ScheduledUnpublishDate is { } pull)
				{
					schedules.Add(new ContentPublicationSchedule(
						Key(varies ? variant.Culture : null, PublicationScheduleAction.Unpublish, pull),
						placed, PublicationScheduleAction.Unpublish, Utc(pull), scope));
				}
			}

			return new ContentPublicationSchedules(scope, schedules);
		}
		catch (UmbracoRefusedException unknown) when (unknown.Kind == UmbracoRefusalKind.NotFound)
		{
			// Each refusal kind becomes a refused listing, so this method answers Umbraco's
			// rejections instead of throwing them.
			return ContentPublicationSchedules.Refused("This is not a page of this Umbraco site (or it no longer exists).");
		}
		catch (UmbracoRefusedException forbidden) when (forbidden.Kind == UmbracoRefusalKind.Forbidden)
		{
			return ContentPublicationSchedules.Refused("Your Umbraco account may not read this page, so its bookings are not shown.");
		}
		catch (UmbracoRefusedException refused)
		{
			return ContentPublicationSchedules.Refused("Umbraco did not answer the page's publish schedule (" + refused.Refusal.Reason + ").");
		}
	}

	/// <inheritdoc />
	public Task<MutationOutcome> CancelPublicationScheduleAsync(ContentRef item, string scheduleKey, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);

		if (BookingRefusal(item, NothingCancelled) is { } refusal)
		{
			return Task.FromResult<MutationOutcome>(refusal);
		}

		// A key that does not parse is refused here without any read; a key that parses but no
		// longer matches is caught later by CancelAsync after re-reading.
		if (!TryReadKey(scheduleKey, out string? culture, out PublicationScheduleAction action, out DateTime at))
		{
			return Task.FromResult<MutationOutcome>(UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				"'" + scheduleKey + "' names no pending booking of this page. Nothing was cancelled."));
		}

		return CancelAsync(item, culture, action, at, ContentOperation.SchedulePublication, cancellationToken);
	}

	/// <summary>
	/// Reverses a booking of the site's own: a booking reverses by cancelling the instant named in its undo payload, and
	/// a cancellation by booking the action it held back at the instant it held back — re-checked at this call's moment,
	/// since neither is a revert of the other.
	/// </summary>
	internal async Task<MutationOutcome> ReplayScheduleAsync(MutationReceipt receipt, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(receipt);

		// A schedule receipt names exactly one coordinate, the one ScheduleWriteAsync built, so
		// the first entry is the page and culture that were written.
		ContentRef target = receipt.Touched[0];
		UmbracoSchedulePayload? payload = UmbracoSchedulePayload.TryRead(receipt.ReplayPayload);

		// The payload's document and the receipt's store must both match this mount; otherwise the
		// receipt is refused as structurally foreign.
		if (payload is null || payload.Document != target.ItemId || !StringComparer.Ordinal.Equals(target.StoreId, reads.StoreId))
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This receipt was not issued by this Umbraco store.");
		}

		if (BookingRefusal(target, "Nothing was changed.") is { } refusal)
		{
			return refusal;
		}

		// A booking payload is undone by cancelling the same culture, action and instant. A
		// cancellation payload is undone by booking again, with a null culture mapped back to
		// whole-page scope so BookAsync's scope check accepts it.
		return payload.IsBooking
			? await CancelAsync(target, payload.Culture, payload.Action, payload.At, ContentOperation.Undo, cancellationToken).ConfigureAwait(false)
			: await BookAsync(target, payload.Action, payload.At,
				payload.Culture is null ? PublicationScheduleScopes.Item : PublicationScheduleScopes.Locale,
				ContentOperation.Undo, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Books <paramref name="action"/> of one culture of the page at <paramref name="at"/>. Umbraco's own pair rule is
	/// checked before asking — an unpublish is booked after the publish — so its rejection names the rule.
	/// </summary>
	private async Task<MutationOutcome> BookAsync(ContentRef target, PublicationScheduleAction action, DateTime at, PublicationScheduleScopes scope,
		ContentOperation operation, CancellationToken cancellationToken)
	{
		// A passed instant is refused before any read. For example, booking at 09:59 when the
		// clock says 10:00 costs no request.
		if (at <= time.GetUtcNow().UtcDateTime)
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				"The instant " + at.ToString("o", CultureInfo.InvariantCulture) + " has passed. Nothing was booked.");
		}

		// Booking requires the publish permission itself; there is no separate permission for
		// scheduling.
		const string permission = UmbracoPublishing.PublishPermission;

		try
		{
			UmbracoCurrentUser user = await writers.OfAsync(reader, cancellationToken).ConfigureAwait(false);
			UmbracoDocument document = await reader.Gateways.Management.GetDocumentAsync(target.ItemId, cancellationToken).ConfigureAwait(false);

			if (document.IsTrashed)
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This page is in Umbraco's recycle bin. Nothing was booked.");
			}

			bool varies = await VariesAsync(document, cancellationToken).ConfigureAwait(false);
			PublicationScheduleScopes wholePage = varies ? PublicationScheduleScopes.Locale : PublicationScheduleScopes.Item;

			// A varying page accepts only Locale scope and an invariant page only Item scope; the
			// other combination is refused without writing.
			if (scope != wholePage)
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, varies
					? "Umbraco books a publish or unpublish of one language of this page, not of the whole page or a version. Nothing was booked."
					: "Umbraco books a publish or unpublish of this page whole (it has no languages of its own), not of one language or a version. Nothing was booked.");
			}

			if (!UmbracoWriterRights.May(user, permission))
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
					"Your Umbraco account may not publish (its user groups do not grant " + permission + "), so it may not book a publication either. Nothing was booked.");
			}

			// An invariant page's variant has a null culture, so the culture used for the lookup
			// and the write is null unless the page varies.
			string? culture = varies ? target.Locale : null;

			if (!user.MayWriteLocale(target.Locale))
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
					"Your Umbraco account may not publish " + target.Locale + " (its user groups do not allow that language). Nothing was booked.");
			}

			UmbracoDocumentVariant? variant = Variant(document, culture);

			// A variant in the "NotCreated" state counts as missing, just like an absent variant.
			if (variant is null || string.Equals(variant.State, "NotCreated", StringComparison.Ordinal))
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"This page has no " + target.Locale + " version to book. Nothing was booked.");
			}

			// The requested DateTime is read as UTC by attaching a zero offset.
			DateTimeOffset instant = new(at, TimeSpan.Zero);
			// The requested action replaces its own date, and the variant's other booking is kept,
			// so booking a publish leaves any held unpublish date in place.
			DateTimeOffset? release = action == PublicationScheduleAction.Publish ? instant : variant.ScheduledPublishDate;
			DateTimeOffset? pull = action == PublicationScheduleAction.Unpublish ? instant : variant.ScheduledUnpublishDate;

			// Example: booking an unpublish at 100 while a publish is held at 200 gives 100 <=
			// 200, so it is refused. Equal instants are refused as well.
			if (release is { } publishAt && pull is { } unpublishAt && unpublishAt <= publishAt)
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"Umbraco unpublishes only after it publishes: the unpublish booked for " + Utc(unpublishAt).ToString("o", CultureInfo.InvariantCulture)
					+ " is not after the publish booked for " + Utc(publishAt).ToString("o", CultureInfo.InvariantCulture) + ". " + NothingBooked);
			}

			// The receipt key is built from the instant truncated to whole seconds, while the
			// payload keeps the full requested DateTime.
			return await ScheduleWriteAsync(target, culture, release, pull, operation, cancellationToken, Key(culture, action, instant),
				UmbracoSchedulePayload.ForBooking(target.ItemId, culture, action, at), NothingBooked).ConfigureAwait(false);
		}
		catch (UmbracoRefusedException notFound) when (notFound.Kind == UmbracoRefusalKind.NotFound)
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				"This is not a page of this Umbraco site (or it no longer exists). Nothing was booked.");
		}
		catch (UmbracoRefusedException refused)
		{
			// Any other refusal was raised by the reads before the write, so it is answered as a
			// before-write failure.
			return UmbracoWriteAnswers.BeforeWrite(refused, NothingBooked, "page");
		}
	}

	/// <summary>
	/// Stops one booking, named by its key: re-read first, because cancelling a booking a server beat us to must say so
	/// rather than touch an instant that no longer holds it.
	/// </summary>
	private async Task<MutationOutcome> CancelAsync(ContentRef item, string? culture, PublicationScheduleAction action, DateTime at, ContentOperation operation,
		CancellationToken cancellationToken)
	{
		try
		{
			UmbracoCurrentUser user = await writers.OfAsync(reader, cancellationToken).ConfigureAwait(false);
			// The document is re-read so that a booking carried out, cancelled or replaced since
			// the key was issued is detected instead of overwritten.
			UmbracoDocumentVariant? variant = Variant(await reader.Gateways.Management.GetDocumentAsync(item.ItemId, cancellationToken).ConfigureAwait(false), culture);
			DateTimeOffset? held = action == PublicationScheduleAction.Publish ? variant?.ScheduledPublishDate : variant?.ScheduledUnpublishDate;

			// Same clock, whole seconds: the instant is DateTime and the booking DateTimeOffset.
			if (variant is null || held is null || Seconds(held.Value) != Seconds(new DateTimeOffset(at, TimeSpan.Zero)))
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"'" + Key(culture, action, new DateTimeOffset(at, TimeSpan.Zero))
					+ "' names no pending booking of this page (carried out, cancelled or replaced meanwhile). Nothing was cancelled.");
			}

			if (!UmbracoWriterRights.May(user, UmbracoPublishing.PublishPermission))
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
					"Your Umbraco account may not publish (its user groups do not grant " + UmbracoPublishing.PublishPermission + "), so it may not cancel a booking either."
					+ " Nothing was cancelled.");
			}

			if (!user.MayWriteLocale(culture))
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
					"Your Umbraco account may not publish " + culture + " (its user groups do not allow that language). Nothing was cancelled.");
			}

			// Nulling only the cancelled action's date and sending the other date unchanged keeps
			// the variant's remaining booking.
			DateTimeOffset? release = action == PublicationScheduleAction.Publish ? null : variant.ScheduledPublishDate;
			DateTimeOffset? pull = action == PublicationScheduleAction.Unpublish ? null : variant.ScheduledUnpublishDate;

			// The payload records the instant Umbraco actually held, so replaying this
			// cancellation books that exact instant again.
			return await ScheduleWriteAsync(new ContentRef(item.StoreId, item.ItemId, culture ?? item.Locale, VersionSelector.Unversioned),
				culture, release, pull, operation, cancellationToken,
				Key(culture, action, held.Value), UmbracoSchedulePayload.ForCancellation(item.ItemId, culture, action, Utc(held.Value)), NothingCancelled).ConfigureAwait(false);
		}
		catch (UmbracoRefusedException notFound) when (notFound.Kind == UmbracoRefusalKind.NotFound)
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				"This is not a page of this Umbraco site (or it no longer exists). Nothing was cancelled.");
		}
		catch (UmbracoRefusedException refused)
		{
			return UmbracoWriteAnswers.BeforeWrite(refused, NothingCancelled, "page");
		}
	}

	/// <summary>
	/// The shared write behind booking and cancelling: the variant's other booking is sent back unchanged, the write runs
	/// in the page's write lane so a concurrent write to the page queues behind it, and a send that may have landed is
	/// answered by the adapter's after-send handling under a probe key.
	/// </summary>
	private async Task<MutationOutcome> ScheduleWriteAsync(ContentRef target, string? culture, DateTimeOffset? release, DateTimeOffset? expire,
		ContentOperation operation, CancellationToken cancellationToken, string key, string payload, string nothing)
	{
		// The exact coordinate is built before the lane is entered, because both the success
		// receipt and the after-send answer name it.
		ContentRef exact = Exact(target.ItemId, target.Locale);
		// The lane is per page id, so two schedule writes to the same page run one after another;
		// it is released in the finally block.
		ItemWriteLane gate = await lanes.EnterAsync(target.ItemId, cancellationToken).ConfigureAwait(false);

		try
		{
			// A barred lane means an earlier send to this page went out but was never confirmed,
			// so nothing further is written.
			if (gate.IsBarred)
			{
				return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
					"An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written"
					+ " to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
			}

			try
			{
				// The culture's complete pair of dates goes out in one schedule entry, with no
				// revision fence, unlike a publish.
				await reader.Gateways.Management.PublishDocumentAsync(target.ItemId,
					[new UmbracoPublishSchedule(culture, release, expire, true)], null, cancellationToken).ConfigureAwait(false);
			}
			catch (UmbracoRefusedException refused)
			{
				// A bad request means Umbraco read and rejected the booking, so it is a definite
				// refusal; every other kind goes to the after-send handling, where the outcome may
				// be unknown.
				if (refused.Kind == UmbracoRefusalKind.BadRequest)
				{
					string why = refused.Refusal.OperationStatus switch
					{
						"PublishTimeNeedsToBeInFuture" or "UpublishTimeNeedsToBeInFuture" =>
							"Umbraco's clock says a booked instant of this language has passed (a booking about to be carried out is not changed). " + nothing,
						"UnpublishTimeNeedsToBeAfterPublishTime" => "Umbraco unpublishes only after it publishes. " + nothing,
						"ContentInvalid" => "Umbraco refused the booking: the page's values do not pass its validation ("
							+ string.Join(", ", refused.Refusal.InvalidProperties ?? []) + "). " + nothing,
						_ => "Umbraco refused the booking (" + refused.Refusal.Reason + "). " + nothing,
					};

					return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, why);
				}

				// The probe key is tied to the page id alone, without a revision.
				return UmbracoWriteAnswers.AfterSend(refused, reads, lanes, exact, target.ItemId, operation,
					"umb1-probe:schedule:" + target.ItemId.ToString("D"), null, nothing, null, "page");
			}

			// Undo is available under the booking's key, and the payload gives ReplayScheduleAsync
			// what it needs to reverse the write.
			return new MutationOutcome.Succeeded(new MutationReceipt(operation, exact, new UndoAvailability.Available(key), null, payload,
				true, null, null, null, null, null, null, null));
		}
		finally
		{
			gate.Dispose();
		}
	}

	/// <summary>
	/// The one answer for a booking that has no page to be decided about — off this store, no language this site keeps,
	/// not a page (the root, or a block held by one), or a site without the package. Unconditional, before any read:
	/// Umbraco's state, account and rights are read only for a serveable coordinate.
	/// </summary>
	private MutationOutcome.Rejected? BookingRefusal(ContentRef item, string nothing)
	{
		// Store ids are compared ordinally, so they must match exactly, including case.
		if (!StringComparer.Ordinal.Equals(item.StoreId, reads.StoreId))
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				("This coordinate does not belong to this Umbraco mount. " + nothing).Trim());
		}

		// The locale must be named and be one of the site's languages; that comparison ignores
		// case.
		if (!ContentRefGate.NamesLocale(item) || !reads.Locales.Contains(item.Locale, StringComparer.OrdinalIgnoreCase))
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				("Name one of this Umbraco site's languages. " + nothing).Trim());
		}

		// The root and any block id are refused because only documents carry publish schedules.
		if (UmbracoStoreIds.IsRoot(item.ItemId) || reads.Blocks.DocumentOf(item.ItemId) is not null)
		{
			return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				("Only a page is booked to be published (a block is published with its page). " + nothing).Trim());
		}

		// The package refusal is the last check, and its message does not add the caller's closing
		// sentence.
		return !reads.PackagePresent
			? UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
				"The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.")
			: null;
	}
}
