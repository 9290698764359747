/*
 * Strictly validates edit-fields JSON and turns it into Arguments. TryParse loads a single JSON
 * object and rejects duplicate or unknown properties and trailing content. It requires
 * coordinateVersion 1, checks store, language, version and fields, and then decides whether the
 * call edits a plain item or a component on a page. On failure parsed stays null and error holds
 * either the generic message or a more specific one. The helpers reject wrong JSON types,
 * surrounding whitespace and NUL characters instead of coercing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// The canonical named-field contract behind the edit-fields tool. Its
/// parameters are an exact coordinate-v1 item address plus an ordered list of
/// {field, value} edits; the strict argument validation lives here so every
/// caller shares the same rules.
/// </summary>
public static class EditFieldsArgumentsContract
{
  public const string ToolName = "edit-fields";
  public const string OperationType = "edit-field";
  public const int CurrentCoordinateVersion = 1;

  public sealed class FieldEdit
  {
    public FieldEdit(string field, string value)
    {
      Field = field;
      Value = value;
    }

    public string Field { get; }
    public string Value { get; }
  }

  public sealed class Arguments
  {
    public int CoordinateVersion { get; set; }
    public string Store { get; set; } = null!;
    public Guid ItemId { get; set; }
    public Guid PageItemId { get; set; }
    public string? PageLanguage { get; set; }
    public int? PageVersion { get; set; }
    public string? ComponentId { get; set; }
    public string Language { get; set; } = null!;
    public int Version { get; set; }
    public IReadOnlyList<FieldEdit> Fields { get; set; } = null!;
    /// <summary>
    /// TryParse stores Guid.Empty here for plain item targets, so this is false for them.
    /// </summary>
    public bool IsComponentTarget => PageItemId != Guid.Empty;

    /// <summary>
    /// Addresses the edited item itself, not its owning page, even for component targets.
    /// </summary>
    public Content.ContentEditCoordinate ToItemCoordinate() =>
      new Content.ContentEditCoordinate(
        new Content.ContentItemAddress(Store, ItemId),
        Language,
        Version);
  }

  /// <summary>
  /// Renders a field list for the approval prompt / tool description, e.g.
  /// `the 'title' field`, `the 'title' and 'body' fields`,
  /// `the 'title', 'body' and 'summary' fields`. Empty input returns
  /// `the fields`.
  /// </summary>
  public static string FormatFieldList(IReadOnlyList<string> fieldNames)
  {
    var quoted = (fieldNames ?? Array.Empty<string>())
      .Select(name => "'" + name + "'")
      .ToList();

    if (quoted.Count == 0)
    {
      return "the fields";
    }

    if (quoted.Count == 1)
    {
      return "the " + quoted[0] + " field";
    }

    return "the " + string.Join(", ", quoted.Take(quoted.Count - 1)) + " and " + quoted[quoted.Count - 1] +
           " fields";
  }

  public static bool TryParse(string json, out Arguments? parsed, out string error)
  {
    parsed = null;
    // This default message stays for every early return below that does not set its own: bad JSON,
    // unknown properties or a wrong coordinateVersion.
    error =
      "edit-fields requires coordinateVersion 1, an exact edited item coordinate and fields (an array of {field, value}); components also require an exact owning page coordinate and opaque componentId; legacy calls are inactive";
    JObject raw;
    try
    {
      // With DateParseHandling.None, date-like text stays a string token; otherwise it would
      // become a Date token and fail the string checks.
      using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
      // A repeated property name throws here and is caught below, so the call fails.
      raw = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
      // After the object, only comments may follow: "{...} 1" fails.
      while (reader.Read())
      {
        if (reader.TokenType != JsonToken.Comment)
        {
          return false;
        }
      }
    }
    catch
    {
      return false;
    }

    // coordinateVersion must be a JSON integer whose text is exactly "1"; 1.0 or "1" fail.
    if (!Only(raw, "coordinateVersion", "store", "itemId", "pageId", "pageLanguage", "pageVersion", "componentId", "language", "version", "fields") ||
        raw["coordinateVersion"]?.Type != JTokenType.Integer || raw["coordinateVersion"]!.ToString() != "1")
    {
      return false;
    }

    var store = ExactString(raw, "store");
    if (!ExactIdentity(store, 450))
    {
      error = "An exact content store identity is required";
      return false;
    }

    var language = ExactString(raw, "language");
    // The wildcard "*" is refused; languages are capped at 50 chars.
    if (!ExactIdentity(language, 50) || language == "*")
    {
      error = "An exact item language is required";
      return false;
    }

    // Parsing through long rejects values beyond int range instead of overflowing; 0 is allowed.
    if (raw["version"]?.Type != JTokenType.Integer ||
        !long.TryParse(raw["version"]!.ToString(), out var version) || version < 0 || version > int.MaxValue)
    {
      error = "Version must be a nonnegative integer";
      return false;
    }

    if (!TryFields(raw["fields"], out var fields, out error))
    {
      return false;
    }

    var itemIdentity = ExactString(raw, "itemId");
    var pageIdentity = ExactString(raw, "pageId");
    var pageLanguage = ExactString(raw, "pageLanguage");
    var componentId = ExactString(raw, "componentId");
    var itemValid = TryExactGuid(itemIdentity, out var itemId);
    // itemIsTrueId records whether pageId is a nonempty GUID.
    var itemIsTrueId = TryExactGuid(pageIdentity, out var pageItemId);
    var componentValid = ExactIdentity(componentId, 450);
    var pageVersionValid = TryNonnegativeInteger(raw["pageVersion"], out var pageVersion);
    var pageLanguageValid = ExactIdentity(pageLanguage, 50) && pageLanguage != "*";
    // Presence counts, even as JSON null: "pageId": null is a non-null token and makes this true.
    var componentTarget = raw["pageId"] != null || raw["pageLanguage"] != null || raw["pageVersion"] != null || raw["componentId"] != null;

    // A component's owning page can share its item coordinate. Without a
    // componentId, a page coordinate that matches the item is treated as a
    // plain item target; every mismatch still produces the validation
    // rejection below.
    if (componentTarget && string.IsNullOrEmpty(componentId) && itemValid &&
        (string.IsNullOrEmpty(pageIdentity) || (itemIsTrueId && pageItemId == itemId)) &&
        (string.IsNullOrEmpty(pageLanguage) || pageLanguage == language) &&
        (raw["pageVersion"] == null || (pageVersionValid && (pageVersion == version || pageVersion == 0))))
    {
      // Example: with version 3, a matching pageId and language and a pageVersion of 3 or 0
      // downgrade the call; a pageVersion of 2 keeps it a component target, which then fails for
      // lacking a componentId.
      componentTarget = false;
    }

    // Clearing these flags makes a downgraded call ignore its page properties; otherwise their
    // valid values would trip the item-target check below.
    if (!componentTarget)
    {
      itemIsTrueId = false;
      pageLanguageValid = false;
      pageVersionValid = false;
      componentValid = false;
    }

    if (!itemValid || (componentTarget && (!itemIsTrueId || !pageLanguageValid || !pageVersionValid || !componentValid)) ||
        (!componentTarget && (itemIsTrueId || pageLanguageValid || pageVersionValid || componentValid)))
    {
      // Lists the parts whose flag is false, and is only shown when itemId is valid on a component
      // target: a pageVersion of -1 adds "(missing: pageVersion; ...)".
      var missing = new[]
      {
        (itemIsTrueId, "pageId"),
        (pageLanguageValid, "pageLanguage"),
        (pageVersionValid, "pageVersion"),
        (componentValid, "componentId")
      }.Where(part => !part.Item1).Select(part => part.Item2).ToList();
      error = "An itemId is required; a component target additionally requires exact pageId, pageLanguage, pageVersion, and opaque componentId" +
              (itemValid && componentTarget && missing.Count > 0
                ? " (missing: " + string.Join(", ", missing) +
                  "; the componentId is the component's componentId in get-page-content or add-component's addedComponentId)"
                : string.Empty);
      return false;
    }

    // Page and component fields are kept only for component targets; the version cast is safe
    // after the range check.
    parsed = new Arguments
    {
      CoordinateVersion = CurrentCoordinateVersion,
      Store = store,
      ItemId = itemId,
      PageItemId = componentTarget ? pageItemId : Guid.Empty,
      PageLanguage = componentTarget ? pageLanguage : null,
      PageVersion = componentTarget ? pageVersion : null,
      ComponentId = componentTarget ? componentId : null,
      Language = language,
      Version = (int)version,
      Fields = fields
    };
    error = null;
    return true;
  }

  private static bool TryFields(JToken? container, out IReadOnlyList<FieldEdit> fields, out string error)
  {
    fields = null!;
    if (container is not JArray array || array.Count == 0)
    {
      error = "fields is required: a non-empty array of {field, value}";
      return false;
    }

    var result = new List<FieldEdit>(array.Count);
    for (var index = 0; index < array.Count; index++)
    {
      // Only allows a subset, so an entry lacking value passes here and is caught by the null
      // check below.
      if (array[index] is not JObject item || !Only(item, "field", "value"))
      {
        error = $"fields[{index}] must be an object with exactly the members field and value";
        return false;
      }

      var name = ExactString(item, "field");
      if (!ExactIdentity(name, 450))
      {
        error = $"fields[{index}]: an exact non-empty field name or ID is required";
        return false;
      }

      // Non-string values are stored as compact JSON text: 5 becomes "5", {"a":1} becomes {"a":1}.
      // JSON null or a missing value is refused, while "" is accepted and clears the field.
      var value = ValueText(item["value"]);
      if (value == null || value.IndexOf('\0') >= 0)
      {
        error = $"fields[{index}] ('{name}'): a field value is required (an empty string clears the field)";
        return false;
      }

      result.Add(new FieldEdit(name, value));
    }

    fields = result;
    error = null;
    return true;
  }

  private static string? ValueText(JToken? token) =>
    token?.Type switch
    {
      JTokenType.String => (string)token,
      JTokenType.Object or JTokenType.Array or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean => token.ToString(Formatting.None),
      _ => null
    };

  /// <summary>
  /// Checks only for extra properties; it does not require any to be present.
  /// </summary>
  private static bool Only(JObject value, params string[] allowed) =>
    value.Properties().All(property => allowed.Contains(property.Name, StringComparer.Ordinal));

  /// <summary>
  /// Numbers, null or absent members give null, so they fail the later checks as missing.
  /// </summary>
  private static string? ExactString(JObject value, string name) =>
    value[name]?.Type == JTokenType.String ? (string?)value[name] : null;

  /// <summary>
  /// Refuses blank text, text over the limit, text with leading or trailing whitespace such as "
  /// en", and NUL characters.
  /// </summary>
  private static bool ExactIdentity(string? value, int maximumLength) =>
    !string.IsNullOrWhiteSpace(value) && value!.Length <= maximumLength && value == value.Trim() &&
    value.IndexOf('\0') < 0;

  private static bool TryExactGuid(string? value, out Guid id)
  {
    id = Guid.Empty;
    // The all-zero GUID is refused even when it parses.
    return !string.IsNullOrWhiteSpace(value) && value == value!.Trim() && Guid.TryParse(value, out id) &&
           id != Guid.Empty;
  }

  private static bool TryNonnegativeInteger(JToken? value, out int parsed)
  {
    parsed = 0;
    // Reads through long so values past int range fail; the last comparison exists only to assign
    // parsed inside the expression.
    return value?.Type == JTokenType.Integer && long.TryParse(value!.ToString(), out var integer) &&
           integer >= 0 && integer <= int.MaxValue &&
           (parsed = (int)integer) >= 0;
  }
}
