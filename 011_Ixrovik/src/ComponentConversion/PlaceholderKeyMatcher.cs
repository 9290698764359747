/*
 * Reduces placeholder keys to a lower-case base name and finds the actual key that matches a
 * wanted one. GetBaseName keeps the last path segment and strips a "-{guid}-n" dynamic suffix and
 * a "_{guid}" suffix. FindKey tries an exact base match first, then a match that ignores trailing
 * numeric suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.ComponentConversion
{
  public static class PlaceholderKeyMatcher
  {
    private const string GuidPattern = @"\{?[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}\}?";
    private static readonly Regex RenderingsDynamicSuffix = new Regex($@"-{GuidPattern}-\d+$", RegexOptions.Compiled);
    private static readonly Regex ContentPartsSuffix = new Regex($@"_{GuidPattern}$", RegexOptions.Compiled);
    private static readonly Regex NumericSuffix = new Regex(@"(-\d+)+$", RegexOptions.Compiled);

    public static string GetBaseName(string placeholderKey)
    {
      if (string.IsNullOrWhiteSpace(placeholderKey))
        return string.Empty;

      // Trailing slashes are trimmed before the last segment is taken, e.g. "/page/main/" gives
      // "main".
      string value = placeholderKey.Trim().TrimEnd('/');
      int lastSlash = value.LastIndexOf('/');
      if (lastSlash >= 0)
        value = value.Substring(lastSlash + 1);

      value = RenderingsDynamicSuffix.Replace(value, string.Empty);
      value = ContentPartsSuffix.Replace(value, string.Empty);
      return value.ToLowerInvariant();
    }

    public static string FindKey(IEnumerable<string> actualKeys, string baseName)
    {
      if (actualKeys == null || string.IsNullOrWhiteSpace(baseName))
        return null;

      List<string> keys = actualKeys.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
      string wanted = GetBaseName(baseName);

      string exact = keys.FirstOrDefault(k => GetBaseName(k) == wanted);
      if (exact != null)
        return exact;

      // Loose pass: "main-1" and "main-2" both reduce to "main", so the first such key in input
      // order wins.
      string wantedLoose = NumericSuffix.Replace(wanted, string.Empty);
      return keys.FirstOrDefault(k => NumericSuffix.Replace(GetBaseName(k), string.Empty) == wantedLoose);
    }
  }
}
