/*
 * Builds ConversionItem lists from a confirmed ConversionPlan. For each plan item, its group
 * supplies mapping rows and source fields, and the item supplies source ids, preview values and
 * children. Merge mode takes source ids from non-child roles and maps only fields and children
 * belonging to those merged components. Child roles are added as extra child actions. ToAction
 * turns each child into a convert, move or remove action, and convert actions get nested mappings
 * from ToNestedMappings.
 */
namespace Ixrovik.ComponentConversion;

using Ixrovik.Operations;

/// <summary>
/// Turns a confirmed <see cref="ConversionPlan"/> matrix into conversion
/// items without re-resolving anything. Sources come from the plan items,
/// the user-authored mappings from the group blueprints.
/// </summary>
public static class ConversionPlanDefaults
{
  /// <summary>
  /// Plan-driven <see cref="ConversionItem"/>s with explicit field mappings.
  /// </summary>
  public static List<ConversionItem> ToConversions(ConversionPlan plan)
  {
    var conversions = new List<ConversionItem>();
    // A null plan yields an empty list, never null.
    if (plan == null) return conversions;

    // Exact, case-sensitive match; any other mode value is treated as non-merge.
    var mergeMode = plan.Mode == "merge";

    foreach (var item in plan.Items)
    {
      // Items whose GroupKey matches no group produce no conversion at all; with duplicate keys
      // the first group wins.
      var group = plan.Groups.FirstOrDefault(g => g.Key == item.GroupKey);
      if (group == null) continue;

      var sourceIds = mergeMode
        ? item.SourceRoles.Where(r => r.Role != "child").Select(r => r.ComponentId).ToList()
        : item.SourceComponentIds;
      // Normalized source ids, compared ignoring case; used to filter source fields and children
      // in merge mode.
      var merged = new HashSet<string>(sourceIds.Select(ConversionComponentSupport.NormalizeId), StringComparer.OrdinalIgnoreCase);

      var mappings = new List<ConversionFieldMapping>();
      foreach (var row in group.Mappings)
      {
        // Looks up by the Guid's "D" form (36 chars with hyphens); a missing key leaves
        // targetPreview null.
        item.TargetValues.TryGetValue(row.TargetFieldId.ToString("D"), out var targetPreview);

        // Generate rows need no source field; they gather the item's per-language values for this
        // field, skipping languages without it, and pass null rather than an empty map.
        if (row.Mode == "generate")
        {
          var key = row.TargetFieldId.ToString("D");
          var perLanguage = item.LanguageValues
            .Where(l => l.Value != null && l.Value.ContainsKey(key))
            .ToDictionary(l => l.Key, l => l.Value[key], StringComparer.OrdinalIgnoreCase);

          mappings.Add(new ConversionFieldMapping
          {
            TargetFieldId = row.TargetFieldId,
            Mode = "generate",
            Instruction = row.Instruction,
            PreviewValue = targetPreview?.Raw,
            PreviewValues = perLanguage.Count > 0 ? perLanguage : null
          });
          continue;
        }

        // Rows with no source key or in empty mode add no mapping.
        if (row.SourceKey == null || row.Mode == "empty") continue;
        var source = group.SourceFields.FirstOrDefault(o => o.Key == row.SourceKey);
        // An unknown source key drops the row instead of failing.
        if (source == null) continue;

        // Merge: only fields of the merged source components are mapped.
        if (mergeMode && (source.ComponentId == null || !merged.Contains(source.ComponentId))) continue;

        // Component id only in merge mode; instruction and preview only for rewrite rows.
        mappings.Add(new ConversionFieldMapping
        {
          TargetFieldId = row.TargetFieldId,
          SourceFieldId = source.FieldId,
          SourceComponentId = mergeMode ? source.ComponentId : null,
          Mode = row.Mode,
          Instruction = row.Mode == "rewrite" ? row.Instruction : null,
          PreviewValue = row.Mode == "rewrite" ? targetPreview?.Raw : null
        });
      }

      // Outside merge mode every child is kept; in merge mode only children with no parent or a
      // merged parent.
      var childActions = item.Children
        .Where(c => !mergeMode || c.ParentComponentId == null || merged.Contains(c.ParentComponentId))
        .Select(c => ToAction(c.ComponentId, c.Action, c.TargetPlaceholder, c.TargetTypeId, c.TargetTypeName, c.Nested, plan.CurrentLanguage))
        .ToList();

      if (mergeMode)
      {
        // Top children become placeholder children of the target; the
        // nested matrix fills their fields.
        foreach (var child in item.SourceRoles.Where(r => r.Role == "child"))
        {
          // Child roles convert when a target type is known, otherwise move into their
          // placeholder.
          childActions.Add(ToAction(child.ComponentId, child.TargetTypeId.HasValue ? "convert" : "move",
            child.TargetPlaceholder, child.TargetTypeId, child.TargetTypeName, child.Nested, plan.CurrentLanguage));
        }
      }

      // CarryOverPersonalization is true only outside merge mode.
      conversions.Add(new ConversionItem
      {
        Key = item.Key,
        SourceComponentIds = sourceIds.ToList(),
        AnchorComponentId = item.AnchorComponentId,
        TargetTypeId = plan.Target.TypeId,
        TargetTypeName = plan.Target.Name,
        FieldMappings = mappings,
        ChildActions = childActions,
        CopyRenderingParameters = true,
        CarryOverPersonalization = !mergeMode
      });
    }

    return conversions;
  }

