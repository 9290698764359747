/*
 * Serves static application files out of a zip archive that is either a file on disk or a resource
 * embedded in the assembly. Each request path is normalized first, then matched at the archive
 * root, then under the package prefixes, and then inside a nested archive. Nested archives are
 * copied into memory and searched the same way, up to two levels below the outer archive. A
 * corrupt or unreadable archive turns into a false result instead of an exception. The bridge and
 * capture scripts are separate embedded resources, each returned whole as bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Ixrovik
{
	internal static class StaticApplicationZipFileProvider
	{
		public const string ArchiveFileName = "application.zip";
		public const string PackageArchiveFileName = "package.zip";
		public const string IndexFileName = "index.html";
		public const string EmbeddedApplicationResourceName = "Ixrovik.EmbeddedApplication.zip";
		public const string EmbeddedBridgeResourceName = "Ixrovik.EditorBridge.ixrovik-bridge.js";
		public const string EmbeddedBridgeHtml2CanvasResourceName = "Ixrovik.EditorBridge.html2canvas-pro.min.js";
		public const string EmbeddedBridgeSnapdomResourceName = "Ixrovik.EditorBridge.snapdom.min.js";
		public const string EmbeddedCaptureControllerResourceName = "Ixrovik.EditorBridge.ixrovik-capture-controller.js";
		/// <summary>
		/// 104857600 is 100 × 1024 × 1024 bytes. A nested archive whose declared uncompressed
		/// length is larger is never expanded into memory.
		/// </summary>
		const long MaxNestedArchiveBytes = 104857600;
		/// <summary>
		/// Built again on every access, so the prefixes follow the current value of
		/// EditorApplicationFolder.Current. The two entries cover layouts with and without a files/
		/// wrapper.
		/// </summary>
		static string[] PackageApplicationPathPrefixes => new[]
		{
			$"{EditorApplicationFolder.Current}/application/",
			$"files/{EditorApplicationFolder.Current}/application/"
		};
		/// <summary>
		/// Checked only when no package.zip exists at the archive root.
		/// </summary>
		static string[] NestedApplicationZipNames =>
			new[] { $"{EditorApplicationFolder.Current}/application.zip", $"files/{EditorApplicationFolder.Current}/application.zip" };

		public static string ModuleVirtualPath(string relativePath)
		{
			return "~/" + EditorApplicationFolder.Current + "/" + relativePath;
		}

		public static bool HasIndex(string archivePath)
		{
			return EntryExists(archivePath, IndexFileName);
		}

		/// <summary>
		/// Returns false instead of throwing when the path is rejected, the file is missing, or the
		/// archive cannot be read. On success servedRelativePath holds the normalized path, so
		/// "/assets\\app.js" is reported as "assets/app.js".
		/// </summary>
		public static bool TryReadFile(string archivePath, string requestedRelativePath, out byte[] content, out string servedRelativePath)
		{
			content = null;
			servedRelativePath = null;

			if (!TryNormalizeRequestPath(requestedRelativePath, out var normalizedPath))
				return false;
			if (!File.Exists(archivePath))
				return false;

			try
			{
				// Share read, write and delete so the archive can be replaced while it is being read.
				using (var archiveStream = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
					return TryReadFile(archive, normalizedPath, out content, out servedRelativePath, 0);
			}
			catch (InvalidDataException) { return false; }
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		public static bool EmbeddedHasIndex()
		{
			// GetManifestResourceStream returns null when the resource is not embedded, and that
			// case reports false.
			using (var stream = OpenEmbeddedArchiveStream())
				return stream != null && HasIndex(stream);
		}

		public static bool TryReadEmbeddedFile(string requestedRelativePath, out byte[] content, out string servedRelativePath)
		{
			content = null;
			servedRelativePath = null;

			using (var stream = OpenEmbeddedArchiveStream())
				return stream != null && TryReadFile(stream, requestedRelativePath, out content, out servedRelativePath);
		}

		public static bool TryReadEmbeddedBridge(out byte[] content)
		{
			return TryReadEmbeddedResource(EmbeddedBridgeResourceName, out content);
		}

		public static bool TryReadEmbeddedBridgeHtml2Canvas(out byte[] content)
		{
			return TryReadEmbeddedResource(EmbeddedBridgeHtml2CanvasResourceName, out content);
		}

		public static bool TryReadEmbeddedBridgeSnapdom(out byte[] content)
		{
			return TryReadEmbeddedResource(EmbeddedBridgeSnapdomResourceName, out content);
		}

		public static bool TryReadEmbeddedCaptureController(out byte[] content)
		{
			return TryReadEmbeddedResource(EmbeddedCaptureControllerResourceName, out content);
		}

		/// <summary>
		/// Copies the whole resource into memory. A missing resource leaves content null and
		/// returns false.
		/// </summary>
		static bool TryReadEmbeddedResource(string resourceName, out byte[] content)
		{
			content = null;

			using (var stream = typeof(StaticApplicationZipFileProvider).Assembly.GetManifestResourceStream(resourceName))
			{
				if (stream == null)
					return false;

				using (var memoryStream = new MemoryStream())
				{
					stream.CopyTo(memoryStream);
					content = memoryStream.ToArray();
					return true;
				}
			}
		}

		static Stream OpenEmbeddedArchiveStream()
		{
			return typeof(StaticApplicationZipFileProvider).Assembly
				.GetManifestResourceStream(EmbeddedApplicationResourceName);
		}

		public static bool HasIndex(Stream archiveStream)
		{
			return EntryExists(archiveStream, IndexFileName);
		}

		public static bool TryReadFile(Stream archiveStream, string requestedRelativePath, out byte[] content, out string servedRelativePath)
		{
			content = null;
			servedRelativePath = null;

			if (archiveStream == null || !TryNormalizeRequestPath(requestedRelativePath, out var normalizedPath))
				return false;

			// Rewinds because a caller may pass a stream that was already read. A non-seekable
			// stream is read from wherever it currently is.
			if (archiveStream.CanSeek)
				archiveStream.Position = 0;

			try
			{
				// leaveOpen keeps the caller's stream usable, and the caller stays responsible for
				// disposing it.
				using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true))
					return TryReadFile(archive, normalizedPath, out content, out servedRelativePath, 0);
			}
			catch (InvalidDataException) { return false; }
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		static bool EntryExists(Stream archiveStream, string requestedRelativePath)
		{
			if (archiveStream == null || !TryNormalizeRequestPath(requestedRelativePath, out var normalizedPath))
				return false;

			if (archiveStream.CanSeek)
				archiveStream.Position = 0;

			try
			{
				using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true))
					return TryFindContentEntry(archive, normalizedPath, out _) ||
						TryFindNestedContentEntry(archive, normalizedPath, out _, 0);
			}
			catch (InvalidDataException) { return false; }
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		/// <summary>
		/// True for index.html itself or for any path outside assets/ that has no extension. For
		/// example, "settings/users" gives true, while "assets/logo" and "app.js" give false.
		/// </summary>
		public static bool CanServeIndex(string normalizedPath)
		{
			return string.Equals(normalizedPath, IndexFileName, StringComparison.OrdinalIgnoreCase) ||
				(!normalizedPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) &&
				 !Path.HasExtension(normalizedPath));
		}

		// Preserve an empty request as the application entrypoint, while stripping leading
		// separators and rejecting parent-directory segments before reading archive metadata.
		public static bool TryNormalizeRequestPath(string requestedRelativePath, out string normalizedPath)
		{
			normalizedPath = null;
			// Trace: "\\foo\\./bar" is trimmed to "foo\\./bar", becomes "foo/./bar" and ends as
			// "foo/bar". A lone "/" trims to nothing, yields no segments and maps to index.html.
			var requestPath = string.IsNullOrWhiteSpace(requestedRelativePath)
				? IndexFileName
				: requestedRelativePath.TrimStart('/', '\\').Replace('\\', '/');
			// A request containing a NUL character is refused outright.
			if (requestPath.IndexOf('\0') >= 0)
				return false;

			var segments = requestPath
				.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
				.Where(segment => segment != ".")
				.ToArray();
			// Any ".." segment fails the whole request rather than being resolved against its
			// parent.
			if (segments.Any(segment => segment == ".."))
				return false;

			normalizedPath = segments.Length == 0 ? IndexFileName : string.Join("/", segments);
			return true;
		}

		static bool EntryExists(string archivePath, string requestedRelativePath)
		{
			if (!TryNormalizeRequestPath(requestedRelativePath, out var normalizedPath))
				return false;
			if (!File.Exists(archivePath))
				return false;

			try
			{
				using (var archiveStream = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
					return TryFindContentEntry(archive, normalizedPath, out _) ||
						TryFindNestedContentEntry(archive, normalizedPath, out _, 0);
			}
			catch (InvalidDataException) { return false; }
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		static bool TryReadFile(ZipArchive archive, string normalizedPath, out byte[] content, out string servedRelativePath, int nestedDepth)
		{
			content = null;
			servedRelativePath = null;

			// A direct match at this level wins over anything inside a nested archive.
			if (TryFindContentEntry(archive, normalizedPath, out var entry))
			{
				using (var stream = entry.Open())
				using (var memoryStream = CreateMemoryStream(entry))
				{
					stream.CopyTo(memoryStream);
					content = memoryStream.ToArray();
					servedRelativePath = normalizedPath;
					return true;
				}
			}

			// The outer archive is depth 0. Expansion stops at depth 2, so at most three archive
			// levels are searched.
			if (nestedDepth >= 2)
				return false;

			// Package installs may contain a nested application archive, optionally under
			// a files/ wrapper.
			var nestedEntry = FindNestedArchiveEntry(archive);
			// ZipArchiveEntry.Length is the uncompressed size, so the cap limits the memory
			// buffered for the copy.
			if (nestedEntry == null || nestedEntry.Length > MaxNestedArchiveBytes)
				return false;

			using (var nestedStream = nestedEntry.Open())
			using (var memoryStream = CreateMemoryStream(nestedEntry))
			{
				nestedStream.CopyTo(memoryStream);
				// The copy leaves the position at the end, so it is rewound before ZipArchive
				// reads the central directory.
				memoryStream.Position = 0;
				using (var nestedArchive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
					return TryReadFile(nestedArchive, normalizedPath, out content, out servedRelativePath, nestedDepth + 1);
			}
		}

		/// <summary>
		/// Shares the depth limit and size cap with TryReadFile. The nested archive is disposed
		/// when this method returns, so the shown callers use only the boolean result and discard
		/// entry.
		/// </summary>
		static bool TryFindNestedContentEntry(ZipArchive archive, string normalizedPath, out ZipArchiveEntry entry, int nestedDepth)
		{
			entry = null;
			if (nestedDepth >= 2)
				return false;

			var nestedEntry = FindNestedArchiveEntry(archive);
			if (nestedEntry == null || nestedEntry.Length > MaxNestedArchiveBytes)
				return false;

			using (var nestedStream = nestedEntry.Open())
			using (var memoryStream = CreateMemoryStream(nestedEntry))
			{
				nestedStream.CopyTo(memoryStream);
				memoryStream.Position = 0;
				using (var nestedArchive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
				{
					return TryFindContentEntry(nestedArchive, normalizedPath, out entry) ||
						TryFindNestedContentEntry(nestedArchive, normalizedPath, out entry, nestedDepth + 1);
				}
			}
		}

		static ZipArchiveEntry FindNestedArchiveEntry(ZipArchive archive)
		{
			// A root-level package.zip takes precedence over the prefixed application.zip names,
			// which are tried in order.
			return FindEntry(archive, PackageArchiveFileName) ??
				NestedApplicationZipNames.Select(name => FindEntry(archive, name)).FirstOrDefault(entry => entry != null);
		}

		/// <summary>
		/// Tries the path as given at the root first, then under each package prefix. For example,
		/// "index.html" would also match "files/&lt;folder&gt;/application/index.html".
		/// </summary>
		static bool TryFindContentEntry(ZipArchive archive, string normalizedPath, out ZipArchiveEntry entry)
		{
			entry = FindEntry(archive, normalizedPath);
			if (entry != null)
				return true;

			foreach (var packagePathPrefix in PackageApplicationPathPrefixes)
			{
				entry = FindEntry(archive, packagePathPrefix + normalizedPath);
				if (entry != null)
					return true;
			}

			return false;
		}

		static ZipArchiveEntry FindEntry(ZipArchive archive, string normalizedPath)
		{
			// Entries with an empty Name are directory entries and are skipped. Matching ignores
			// case, and with duplicate names the first entry in the archive wins.
			return archive.Entries.FirstOrDefault(entry =>
				!string.IsNullOrEmpty(entry.Name) &&
				string.Equals(NormalizeArchiveEntryName(entry.FullName), normalizedPath, StringComparison.OrdinalIgnoreCase));
		}

		// Normalize entry names to forward slashes without leading separators.
		static string NormalizeArchiveEntryName(string entryName)
		{
			return (entryName ?? string.Empty).TrimStart('/', '\\').Replace('\\', '/');
		}

		static MemoryStream CreateMemoryStream(ZipArchiveEntry entry)
		{
			// Preallocates the exact capacity when the declared length fits in an int. A zero or
			// oversized length falls back to a growable stream.
			return entry.Length > 0 && entry.Length <= int.MaxValue ?
				new MemoryStream((int)entry.Length) :
				new MemoryStream();
		}
	}
}
