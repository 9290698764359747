/*
 * Keeps the user-directory store filled and trimmed in the background. Start launches a one-time
 * auto-seed task and a retention timer, and does nothing if there is no store or Dispose has
 * already run. The seed waits a minute and stops early if the directory is disabled, a completion
 * marker already exists, or the membership provider reports more than AutoSeedMaxUsers users.
 * Otherwise it pages through membership users, upserts each one into the store and records a
 * completion marker. Retention first runs after ten minutes and then every 24 hours, deleting rows
 * not seen within the configured number of days. Interlocked flags stop each job from overlapping
 * itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Security;
using Ixrovik.Content;
using Ixrovik.Hosting;
using Ixrovik.Security;

namespace Ixrovik.Users
{
	public sealed class UserDirectoryMaintenanceService : IUserDirectoryMaintenance, IDisposable
	{
		public const int AutoSeedMaxUsers = 5000;
		private const int SeedPageSize = 500;
		private const int MaxConsecutiveUpsertFailures = 10;

		private const string RetentionDaysSettingName = "Ixrovik.UserDirectory.RetentionDays";
		private const int DefaultRetentionDays = 365;

		private static readonly TimeSpan SeedStartupDelay = TimeSpan.FromSeconds( 60 );
		private static readonly TimeSpan RetentionInitialDelay = TimeSpan.FromMinutes( 10 );
		private static readonly TimeSpan RetentionInterval = TimeSpan.FromHours( 24 );

		/// <summary>
		/// Static, so it is shared by every instance: it is 1 while any SeedAsync runs and 0
		/// otherwise, and it is only set or cleared through Interlocked.
		/// </summary>
		private static int _seedRunning;

		private readonly UserDirectoryStore _store;
		private readonly ITraceLog _traceLog;
		private Timer _retentionTimer;
		/// <summary>
		/// Per-instance counterpart of _seedRunning for RunRetentionAsync, which keeps overlapping
		/// timer ticks from deleting at the same time.
		/// </summary>
		private int _retentionRunning;
		private bool _started;
		private bool _disposed;
		private readonly object _startLock = new object();

		public UserDirectoryMaintenanceService(
			UserDirectoryStore store = null,
			ITraceLog traceLog = null )
		{
			_store = store;
			_traceLog = traceLog;
		}

		void IUserDirectoryMaintenance.Start()
		{
			this.Start();
		}

		public void Start()
		{
			// Checked outside the lock, because a missing store or a disposed service can never
			// start. Repeated calls are filtered below under _startLock.
			if( _disposed || _store == null )
			{
				return;
			}

			lock( _startLock )
			{
				if( _started )
				{
					return;
				}

				// This is fire-and-forget. AutoSeedAsync catches and logs its own exceptions, so
				// the discarded task carries no failure.
				Task.Run( this.AutoSeedAsync );

				_retentionTimer = new Timer(
					this.TriggerRetention,
					null,
					RetentionInitialDelay,
					RetentionInterval );

				// Set only after both jobs are launched, so a second Start call returns early and
				// does not create a second timer.
				_started = true;
			}
		}

		private async Task AutoSeedAsync()
		{
			try
			{
				await Task.Delay( SeedStartupDelay ).ConfigureAwait( false );

				if( UserDirectorySettings.DirectoryDisabled )
				{
					return;
				}

				try
				{
					// A stored completion time means a seed has already finished once. A failure
					// while reading the marker also ends the auto-seed, and nothing is logged.
					if( ( await _store.GetSeedCompletedUtcAsync().ConfigureAwait( false ) ).HasValue )
					{
						return;
					}
				}
				catch
				{
					return;
				}

				int total = 0;

				try
				{
					// A page of size one is requested only to get the provider's user count
					// through the out parameter.
					Membership.GetAllUsers( 0, 1, out total );
				}
				catch( Exception ex )
				{
					_traceLog?.Warn<UserDirectoryMaintenanceService>( "User-directory auto-seed skipped: could not count membership users (" + ex.Message + ")." );
					return;
				}

				// For example, 5000 users still seeds, while 5001 skips the seed entirely.
				if( total > AutoSeedMaxUsers )
				{
					_traceLog?.Info<UserDirectoryMaintenanceService>(
						$"User-directory auto-seed skipped: {total} membership users exceed the {AutoSeedMaxUsers} auto-seed limit. " +
						"Full-name search will continue to fill incrementally." );
					return;
				}

				await this.SeedAsync( AutoSeedMaxUsers, "auto" ).ConfigureAwait( false );
			}
			catch( Exception ex )
			{
				_traceLog?.Error<UserDirectoryMaintenanceService>( "User-directory auto-seed failed: " + ex.Message, ex );
			}
		}

		private async Task SeedAsync( int maxUsers, string trigger )
		{
			// This succeeds only when the flag is 0 and sets it to 1 in the same step. Any other
			// value means another seed is running, possibly on another instance.
			if( Interlocked.CompareExchange( ref _seedRunning, 1, 0 ) != 0 )
			{
				_traceLog?.Info<UserDirectoryMaintenanceService>( "User-directory seed already running; skipping." );
				return;
			}

			try
			{
				// The value is clamped so that zero or a negative maxUsers still processes one
				// user.
				maxUsers = Math.Max( 1, maxUsers );

				int processed = 0;
				int added = 0;

				int totalUsers = 0;
				int consecutiveFailures = 0;
				int pageIndex = 0;

				_traceLog?.Info<UserDirectoryMaintenanceService>( $"User-directory seed started (trigger={trigger}, maxUsers={maxUsers})." );

				while( processed < maxUsers )
				{
					MembershipUserCollection page;

					try
					{
						page = Membership.GetAllUsers(
							pageIndex,
							SeedPageSize,
							out totalUsers );
					}
					catch( Exception listEx )
					{
						_traceLog?.Warn<UserDirectoryMaintenanceService>( $"User-directory seed stopped at page {pageIndex}: {listEx.Message}" );
						break;
					}

					int pageCount = 0;

					// pageCount counts every row, including skipped ones, so the end-of-data check
					// below compares against the raw page size.
					foreach( MembershipUser membershipUser in page )
					{
						pageCount++;

						string userName = membershipUser?.UserName;

						// Blank names and names containing "anonymous" anywhere, in any case, are
						// skipped and do not count toward processed.
						if( string.IsNullOrWhiteSpace( userName ) ||
							userName.IndexOf(
								"anonymous",
								StringComparison.OrdinalIgnoreCase ) >= 0 )
						{
							continue;
						}

						string fullName = null;

						try
						{
							// If the lookup fails, fullName stays null, and the store's MERGE then
							// keeps any full name it already holds.
							fullName = ContentSubjects.DescribeAccount( userName )?.DisplayName;
						}
						catch
						{
						}

						try
						{
							await _store
								.UpsertAsync(
									userName,
									fullName,
									membershipUser.Email )
								.ConfigureAwait( false );

							added++;
							consecutiveFailures = 0;
						}
						catch( Exception upsertEx )
						{
							// Any success resets this counter, so only ten failures in a row abort
							// the seed. Returning here skips the completion marker, and finally
							// still clears the flag.
							consecutiveFailures++;

							if( consecutiveFailures >= MaxConsecutiveUpsertFailures )
							{
								_traceLog?.Error<UserDirectoryMaintenanceService>(
									$"User-directory seed aborted after {consecutiveFailures} consecutive upsert failures " +
									$"(schema missing? run migrations first): {upsertEx.Message}",
									upsertEx );

								return;
							}
						}

						// processed counts attempted upserts, whether they succeeded or failed.
						processed++;

						if( processed >= maxUsers )
						{
							break;
						}
					}

					// A short page marks the last page. With 1234 users at 500 per page, pages 0
					// and 1 are full and page 2 holds 234, so the loop stops. An exact multiple
					// costs one extra empty read.
					if( pageCount < SeedPageSize )
					{
						break;
					}

					pageIndex++;
				}

				// When nothing was processed at all, for example an empty provider, the marker is
				// still written with zero processed users.
				if( added == 0 && processed > 0 )
				{
					// Processed rows but every upsert failed.
					_traceLog?.Warn<UserDirectoryMaintenanceService>( "User-directory seed finished without a single successful upsert; not marking as completed." );
					return;
				}

				// A failure here is only logged. Without a marker, the next auto-seed will run
				// again.
				try
				{
					await _store
						.MarkSeedCompletedAsync( processed, totalUsers )
						.ConfigureAwait( false );
				}
				catch( Exception markEx )
				{
					_traceLog?.Warn<UserDirectoryMaintenanceService>( "User-directory seed could not persist its completion marker: " + markEx.Message );
				}

				// totalUsers comes from the last successful GetAllUsers call.
				string truncatedNote = totalUsers > processed
					? $" (truncated at maxUsers={maxUsers}; total={totalUsers})"
					: string.Empty;

				_traceLog?.Info<UserDirectoryMaintenanceService>( $"User-directory seed completed (trigger={trigger}): {added} of {processed} processed users imported{truncatedNote}." );
			}
			finally
			{
				Interlocked.Exchange( ref _seedRunning, 0 );
			}
		}

		private void TriggerRetention( object state )
		{
			// The timer callback only hands the async work to the thread pool. The overlap guard
			// lives in RunRetentionAsync.
			Task.Run( this.RunRetentionAsync );
		}

		private async Task RunRetentionAsync()
		{
			if( Interlocked.CompareExchange( ref _retentionRunning, 1, 0 ) != 0 )
			{
				return;
			}

			try
			{
				if( UserDirectorySettings.DirectoryDisabled )
				{
					return;
				}

				int retentionDays = ReadRetentionDays();

				// Zero or a negative setting turns deletion off.
				if( retentionDays <= 0 )
				{
					return;
				}

				// For example, with 365 days, rows whose LastSeenAt is more than a year old are
				// deleted.
				DateTime cutoffUtc = DateTime
					.UtcNow.AddDays( -retentionDays );

				int removed = await _store
					.DeleteNotSeenSinceAsync( cutoffUtc )
					.ConfigureAwait( false );

				if( removed > 0 )
				{
					_traceLog?.Info<UserDirectoryMaintenanceService>( $"User-directory retention removed {removed} rows not seen for {retentionDays} days (cutoffUtc={cutoffUtc:O})." );
				}
			}
			catch( Exception ex )
			{
				_traceLog?.Warn<UserDirectoryMaintenanceService>( "User-directory retention cleanup failed: " + ex.Message );
			}
			finally
			{
				Interlocked.Exchange( ref _retentionRunning, 0 );
			}
		}

		private static int ReadRetentionDays()
		{
			// A missing setting yields the default string, and a non-numeric value also falls back
			// to 365.
			if( !int.TryParse(
				HostSettings.GetSetting(
					RetentionDaysSettingName,
					DefaultRetentionDays.ToString() ),
				out int value ) )
			{
				return DefaultRetentionDays;
			}

			return value;
		}

		public void Dispose()
		{
			if( _disposed )
			{
				return;
			}

			// Disposing the timer stops future retention runs. A seed task that has already
			// started is not cancelled.
			_retentionTimer?.Dispose();
			_retentionTimer = null;

			_disposed = true;
		}
	}
}
