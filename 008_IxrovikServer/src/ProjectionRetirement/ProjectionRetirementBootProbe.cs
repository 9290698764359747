using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.ProjectionRetirement;

/// <summary>
/// The first-boot probe that records the install's retirement phase:
/// <see cref="ProjectionRetirementPhase.BootstrapPending"/> exactly when a retired built-in
/// footprint sits in SQL (Data/PROJECTION_RETIREMENT.md §3), otherwise
/// <see cref="ProjectionRetirementPhase.NotRequired"/>. The probe runs through the state store's
/// transition, so only one process records it; every later boot reads the recorded state
/// unchanged.
/// </summary>
public static class ProjectionRetirementBootProbe
{
	public static ProjectionRetirementState EnsureProbed(
		ProjectionRetirementStateStore stateStore,
		IProjectionItemGateway items,
		ILogger logger)
	{
		ArgumentNullException.ThrowIfNull(stateStore);
		ArgumentNullException.ThrowIfNull(items);
		ArgumentNullException.ThrowIfNull(logger);

		// With no state store configured nothing is recorded, and every boot reports NotRequired.
		if (!stateStore.IsConfigured)
			return new ProjectionRetirementState { Phase = ProjectionRetirementPhase.NotRequired };

		// A recorded state always wins, so the footprint is probed at most once per install.
		ProjectionRetirementState? existing = stateStore.Read();
		if (existing is not null)
			return existing;

		ProjectionRetirementState? probed = null;
		if (stateStore.TryTransition(current =>
		    {
			    // Re-read inside the transition: another process may have probed first.
			    if (current is not null)
			    {
				    probed = current;
				    // Returning null leaves the other process's record untouched.
				    return null;
			    }

			    // The footprint scan runs inside the transition, so it sees the same moment the
			    // record is made.
			    ProjectionRetirementPhase phase = HasRetiredFootprint(items)
				    ? ProjectionRetirementPhase.BootstrapPending
				    : ProjectionRetirementPhase.NotRequired;

			    probed = new ProjectionRetirementState
			    {
				    Phase = phase,
				    InstanceId = Environment.MachineName,
			    };
			    // probed is assigned before returning, so the outer check can tell a recorded
			    // probe from a lost race.
			    logger.LogInformation("[ProjectionRetirement] First-boot probe classified the install as {Phase}.", phase);
			    return probed;
		    }) && probed is not null)
		{
			return probed;
		}

		// Another process won the probe; adopt its record.
		return stateStore.Read() ?? new ProjectionRetirementState { Phase = ProjectionRetirementPhase.NotRequired };
	}

	/// <summary>
	/// Whether SQL currently carries the retired built-in footprint: a retired root, or any of its
	/// descendants, owned by SQL.
	/// </summary>
	public static bool HasRetiredFootprint(IProjectionItemGateway items)
	{
		ArgumentNullException.ThrowIfNull(items);

		// An unavailable gateway counts as no footprint, so the probe records NotRequired.
		if (!items.IsAvailable)
			return false;

		foreach (Guid rootId in ProjectionRetirementService.RetiredRootIds)
		{
			// A root that exists but is not SQL-owned still has its descendants checked.
			if (items.Get(rootId) is not null && items.IsSqlOwned(rootId))
				return true;

			if (items.Descendants(rootId).Any(node => items.IsSqlOwned(node.Id)))
				return true;
		}

		return false;
	}
}
