using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Users;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>The self-service door: <c>/ixrovik/integrations/my-links</c> lists the caller's own account links as JSON,
/// and <c>…/my-links/{linkId}/unlink</c> ends one of them; both answer 403 without the <see cref="MountAccountLinkRule"/>
/// right. The CMS completion interstitials, one per account link catalog, sit beside it.</summary>
internal static class PersonLinkEndpoints
{
	internal const string ListPath = "/ixrovik/integrations/my-links";

	internal static IEndpointRouteBuilder MapPersonLinks(this IEndpointRouteBuilder app)
	{
		ArgumentNullException.ThrowIfNull(app);

		_ = app.MapGet(ListPath, Task<IResult> (HttpContext context) => ListAsync(context));
		_ = app.MapPost("/ixrovik/integrations/my-links/{linkId:long}/unlink", UnlinkAsync);

		// Each registered catalog gets its own completion route, so a provider is answered only
		// while its catalog is registered; InterstitialProviders reads the same set.
		foreach (IMountAccountLinkCatalog catalog in app.ServiceProvider.GetServices<IMountAccountLinkCatalog>())
		{
			string provider = catalog.Provider;
			string cmsName = catalog.CmsName;

			// The address a CMS returns to after its account pages.
			_ = app.MapGet(CmsSignInPaths.IntegrationCompletion(provider), (HttpContext context) =>
				CmsLinkCallback.WriteInterstitialAsync(context, provider, cmsName));
		}

		return app;
	}

	/// <summary>The providers whose interstitials the endpoints answer — a port may not redirect to an address nothing
	/// serves.</summary>
	internal static IEnumerable<string> InterstitialProviders(IServiceProvider services) =>
		services.GetServices<IMountAccountLinkCatalog>().Select(static catalog => catalog.Provider);

	private static async Task<IResult> ListAsync(HttpContext context)
	{
		if (!MountAccountLinkRule.MayLink(context.User, out Guid subjectId))
		{
			return Results.Forbid();
		}

		// A null vault means the host has no SQL store, which answers 503 rather than an empty
		// list.
		ILinkedCmsTokenVault? vault = MountAccountLinkEndpoints.Vault(context);
		if (vault is null)
		{
			return RequiresSql();
		}

		try
		{
			// The listing reads tokens, unlike the sign-in offers, which ask for rows without
			// them.
			return Results.Ok(new { links = await RowsAsync(context.RequestServices, subjectId, vault, readsTokens: true, context.RequestAborted).ConfigureAwait(false) });
		}
		catch (Microsoft.Data.SqlClient.SqlException exception)
		{
			return MountSettingsAnswers.StorageFailure(context, exception, "Your connected accounts could not be read.");
		}
	}

	private static async Task<IResult> UnlinkAsync(HttpContext context, long linkId)
	{
		if (!MountAccountLinkRule.MayLink(context.User, out Guid subjectId))
		{
			return Results.Forbid();
		}

		// The request-proof check comes after the right check, so a caller without the right is
		// refused with 403 before any proof is asked for.
		if (AdministratorRequests.RefuseWithoutRequestProof(context) is { } refusal)
		{
			return refusal;
		}

		ILinkedCmsTokenVault? vault = MountAccountLinkEndpoints.Vault(context);
		if (vault is null)
		{
			return RequiresSql();
		}

		try
		{
			// Only the person's own link is theirs to end — a forged route number refuses like one that does not exist.
			IReadOnlyList<LinkedCmsTokenRecord> links = await vault.ListActiveAsync(subjectId: subjectId).ConfigureAwait(false);
			// The subject is checked again on each record, so a row the vault returns for someone
			// else is never ended here.
			LinkedCmsTokenRecord? link = links.FirstOrDefault(candidate => candidate.Id == linkId && candidate.SubjectId == subjectId);
			if (link is null)
			{
				return Results.NotFound();
			}

			IMountAccountLinkCatalog? catalog = CatalogOf(context.RequestServices, link.Provider);
			// The secret is read before the link is ended, because the provider revocation needs
			// it afterwards.
			string? secret = await MountAccountLinkEndpoints.SecretOfAsync(vault, link).ConfigureAwait(false);
			bool ended = catalog is not null
				? await catalog.UnlinkAsync(subjectId, link, vault).ConfigureAwait(false)
				// Without a catalog for the provider, the vault row is all there is to take back.
				: await vault.UnlinkAsync(link).ConfigureAwait(false);

			// Where the link was ended here, the grant at the provider is ended as well.
			LinkEndOutcome revoke = ended
				? await LinkedAccountEnds.EndedByThePersonAsync(context.RequestServices, link, secret).ConfigureAwait(false)
				: LinkEndOutcome.AlreadyEnded;

			// When nothing was ended here, the answer reports AlreadyEnded and no revocation is
			// attempted.
			string atCms = revoke.Spelling;
			// Store identifiers are read after the unlink, so the editor gets the live stores of
			// that scope as they now stand.
			IReadOnlyList<string> storeIds = await StoreIdsOfAsync(context.RequestServices, link.Provider, link.Scope).ConfigureAwait(false);
			return Results.Ok(new PersonUnlinkAnswer(atCms, storeIds));
		}
		catch (InvalidOperationException exception)
		{
			// The log names what the person will not be shown.
			Logger(context).LogWarning(exception, "A person's own link {LinkId} could not be ended: {Reason}", linkId, exception.Message);
			// The refusal text carries no exception detail; the warning above keeps it for the
			// host log.
			return MountSettingsAnswers.Refusal(
				"The account cannot be unlinked",
				StatusCodes.Status409Conflict,
				"refused",
				"Your account link could not be ended now. Try again later; if it keeps failing, an administrator finds the reason in the host log.");
		}
		catch (Microsoft.Data.SqlClient.SqlException exception)
		{
			return MountSettingsAnswers.StorageFailure(context, exception, "The account link could not be ended.");
		}
	}

