using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Security.SignIn;


/// <summary>The periodic sweep of the <see cref="ICmsAdministratorGrants"/> store: administratorship nobody has confirmed in a CMS sign-in within
/// <see cref="CmsAdministratorGrantRules.ConfirmationLifetime"/> is dropped, so the role cannot
/// outlive its last administrative account or the administrators served out of configuration.</summary>
internal sealed class CmsAdministratorGrantExpiry : BackgroundService
{


	/// <summary>The pause between the application start and the first sweep, leaving the server time to migrate its schemas before the store is touched.</summary>
	internal static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);

	private readonly ICmsAdministratorGrants mGrants;
	private readonly ILogger<CmsAdministratorGrantExpiry> mLog;



	public CmsAdministratorGrantExpiry(ICmsAdministratorGrants grants, ILogger<CmsAdministratorGrantExpiry> logger)
	{
		mGrants = grants;
		mLog = logger;
	}



	/// <summary>Runs a sweep after an initial pause and then once every <see cref="CmsAdministratorGrantRules.ExpirySweepInterval"/>, until the host stops.</summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);

			// The sweep runs once right after the start pause, then every ExpirySweepInterval; the
			// do-while makes that first pass wait for no tick.
			using var timer = new PeriodicTimer(CmsAdministratorGrantRules.ExpirySweepInterval);
			do
			{
				// RunOnceAsync catches every failure but cancellation, so one failed pass leaves
				// the loop and the host service running.
				await this.RunOnceAsync(stoppingToken).ConfigureAwait(false);
			}
			while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
		{
		}
	}



	/// <summary>Withdraws the lapsed grants once; the hosting service runs it on the interval, the tests directly.</summary>
	/// <returns>The subjects that lost their administratorship.</returns>
	internal async Task<IReadOnlyList<Guid>> RunOnceAsync(CancellationToken cancellationToken)
	{
		try
		{
			// The store decides which grants have lapsed; this pass only reports the subjects it
			// returns.
			var expired = await mGrants.ExpireAsync(cancellationToken).ConfigureAwait(false);
			foreach (var subjectId in expired)
			{
				// Hours comes from ConfirmationLifetime, so a 24-hour lifetime logs 24.
				this.mLog.LogInformation("{SubjectId} is no administrator any more: no CMS sign-in confirmed its administrative role within {Hours} hours.",
					subjectId, CmsAdministratorGrantRules.ConfirmationLifetime.TotalHours);
			}

			return expired;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Only cancellation escapes; any other failure is logged and the next tick retries.
			this.mLog.LogError(ex, "The lapsed CMS administrator grants could not be withdrawn; the next pass tries again.");
			// A failed pass reports no subject, so callers cannot tell it from a pass that found
			// nothing to expire.
			return Array.Empty<Guid>();
		}
	}
}
