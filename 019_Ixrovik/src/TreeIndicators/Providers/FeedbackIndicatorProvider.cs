/*
 * Shows comment and suggested-edit activity for tree items, split into activity on the item itself
 * and activity on items below it. GetIndicatorsAsync lists the batch and has
 * GetFeedbackCountsAsync fill one FeedbackCounts per requested ID. The counts come from four
 * grouped SQL queries run over one connection. For each item with any activity it then builds a
 * tooltip, a severity and a badge count and passes them to the callback. The prototype reads the
 * connection string once and Create hands it to each per-definition instance.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.TreeIndicators.Providers
{
  /// <summary>
  /// Provides indicators for items with comments and suggested edits.
  /// Queries both direct activity (on the item) and descendant activity (in subtree).
  /// </summary>
  public class FeedbackIndicatorProvider : IIndicatorProvider
  {
    private readonly Item _configItem;
    /// <summary>
    /// When this is null or empty, GetIndicatorsAsync returns without querying or reporting
    /// anything.
    /// </summary>
    private readonly string _connectionString;

    private const string LabelFieldName = "Label";
    private const string IconFieldName = "Icon";
    private const string PriorityFieldName = "Priority";

    /// <summary>
    /// Creates a prototype instance for type-based provider registration.
    /// </summary>
    public FeedbackIndicatorProvider()
    {
      // Read once at registration; instances made by Create reuse this value.
      _connectionString = ServicesConfigurator.GetConnectionString();
    }

    /// <summary>
    /// Creates an instance from a continuum definition item.
    /// </summary>
    private FeedbackIndicatorProvider(Item configItem, string connectionString)
    {
      _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
      _connectionString = connectionString;
    }

    public string ProviderType => "feedback";

    public IIndicatorProvider Create(Item configItem)
    {
      return new FeedbackIndicatorProvider(configItem, _connectionString);
    }

    /// <summary>
    /// Spaces become hyphens and the name is lower-cased, as in the other providers.
    /// </summary>
    public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");
    public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName]) ? _configItem[LabelFieldName] : "Comments & Suggestions";
    public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName]) ? _configItem[IconFieldName] : "message-square";
    /// <summary>
    /// An empty or non-numeric Priority field falls back to 25.
    /// </summary>
    public int Priority => int.TryParse(_configItem[PriorityFieldName], out var p) ? p : 25;

    public async Task GetIndicatorsAsync(IEnumerable<Item> items, Language language, Func<IndicatorItemResult, Task> onResult, IndicatorContext context = null)
    {
      // Materialised because the items are enumerated twice: once for the ID list and once for the
      // result loop.
      var itemList = items.ToList();
      if (itemList.Count == 0 || string.IsNullOrEmpty(_connectionString))
        return;

      // A null language falls back to "en", which becomes @Language in all four queries.
      var languageCode = language?.Name ?? "en";
      var itemIds = itemList.Select(i => i.ID.Guid).ToList();

      // Query database for comments and suggestions (both direct and descendant)
      var feedbackCounts = await GetFeedbackCountsAsync(itemIds, languageCode);

      foreach (var item in itemList)
      {
        var itemId = item.ID.Guid;
        // Every requested ID is pre-seeded with a FeedbackCounts, so a found entry exists even for
        // items with no rows.
        feedbackCounts.TryGetValue(itemId, out var counts);

        // Items with resolved comments or applied suggestions only are still reported; only
        // all-zero counts are skipped.
        if (counts == null || !counts.HasAny)
          continue;

        // Build tooltip with breakdown of direct vs descendant
        var tooltipParts = new List<string>();

        // Direct activity on this item
        if (counts.HasDirect)
        {
          // Example: 1 pending suggestion and 3 open comments give "1 pending suggestion, 3 open
          // comments"; plurals are added only above 1.
          var directParts = new List<string>();
          if (counts.DirectPendingSuggestions > 0)
            directParts.Add($"{counts.DirectPendingSuggestions} pending suggestion{(counts.DirectPendingSuggestions > 1 ? "s" : "")}");
          if (counts.DirectAppliedSuggestions > 0)
            directParts.Add($"{counts.DirectAppliedSuggestions} applied");
          if (counts.DirectOpenComments > 0)
            directParts.Add($"{counts.DirectOpenComments} open comment{(counts.DirectOpenComments > 1 ? "s" : "")}");
          if (counts.DirectResolvedComments > 0)
            directParts.Add($"{counts.DirectResolvedComments} resolved");
          // HasDirect guarantees at least one part, so this segment is never empty.
          tooltipParts.Add(string.Join(", ", directParts));
        }

        // Descendant activity
        if (counts.HasDescendants)
        {
          var descendantParts = new List<string>();
          if (counts.DescendantPendingSuggestions > 0)
            descendantParts.Add($"{counts.DescendantPendingSuggestions} pending suggestion{(counts.DescendantPendingSuggestions > 1 ? "s" : "")}");
          if (counts.DescendantAppliedSuggestions > 0)
            descendantParts.Add($"{counts.DescendantAppliedSuggestions} applied");
          if (counts.DescendantOpenComments > 0)
            descendantParts.Add($"{counts.DescendantOpenComments} open comment{(counts.DescendantOpenComments > 1 ? "s" : "")}");
          if (counts.DescendantResolvedComments > 0)
            descendantParts.Add($"{counts.DescendantResolvedComments} resolved");
          // Descendant figures use the same wording, prefixed with "Subitems: " to separate them
          // from direct ones.
          tooltipParts.Add("Subitems: " + string.Join(", ", descendantParts));
        }

        // Example: "2 applied · Subitems: 1 open comment" when both segments exist.
        var tooltip = string.Join(" · ", tooltipParts);

        // Determine severity: direct gets higher severity than descendant-only
        string severity;
        // Pending suggestions anywhere give warning, then direct open comments give info, then
        // descendant open comments give neutral. Success means only resolved comments or applied
        // suggestions remain.
        if (counts.DirectPendingSuggestions > 0)
        {
          severity = "warning"; // Direct pending needs attention
        }
        else if (counts.DescendantPendingSuggestions > 0)
        {
          severity = "warning"; // Descendant pending also needs attention
        }
        else if (counts.DirectOpenComments > 0)
        {
          severity = "info"; // Direct open comments
        }
        else if (counts.DescendantOpenComments > 0)
        {
          severity = "neutral"; // Only descendant comments - less urgent
        }
        else
        {
          severity = "success"; // Only resolved stuff
        }

        // Use actionable counts (comments + pending suggestions) for the badge
        // This gives contributors a quick view of what needs their attention
        var actionableCount = counts.TotalOpenComments + counts.TotalPendingSuggestions;

        // An item with only resolved or applied entries gets severity success and a null Count.
        await onResult(new IndicatorItemResult
        {
          ItemId = item.ID,
          Severity = severity,
          Tooltip = tooltip,
          Count = actionableCount > 0 ? actionableCount : (int?)null
        });
      }
    }

    private async Task<Dictionary<Guid, FeedbackCounts>> GetFeedbackCountsAsync(List<Guid> itemIds, string languageCode)
    {
      var result = new Dictionary<Guid, FeedbackCounts>();

      // An empty ID list returns before any SQL is built, so the IN list is never empty.
      if (!itemIds.Any())
        return result;

      // Initialize all items with empty counts
      foreach (var id in itemIds)
      {
        // Seeding keeps the rule that every requested ID has a non-null entry, even when no rows
        // come back.
        result[id] = new FeedbackCounts();
      }

      // Build item ID list for SQL
      var idList = string.Join(",", itemIds.Select(id => $"'{id}'"));

      // Query for direct comments (on the item itself)
      var directCommentsQuery = $@"
SELECT MainItemId, IsResolved, COUNT(*) AS CommentCount
FROM [Ixrovik.Comments] WITH (NOLOCK)
WHERE MainItemId IN ({idList})
  AND Language = @Language
GROUP BY MainItemId, IsResolved";

      // Query for descendant comments (where MainItemId is a descendant of indicator item)
      var descendantCommentsQuery = $@"
SELECT d.Ancestor AS ParentItemId, c.IsResolved, COUNT(*) AS CommentCount
FROM [Ixrovik.Comments] c WITH (NOLOCK)
INNER JOIN Descendants d WITH (NOLOCK) ON c.MainItemId = d.Descendant
WHERE d.Ancestor IN ({idList})
  AND d.Ancestor != d.Descendant
  AND c.Language = @Language
GROUP BY d.Ancestor, c.IsResolved";

      // Query for direct suggestions
      var directSuggestionsQuery = $@"
SELECT MainItemId, Status, COUNT(*) AS SuggestionCount
FROM [Ixrovik.SuggestedEdits] WITH (NOLOCK)
WHERE MainItemId IN ({idList})
  AND MainItemLanguage = @Language
GROUP BY MainItemId, Status";

      // Query for descendant suggestions
      var descendantSuggestionsQuery = $@"
SELECT d.Ancestor AS ParentItemId, se.Status, COUNT(*) AS SuggestionCount
FROM [Ixrovik.SuggestedEdits] se WITH (NOLOCK)
INNER JOIN Descendants d WITH (NOLOCK) ON se.MainItemId = d.Descendant
WHERE d.Ancestor IN ({idList})
  AND d.Ancestor != d.Descendant
  AND se.MainItemLanguage = @Language
GROUP BY d.Ancestor, se.Status";

      // One connection serves the four commands in turn; each reader is disposed before the next
      // command runs on it.
      using (var connection = new SqlConnection(_connectionString))
      {
        await connection.OpenAsync();

        // Process direct comments
        using (var command = new SqlCommand(directCommentsQuery, connection))
        {
          command.Parameters.AddWithValue("@Language", languageCode);
          using (var reader = await command.ExecuteReaderAsync())
          {
            while (await reader.ReadAsync())
            {
              // Column order follows the SELECT: item ID, resolved flag, then the COUNT(*) value
              // read as an int.
              var itemId = reader.GetGuid(0);
              var isResolved = reader.GetBoolean(1);
              var count = reader.GetInt32(2);

              if (result.ContainsKey(itemId))
              {
                // A plain assignment is enough because GROUP BY yields at most one row per item
                // and resolved flag.
                if (isResolved)
                  result[itemId].DirectResolvedComments = count;
                else
                  result[itemId].DirectOpenComments = count;
              }
            }
          }
        }

        // Process descendant comments
        using (var command = new SqlCommand(descendantCommentsQuery, connection))
        {
          command.Parameters.AddWithValue("@Language", languageCode);
          using (var reader = await command.ExecuteReaderAsync())
          {
            while (await reader.ReadAsync())
            {
              // This is d.Ancestor, so subtree counts are credited to the requested item, not to
              // the descendant that holds the comment.
              var itemId = reader.GetGuid(0);
              var isResolved = reader.GetBoolean(1);
              var count = reader.GetInt32(2);

              if (result.ContainsKey(itemId))
              {
                if (isResolved)
                  result[itemId].DescendantResolvedComments = count;
                else
                  result[itemId].DescendantOpenComments = count;
              }
            }
          }
        }

        // Process direct suggestions
        using (var command = new SqlCommand(directSuggestionsQuery, connection))
        {
          command.Parameters.AddWithValue("@Language", languageCode);
          using (var reader = await command.ExecuteReaderAsync())
          {
            while (await reader.ReadAsync())
            {
              var itemId = reader.GetGuid(0);
              // Lower-cased so any casing of "pending" or "applied" matches; other statuses are
              // dropped.
              var status = reader.GetString(1).ToLowerInvariant();
              var count = reader.GetInt32(2);

              if (result.ContainsKey(itemId))
              {
                if (status == "pending")
                  result[itemId].DirectPendingSuggestions = count;
                else if (status == "applied")
                  result[itemId].DirectAppliedSuggestions = count;
              }
            }
          }
        }

        // Process descendant suggestions
        using (var command = new SqlCommand(descendantSuggestionsQuery, connection))
        {
          command.Parameters.AddWithValue("@Language", languageCode);
          using (var reader = await command.ExecuteReaderAsync())
          {
            while (await reader.ReadAsync())
            {
              var itemId = reader.GetGuid(0);
              // Same status handling as the direct suggestions: only pending and applied are kept.
              var status = reader.GetString(1).ToLowerInvariant();
              var count = reader.GetInt32(2);

              if (result.ContainsKey(itemId))
              {
                if (status == "pending")
                  result[itemId].DescendantPendingSuggestions = count;
                else if (status == "applied")
                  result[itemId].DescendantAppliedSuggestions = count;
              }
            }
          }
        }
      }

      // Contains exactly one entry per distinct requested ID.
      return result;
    }

    /// <summary>
    /// Per-item tallies that start at zero, plus totals and flags derived from them; the tooltip,
    /// severity and badge in GetIndicatorsAsync are built from these.
    /// </summary>
    private sealed class FeedbackCounts
    {
      // Direct counts (on the item itself)
      public int DirectOpenComments { get; set; }
      public int DirectResolvedComments { get; set; }
      public int DirectPendingSuggestions { get; set; }
      public int DirectAppliedSuggestions { get; set; }

      // Descendant counts (in subtree)
      public int DescendantOpenComments { get; set; }
      public int DescendantResolvedComments { get; set; }
      public int DescendantPendingSuggestions { get; set; }
      public int DescendantAppliedSuggestions { get; set; }

      // Combined totals
      public int TotalOpenComments => DirectOpenComments + DescendantOpenComments;
      public int TotalResolvedComments => DirectResolvedComments + DescendantResolvedComments;
      /// <summary>
      /// Pending suggestions and open comments together make the badge count.
      /// </summary>
      public int TotalPendingSuggestions => DirectPendingSuggestions + DescendantPendingSuggestions;
      public int TotalAppliedSuggestions => DirectAppliedSuggestions + DescendantAppliedSuggestions;

      public bool HasActionable => TotalOpenComments > 0 || TotalPendingSuggestions > 0;
      /// <summary>
      /// Equivalent to HasDirect || HasDescendants, since both cover all eight counters.
      /// </summary>
      public bool HasAny => TotalOpenComments > 0 || TotalResolvedComments > 0 || TotalPendingSuggestions > 0 || TotalAppliedSuggestions > 0;

      // Direct activity exists
      public bool HasDirectActionable => DirectOpenComments > 0 || DirectPendingSuggestions > 0;
      public bool HasDirectResolved => DirectResolvedComments > 0 || DirectAppliedSuggestions > 0;
      /// <summary>
      /// Controls whether the direct segment is added to the tooltip.
      /// </summary>
      public bool HasDirect => HasDirectActionable || HasDirectResolved;

      // Descendant activity exists
      public bool HasDescendantActionable => DescendantOpenComments > 0 || DescendantPendingSuggestions > 0;
      public bool HasDescendantResolved => DescendantResolvedComments > 0 || DescendantAppliedSuggestions > 0;
      /// <summary>
      /// Controls whether the "Subitems:" segment is added to the tooltip.
      /// </summary>
      public bool HasDescendants => HasDescendantActionable || HasDescendantResolved;
    }
  }
}
