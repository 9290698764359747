/*
 * Decides whether a failure was a deadlock victim and how long to wait before retrying.
 * IsDeadlockVictim walks the exception chain, DelayAfter grows the pause linearly with failed
 * attempts plus random jitter, and DiscardRolledBackTransaction rolls back a transaction that may
 * already have ended.
 */
using System;
using System.Collections;
using System.Data.Common;

namespace Ixrovik.Services
{
	/// <summary>
	/// Bounded retry policy for SQL Server deadlock victims.
	/// </summary>
	internal static class MigrationDeadlockRetry
	{
		/// <summary>SQL Server error number for the client deadlock-victim exception.</summary>
		public const int SqlErrorDeadlockVictim = 1205;

		public const int MaxAttempts = 5;

		private static readonly Random Jitter = new Random();

		public static bool IsDeadlockVictim(Exception exception)
		{
			// Walks the inner exceptions and checks only DbException links. Each is read through
			// reflection, first on its own Number and then on each item of an Errors collection,
			// so no provider type is referenced.
			for (var current = exception; current != null; current = current.InnerException)
			{
				if (!(current is DbException))
				{
					continue;
				}
				if (HasNumber(current, SqlErrorDeadlockVictim))
				{
					return true;
				}

				var errors = current.GetType().GetProperty("Errors")?.GetValue(current) as IEnumerable;
				if (errors != null)
				{
					foreach (var error in errors)
					{
						if (error != null && HasNumber(error, SqlErrorDeadlockVictim))
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		public static TimeSpan DelayAfter(int failedAttempts)
		{
			int jitter;
			// Random is not thread-safe, so draws from the shared instance are serialized.
			lock (Jitter)
			{
				jitter = Jitter.Next(0, 500);
			}

			return DelayAfter(failedAttempts, jitter);
		}

		public static TimeSpan DelayAfter(int failedAttempts, int jitterMilliseconds)
		{
			// Failures clamp to 1..MaxAttempts and jitter to 0..499 ms. For example, 3 failures
			// with 120 ms jitter gives 1620 ms, 0 failures counts as 1, and 9 failures gives 2500
			// ms plus jitter.
			var normalizedFailures = Math.Max(1, Math.Min(failedAttempts, MaxAttempts));
			return TimeSpan.FromMilliseconds(
				(500 * normalizedFailures) + Math.Max(0, Math.Min(jitterMilliseconds, 499)));
		}

		/// <summary>
		/// Rolls back a transaction, ignoring the error raised when it has already completed.
		/// </summary>
		public static void DiscardRolledBackTransaction(DbTransaction? transaction)
		{
			try
			{
				transaction?.Rollback();
			}
			catch (InvalidOperationException)
			{
			}
		}

		private static bool HasNumber(object source, int number)
		{
			return source.GetType().GetProperty("Number")?.GetValue(source) is int actual && actual == number;
		}
	}
}
