using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Hosting;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Detects and classifies values that look like filesystem paths, and provides a shared
    /// path-confinement rule that keeps every Ixrovik filesystem function inside the allowed
    /// base directories (the repository root and the web application root).
    ///
    /// Route every candidate path through <see cref="LooksLikeFilesystemPath"/>,
    /// <see cref="NormalizePath"/> and <see cref="GetConfinementError"/> instead of building
    /// a separate path-safety check.
    /// </summary>
    public static class FilesystemPathHelper
    {
        private static readonly Regex WindowsDrivePathRegex = new Regex(
            @"^[a-zA-Z]:[\\/]",
            RegexOptions.Compiled);

        /// <summary>
        /// Path comparison rules that match the host OS. Windows is case-insensitive; on Linux
        /// and macOS we must use ordinal (case-sensitive) comparison or we'd silently bypass
        /// the confinement check by sending a path that only differs in case.
        /// </summary>
        private static readonly StringComparison PathComparison =
            Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

        public static bool LooksLikeFilesystemPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = TrimQuotes(value.Trim());

            if (trimmed.IndexOf("://", StringComparison.Ordinal) >= 0)
                return false;

            // Only drive-rooted, UNC, slash-rooted or explicitly relative ("./", "../") forms
            // count. A bare name such as "web.config" returns false.
            return WindowsDrivePathRegex.IsMatch(trimmed)
                   || trimmed.StartsWith(@"\\", StringComparison.Ordinal)
                   || trimmed.StartsWith("/", StringComparison.Ordinal)
                   || trimmed.StartsWith("./", StringComparison.Ordinal)
                   || trimmed.StartsWith(@".\", StringComparison.Ordinal)
                   || trimmed.StartsWith("../", StringComparison.Ordinal)
                   || trimmed.StartsWith(@"..\", StringComparison.Ordinal);
        }

        public static string NormalizePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            try
            {
                var trimmed = TrimQuotes(value.Trim());
                // GetFullPath collapses "." and ".." segments, so "C:\site\..\Windows" becomes
                // "C:\Windows" before any confinement check runs. Relative input resolves against
                // the process current directory.
                var fullPath = Path.GetFullPath(trimmed);
                var root = Path.GetPathRoot(fullPath);

                // A trailing separator is removed only when the path is longer than its root.
                // "C:\" or "/" stays a usable root, while "C:\site\" becomes "C:\site", so
                // appending a separator in prefix checks gives "C:\site\".
                if (!string.IsNullOrWhiteSpace(root)
                    && fullPath.Length > root.Length
                    && fullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), PathComparison))
                {
                    fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }

                // On Windows the result is lower-cased so that ordinal comparisons and the
                // duplicate check in AddAllowedBaseDirectory treat "C:\Site" and "c:\site" as one
                // path. Elsewhere case is kept because the filesystem tells such names apart.
                return Path.DirectorySeparatorChar == '\\' ? fullPath.ToLowerInvariant() : fullPath;
            }
            catch
            {
                // Illegal characters, an unsupported format or an overlong path all come back as
                // null, and callers treat null as no usable path.
                return null;
            }
        }

        public static IEnumerable<string> EnumeratePathAndAncestors(string value)
        {
            var normalized = NormalizePath(value);
            if (string.IsNullOrWhiteSpace(normalized))
                yield break;

            var current = normalized;
            while (!string.IsNullOrWhiteSpace(current))
            {
                yield return current;

                var parent = Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(parent))
                    yield break;

                var normalizedParent = NormalizePath(parent);
                // Stops when the parent normalizes back to the current value, so the walk cannot
                // loop at a root. For example, "c:\a\b" yields "c:\a\b", then "c:\a", then "c:\".
                if (string.IsNullOrWhiteSpace(normalizedParent) || string.Equals(normalizedParent, current, PathComparison))
                    yield break;

                current = normalizedParent;
            }
        }

        /// <summary>
        /// Returns an error message if <paramref name="normalizedPath"/> escapes the allowed
        /// path scope (system directories, UNC roots, anything outside the configured base
        /// directories), or null if the path is acceptable.
        /// </summary>
        public static string GetConfinementError(string normalizedPath)
        {
            if (string.IsNullOrWhiteSpace(normalizedPath))
                return "Path is empty.";

            // UNC paths are rejected before the system-directory and base-directory checks.
            if (normalizedPath.StartsWith(@"\\", StringComparison.Ordinal) || normalizedPath.StartsWith("//", StringComparison.Ordinal))
            {
                return $"Path '{normalizedPath}' is not allowed: UNC paths are restricted.";
            }

            if (Path.DirectorySeparatorChar == '\\')
            {
                var lower = normalizedPath.ToLowerInvariant().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                var windows = (Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? @"C:\Windows").ToLowerInvariant();
                var restrictedRoots = new[]
                   {
                       windows,
                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant(),
                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant(),
                       Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToLowerInvariant(),
                       Environment.GetFolderPath(Environment.SpecialFolder.System).ToLowerInvariant(),
                       Environment.GetFolderPath(Environment.SpecialFolder.SystemX86).ToLowerInvariant()
                   };

                foreach (var restrictedRoot in restrictedRoots)
                {
                    // GetFolderPath returns an empty string for a folder that does not exist on
                    // this machine, and an empty entry would otherwise prefix-match everything.
                    if (string.IsNullOrWhiteSpace(restrictedRoot))
                        continue;

                    var normalizedRestrictedRoot = restrictedRoot.TrimEnd(Path.DirectorySeparatorChar);
                    // The separator is appended so that only true children match. "c:\program
                    // files (x86)\x" does not match "c:\program files"; it is caught by its own
                    // entry instead.
                    if (lower.Equals(normalizedRestrictedRoot, StringComparison.Ordinal)
                        || lower.StartsWith(normalizedRestrictedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        return $"Path '{normalizedPath}' is outside the allowed directory scope: access to system directories is restricted.";
                    }
                }
            }
            else
            {
                var restrictedRoots = new[] { "/bin", "/sbin", "/usr/bin", "/usr/sbin", "/etc", "/boot", "/proc", "/sys" };
                foreach (var restrictedRoot in restrictedRoots)
                {
                    if (normalizedPath.Equals(restrictedRoot, StringComparison.Ordinal)
                        || normalizedPath.StartsWith(restrictedRoot + "/", StringComparison.Ordinal))
                    {
                        return $"Path '{normalizedPath}' is outside the allowed directory scope: access to system directories is restricted.";
                    }
                }
            }

            var allowedBaseDirectories = GetAllowedBaseDirectories();
            // When no base directory can be resolved, this rule is skipped and only the UNC and
            // system-directory checks apply.
            if (allowedBaseDirectories.Count > 0 && !IsWithinAnyAllowedBaseDirectory(normalizedPath, allowedBaseDirectories))
            {
                return $"Path '{normalizedPath}' is outside the allowed base directory scope.";
            }

            return null;
        }

        /// <summary>
        /// The confinement rule for one operation on the path. Every operation (read, write,
        /// execute or "*") is held to the same scope.
        /// </summary>
        public static string GetConfinementError(string normalizedPath, string operationType)
        {
            return GetConfinementError(normalizedPath);
        }

        /// <summary>
        /// Normalizes a configured source folder. A relative path is taken from the repository
        /// root (or the application base directory where there is none) rather than the process
        /// current directory.
        /// </summary>
        public static string NormalizeRepositorySourcePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var trimmed = TrimQuotes(value.Trim());
            try
            {
                if (!Path.IsPathRooted(trimmed))
                {
                    var baseDirectory = FindRepositoryRoot(AppDomain.CurrentDomain.BaseDirectory) ?? AppDomain.CurrentDomain.BaseDirectory;
                    trimmed = Path.Combine(baseDirectory, trimmed);
                }
            }
            catch
            {
                return null;
            }

            return NormalizePath(trimmed);
        }

        private static bool IsWithinAnyAllowedBaseDirectory(string normalizedPath, IEnumerable<string> allowedBaseDirectories)
        {
            foreach (var allowedBaseDirectory in allowedBaseDirectories)
            {
                if (string.IsNullOrWhiteSpace(allowedBaseDirectory))
                    continue;

                if (normalizedPath.Equals(allowedBaseDirectory, PathComparison)
                    || normalizedPath.StartsWith(allowedBaseDirectory + Path.DirectorySeparatorChar, PathComparison))
                {
                    return true;
                }
            }

            return false;
        }

        private static List<string> GetAllowedBaseDirectories()
        {
            var allowed = new List<string>();
            // The repository root is the nearest ancestor of the application base directory that
            // contains a ".git" folder. It can sit above the web root and so widen the allowed
            // scope.
            AddAllowedBaseDirectory(allowed, FindRepositoryRoot(AppDomain.CurrentDomain.BaseDirectory));
            AddAllowedBaseDirectory(allowed, HostingEnvironment.MapPath("~/"));
            AddAllowedBaseDirectory(allowed, AppDomain.CurrentDomain.BaseDirectory);
            return allowed;
        }

        private static void AddAllowedBaseDirectory(ICollection<string> allowed, string path)
        {
            var normalized = NormalizePath(path);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            // Every entry is normalized first, so the same folder reached through different
            // spellings is added only once.
            if (!allowed.Contains(normalized))
                allowed.Add(normalized);
        }

        private static string FindRepositoryRoot(string startPath)
        {
            if (string.IsNullOrWhiteSpace(startPath))
                return null;

            try
            {
                var current = NormalizePath(startPath);
                if (string.IsNullOrWhiteSpace(current))
                    return null;

                var dir = new DirectoryInfo(current);
                // A start path that does not exist begins the search from its parent.
                if (!dir.Exists && dir.Parent != null)
                {
                    dir = dir.Parent;
                }

                while (dir != null)
                {
                    // Only a ".git" directory counts; a ".git" file does not satisfy
                    // Directory.Exists.
                    if (Directory.Exists(Path.Combine(dir.FullName, ".git")))
                        return dir.FullName;

                    dir = dir.Parent;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private static string TrimQuotes(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // Strips one matching pair only. "\"abc\"" becomes "abc", while "\"abc'" and a lone
            // quote are returned unchanged.
            if (value.Length >= 2
                && ((value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
                    || (value.StartsWith("'", StringComparison.Ordinal) && value.EndsWith("'", StringComparison.Ordinal))))
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }
    }
}
