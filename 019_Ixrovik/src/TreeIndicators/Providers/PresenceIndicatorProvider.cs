using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Operations;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.TreeIndicators.Providers
{
  /// <summary>
  /// Provides indicators for items being edited by other users.
  /// Shows when another user has an active session editing an item or its descendants.
  /// </summary>
  public class PresenceIndicatorProvider : IIndicatorProvider
  {
    private readonly Item _configItem;
    private readonly EditSessions _editSessions;

    private const string LabelFieldName = "Label";
    private const string IconFieldName = "Icon";
    private const string PriorityFieldName = "Priority";

    /// <summary>
    /// Creates a prototype instance for type-based provider registration.
    /// </summary>
    public PresenceIndicatorProvider(EditSessions editSessions)
    {
      _editSessions = editSessions ?? throw new ArgumentNullException(nameof(editSessions));
    }

    /// <summary>
    /// Creates an instance from a continuum definition item.
    /// </summary>
    private PresenceIndicatorProvider(Item configItem, EditSessions editSessions)
    {
      _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
      _editSessions = editSessions;
    }

    public string ProviderType => "presence";

    public IIndicatorProvider Create(Item configItem)
    {
      return new PresenceIndicatorProvider(configItem, _editSessions);
    }

    public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");
    public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName]) ? _configItem[LabelFieldName] : "Active Users";
    public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName]) ? _configItem[IconFieldName] : "users";
    /// <summary>
    /// Falls back to 5 when the Priority field is empty or not an integer.
    /// </summary>
    public int Priority => int.TryParse(_configItem[PriorityFieldName], out var p) ? p : 5;

    public async Task GetIndicatorsAsync(IEnumerable<Item> items, Language language, Func<IndicatorItemResult, Task> onResult, IndicatorContext context = null)
    {
      var itemList = items.ToList();
      if (itemList.Count == 0)
      {
        return;
      }

      // Get connected sessions, excluding current user's session
      var currentSessionId = context?.SessionId;
      // Sessions without an item ID are dropped. The caller's own session is excluded only when
      // the context supplies a SessionId.
      var otherSessions = _editSessions.GetConnectedSessions()
        .Where(s => s.Item != null && !string.IsNullOrEmpty(s.Item.Id) &&
                    (!currentSessionId.HasValue || s.SessionId != currentSessionId.Value))
        .ToList();

      if (otherSessions.Count == 0)
      {
        return;
      }

      // Build lookup dictionaries for efficient matching
      // Normalize item IDs for comparison (handle both braces and no braces)
      var sessionsByItemId = otherSessions
        .GroupBy(s => NormalizeId(s.Item.Id))
        .ToDictionary(g => g.Key, g => g.ToList());

      // Parse item paths for descendant matching
      var sessionsWithPaths = BuildSessionsWithPaths(otherSessions);

      foreach (var item in itemList)
      {
        // Normalized the same way as the session IDs, so "{ABC-...}" and "abc-..." match.
        var itemId = NormalizeId(item.ID.ToString());
        var itemPath = item.Paths.FullPath?.ToLowerInvariant();

        // Check for direct match (user editing this exact item)
        if (sessionsByItemId.TryGetValue(itemId, out var directSessions) && directSessions.Count > 0)
        {
          // Distinct works on display names, so one user with several sessions is listed once, and
          // two users sharing a display name merge.
          var userNames = directSessions
            .Select(s => GetDisplayName(s.User))
            .Distinct()
            .ToList();

          var tooltip = userNames.Count == 1
            ? $"{userNames[0]} is editing this item"
            : $"{string.Join(", ", userNames)} are editing this item";

          await onResult(new IndicatorItemResult
          {
            ItemId = item.ID,
            Severity = "info",
            Tooltip = tooltip,
            CustomIcon = userNames.Count == 1 ? "user" : "users",
            Count = userNames.Count > 1 ? userNames.Count : (int?)null
          });
          // Direct editors take precedence, so this item gets no descendant result as well.
          continue;
        }

        // Check for descendant match (another user editing a descendant)
        if (!string.IsNullOrEmpty(itemPath))
        {
          // The trailing "/" keeps "/sitecore/content/home" from matching
          // "/sitecore/content/homepage". Both paths are lowercased.
          var descendantSessions = sessionsWithPaths
            .Where(sp => sp.Path.StartsWith(itemPath + "/", StringComparison.OrdinalIgnoreCase))
            .Select(sp => sp.Session)
            .ToList();

          if (descendantSessions.Count > 0)
          {
            var userNames = descendantSessions
              .Select(s => GetDisplayName(s.User))
              .Distinct()
              .ToList();

            var tooltip = userNames.Count == 1
              ? $"{userNames[0]} is working below"
              : $"{userNames.Count} users working below";

            await onResult(new IndicatorItemResult
            {
              ItemId = item.ID,
              Severity = "info",
              Tooltip = tooltip,
              CustomIcon = "users",
              Count = userNames.Count
            });
          }
        }
      }
    }

    /// <summary>
    /// Builds list of sessions with their item paths for descendant matching.
    /// </summary>
    private static List<(EditSession Session, string Path)> BuildSessionsWithPaths(IReadOnlyCollection<EditSession> sessions)
    {
      // Sessions whose item has no path are looked up in the master database. Those that still
      // can't be resolved are left out and can only match directly.
      var sessionsWithPaths = new List<(EditSession Session, string Path)>();
      var sessionsWithoutPath = new List<EditSession>();

      foreach (var session in sessions)
      {
        var itemPath = session.Item?.Path;
        if (!string.IsNullOrWhiteSpace(itemPath))
        {
          sessionsWithPaths.Add((session, itemPath.ToLowerInvariant()));
        }
        else
        {
          sessionsWithoutPath.Add(session);
        }
      }

      // Try to load paths from database for sessions without paths
      if (sessionsWithoutPath.Count == 0)
      {
        return sessionsWithPaths;
      }

      // Without the master database, pathless sessions get no descendant matching.
      var database = Sitecore.Configuration.Factory.GetDatabase("master");
      if (database == null)
      {
        return sessionsWithPaths;
      }

      foreach (var session in sessionsWithoutPath)
      {
        var item = session.Item;
        if (item == null || string.IsNullOrWhiteSpace(item.Id))
        {
          continue;
        }

        // Try to parse the ID
        if (!Sitecore.Data.ID.TryParse(item.Id, out var parsedId))
        {
          continue;
        }

        // Try to get the item from the database (use language if available)
        Sitecore.Data.Items.Item sitecoreItem = null;

        if (!string.IsNullOrWhiteSpace(item.Language))
        {
          // Language.Parse can throw on an invalid name; the lookup then falls back to the item
          // without a language.
          try
          {
            var language = Sitecore.Globalization.Language.Parse(item.Language);
            sitecoreItem = database.GetItem(parsedId, language);
          }
          catch
          {
            // Language parsing failed, try without it
          }
        }

        // Also covers the item not being found in the session's language.
        sitecoreItem = sitecoreItem ?? database.GetItem(parsedId);

        var resolvedPath = sitecoreItem?.Paths?.FullPath;
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
          continue;
        }

        // Cache the resolved path
        item.Path = resolvedPath;
        sessionsWithPaths.Add((session, resolvedPath.ToLowerInvariant()));
      }

      return sessionsWithPaths;
    }

    /// <summary>
    /// Normalizes an ID by removing braces and converting to lowercase.
    /// </summary>
    private static string NormalizeId(string id)
    {
      // Null or empty IDs become an empty string.
      if (string.IsNullOrEmpty(id)) return string.Empty;
      return id.Replace("{", "").Replace("}", "").ToLowerInvariant();
    }

    /// <summary>
    /// Gets display name from user, stripping domain if present.
    /// </summary>
    private static string GetDisplayName(User user)
    {
      if (user == null) return "Unknown";
      if (!string.IsNullOrEmpty(user.FullName)) return user.FullName;

      var name = user.Name ?? "Unknown";
      var slashIndex = name.IndexOf('\\');
      return slashIndex >= 0 ? name.Substring(slashIndex + 1) : name;
    }
  }
}
