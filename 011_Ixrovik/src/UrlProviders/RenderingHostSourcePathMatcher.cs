/*
 * Parses override entries from a raw settings string and picks the one that best fits a request's
 * application URL, site name, site root path or page path. ParseOverrides turns the text into
 * ordered entries. FindBestMatch normalizes the request values once, then scores each entry
 * through ScoreEntry. The highest score wins, and ties go to the lowest Order. An entry matching
 * as a URL scores highest, then a path prefix, then a site name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.UrlProviders;

public static class RenderingHostSourcePathMatcher
{
    /// <summary>
    /// A path match scores 200000 plus the prefix length, so a URL match outranks every path prefix
    /// shorter than 100000 characters.
    /// </summary>
    private const int UrlMatchScore = 300000;
    private const int PathMatchScore = 200000;
    private const int SiteMatchScore = 100000;

    /// <summary>
    /// Entries are split on '|' or any line break, and '#' lines are skipped. Kept pairs get
    /// consecutive Order values starting at startingOrder, so "a=b|#c=d|/x=y" yields two entries
    /// with orders 0 and 1.
    /// </summary>
    public static List<RenderingHostSourcePathOverride> ParseOverrides(string rawValue, string source, int startingOrder = 0)
    {
        var results = new List<RenderingHostSourcePathOverride>();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return results;
        }

        var segments = rawValue
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split(new[] { '|', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        var order = startingOrder;
        foreach (var segment in segments)
        {
            var pair = segment?.Trim();
            if (string.IsNullOrWhiteSpace(pair) || pair.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            var separatorIndex = pair.IndexOf('=');
            // A result of 0 or less means there is no '=' or the key is empty. A '=' in the last
            // position means the value is empty. Only the first '=' splits the pair, so the value
            // may contain more.
            if (separatorIndex <= 0 || separatorIndex >= pair.Length - 1)
            {
                continue;
            }

            var key = pair.Substring(0, separatorIndex).Trim();
            var value = pair.Substring(separatorIndex + 1).Trim();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            results.Add(new RenderingHostSourcePathOverride
            {
                Key = key,
                SourceRootPath = value,
                Source = source,
                Order = order++,
            });
        }

        return results;
    }

    public static RenderingHostSourcePathMatch FindBestMatch(
        IEnumerable<RenderingHostSourcePathOverride> overrides,
        string resolvedApplicationUrl,
        string siteName,
        string siteRootPath,
        string pagePath)
    {
        var normalizedUrl = NormalizeApplicationUrl(resolvedApplicationUrl);
        var normalizedSiteName = NormalizeKey(siteName);
        var normalizedSiteRootPath = NormalizeItemPath(siteRootPath);
        var normalizedPagePath = NormalizeItemPath(pagePath);

        ScoredMatch best = null;

        foreach (var entry in overrides ?? Enumerable.Empty<RenderingHostSourcePathOverride>())
        {
            var score = ScoreEntry(entry, normalizedUrl, normalizedSiteName, normalizedSiteRootPath, normalizedPagePath);
            if (score == null)
            {
                continue;
            }

            // The comparisons are strict, so an equal score replaces best only when its Order is
            // lower. An earlier entry wins a tie.
            if (best == null || score.Score > best.Score || (score.Score == best.Score && score.Order < best.Order))
            {
                best = score;
            }
        }

        return best?.Match;
    }

    public static string NormalizeApplicationUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed))
        {
            return null;
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return parsed.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant();
    }

    private static ScoredMatch ScoreEntry(
        RenderingHostSourcePathOverride entry,
        string normalizedUrl,
        string normalizedSiteName,
        string normalizedSiteRootPath,
        string normalizedPagePath)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.Key))
        {
            return null;
        }

        var rawKey = entry.Key.Trim();
        // The key is tried as a URL first, then as an item path, then as a site name. The first
        // kind that matches decides both the key type and the score.
        var normalizedEntryUrl = NormalizeApplicationUrl(rawKey);
        if (!string.IsNullOrWhiteSpace(normalizedEntryUrl)
            && !string.IsNullOrWhiteSpace(normalizedUrl)
            && string.Equals(normalizedEntryUrl, normalizedUrl, StringComparison.OrdinalIgnoreCase))
        {
            return BuildScoredMatch(entry, keyType: "url", score: UrlMatchScore);
        }

        if (rawKey.StartsWith("/", StringComparison.Ordinal))
        {
            var normalizedEntryPath = NormalizeItemPath(rawKey);
            if (!string.IsNullOrWhiteSpace(normalizedEntryPath)
                && (IsItemPathPrefix(normalizedPagePath, normalizedEntryPath)
                    || IsItemPathPrefix(normalizedSiteRootPath, normalizedEntryPath)))
            {
                // Longer prefixes score higher, so "/sites/a" (200008) beats "/sites" (200006) for
                // the same page.
                return BuildScoredMatch(entry, keyType: "path", score: PathMatchScore + normalizedEntryPath.Length);
            }
        }

        // Any key, even one shaped like a URL or path, can still match by equal site name,
        // compared case-insensitively after trimming.
        var normalizedEntrySiteName = NormalizeKey(rawKey);
        if (!string.IsNullOrWhiteSpace(normalizedEntrySiteName)
            && !string.IsNullOrWhiteSpace(normalizedSiteName)
            && string.Equals(normalizedEntrySiteName, normalizedSiteName, StringComparison.OrdinalIgnoreCase))
        {
            return BuildScoredMatch(entry, keyType: "site", score: SiteMatchScore);
        }

        return null;
    }

    private static ScoredMatch BuildScoredMatch(RenderingHostSourcePathOverride entry, string keyType, int score)
    {
        return new ScoredMatch
        {
            Score = score,
            Order = entry.Order,
            Match = new RenderingHostSourcePathMatch
            {
                Key = entry.Key,
                KeyType = keyType,
                SourceRootPath = entry.SourceRootPath,
                Source = entry.Source,
            },
        };
    }

    private static string NormalizeKey(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string NormalizeItemPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (!normalized.StartsWith("/", StringComparison.Ordinal))
        {
            return null;
        }

        // Trailing slashes are removed so "/a/" and "/a" compare equal. "/" becomes an empty
        // string, which IsItemPathPrefix and ScoreEntry then reject.
        return normalized.TrimEnd('/');
    }

    private static bool IsItemPathPrefix(string candidatePath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        // Appending "/" to the prefix stops "/site" from matching "/sites/home". It only matches
        // exact equality or a true child path.
        return string.Equals(candidatePath, prefix, StringComparison.OrdinalIgnoreCase)
            || candidatePath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ScoredMatch
    {
        public int Score { get; set; }

        public int Order { get; set; }

        public RenderingHostSourcePathMatch Match { get; set; }
    }
}
