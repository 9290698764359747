namespace Ixrovik.Server.Security.SignIn;


/// <summary>The rules of the administrators a CMS identity provider grants through its successful sign-in: an account whose sign-in carries
/// the administrator role inside the allowed scope becomes an administrator of this server exactly there, an account whose sign-in carries
/// an explicit denial inside that scope becomes no administrator, and any other outcome — no administrator role, a claim outside the scope —
/// decides nothing, so the form administrator's grant (the settings, a plain role) is never lost to a provider that does not speak for its
/// account. The administratorship is confirmed again with every administrative sign-in and lapses on its own once none lands within
/// <see cref="ConfirmationLifetime"/> of the last, so a recorded determination can outlive neither the provider role nor its account. Nothing
/// lets a sign-in confirm a provider other than the one that issued it: the grant is kept per provider, so the statements of the federation
/// the account signed in through are the only ones that may name or withhold its administratorship — an identity that drops out of that
/// federation is denied at the handshake like any other account the statements do not name. A sign-in carrying administrative statements
/// from more than one provider can speak for itself alone: no provider is privileged, so none decides, and an account that speaks for
/// itself only keeps the administratorship a provider granted it earlier, until that grant lapses exactly like any other. This is the
/// single decision of the provisioning at the handshake and of the sweep withdrawing the grants that stopped being confirmed, and it
/// leaves the persisted rows to the storage.</summary>
internal static class CmsAdministratorGrantRules
{


	/// <summary>How long an administratorship some provider used to grant survives without a CMS sign-in that confirms its administrative role — one day.
	/// The window is above the longest session the providers issue, so every administrative employee confirms again with their next sign-in
	/// instead of losing the role in between, and below a working week, so a role that can no longer be confirmed does not outlive it.</summary>
	internal static readonly TimeSpan ConfirmationLifetime = TimeSpan.FromHours(24);

	/// <summary>The distance between the sweeps that withdraw the grants whose confirmation has lapsed.</summary>
	internal static readonly TimeSpan ExpirySweepInterval = TimeSpan.FromMinutes(1);



