using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Sitecore;

namespace Ixrovik.Utils
{
    /// <summary>
    /// Lists and unpacks shell theme icons. Results live in MemoryCache.Default, so they are shared
    /// by every request and user in the application domain.
    /// </summary>
    public static class SitecoreIconCatalog
    {
        /// <summary>
        /// Compared against Path.GetExtension output, which keeps the dot; the comparer lets ".PNG"
        /// pass, and files with no extension never match.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".gif", ".jpg", ".jpeg", ".svg"
        };

        private static readonly MemoryCache Cache = MemoryCache.Default;
        private const string CacheKeyPrefix = "IconIndex:";
        private const string AccessibleIconUrlCacheKeyPrefix = "AccessibleIconUrl:";

        /// <summary>
        /// themeFolderName must not be null. A null or empty sizeFilter disables filtering, but the
        /// two get different cache keys ("all" versus an empty suffix).
        /// </summary>
        public static IReadOnlyList<string> GetAllIconValues(string themeFolderName = "standard", string sizeFilter = "32x32")
        {
            // Cache per theme+filter. If you need per-user isolation (UI selectors), add user name to the key.
            string key = CacheKeyPrefix + themeFolderName.ToLowerInvariant() + ":" + (sizeFilter ?? "all");
            // A hit is returned as is for up to 12 hours after it was stored. The key uses the
            // untrimmed theme name, so "standard" and "/standard/" are cached separately.
            if (Cache.Get(key) is IReadOnlyList<string> cached) return cached;

            // Resolve theme root
            // Sitecore convention: "/sitecore/shell/themes/standard/"
            string themeRootVpath = "/sitecore/shell/themes/" + themeFolderName.Trim('/').ToLowerInvariant() + "/";
            string themeRootPhysical = Sitecore.IO.FileUtil.MapPath(themeRootVpath);
            // A missing theme folder returns an empty list without caching it, so every call
            // rescans until the folder exists.
            if (string.IsNullOrEmpty(themeRootPhysical) || !Directory.Exists(themeRootPhysical))
                return Array.Empty<string>();

            // Case-insensitive, so an icon found both as a loose file and inside a zip is listed
            // once.
            var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Physical files (fast + typical):
            //    /sitecore/shell/themes/standard/[size]/[category]/filename.ext
            foreach (var filePath in Directory.EnumerateFiles(themeRootPhysical, "*.*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(filePath);
                if (!AllowedExtensions.Contains(ext)) continue;

                // Skip hidden/system
                if (IsHidden(filePath)) continue;

                // Convert to icon["/size/category/name.ext"]
                string inside = ToThemeRelative(themeRootPhysical, filePath);
                // A loose file becomes its path under the theme root with forward slashes, e.g.
                // "Applications/32x32/document.png".
                if (!string.IsNullOrWhiteSpace(inside)) discovered.Add(inside);
            }

            // 2) Zip files (fallback):
            //    /sitecore/shell/themes/standard/32x32.zip  (entries often start at "32x32/..."),
            //    Sitecore will normalize: icon["32x32.zip/actions/..."] -> icon["32x32/actions/..."]
            foreach (var zipPath in Directory.EnumerateFiles(themeRootPhysical, "*.zip", SearchOption.AllDirectories))
            {
                if (IsHidden(zipPath)) continue;

                // Any failure opening or reading one zip skips the rest of that zip; entries
                // already added from it stay in the list.
                try
                {
                    using var fs = File.OpenRead(zipPath);
                    using var zip = new ZipArchive(fs, ZipArchiveMode.Read);

                    string zipTopFolderHint = GuessTopFolderForZip(themeRootPhysical, zipPath); // e.g. "Sitecore_Shell/16x16.zip" -> "Sitecore_Shell"
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries end in a slash and have an empty Name.
                        if (string.IsNullOrEmpty(entry.Name))
                        { 
                            // directory
                            continue;
                        }
                        var ext = Path.GetExtension(entry.FullName);
                        if (!AllowedExtensions.Contains(ext)) continue;


                        // Entry paths are mapped into the same theme-relative form as loose files
                        // so both sources dedupe in one set.
                        string normalized = NormalizeZipEntryPath(entry.FullName, zipTopFolderHint);
                        if (!string.IsNullOrWhiteSpace(normalized)) discovered.Add(normalized);
                    }
                }
                catch
                {
                    // ignore broken zip
                }
            }

            var all = discovered
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .AsEnumerable();

            // Optional filtering by size folder, e.g. "32x32"
            if (!string.IsNullOrEmpty(sizeFilter))
            {
                // The size must sit between two slashes, so "Applications/32x32/a.png" matches
                // while "32x32/a.png", with the size as first segment, is filtered out.
                var filterPath = "/" + sizeFilter.Trim('/') + "/";
                all = all.Where(path => path.IndexOf(filterPath, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Materialised so the cache holds a fixed list rather than a query that would rerun
            // the filter.
            var result = all.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();

            // Invalidate when underlying themes folder changes (best-effort)
            // Simple heuristic: hash of folder write time plus zip sizes and write times
            string stamp = ComputeChangeStamp(themeRootPhysical);
            // Both entries below expire 12 hours after this call, not after last use.
            var policy = new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(12) };
            // The stamped copy is kept next to the base key; older stamps for the same theme and
            // filter are removed below.
            Cache.Set(key + ":" + stamp, result, policy);

            // remove older stamped entries for same prefix
            foreach (var k in Cache.Select(kvp => kvp.Key).Where(k => k.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase) && k != (key + ":" + stamp)).ToList())
                Cache.Remove(k);

            // Also store under base key for quick fetch-by-TTL
            Cache.Set(key, result, policy);

            // The same list instance is handed to every caller served from the cache.
            return result;
        }

        /// <summary>
        /// Groups by first path segment, e.g. "Applications/32x32/a.png" goes under "Applications";
        /// keys ignore case, so "applications" and "Applications" share one group.
        /// </summary>
        public static IReadOnlyDictionary<string, List<string>> GetIconsGrouped(string themeFolderName = "standard", string sizeFilter = "32x32")
        {
            var all = GetAllIconValues(themeFolderName, sizeFilter);
            var grouped = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var icon in all)
            {
                // icon like "16x16/actions/console_blue.png"
                var firstSlash = icon.IndexOf('/');
                // A file directly in the theme root has no slash and goes under "(root)".
                var group = firstSlash > 0 ? icon.Substring(0, firstSlash) : "(root)";
                if (!grouped.TryGetValue(group, out var list)) { list = new List<string>(); grouped[group] = list; }
                list.Add(icon);
            }

            // sort each group
            foreach (var kvp in grouped.ToList()) kvp.Value.Sort(StringComparer.OrdinalIgnoreCase);
            return grouped;
        }

