using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// Owns the on-disk layout and the atomic generation publish:
	///
	///   &lt;folder&gt;/&lt;id&gt;/versions/&lt;installId&gt;/        downloaded files + manifest.json
	///   &lt;folder&gt;/&lt;id&gt;/staging-&lt;installId&gt;/         unpublished download
	///   &lt;folder&gt;/&lt;id&gt;/current                        text file holding the published installId
	///
	/// Superseded versions are kept for SpellCheckOptions.KeepPreviousVersions. Config
	/// (root folder) and logging come from the injected ISpellCheckOptionsProvider/ITraceLog.
	/// A missing or incomplete installation is reported as not installed (null).
	/// </summary>
	public sealed class SpellCheckDictionaryStore
	{
		public const string PointerFileName = "current";
		public const string VersionsFolderName = "versions";
		public const string StagingPrefix = "staging-";
		/// <summary>
		/// Staging folders younger than this may still belong to a running download, so Prune
		/// leaves them alone.
		/// </summary>
		static readonly TimeSpan StaleStagingAge = TimeSpan.FromHours(24);

		readonly ISpellCheckOptionsProvider _options;
		readonly ITraceLog _traceLog;
		/// <summary>
		/// Injectable clock so the staging age check can be tested; defaults to DateTime.UtcNow.
		/// </summary>
		readonly Func<DateTime> _utcNow;

		public SpellCheckDictionaryStore(ISpellCheckOptionsProvider options, ITraceLog traceLog, Func<DateTime> utcNow = null)
		{
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
			_utcNow = utcNow ?? (() => DateTime.UtcNow);
		}

		/// <summary>
		/// Null when the configured dictionary folder is blank.
		/// </summary>
		public string RootFolder
		{
			get
			{
				// Options are read on every access, so a changed folder setting takes effect
				// without rebuilding the store.
				var folder = _options.Get().DictionaryFolder;
				return string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
			}
		}

		public bool IsConfigured => RootFolder != null;

		/// <summary>.../&lt;id&gt;/ for a dictionaryId, which must be a plain name without path separators.</summary>
		public string GetDictionaryFolder(string dictionaryId)
		{
			// The id check keeps a value like ".." or "a/b" from escaping the root folder.
			return Path.Combine(RootFolder ?? throw new InvalidOperationException("No spell-check dictionary folder is configured."), RequireSafeName(dictionaryId, nameof(dictionaryId)));
		}

		/// <summary>
		/// Builds a fresh per-download installId from a path-safe slug of the source ref
		/// (at most 40 characters, "local" when empty) plus a unique suffix, so repeated
		/// downloads of the same ref never collide on a shared staging or version directory.
		/// </summary>
		public string CreateInstallId(string sourceRef)
		{
			// Keeps only characters IsSafeName accepts, so the result always passes the safe-name
			// check. A null ref becomes "local".
			var slug = new string((sourceRef ?? "local").Trim().Where(c =>
				char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.').ToArray());
			if (slug.Length == 0) slug = "local";
			// 40 + "-" + 32 hex characters = 73, well under the 120-character safe-name limit.
			if (slug.Length > 40) slug = slug.Substring(0, 40);
			return slug + "-" + Guid.NewGuid().ToString("N");
		}

		public string GetStagingDirectory(string dictionaryId, string installId)
		{
			return Path.Combine(GetDictionaryFolder(dictionaryId), StagingPrefix + RequireSafeName(installId, nameof(installId)));
		}

		public string GetInstallationDirectory(string dictionaryId, string installId)
		{
			return Path.Combine(GetDictionaryFolder(dictionaryId), VersionsFolderName, RequireSafeName(installId, nameof(installId)));
		}

		/// <summary>
		/// Reads the currently published installation pointed to by the pointer file.
		/// Returns null if nothing is installed or the installation is incomplete. A
		/// pointer that names no valid installation is removed, so that a subsequent
		/// download can publish cleanly; a pointer file that cannot be read is left in place.
		/// </summary>
		public SpellCheckInstallation ReadCurrent(string dictionaryId)
		{
			if (!IsConfigured)
			{
				return null;
			}

			var folder = GetDictionaryFolder(dictionaryId);
			var pointerPath = Path.Combine(folder, PointerFileName);
			if (!File.Exists(pointerPath))
			{
				return null;
			}

			string installId;
			try
			{
				// Trimmed so a trailing newline added by hand editing still matches the version
				// folder name.
				installId = File.ReadAllText(pointerPath).Trim();
			}
			catch (Exception ex)
			{
				_traceLog.Warn<SpellCheckDictionaryStore>($"Could not read the {dictionaryId} dictionary pointer: {ex.Message}");
				// Returning null here leaves the pointer file, unlike the unsafe-name and
				// missing-installation cases.
				return null; // The installation itself may still be intact on disk.
			}
			// Unsafe content in the pointer is never combined into a path.
			if (!IsSafeName(installId))
			{
				RemoveDanglingPointer(dictionaryId, pointerPath, "it does not name an installation");
				return null;
			}

			var directory = Path.Combine(folder, VersionsFolderName, installId);
			var installation = ReadInstallation(dictionaryId, installId, directory);
			if (installation == null)
			{
				RemoveDanglingPointer(dictionaryId, pointerPath, $"installation '{installId}' is missing or incomplete");
			}
			return installation;
		}

		public SpellCheckInstallation ReadInstallation(string dictionaryId, string installId, string directory)
		{
			if (!Directory.Exists(directory))
			{
				return null;
			}

			var manifest = SpellCheckVersionManifest.Read(directory);
			// Both file names must be present before paths are built from them.
			if (manifest == null || string.IsNullOrWhiteSpace(manifest.AffFile) || string.IsNullOrWhiteSpace(manifest.DicFile))
			{
				return null;
			}

			var installation = new SpellCheckInstallation(dictionaryId, installId, directory, manifest);
			// A zero-length .aff or .dic counts as incomplete, catching truncated downloads.
			if (!IsNonEmptyFile(installation.AffPath) || !IsNonEmptyFile(installation.DicPath))
			{
				return null;
			}

			return installation;
		}

		/// <summary>
		/// Copies nothing; the staging directory is already fully written by the caller
		/// and is only moved into place here. Does not delete or replace an
		/// existing installation for the same installId.
		/// </summary>
		public SpellCheckInstallation Publish(string dictionaryId, string installId, string stagingDirectory)
		{
			// Validating in staging first means a broken download never reaches the versions
			// folder.
			var staged = ReadInstallation(dictionaryId, installId, stagingDirectory)
				?? throw new InvalidOperationException($"Staged dictionary {dictionaryId} ({installId}) is incomplete.");

			var target = GetInstallationDirectory(dictionaryId, installId);
			// Creates the versions parent, since Directory.Move does not create missing parents.
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			if (Directory.Exists(target))
			{
				throw new InvalidOperationException($"Installation directory {target} already exists.");
			}
			// A single move on the same volume publishes all files together; readers never see a
			// half-copied version.
			Directory.Move(stagingDirectory, target);

			// Read back before switching the pointer, so the pointer only ever names a readable
			// installation.
			var installed = ReadInstallation(dictionaryId, installId, target)
				?? throw new InvalidOperationException($"Published dictionary {dictionaryId} ({installId}) could not be read back.");

			// The pointer switches only after the installation is in place; a failure before here
			// leaves the old version current.
			WritePointer(dictionaryId, installId);
			_traceLog.Info<SpellCheckDictionaryStore>($"Published spell-check dictionary {dictionaryId} installation {installId} (ref {staged.Manifest.SourceRef ?? "unknown"}).");

			try
			{
				Prune(dictionaryId, installId);
			}
			catch (Exception ex)
			{
				// The pointer already switched; a cleanup failure must not report the
				// download as failed while the new installation is in use.
				_traceLog.Warn<SpellCheckDictionaryStore>($"Cleanup of older {dictionaryId} dictionary installations failed; the new installation is in use. {ex.Message}");
			}
			return installed;
		}

		/// <summary>
		/// Removes a staging directory that was not published. Failures are logged, not thrown.
		/// </summary>
		public void CleanupStaging(string dictionaryId, string installId)
		{
			try
			{
				var staging = GetStagingDirectory(dictionaryId, installId);
				if (Directory.Exists(staging))
				{
					Directory.Delete(staging, true);
				}
			}
			catch (Exception ex)
			{
				_traceLog.Warn<SpellCheckDictionaryStore>($"Could not remove staging folder of {dictionaryId} ({installId}): {ex.Message}");
			}
		}

		/// <summary>
		/// Keeps the currently-pointed-to installation (never deleted) plus up to
		/// SpellCheckOptions.KeepPreviousVersions of the most recent other versions; all
		/// older version folders are removed. Also removes staging-* folders older than
		/// a day. Deletion failures are collected and reported via a single IOException
		/// after every deletion was attempted.
		/// </summary>
		public void Prune(string dictionaryId, string currentInstallId)
		{
			var folder = GetDictionaryFolder(dictionaryId);
			var versionsRoot = Path.Combine(folder, VersionsFolderName);
			// A negative setting is treated as 0.
			var keepPrevious = Math.Max(0, _options.Get().KeepPreviousVersions);
			var failures = new List<string>();

			if (Directory.Exists(versionsRoot))
			{
				// The current install is excluded before Skip, so it never counts toward the kept
				// set; e.g. with KeepPreviousVersions = 1 and three other versions, the newest
				// other is kept and two are deleted.
				var stale = new DirectoryInfo(versionsRoot).GetDirectories()
					.Where(d => !string.Equals(d.Name, currentInstallId, StringComparison.OrdinalIgnoreCase))
					.OrderByDescending(d => d.LastWriteTimeUtc)
					.Skip(keepPrevious);
				// ToList snapshots the listing before any folder is deleted.
				foreach (var directory in stale.ToList())
				{
					try
					{
						directory.Delete(true);
					}
					catch (Exception ex)
					{
						failures.Add($"{directory.Name}: {ex.Message}");
					}
				}
			}

			if (Directory.Exists(folder))
			{
				var staleStagingCutoff = _utcNow().Subtract(StaleStagingAge);
				foreach (var directory in new DirectoryInfo(folder).GetDirectories(StagingPrefix + "*"))
				{
					// Too recent to be abandoned; it may be an in-progress download.
					if (directory.LastWriteTimeUtc > staleStagingCutoff)
					{
						continue;
					}
					try
					{
						directory.Delete(true);
					}
					catch (Exception ex)
					{
						failures.Add($"{directory.Name}: {ex.Message}");
					}
				}
			}

			if (failures.Count > 0)
			{
				throw new IOException(string.Join("; ", failures));
			}
		}

		void WritePointer(string dictionaryId, string installId)
		{
			var folder = GetDictionaryFolder(dictionaryId);
			Directory.CreateDirectory(folder);

			var pointerPath = Path.Combine(folder, PointerFileName);
			// A unique temp name stops concurrent writers from clobbering each other's temp file.
			var tempPointerPath = pointerPath + ".tmp-" + Guid.NewGuid().ToString("N");
			File.WriteAllText(tempPointerPath, installId);
			if (File.Exists(pointerPath))
			{
				// Swaps the pointer in one step, so readers see either the old or the new
				// installId.
				File.Replace(tempPointerPath, pointerPath, null);
			}
			else
			{
				// File.Replace needs an existing destination, so the first publish moves the temp
				// file instead.
				File.Move(tempPointerPath, pointerPath);
			}
		}

		/// <summary>
		/// Removes a pointer file that no longer references a usable installation, so a
		/// later download can publish. Best-effort: an un-deletable pointer simply stays.
		/// </summary>
		void RemoveDanglingPointer(string dictionaryId, string pointerPath, string reason)
		{
			_traceLog.Warn<SpellCheckDictionaryStore>($"Ignoring the {dictionaryId} dictionary pointer because {reason}.");
			try
			{
				File.Delete(pointerPath);
			}
			catch
			{
				// Deletion is best-effort; a later publish overwrites the pointer anyway.
			}
		}

		static bool IsNonEmptyFile(string path)
		{
			try
			{
				// Any I/O error while probing counts as missing, so an unreadable file makes the
				// installation incomplete.
				return File.Exists(path) && new FileInfo(path).Length > 0;
			}
			catch
			{
				return false;
			}
		}

		static string RequireSafeName(string value, string parameterName)
		{
			if (!IsSafeName(value))
			{
				throw new ArgumentException("Value must be a plain name without path separators.", parameterName);
			}
			return value;
		}

		static bool IsSafeName(string value)
		{
			// Null, blank or longer than 120 characters is rejected.
			if (string.IsNullOrWhiteSpace(value) || value.Length > 120)
			{
				return false;
			}
			if (value == "." || value == "..")
			{
				return false;
			}
			// Alphanumerics plus '-' and '_' (dictionary ids like en_US, installIds like
			// <sha>-<guid>); '.' is also permitted, but never "." or ".." as a whole name.
			return value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.');
		}
	}
}
