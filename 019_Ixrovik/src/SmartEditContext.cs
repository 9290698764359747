/*
 * Wraps an item edit in a using scope. The constructor calls BeginEdit, and Dispose either commits
 * through EndEdit, retrying on SQL deadlocks, or calls CancelEdit while an exception is unwinding.
 * When statistics are off and the revision is not kept, Commit forces a save by writing Updated
 * and a new Revision. IsDisposed stops a second commit or cancel.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Sitecore.Data.Items;

namespace Ixrovik
{
    public class SmartEditContext : IDisposable
    {
		public bool IsDisposed { get; set; }

		public int MaxRetries { get; set; }
		public bool KeepRevision { get; set; }

		private readonly Item _item;
		private readonly bool _updateStatistics;
		private readonly bool _silent;

		public SmartEditContext(Item item, bool updateStatistics = true, bool silent = false, bool requireExistingVersion = false)
		{
			_item = item ?? throw new ArgumentNullException(nameof(item));
			_updateStatistics = updateStatistics;
			_silent = silent;

			// This check runs before BeginEdit, so a missing version throws without leaving an
			// edit open.
			if (requireExistingVersion)
			{
				EnsureExistingVersion(_item);
			}

			_item.Editing.BeginEdit();
			MaxRetries = 5;
		}

		private static void EnsureExistingVersion(Item item)
		{
			if (item.Versions.Count == 0)
			{
				throw new InvalidOperationException($"Cannot edit item '{item.Paths.FullPath}' (ID: {item.ID}) in language '{item.Language.Name}' because it has no versions. Create a version first.");
			}

			// A null or non-positive version number skips the existence check once the item has at
			// least one version.
			var currentVersion = item.Version?.Number ?? 0;
			if (currentVersion <= 0)
			{
				return;
			}

			var hasCurrentVersion = item.Versions.GetVersions().Any(v => v.Version != null && v.Version.Number == currentVersion);
			if (!hasCurrentVersion)
			{
				throw new InvalidOperationException($"Cannot edit item '{item.Paths.FullPath}' (ID: {item.ID}) in language '{item.Language.Name}' because version {currentVersion} does not exist. Create the version first.");
			}
		}

		private void Commit()
		{
			if (!_updateStatistics && !KeepRevision)
			{
				// Force some fields to get updated so the item will be saved.
				// If we don't do this, the item won't be saved if no fields are changed.
				_item.RuntimeSettings.ForceModified = true;
				_item[Sitecore.FieldIDs.Updated] = Sitecore.DateUtil.IsoNow;
				_item[Sitecore.FieldIDs.Revision] = Guid.NewGuid().ToString("D");
			}
			else
			{
				// Only KeepRevision combined with updateStatistics is rejected. KeepRevision with
				// statistics off ends the edit without the forced field writes.
				if (KeepRevision && _updateStatistics)
					throw new NotSupportedException("Cannot keep revision if updateStatistics is set to true");
			}

			// With the default MaxRetries of 5, EndEdit is tried at most five times. A deadlock on
			// the fifth try (retryCount 4) is wrapped and thrown, and any other SQL error is
			// rethrown at once.
			var retryCount = 0;
			while (retryCount < MaxRetries)
			{
				try
				{
					_item.Editing.EndEdit(_updateStatistics, _silent);
					break;
				}
				catch (SqlException ex)
				{
                    if (ex.Number == 1205)  //SQL DEADLOCK
                    {
						if (retryCount == MaxRetries - 1)
							throw new Exception("SmartEditContext: Giving up.", ex);
					}
					else
					{
						throw;
					}
				}
				finally
				{
					retryCount++;
				}
			}


            IsDisposed = true;
		}

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (!disposing)
                return;

            // A non-zero exception pointer or exception code is taken to mean an exception is
            // propagating, as when a using block throws, so the edit is cancelled instead of
            // committed.
            var unhandledException = System.Runtime.InteropServices.Marshal.GetExceptionPointers() != IntPtr.Zero || System.Runtime.InteropServices.Marshal.GetExceptionCode() != 0;
            
            if (unhandledException)
            {
                _item.Editing.CancelEdit();
                IsDisposed = true;
            }
            else
            {
                Commit();
            }
        }

    }
}