        // -------- helpers --------

        private static string ToThemeRelative(string themeRootPhysical, string fullPath)
        {
            // Return "16x16/actions/icon.png" for icons
            var rel = fullPath.Substring(themeRootPhysical.Length)
                              .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Assumes fullPath lies under themeRootPhysical, since the prefix is cut by length
            // alone; the leading separator is trimmed whether or not the root ends with one.
            rel = rel.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
            return rel;
        }

        /// <summary>
        /// Hidden or System files are skipped; if attributes can't be read the file counts as
        /// visible and is kept.
        /// </summary>
        private static bool IsHidden(string path)
        {
            try
            {
                var attr = File.GetAttributes(path);
                return (attr & FileAttributes.Hidden) == FileAttributes.Hidden ||
                       (attr & FileAttributes.System) == FileAttributes.System;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first folder below the theme root, not the zip's direct parent:
        /// "A/B/16x16.zip" gives "A". A zip directly in the root gives its own name, "16x16.zip"
        /// giving "16x16".
        /// </summary>
        private static string GuessTopFolderForZip(string themeRootPhysical, string zipPath)
        {
            // Example zip: /sitecore/shell/themes/standard/Sitecore_Shell/16x16.zip
            // We prefer icons like: icon["16x16/actions/icon.png"]
            // So, we record intermediate folder "Sitecore_Shell" and will join: "Sitecore_Shell/32x32/..."
            var theme = ToThemeRelative(themeRootPhysical, zipPath);
            var parts = theme.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) return parts[0]; // e.g. "Sitecore_Shell"
            return Path.GetFileNameWithoutExtension(zipPath) ?? string.Empty; // e.g. "16x16"
        }

        private static string NormalizeZipEntryPath(string entryFullName, string zipTopFolderHint)
        {
            // Entries like "app/32x32/icon.png" -> produce "<topfolder>/app/32x32/icon.png" when needed
            var normalized = entryFullName.Replace('\\', '/').TrimStart('/');
            // Null for an entry made only of slashes; callers skip it.
            if (string.IsNullOrEmpty(normalized)) return null;

            // If entry starts with a named folder (letters only), just return as is.
            // Otherwise prefix with zip top folder hint.
            var firstSeg = normalized.Split('/')[0];

            // look like named
            bool looksLikeKnown =
                !string.IsNullOrEmpty(firstSeg) &&
                firstSeg.All(char.IsLetter);

            // A first segment of letters only (any Unicode letter) is kept unprefixed, e.g.
            // "People/16x16/a.png". Anything with a digit, underscore or other character gets the
            // hint: entry "16x16/a.png" in "Sitecore_Shell/16x16.zip" becomes
            // "Sitecore_Shell/16x16/a.png".
            if (looksLikeKnown) return normalized;

            if (!string.IsNullOrWhiteSpace(zipTopFolderHint))
                return zipTopFolderHint.Trim('/') + "/" + normalized;

            return normalized;
        }

        /// <summary>
        /// Mixes the theme folder's own write time plus each zip's length and write time, so edits
        /// to loose files deeper in the tree leave the stamp unchanged. Zip enumeration order feeds
        /// the hash, so the same files found in another order give another stamp.
        /// </summary>
        private static string ComputeChangeStamp(string themeRootPhysical)
        {
            // crude, cheap, and works: FNV-1a over folder write time and zip sizes/write times
            long hash = 1469598103934665603L;
            // The multiplication overflows and wraps in an unchecked context.
            void FNV1aHash(long valueToMix) { hash = (hash ^ valueToMix) * 1099511628211L; }

            try
            {
                var di = new DirectoryInfo(themeRootPhysical);
                FNV1aHash(di.LastWriteTimeUtc.Ticks);
                foreach (var f in Directory.EnumerateFiles(themeRootPhysical, "*.zip", SearchOption.AllDirectories))
                {
                    // An unreadable zip is left out of the hash; an outer failure keeps whatever
                    // was mixed in so far.
                    try
                    {
                        var fi = new FileInfo(f);
                        FNV1aHash(fi.Length);
                        FNV1aHash(fi.LastWriteTimeUtc.Ticks);
                    }
                    catch { }
                }
            }
            catch { }

            // "x" formats a negative long as its two's-complement hex, so the stamp has no minus
            // sign.
            return hash.ToString("x");
        }

        /// <summary>
        /// Ensures that icon URLs point to accessible resources, not Sitecore's image handler paths.
        /// If the URL is a Sitecore handler path (/-/icon/), attempts to resolve it to a direct web path.
        /// If extraction fails, returns the original URL as a fallback (for compatibility with missing icons).
        /// </summary>
        public static string EnsureIconUrlIsAccessible(string url, string themeFolderName = "standard")
        {
            // Null, empty and blank URLs, and URLs without the handler segment, come back
            // unchanged.
            if (string.IsNullOrWhiteSpace(url))
                return url;

            // If it's already a direct web path, return as-is
            if (url.IndexOf("/-/icon/", StringComparison.OrdinalIgnoreCase) < 0)
                return url;

            // Extract the icon path from the Sitecore handler URL
            string iconPath = ExtractIconPathFromUrl(url);
            if (string.IsNullOrWhiteSpace(iconPath))
                return url; // Fallback: return original handler URL

            // Check cache
            string cacheKey = AccessibleIconUrlCacheKeyPrefix + themeFolderName.Trim('/').ToLowerInvariant() + ":" + iconPath.ToLowerInvariant();
            // The key lowercases both theme and icon path, so URLs differing only in case share
            // one result.
            string cachedUrl = Cache.Get(cacheKey) as string;
            // An empty string marks an earlier failed extraction: the original URL is returned for
            // up to 12 hours without retrying. Null means no entry yet.
            if (cachedUrl != null)
                return string.IsNullOrEmpty(cachedUrl) ? url : cachedUrl;

            // Extract from zip to temp folder
            string extractedPath = ExtractIconFromZip(iconPath, themeFolderName);

            // Cache the result (even if null/empty to avoid repeated attempts)
            Cache.Set(cacheKey, extractedPath ?? string.Empty, new CacheItemPolicy 
            { 
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(12) 
            });

            // Return extracted path if successful, otherwise return original handler URL
            return string.IsNullOrWhiteSpace(extractedPath) ? url : extractedPath;
        }

        /// <summary>
        /// Extracts an icon from a zip file into the icon cache folder and returns an accessible web path.
        /// Example: /temp/IconCache/32x32/people/16x16/default_head_1.png
        /// </summary>
        private static string ExtractIconFromZip(string iconPath, string themeFolderName = "standard")
        {
            try
            {
                // Get theme root physical path
                string themeRootVpath = "/sitecore/shell/themes/" + themeFolderName.Trim('/').ToLowerInvariant() + "/";
                string themeRootPhysical = Sitecore.IO.FileUtil.MapPath(themeRootVpath);
                
                // Any failure in this method ends with null, and the caller falls back to the
                // handler URL.
                if (string.IsNullOrEmpty(themeRootPhysical) || !Directory.Exists(themeRootPhysical))
                    return null;

                // Create temp folder for extracted icons
                // Sitecore.Configuration.Settings.GetSetting("Icons.CacheFolder") typically returns "$(tempFolder)/IconCache"
                // We need to convert this to a virtual path first, then map it to get the correct physical path
                string cacheFolderSetting = Sitecore.Configuration.Settings.GetSetting("Icons.CacheFolder", "$(tempFolder)/IconCache");
                string tempFolderVpath = "/temp"; // Virtual path for Sitecore temp folder
                // "$(tempFolder)" is replaced by the literal "/temp" before mapping; a setting
                // without that token is mapped as written.
                string iconCacheFolderVpath = cacheFolderSetting.Replace("$(tempFolder)", tempFolderVpath);
                string iconCacheFolderPhysical = Sitecore.IO.FileUtil.MapPath(iconCacheFolderVpath);
                
                if (string.IsNullOrEmpty(iconCacheFolderPhysical))
                    return null;

                if (!Directory.Exists(iconCacheFolderPhysical))
                {
                    Directory.CreateDirectory(iconCacheFolderPhysical);
                }

                // Normalize icon path (remove leading slashes, ensure forward slashes)
                string normalizedIconPath = iconPath.Replace('\\', '/').TrimStart('/');
                
                // Construct target extraction path
                string targetExtractionPath = Path.Combine(iconCacheFolderPhysical, normalizedIconPath);
                string targetDirectory = Path.GetDirectoryName(targetExtractionPath);
                
                // The target folder is created before the zips are searched, so it stays even when
                // no zip holds the icon.
                if (!string.IsNullOrEmpty(targetDirectory) && !Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                // Check if already extracted from zip
                if (File.Exists(targetExtractionPath))
                {
                    // An earlier extraction is reused as is; the zips are not read again, even if
                    // they changed since.
                    return iconCacheFolderVpath.TrimEnd('/') + "/" + normalizedIconPath;
                }

                // Search in zip files
                foreach (var zipPath in Directory.EnumerateFiles(themeRootPhysical, "*.zip", SearchOption.AllDirectories))
                {
                    // Hidden or System zips are skipped, as in the listing.
                    if (IsHidden(zipPath)) continue;

                    try
                    {
                        using var fs = File.OpenRead(zipPath);
                        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);

                        string zipTopFolderHint = GuessTopFolderForZip(themeRootPhysical, zipPath);
                        
                        // Search for matching entry
                        foreach (var entry in zip.Entries)
                        {
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            
                            string ext = Path.GetExtension(entry.FullName);
                            if (!AllowedExtensions.Contains(ext)) continue;

                            // Compared against iconPath as passed, not the slash-trimmed copy, so
                            // a leading slash in iconPath never matches.
                            string normalizedEntryPath = NormalizeZipEntryPath(entry.FullName, zipTopFolderHint);
                            
                            // Check if this entry matches our icon path
                            if (!string.IsNullOrWhiteSpace(normalizedEntryPath) && 
                                normalizedEntryPath.Equals(iconPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // Found it! Extract to temp folder
                                
                                // Extract to target path
                                using var entryStream = entry.Open();
                                // FileMode.Create truncates any existing file. The first matching
                                // entry in zip enumeration order wins; a copy failure is swallowed
                                // by the per-zip catch and the search goes on with the next zip.
                                using var fileStream = new FileStream(targetExtractionPath, FileMode.Create, FileAccess.Write);
                                entryStream.CopyTo(fileStream);

                                // Return web-accessible path
                                // Normalize to forward slashes
                                string webPath = iconCacheFolderVpath.TrimEnd('/') + "/" + normalizedIconPath;
                                
                                return webPath;
                            }
                        }
                    }
                    catch
                    {
                        // Continue to next zip file
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-zip loop are logged; failures inside one zip are
                // silent.
                Sitecore.Diagnostics.Log.Warn($"Failed to extract icon {iconPath} from zip: {ex.Message}", typeof(SitecoreIconCatalog));
            }

            return null;
        }

        /// <summary>
        /// Extracts icon path from Sitecore image handler URL.
        /// Examples:
        ///   https://cms.example/-/icon/32x32/People/16x16/default_head_1.png -> "32x32/People/16x16/default_head_1.png"
        ///   /-/icon/32x32/People/16x16/default_head_1.png -> "32x32/People/16x16/default_head_1.png"
        /// </summary>
        private static string ExtractIconPathFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            // Handle full URLs
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                // Absolute URLs are cut to path and query; a fragment is not part of PathAndQuery.
                url = uri.PathAndQuery;
            }

            // Extract path after /-/icon/
            int iconHandlerIndex = url.IndexOf("/-/icon/", StringComparison.OrdinalIgnoreCase);
            if (iconHandlerIndex < 0)
                return null;

            // Everything after the first handler segment, e.g.
            // "/-/icon/Office/32x32/a%20b.png.aspx?v=1" ends up as "Office/32x32/a b.png".
            string iconPath = url.Substring(iconHandlerIndex + "/-/icon/".Length);
            
            // Remove query string if present
            int queryIndex = iconPath.IndexOfAny(new[] { '?', '#' });
            if (queryIndex >= 0)
            {
                // Cut before decoding, so an escaped %3F in the file name survives as "?" instead
                // of ending the path.
                iconPath = iconPath.Substring(0, queryIndex);
            }

            // URL decode
            iconPath = Uri.UnescapeDataString(iconPath);
            
            // Remove .aspx extension if present
            iconPath = Regex.Replace(iconPath, @"\.aspx$", string.Empty, RegexOptions.IgnoreCase);

            // Normalize: remove leading/trailing slashes
            iconPath = iconPath.Trim('/');

            return iconPath;
        }

        /// <summary>
        /// Builds one entry per icon with size folders ignored, keeping only icons reachable by a
        /// direct URL; on any error it returns the fixed default list instead.
        /// </summary>
        public static List<IconInfo> GetAvailableIcons(string themeFolderName = "standard", string sizeFilter = "32x32")
        {
            var icons = new List<IconInfo>();
            
            try
            {
                // Get the site context for the shell
                var siteContext = Sitecore.Sites.SiteContextFactory.GetSiteContext("shell");
                
                // Runs inside the shell site so themed image lookups resolve for the shell; the
                // previous site is restored on dispose.
                using (new Sitecore.Sites.SiteContextSwitcher(siteContext))
                {
                    // Get icon values (uses cache and handles zip archives)
                    var iconValues = GetAllIconValues(themeFolderName, sizeFilter);
                    
                    // Get theme root physical path for extraction
                    string themeRootVpath = "/sitecore/shell/themes/" + themeFolderName.Trim('/').ToLowerInvariant() + "/";
                    string themeRootPhysical = Sitecore.IO.FileUtil.MapPath(themeRootVpath);
                    
                    // Build a set of icon paths that exist physically (before extraction)
                    var physicalIconPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Scanned fresh rather than from the cache, so it reflects disk now even when
                    // the cached list is older.
                    if (!string.IsNullOrEmpty(themeRootPhysical) && Directory.Exists(themeRootPhysical))
                    {
                        foreach (var filePath in Directory.EnumerateFiles(themeRootPhysical, "*.*", SearchOption.AllDirectories))
                        {
                            var ext = Path.GetExtension(filePath);
                            if (!AllowedExtensions.Contains(ext)) continue;
                            if (IsHidden(filePath)) continue;
                            
                            string relativePath = ToThemeRelative(themeRootPhysical, filePath);
                            if (!string.IsNullOrWhiteSpace(relativePath))
                            {
                                physicalIconPaths.Add(relativePath);
                            }
                        }
                    }
                    
                    // Process each icon value directly (simpler than using SharedIcon object)
                    // If an icon path has ambiguous candidates (e.g. the same logical icon
                    // repeated across size folders), we now pick a single candidate deterministically and
                    // prefer URLs that don't point at Sitecore's special /-/icon/ handler.
                    var rawIcons = new List<IconInfo>();
                    // Group by normalized path (removing size folders)
                    var iconGroups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var iconValue in iconValues)
                    {
                        // Normalize path to remove size folders for grouping candidates
                        var parts = iconValue.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        // Drops every "NxN" segment, so "Applications/16x16/folder.png" and
                        // "Applications/32x32/folder.png" share the key "Applications/folder.png".
                        var nonSizeParts = parts.Where(p => !Regex.IsMatch(p, @"^\d+x\d+$", RegexOptions.IgnoreCase)).ToArray();
                        if (nonSizeParts.Length == 0) continue;

                        string normalizedKey = string.Join("/", nonSizeParts);
                        if (!iconGroups.TryGetValue(normalizedKey, out var list))
                        {
                            list = new List<string>();
                            iconGroups[normalizedKey] = list;
                        }
                        list.Add(iconValue);
                    }

                    foreach (var kvp in iconGroups)
                    {
                        string iconPath = kvp.Key;
                        // Groups always hold at least one path, which ChoosePreferredIconCandidate
                        // needs.
                        string chosenPath = ChoosePreferredIconCandidate(kvp.Value);
                        string filename = Path.GetFileNameWithoutExtension(iconPath);
                        var iconPathParts = iconPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        // Category is the key's first segment, or null for a key with a single
                        // segment.
                        string category = iconPathParts.Length > 1 ? iconPathParts[0] : null;
                        // Zip-only icons are false here.
                        bool existsPhysically = physicalIconPaths.Contains(chosenPath);

                        string imageUrl = Sitecore.Resources.Images.GetThemedImageSource(chosenPath);

                        // If the theme would return a handler URL and the file doesn't exist physically, 
                        // try to extract it from zip
                        if (!existsPhysically && !string.IsNullOrEmpty(imageUrl) && imageUrl.Contains("/-/icon/"))
                        {
                            // Try to extract/resolve from zip
                            string extractedPath = ExtractIconFromZip(chosenPath, themeFolderName);
                            if (!string.IsNullOrEmpty(extractedPath))
                            {
                                imageUrl = extractedPath;
                            }
                            else
                            {
                                // If extraction fails and file doesn't exist physically, skip it
                                continue;
                            }
                        }

                        // Skip icons with no valid URL
                        if (string.IsNullOrEmpty(imageUrl) || imageUrl.Contains("/-/icon/"))
                            continue;

                        rawIcons.Add(new IconInfo
                        {
                            Name = filename,
                            Path = chosenPath,
                            Url = imageUrl,
                            Category = category
                        });
                    }

                    // Determine duplicate names for disambiguation
                    var duplicateNames = rawIcons.GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                                                 .Where(g => g.Count() > 1)
                                                 .Select(g => g.Key)
                                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    foreach (var ic in rawIcons)
                    {
                        if (duplicateNames.Contains(ic.Name) && !string.IsNullOrEmpty(ic.Category))
                        {
                            ic.Name = ic.Category + "/" + ic.Name; // Disambiguate
                        }
                        icons.Add(ic);
                    }
                }
            }
            catch (Exception ex)
            {
                // The defaults are appended to whatever was added before the failure.
                Sitecore.Diagnostics.Log.Error($"Error getting icons: {ex.Message}", ex, typeof(SitecoreIconCatalog));
                // Fallback to default list if icon discovery fails
                icons.AddRange(GetDefaultIcons());
            }

            // Sort by name for consistency
            return icons.OrderBy(i => i.Name).ToList();
        }

        /// <summary>
        /// Chooses the preferred icon path when multiple size-variants exist.
        /// Uses a size preference order 32x32, 24x24, 22x22, 20x20, 16x16.
        /// </summary>
        internal static string ChoosePreferredIconCandidate(List<string> candidates)
        {
            // Score candidates and pick the best deterministically
            return candidates.OrderBy(ScorePath).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).First();
        }

