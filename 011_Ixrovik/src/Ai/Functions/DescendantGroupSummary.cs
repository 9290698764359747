/*
 * Parses a groupBy argument into canonical group keys, then counts items per combination of those
 * keys' values. Parse accepts null, one string or an array of strings, splits comma lists, maps
 * aliases without regard to case and returns keys in the fixed order of All, so Build sees the
 * same key order whatever order was requested. Build expands each item into value tuples, one per
 * language when an item has several. It counts tuples by their joined identities, then sorts and
 * cuts the groups at maxGroups. Each GroupValue carries a grouping identity, a sort text and a
 * writer for the output row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions;

internal static class DescendantGroupSummary
{
  public const string Template = "template";
  public const string Language = "language";
  public const string Version = "version";
  public const string HasLayout = "hasLayout";
  public const int DefaultMaxGroups = 50;
  public const int HardMaxGroups = 500;
  /// <summary>
  /// Fixes key order for Parse's result: "language,template" comes back as [template, language].
  /// </summary>
  public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[]
  {
    Template,
    Language,
    Version,
    HasLayout
  });
  /// <summary>
  /// Lookup ignores case, so "TEMPLATES" or "Layout" match; the values are the canonical key names.
  /// </summary>
  private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
  {
    ["template"] = Template,
    ["templates"] = Template,
    ["templateId"] = Template,
    ["typeKey"] = Template,
    ["templateName"] = Template,
    ["language"] = Language,
    ["languages"] = Language,
    ["version"] = Version,
    ["versions"] = Version,
    ["hasLayout"] = HasLayout,
    ["layout"] = HasLayout
  };

  public static DescendantGroupByParseResult Parse(JToken? groupByToken)
  {
    if (groupByToken == null || groupByToken.Type == JTokenType.Null)
    {
      // Missing or JSON-null groupBy means no grouping, reported as success with no keys.
      return DescendantGroupByParseResult.Success(Array.Empty<string>());
    }

    var requested = new List<string>();
    // A plain string is treated as a one-element list, so "template,version" behaves like
    // ["template","version"].
    IEnumerable<JToken> tokens = groupByToken is JArray array ? array : new[] { groupByToken };
    foreach (var item in tokens)
    {
      // Null array entries are skipped; any other non-string entry, such as a number or object,
      // fails the whole parse.
      if (item == null || item.Type != JTokenType.String)
      {
        if (item == null || item.Type == JTokenType.Null)
        {
          continue;
        }

        return DescendantGroupByParseResult.Failure("groupBy must be a list of names. Valid values: " + string.Join(", ", All));
      }

      // Each string may hold a comma list; blank pieces are dropped, so " language, ,version"
      // yields language and version.
      requested.AddRange(item.Value<string>()!
        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(value => value.Trim())
        .Where(value => value.Length > 0));
    }

    // Input that is all blank, such as "" or [null], also means no grouping.
    if (requested.Count == 0)
    {
      return DescendantGroupByParseResult.Success(Array.Empty<string>());
    }

    // Each unknown name is reported once, ignoring case, in its first-seen spelling.
    var unknown = requested.Where(value => !Aliases.ContainsKey(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    if (unknown.Count > 0)
    {
      return DescendantGroupByParseResult.Failure("Unknown groupBy values: " + string.Join(", ", unknown) + ". Valid values: " + string.Join(", ", All));
    }

    // Aliases and repeats collapse: "templates,typeKey" gives the single key template.
    var canonical = new HashSet<string>(requested.Select(value => Aliases[value]), StringComparer.Ordinal);
    return DescendantGroupByParseResult.Success(All.Where(canonical.Contains).ToList());
  }

  /// <summary>
  /// Counts the items per group of the keys' values. Groups come largest first, ties in the order
  /// of their key values; only the first <paramref name="maxGroups"/> are listed and the rest are
  /// summed into OtherGroupCount and OtherCount.
  /// </summary>
  public static DescendantGroupSummaryResult Build(IEnumerable<DescendantGroupFacts> items, IReadOnlyList<string> keys, int maxGroups)
  {
    var groups = new Dictionary<string, GroupAccumulator>(StringComparer.Ordinal);
    int totalItems = 0;
    // A null sequence counts as empty; null items are skipped and not counted.
    foreach (var item in items ?? Enumerable.Empty<DescendantGroupFacts>())
    {
      if (item == null)
      {
        continue;
      }

      // Counts items, not group hits: an item with languages en and de adds 1 here but 1 to each
      // of two groups, so group counts can sum to more than TotalItems.
      totalItems++;
      // With no keys, Expand yields one empty tuple, so every item falls into one group whose
      // identity is "".
      foreach (var tuple in Expand(item, keys ?? Array.Empty<string>()))
      {
        var identity = string.Join("\u001f", tuple.Select(value => value.Identity));
        if (!groups.TryGetValue(identity, out var group))
        {
          group = new GroupAccumulator(tuple);
          groups[identity] = group;
        }

        group.Count++;
      }
    }

    // Ties in count are ordered by the joined sort texts, compared ordinally, so the listing is
    // deterministic.
    var ordered = groups.Values
      .OrderByDescending(group => group.Count)
      .ThenBy(group => group.SortText, StringComparer.Ordinal)
      .ToList();
    // A negative maxGroups acts as 0, putting every group into the Other totals; with 7 groups and
    // maxGroups 5, 5 are listed and OtherGroupCount is 2.
    var listed = ordered.Take(Math.Max(0, maxGroups)).ToList();
    var rest = ordered.Skip(listed.Count).ToList();
    return new DescendantGroupSummaryResult
    {
      TotalItems = totalItems,
      GroupCount = ordered.Count,
      Groups = listed.Select(group => group.ToRow()).ToList(),
      OtherGroupCount = rest.Count,
      OtherCount = rest.Sum(group => group.Count)
    };
  }

  /// <summary>
  /// Builds the cross product of each key's values: keys [template, language] and languages en, de
  /// give (T, en) and (T, de). ValuesFor returns at least one value per key, so each item yields at
  /// least one tuple.
  /// </summary>
  private static IEnumerable<IReadOnlyList<GroupValue>> Expand(DescendantGroupFacts item, IReadOnlyList<string> keys)
  {
    IEnumerable<IReadOnlyList<GroupValue>> tuples = new[] { Array.Empty<GroupValue>() };
    foreach (var key in keys)
    {
      var values = ValuesFor(item, key);
      tuples = tuples
        .SelectMany(prefix => values.Select(value => (IReadOnlyList<GroupValue>)prefix.Concat(new[] { value }).ToList()))
        .ToList();
    }

    return tuples;
  }

  private static IReadOnlyList<GroupValue> ValuesFor(DescendantGroupFacts item, string key)
  {
    switch (key)
    {
      case Template:
        return new[] { GroupValue.ForTemplate(item.TypeKey, item.TemplateName) };
      case Language:
        {
          // Languages are trimmed and deduplicated ignoring case, keeping the first spelling; an
          // item with none gets one null language so it is still counted.
          var languages = (item.Languages ?? Array.Empty<string>())
            .Where(language => !string.IsNullOrWhiteSpace(language))
            .Select(language => language.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
          return languages.Count == 0
            ? new[] { GroupValue.ForLanguage(null) }
            : languages.Select(GroupValue.ForLanguage).ToArray();
        }
      case Version:
        return new[] { GroupValue.ForVersion(item.Version) };
      case HasLayout:
        return new[] { GroupValue.ForHasLayout(item.HasLayout) };
      default:
        // Keys produced by Parse are always among the four cases above.
        throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown group key");
    }
  }

  private sealed class GroupValue
  {
    private GroupValue(string identity, string sortText, Action<JObject> write)
    {
      Identity = identity;
      SortText = sortText;
      Write = write;
    }

    public string Identity { get; }
    public string SortText { get; }
    public Action<JObject> Write { get; }

    /// <summary>
    /// Groups by typeKey alone: templateName only affects sorting and output, so items sharing a
    /// typeKey but not a name share the row of the first one seen. A null typeKey and "" share
    /// identity "t:".
    /// </summary>
    public static GroupValue ForTemplate(string? typeKey, string? templateName) =>
      new GroupValue(
        "t:" + (typeKey ?? string.Empty),
        (templateName ?? string.Empty) + " " + (typeKey ?? string.Empty),
        row =>
        {
          row["typeKey"] = typeKey == null ? JValue.CreateNull() : new JValue(typeKey);
          row["templateName"] = templateName == null ? JValue.CreateNull() : new JValue(templateName);
        });

    public static GroupValue ForLanguage(string? language) =>
      new GroupValue("l:" + (language?.ToLowerInvariant() ?? string.Empty), language ?? "\uffff", row => row[Language] = language == null ? JValue.CreateNull() : new JValue(language));

    /// <summary>
    /// Zero-padding to ten digits makes ordinal order match numeric order for nonnegative versions:
    /// 7 becomes "0000000007", before "0000000012".
    /// </summary>
    public static GroupValue ForVersion(int version) =>
      new GroupValue("v:" + version.ToString(CultureInfo.InvariantCulture), version.ToString("D10", CultureInfo.InvariantCulture), row => row[Version] = version);

    /// <summary>
    /// True sorts as "0", so groups with a layout come first on equal counts.
    /// </summary>
    public static GroupValue ForHasLayout(bool hasLayout) =>
      new GroupValue(hasLayout ? "h:1" : "h:0", hasLayout ? "0" : "1", row => row[HasLayout] = hasLayout);
  }

  private sealed class GroupAccumulator
  {
    private readonly IReadOnlyList<GroupValue> _values;

    public GroupAccumulator(IReadOnlyList<GroupValue> values)
    {
      _values = values;
      // Holds the tuple of the first item seen for this identity; the sort text joins per-key sort
      // texts in key order.
      SortText = string.Join("\u001f", values.Select(value => value.SortText));
    }

    public int Count { get; set; }
    public string SortText { get; }

    public JObject ToRow()
    {
      var row = new JObject();
      foreach (var value in _values)
      {
        value.Write(row);
      }
      // The count is written after the key fields, under the name "count".
      row["count"] = Count;
      return row;
    }
  }
}