	/// <summary>The rows of one person's links: every catalog's own listing, and a link whose provider no catalog serves
	/// any more is named too, so the vault never holds a row nobody can be shown.</summary>
	internal static async Task<IReadOnlyList<MountAccountLinkRow>> RowsAsync(
		IServiceProvider services,
		Guid subjectId,
		ILinkedCmsTokenVault vault,
		bool readsTokens,
		CancellationToken cancellationToken)
	{
		IReadOnlyList<LinkedCmsTokenRecord> links = await vault.ListActiveAsync(subjectId: subjectId, cancellationToken: cancellationToken).ConfigureAwait(false);
		// Records are filtered by subject again, so a wider vault answer never leaks another
		// person's links.
		List<LinkedCmsTokenRecord> ours = [.. links.Where(link => link.SubjectId == subjectId)];

		List<MountAccountLinkRow> rows = [];
		List<IMountAccountLinkCatalog> catalogs = [.. services.GetServices<IMountAccountLinkCatalog>()];
		foreach (IMountAccountLinkCatalog catalog in catalogs)
		{
			// Provider names match ordinally, so "Cms" and "cms" count as different providers.
			MountAccountLinkListing listing = await catalog.ListAsync(subjectId, [.. ours.Where(link => string.Equals(link.Provider, catalog.Provider, StringComparison.Ordinal))], vault, readsTokens, cancellationToken).ConfigureAwait(false);
			rows.AddRange(listing.Rows);
		}

		// Links no catalog serves are grouped by provider and scope, so duplicates of one grant
		// show as a single row.
		foreach (IGrouping<(string Provider, string Scope), LinkedCmsTokenRecord> orphan in ours
			.Where(link => catalogs.All(catalog => !string.Equals(catalog.Provider, link.Provider, StringComparison.Ordinal)))
			.GroupBy(link => (link.Provider, link.Scope)))
		{
			// Of duplicates, the most recently linked record stands for the group.
			LinkedCmsTokenRecord link = orphan.OrderByDescending(candidate => candidate.LinkedAtUtc).First();
			// An orphan row has no store, link address or identifiers and is never broken; its
			// state reads "unknown".
			rows.Add(new MountAccountLinkRow(link.Provider, link.Scope, "unknown", [], null, null, null, null, [], MountAccountLinkState.Of(link, false)));
		}

		return rows;
	}

	/// <summary>The live store identifiers of one scope, as the provider's catalog names them; none where the catalog
	/// is missing or fails.</summary>
	internal static async Task<IReadOnlyList<string>> StoreIdsOfAsync(IServiceProvider services, string provider, string scope)
	{
		IMountAccountLinkCatalog? catalog = CatalogOf(services, provider);
		if (catalog is null)
		{
			return [];
		}

		try
		{
			return await catalog.StoreIdsOfScopeAsync(scope, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return [];
		}
	}

	/// <summary>
	/// The first catalog with a matching provider wins if several are registered.
	/// </summary>
	internal static IMountAccountLinkCatalog? CatalogOf(IServiceProvider services, string provider) =>
		services.GetServices<IMountAccountLinkCatalog>().FirstOrDefault(catalog => string.Equals(catalog.Provider, provider, StringComparison.Ordinal));

	private static IResult RequiresSql() =>
		Results.Problem("Connected accounts require the Ixrovik database. Set the 'ixrovik' connection string and restart this host.", statusCode: StatusCodes.Status503ServiceUnavailable);

	private static ILogger Logger(HttpContext context) =>
		context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(PersonLinkEndpoints).FullName!);
}

/// <summary>A person's own unlink answer: which spelling of "ended" the provider's revocation came to, and the live
/// stores of the link's scope.</summary>
internal sealed record PersonUnlinkAnswer(string AtCms, IReadOnlyList<string> StoreIds);