        /// <summary>
        /// Lower is better. The size needs a slash on both sides: "Applications/32x32/a.png" scores
        /// 0, but "32x32/a.png" scores 5 like a path with no size. Equal scores fall back to
        /// case-insensitive path order, and First throws on an empty list.
        /// </summary>
        internal static int ScorePath(string p)
        {
            var s = p.ToLowerInvariant();
            if (s.Contains("/32x32/")) return 0;
            if (s.Contains("/24x24/")) return 1;
            if (s.Contains("/22x22/")) return 2;
            if (s.Contains("/20x20/")) return 3;
            if (s.Contains("/16x16/")) return 4;

            return 5;
        }

        /// <summary>
        /// Always the standard theme's URLs, whatever theme was requested.
        /// </summary>
        private static List<IconInfo> GetDefaultIcons()
        {
            return new List<IconInfo>
            {
                new IconInfo { Name = "Document", Path = "Applications/32x32/document.png", Url = "/sitecore/shell/themes/standard/Applications/32x32/document.png", Category = "Applications" },
                new IconInfo { Name = "Folder", Path = "Applications/32x32/folder.png", Url = "/sitecore/shell/themes/standard/Applications/32x32/folder.png", Category = "Applications" },
                new IconInfo { Name = "Page", Path = "Applications/32x32/page.png", Url = "/sitecore/shell/themes/standard/Applications/32x32/page.png", Category = "Applications" },
                new IconInfo { Name = "Template", Path = "Applications/32x32/template.png", Url = "/sitecore/shell/themes/standard/Applications/32x32/template.png", Category = "Applications" }
            };
        }

        /// <summary>
        /// Name may hold "Category/name" after disambiguation; Path is theme-relative with its size
        /// folder; Url is never a handler URL.
        /// </summary>
        public class IconInfo
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string Url { get; set; }
            public string Category { get; set; }
        }
    }
}
