using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>What rides on the refused stores of a content document: the reason for the refusal and, where the person
/// may link accounts (<see cref="MountAccountLinkRule"/>), a sign-in offer for a store whose account is not linked or
/// whose link is broken.</summary>
internal static class PersonSignInOffers
{
	/// <summary>The member holding an <see cref="StoreSignIn"/> offer on a refused store.</summary>
	internal const string Member = "signIn";

	/// <summary>The member on a refused store that names why it was refused.</summary>
	internal const string RefusalMember = "refusal";

	/// <summary>
	/// Set on an offer for a store that has no link yet.
	/// </summary>
	internal const string NotLinked = "notLinked";

	/// <summary>
	/// Set on an offer for a store whose link exists but is broken.
	/// </summary>
	internal const string Broken = "broken";

	/// <summary>Marks each store of the document's <c>stores</c> list that <paramref name="refusalOf"/> refuses, and
	/// merges a <see cref="StoreSignIn"/> offer into each refused store that has one. A missing or malformed list is
	/// nothing to mark.</summary>
	internal static async Task AddToAsync(HttpContext context, IDictionary<string, object?> document, Func<string, string?> refusalOf)
	{
		ArgumentNullException.ThrowIfNull(context);
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(refusalOf);

		// Anything other than a sequence of string-keyed dictionaries is left untouched.
		if (!document.TryGetValue("stores", out object? stores) ||
			stores is not System.Collections.Generic.IEnumerable<IDictionary<string, object?>> ledger)
		{
			return;
		}

		List<IDictionary<string, object?>> refused = [];
		foreach (IDictionary<string, object?> failure in ledger)
		{
			// A store without a string id is never marked or offered.
			if (failure.TryGetValue("id", out object? identifier) && identifier is string id &&
				refusalOf(id) is { } refusal)
			{
				// The refusal is written on every refused store, even when no offer follows.
				failure[RefusalMember] = refusal;
				refused.Add(failure);
			}
		}

		// Offers are read only when something was refused and the person holds the link right,
		// which spares a vault read otherwise.
		if (refused.Count == 0 || !MountAccountLinkRule.MayLink(context.User, out Guid subjectId))
		{
			// Nothing refused, or nobody to offer a link to: the refusals stand as they are.
			return;
		}

		ILinkedCmsTokenVault? vault = MountAccountLinkEndpoints.Vault(context);
		if (vault is null)
		{
			return;
		}

		try
		{
			// Tokens are not read here; only link states matter for an offer.
			IReadOnlyList<MountAccountLinkRow> rows = await PersonLinkEndpoints.RowsAsync(context.RequestServices, subjectId, vault, readsTokens: false, context.RequestAborted).ConfigureAwait(false);
			foreach (IDictionary<string, object?> failure in refused)
			{
				// The id cast holds, since only stores with a string id were added to refused.
				StoreSignIn? offer = Offer((string)failure["id"]!, failure.TryGetValue("name", out object? name) ? name as string : null, rows,
					provider => PersonLinkEndpoints.CatalogOf(context.RequestServices, provider)?.CmsName);
				if (offer is not null)
				{
					failure[Member] = offer;
				}
			}
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// No vault reading, no offers — the refusals stand as they are.
			context.RequestServices.GetService<ILoggerFactory>()?.CreateLogger(typeof(PersonSignInOffers).FullName!)
				.LogWarning(exception, "The sign-in offers of the content model could not be read; the tree offers none.");
		}
	}

	/// <summary>The offer for one refused store (<c>null</c> where none is wanted): the first linkable row that serves
	/// the store — by its own identifier or one of its identifiers — and is either not linked or linked yet
	/// broken.</summary>
	internal static StoreSignIn? Offer(string storeId, string? storeName, IReadOnlyList<MountAccountLinkRow> rows, Func<string, string?> cmsNameOf)
	{
		// Only "linkable" rows qualify; a row with a healthy link never produces an offer.
		MountAccountLinkRow? row = rows.FirstOrDefault(candidate =>
			candidate.State == "linkable" && (string.Equals(candidate.StoreId, storeId, StringComparison.Ordinal) || candidate.StoreIds.Contains(storeId, StringComparer.Ordinal)) &&
			(candidate.Link is null || candidate.Link.IsBroken));
		if (row is null)
		{
			return null;
		}

		// Without a catalog name, the raw provider stands in its place.
		string cmsName = cmsNameOf(row.Provider) ?? row.Provider;
		return new StoreSignIn(
			row.LinkUrl,
			cmsName,
			ProviderSays(cmsName, storeName),
			row.Link is null ? NotLinked : Broken);
	}

	/// <summary>The account a link names: the CMS's name, with the store's name where it differs.</summary>
	private static string ProviderSays(string provider, string? storeName) =>
		string.IsNullOrWhiteSpace(storeName) || string.Equals(storeName, provider, StringComparison.OrdinalIgnoreCase)
			? provider
			: $"{provider} ({storeName})";
}