	/// <summary>Decides the transition of the administratorship an account was granted by CMS identity providers, from the statements of the account,
	/// the providers that compose them and the administrators they used to serve.</summary>
	/// <param name="isAdministrator">Whether the account is an administrator of this server from outside the providers: an administrator served from the configuration,
	/// or the form administrator that has been granted with a plain role over its own settings page. Holding such a role for itself is not something
	/// the providers regulate — they govern only the administratorship they granted, and a sign-in decides nothing for an account that already
	/// holds one in its own right, whatever its federation statements say.</param>
	/// <param name="grants">The opinions that provider has given about the account, every scope of them. They must be distinct: a provider has one
	/// opinion per scope, and a duplicate would defeat the participation test regardless of how the rule counts them.</param>
	/// <param name="provider">The provider the sign-in went through, naming the grants to reconcile; it must be exactly the provider that
	/// wrote the statements, because the decision reorganises the grants of that provider alone.</param>
	/// <param name="statements">The administrative statements of the sign-in: the scope each of them limits and the opinion about its account.
	/// They must be distinct, just like <paramref name="grants"/>.</param>
	/// <param name="promotionBlocked">Whether the provider is already the administrator of its own CMS — its administrator page holds an administrator
	/// — so this promotion rests on the provider's mere say-so: a new grant would complete a self-promotion through
	/// the provider, which is reserved for an administrator's own opinion there. Withdrawals are never blocked.</param>
	/// <returns>The grants to store for the provider, the grants to remove of it, the change of the account's administratorship, the claim that has
	/// decided it and the scopes of the sign-in whose administrator statements they confirmed, kept by the caller per the class contract.</returns>
	internal static CmsAdministratorDecision Decide(bool isAdministrator, IReadOnlyCollection<CmsAdministratorGrant> grants, string provider, IReadOnlyList<CmsAdministratorStatement> statements, bool promotionBlocked = false)
	{
		ArgumentNullException.ThrowIfNull(grants);
		ArgumentException.ThrowIfNullOrWhiteSpace(provider);
		ArgumentNullException.ThrowIfNull(statements);

		// Statements with a blank or missing scope are dropped here and decide nothing, so a
		// sign-in made only of such statements counts as one without statements.
		var held = Scopes(statements, CmsAdministratorRole.Held, provider);
		var notHeld = Scopes(statements, CmsAdministratorRole.NotHeld, provider);
		// A scope both held and not held, e.g. held {a, b} with not held {b, c}, contradicts
		// itself: b is removed from both, leaving held {a} and not held {c}.
		var contradicted = held.Intersect(notHeld).ToList();

		// A scope the sign-in both claims and denies decides nothing: the contradicted scopes are dropped from both sides. While the provider is
		// the administrator of its own CMS, the promotion is off altogether: the providing employee's own sign-in would otherwise complete a
		// self-promotion through the provider.
		held = held.Except(contradicted).ToList();
		notHeld = notHeld.Except(contradicted).ToList();

		if (!isAdministrator)
		{
			// Duplicates are collapsed before the set arithmetic below, so a repeated grant is
			// revoked once.
			var revoked = grants.Distinct().ToList();
			// The non-short-circuit | evaluates both sides; either an empty held list or a blocked
			// promotion ends the promotion path.
			if (held.Count == 0 | promotionBlocked)
			{
				// Nothing to grant: either this sign-in has no unopposed administrator claim to keep an administratorship with, or the promotion is off
				// while the provider administers its own CMS. What the provider granted earlier is removed.
				return revoked.Count == 0 ? CmsAdministratorDecision.Nothing : new CmsAdministratorDecision(Array.Empty<CmsAdministratorGrant>(), revoked, CmsAdministratorChange.None, null);
			}

			// Existing grants the sign-in repeats are neither stored nor removed but reported as
			// Confirmed, so the caller can refresh their confirmation time. With grants {a, b} and
			// held {b, c}: store c, remove a, confirm b. held[0] is the claim reported as
			// decisive, and held is not empty here.
			return new CmsAdministratorDecision(held.Except(revoked).ToList(), revoked.Except(held).ToList(), CmsAdministratorChange.Promoted, held[0]) { Confirmed = held.Intersect(revoked).ToList() };
		}

		// An administrator served OUTSIDE the providers — from the configuration, or the form administrator the CMS itself grants over its own
		// settings page. Without grants of this provider there is nothing for the sign-in to reconcile.
		if (grants.Count == 0)
		{
			// With no grant from this provider the sign-in neither promotes nor demotes an
			// administrator who holds the role in their own right.
			return CmsAdministratorDecision.Nothing;
		}

		// Only held scopes the provider has not granted yet are new.
		var granted = held.Except(grants).ToList();
		// Only a denial that meets an existing grant withdraws it; denials for scopes never
		// granted change nothing.
		var kept = notHeld.Intersect(grants).ToList();
		// Grants the sign-in repeats are confirmed, which keeps them from lapsing at the next
		// sweep.
		var confirmed = held.Intersect(grants).ToList();

		// Demote only when every grant of the provider is withdrawn and no new grant is recorded; otherwise the account still carries at
		// least one grant and so stays an administrator.
		return !grants.Except(kept).Concat(granted).Any()
			? new CmsAdministratorDecision(granted, kept, CmsAdministratorChange.Demoted, kept[^1])
			: new CmsAdministratorDecision(granted, kept, CmsAdministratorChange.None, null) { Confirmed = confirmed };
	}



	/// <summary>The distinct scopes of the statements of the given role, as the grants of the provider: the administrators the active ones make of
	/// an account, or the administrators the negative ones withhold from it.</summary>
	private static List<CmsAdministratorGrant> Scopes(IReadOnlyList<CmsAdministratorStatement> statements, CmsAdministratorRole role, string provider)
		=> statements.Where(statement => statement.Role == role && !string.IsNullOrWhiteSpace(statement.Scope))
			.Select(statement => new CmsAdministratorGrant(provider, statement.Scope)).Distinct().ToList();
}



/// <summary>An administrator statement of a sign-in: the scope it limits and its opinion about the account inside it. A statement without a
/// scope limits nothing and decides nothing — its scope is blank or missing, which is what cannot restrict the account to anything of the CMS.</summary>
internal sealed record CmsAdministratorStatement(string Scope, CmsAdministratorRole Role);
