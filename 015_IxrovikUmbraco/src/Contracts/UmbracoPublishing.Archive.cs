using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Umbraco's publishing <i>refusals</i>.
/// <para>
/// Umbraco's archive is the recycle bin (the shared explanation is on
/// <see cref="UmbracoPublishing.ArchiveUnsupportedReason"/>), which it fills by <i>deletion</i> — the operation this
/// surface does not offer — so archiving and unarchiving both answer "unsupported" outright.
/// </para>
/// <para>
/// Publishing restrictions do not exist either: no never-publish flag, no version to hide and no validity window.
/// Umbraco's publish and unpublish <i>times</i> are scheduled publications — bookings it carries out after the
/// request — which the publication schedule handles.
/// </para>
/// </summary>
/// <remarks>
/// Both answers are whole-operation refusals, the restrictions one stated with the <c>(Named: &lt;change&gt;.)</c>
/// suffix, and nothing is written. The cancellation token is not consulted.
/// </remarks>
internal sealed partial class UmbracoPublishing
{
	/// <summary>
	/// Why this Umbraco site carries no archive of any page.
	/// </summary>
	internal const string ArchiveUnsupportedReason =
		"Umbraco has no archive: a page is unpublished or moved to the recycle bin (a delete, restored through undo)."
		+ " Nothing was changed.";

	/// <summary>
	/// Why this Umbraco site carries no publishing restrictions at all.
	/// </summary>
	internal const string RestrictionsUnsupportedReason =
		"Umbraco keeps no publishing restrictions: no never-publish flag, no version to hide and no validity window."
		+ " Its publish and unpublish times are bookings the site carries out (the publication schedule), not restrictions."
		+ " Nothing was written.";

	/// <inheritdoc />
	public Task<MutationOutcome> ArchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
	{
		// Both archive operations refuse outright; only the null check precedes the refusal.
		ArgumentNullException.ThrowIfNull(item);

		return PublishRequestChecks.Unsupported(ArchiveUnsupportedReason);
	}

	/// <inheritdoc />
	public Task<MutationOutcome> UnarchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item);

		return PublishRequestChecks.Unsupported(ArchiveUnsupportedReason);
	}

	/// <inheritdoc />
	public Task<MutationOutcome> SetPublishingRestrictionsAsync(
		ContentPublishingRestrictionsChange request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		// The requested change is echoed in the refusal, so the caller sees which restriction was
		// named.
		return PublishRequestChecks.Unsupported(
			RestrictionsUnsupportedReason + " (Named: " + request.Changed.ToString() + ".)");
	}
}