  /// <summary>
  /// Field mappings for one nested matrix (explicit ids: new sub-rendering
  /// names are cleaned+numbered at apply time, so ActionName lookups by the
  /// planned name would miss).
  /// </summary>
  public static List<ConversionFieldMapping> ToNestedMappings(ConversionNestedPlan nested, string pageLanguage)
  {
    // A null nested plan has no rows, so an empty list comes back.
    var mappings = new List<ConversionFieldMapping>();

    foreach (var row in nested?.Mappings ?? new List<ConversionMappingRow>())
    {
      if (row.Mode == "generate")
      {
        var key = row.TargetFieldId.ToString("D");
        var perLanguage = (nested.Values ?? new Dictionary<string, Dictionary<string, string>>())
          .Where(l => l.Value != null && l.Value.ContainsKey(key))
          .ToDictionary(l => l.Key, l => l.Value[key], StringComparer.OrdinalIgnoreCase);

        // A null page language looks up the empty key. With values for "en" and "de" and page
        // "en", PreviewValue is the "en" text and PreviewValues holds only "de".
        perLanguage.TryGetValue(pageLanguage ?? string.Empty, out var previewValue);

        var otherLanguages = perLanguage.Where(l => !string.Equals(l.Key, pageLanguage, StringComparison.OrdinalIgnoreCase))
          .ToDictionary(l => l.Key, l => l.Value, StringComparer.OrdinalIgnoreCase);

        mappings.Add(new ConversionFieldMapping
        {
          TargetFieldId = row.TargetFieldId,
          Mode = "generate",
          Instruction = row.Instruction,
          PreviewValue = previewValue,
          PreviewValues = otherLanguages.Count > 0 ? otherLanguages : null
        });
        continue;
      }

      Guid? sourceFieldId = null;
      if (row.SourceKey != null && row.Mode != "empty")
      {
        // Unlike ToConversions, rows in every mode keep their instruction, and no component id is
        // set.
        sourceFieldId = nested.SourceFields.FirstOrDefault(o => o.Key == row.SourceKey)?.FieldId;
      }

      // Rows whose source field cannot be resolved are left out.
      if (!sourceFieldId.HasValue) continue;
      mappings.Add(new ConversionFieldMapping
      {
        TargetFieldId = row.TargetFieldId,
        SourceFieldId = sourceFieldId,
        Mode = row.Mode,
        Instruction = row.Instruction
      });
    }

    return mappings;
  }

  /// <summary>
  /// "convert" without a target type id, like any action other than "move", becomes "remove" with
  /// no placeholder.
  /// </summary>
  private static ConversionChildAction ToAction(
    string componentId, string action, string placeholder,
    Guid? targetTypeId, string targetTypeName, ConversionNestedPlan nested, string pageLanguage)
  {
    if (action == "convert" && targetTypeId.HasValue)
    {
      return new ConversionChildAction
      {
        ComponentId = componentId,
        Action = "convert",
        TargetPlaceholder = placeholder,
        Conversion = new ConversionItem
        {
          TargetTypeId = targetTypeId.Value,
          TargetTypeName = targetTypeName,
          TargetPlaceholder = placeholder,
          FieldMappings = ToNestedMappings(nested, pageLanguage)
        }
      };
    }

    return new ConversionChildAction
    {
      ComponentId = componentId,
      Action = action == "move" ? "move" : "remove",
      TargetPlaceholder = action == "move" ? placeholder : null
    };
  }
}
