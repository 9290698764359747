using Newtonsoft.Json.Linq;

namespace Ixrovik.ComponentConversion
{
  /// <summary>
  /// Reads the model's replies for the conversion window and shapes the text they carry for the
  /// target field. A mapping reply keeps only what names ids, keys and slots the payload offered.
  /// </summary>
  public static class ConversionAiParsing
  {
    private static readonly HashSet<string> FieldModes = new(StringComparer.OrdinalIgnoreCase)
    {
      ConversionModes.Copy, ConversionModes.Convert, ConversionModes.Generate, ConversionModes.Empty
    };

    /// <summary>The user's instructions, trimmed, without blank ones, in their order.</summary>
    public static List<string> CleanInstructions(IEnumerable<string> instructions)
    {
      return (instructions ?? Enumerable.Empty<string>())
        .Where(i => !string.IsNullOrWhiteSpace(i))
        .Select(i => i.Trim())
        .ToList();
    }

    /// <summary>
    /// Text from the model, in the form the target field type holds: one line of plain text,
    /// plain text with line breaks, or simple HTML for rich text.
    /// </summary>
    public static string ShapeRewrite(string text, string targetType)
    {
      if (string.IsNullOrWhiteSpace(text)) return string.Empty;
      var category = FieldTypeCompatibility.GetCategory(targetType);
      if (category == FieldTypeCompatibility.CategoryRichText)
      {
        // Plain text written for a rich-text field becomes paragraphs; markup is kept as written.
        var trimmed = text.Trim();
        return trimmed.Contains('<') ? trimmed : ConversionText.PlainTextToHtml(trimmed);
      }
      if (category != FieldTypeCompatibility.CategoryText) return text.Trim();
      return FieldTypeCompatibility.IsSingleLine(targetType)
        ? ConversionText.FlattenToSingleLine(ConversionText.HtmlToPlainText(text, false))
        : ConversionText.HtmlToPlainText(text, true);
    }

    /// <summary>The values of a <c>{"values":{"key":"value"}}</c> reply, for the given keys only.</summary>
    public static Dictionary<string, string> ParseRewriteReply(string content, IEnumerable<string> keys)
    {
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      var wanted = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
      if (ParseObject(content)?["values"] is not JObject values) return result;
      foreach (var property in values.Properties())
      {
        if (wanted.Contains(property.Name) && property.Value.Type == JTokenType.String)
          result[property.Name] = (string)property.Value;
      }
      return result;
    }

    /// <summary>
    /// The field, child and merge-source choices of a mapping reply. Entries that name an id, key,
    /// mode, placeholder or type the payload did not offer are dropped and listed in
    /// <see cref="AiMappingReply.Rejected"/>.
    /// </summary>
    public static AiMappingReply ParseMappingReply(string content, AiMappingContext context)
    {
      var reply = new AiMappingReply();
      var root = ParseObject(content);
      if (root == null)
      {
        reply.Rejected.Add("the reply is not a JSON object");
        return reply;
      }

      foreach (var entry in Entries(root["fields"]))
      {
        var field = ReadField(entry, context.TargetFields, context.SourceFields, reply.Rejected, "field");
        if (field == null) continue;
        ReadValues(entry["values"] as JObject, context, field);
        reply.Fields.Add(field);
      }

      foreach (var entry in Entries(root["children"]))
      {
        string componentId = (string)entry["componentId"];
        if (componentId == null || !context.Children.TryGetValue(componentId, out var typeId))
        {
          reply.Rejected.Add("child " + (componentId ?? "(none)") + ": not a child in the payload");
          continue;
        }
        string action = ((string)entry["action"])?.Trim().ToLowerInvariant();
        var child = new AiChildSuggestion { ComponentId = componentId, Action = action };
        if (action == "remove")
        {
          reply.Children.Add(child);
          continue;
        }
        if (action != "move" && action != "convert")
        {
          reply.Rejected.Add("child " + componentId + ": unknown action '" + action + "'");
          continue;
        }
        child.Placeholder = (string)entry["placeholder"];
        // A move keeps the child's type; a convert names the type the placeholder takes.
        Guid? type = action == "move" ? typeId : ReadGuid(entry["targetTypeId"]);
        if (!Accepts(context, child.Placeholder, type, out var problem))
        {
          reply.Rejected.Add("child " + componentId + ": " + problem);
          continue;
        }
        if (action == "convert")
        {
          child.TargetTypeId = type;
          child.Fields = ReadNestedFields(entry["fields"], context, componentId, type.Value, reply.Rejected);
        }
        reply.Children.Add(child);
      }

      foreach (var entry in Entries(root["sources"]))
      {
        string componentId = (string)entry["componentId"];
        if (componentId == null || !context.MergeSources.TryGetValue(componentId, out var typeId))
        {
          reply.Rejected.Add("source " + (componentId ?? "(none)") + ": not a merge source in the payload");
          continue;
        }
        string role = ((string)entry["role"])?.Trim().ToLowerInvariant();
        var source = new AiSourceSuggestion { ComponentId = componentId, Role = role };
        if (role == "merge")
        {
          reply.Sources.Add(source);
          continue;
        }
        if (role != "child")
        {
          reply.Rejected.Add("source " + componentId + ": unknown role '" + role + "'");
          continue;
        }
        source.Placeholder = (string)entry["placeholder"];
        source.TargetTypeId = ReadGuid(entry["targetTypeId"]);
        // Without a new type the source keeps its own, which the placeholder must then take.
        if (!Accepts(context, source.Placeholder, source.TargetTypeId ?? typeId, out var problem))
        {
          reply.Rejected.Add("source " + componentId + ": " + problem);
          continue;
        }
        if (source.TargetTypeId.HasValue)
          source.Fields = ReadNestedFields(entry["fields"], context, componentId, source.TargetTypeId.Value, reply.Rejected);
        reply.Sources.Add(source);
      }
      return reply;
    }

    /// <summary>
    /// The fields a converted child maps onto its new type, from that child's own field keys; the
    /// values of each are kept under the child's id by language.
    /// </summary>
    private static List<AiFieldSuggestion> ReadNestedFields(JToken entries, AiMappingContext context, string componentId, Guid typeId, List<string> rejected)
    {
      var fields = new List<AiFieldSuggestion>();
      if (!context.TypeFields.TryGetValue(typeId, out var targets)) return fields;
      context.ComponentFields.TryGetValue(componentId, out var sources);
      context.ComponentLanguages.TryGetValue(componentId, out var languages);
      foreach (var entry in Entries(entries))
      {
        var field = ReadField(entry, targets, sources ?? new Dictionary<string, string>(), rejected, componentId + " field");
        if (field == null) continue;
        if (field.Mode == ConversionModes.Generate && entry["values"] is JObject values)
        {
          var byLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          foreach (var value in values.Properties())
          {
            if (value.Value.Type == JTokenType.String && languages != null && languages.Contains(value.Name))
              byLanguage[value.Name] = (string)value.Value;
          }
          if (byLanguage.Count > 0) field.Values[componentId] = byLanguage;
        }
        fields.Add(field);
      }
      return fields;
    }

    /// <summary>One field entry whose target, mode and source the given maps offer; null when it does not.</summary>
    private static AiFieldSuggestion ReadField(JObject entry, IDictionary<string, string> targets, IDictionary<string, string> sources, List<string> rejected, string label)
    {
      string target = (string)entry["target"];
      if (target == null || !targets.ContainsKey(target) || !Guid.TryParse(target, out var targetId))
      {
        rejected.Add(label + " " + (target ?? "(none)") + ": not a target field in the payload");
        return null;
      }
      string mode = ((string)entry["mode"])?.Trim().ToLowerInvariant();
      if (mode == null || !FieldModes.Contains(mode))
      {
        rejected.Add(label + " " + target + ": unknown mode '" + mode + "'");
        return null;
      }
      var field = new AiFieldSuggestion { TargetFieldId = targetId, Mode = mode, Reason = (string)entry["reason"] };
      if (mode == ConversionModes.Copy || mode == ConversionModes.Convert)
      {
        string source = (string)entry["source"];
        if (source == null || !sources.ContainsKey(source))
        {
          rejected.Add(label + " " + target + ": not a source key in the payload");
          return null;
        }
        field.SourceKey = source;
      }
      else if (mode == ConversionModes.Generate)
      {
        // Unknown keys among the sources a value is based on are left out.
        field.Uses = Entries<JValue>(entry["uses"])
          .Where(v => v.Type == JTokenType.String && sources.ContainsKey((string)v))
          .Select(v => (string)v)
          .ToList();
      }
      return field;
    }

    /// <summary>
    /// The generated values of a top-level field, by component key and language, for the slots the
    /// payload offered. A value given by language alone belongs to the default component.
    /// </summary>
    private static void ReadValues(JObject values, AiMappingContext context, AiFieldSuggestion field)
    {
      if (field.Mode != ConversionModes.Generate || values == null) return;
      foreach (var property in values.Properties())
      {
        if (property.Value is JObject byLanguage)
        {
          if (context.Slots.TryGetValue(property.Name, out var slotLanguages))
            AddValues(field, property.Name, slotLanguages, byLanguage.Properties());
        }
        else if (context.DefaultComponent != null && context.Slots.TryGetValue(context.DefaultComponent, out var defaultLanguages))
          AddValues(field, context.DefaultComponent, defaultLanguages, new[] { property });
      }
    }

    private static void AddValues(AiFieldSuggestion field, string component, HashSet<string> languages, IEnumerable<JProperty> values)
    {
      foreach (var value in values)
      {
        if (value.Value.Type != JTokenType.String || !languages.Contains(value.Name)) continue;
        if (!field.Values.TryGetValue(component, out var byLanguage))
          field.Values[component] = byLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        byLanguage[value.Name] = (string)value.Value;
      }
    }

    /// <summary>Whether the named target placeholder takes the type; an empty allowed set takes any.</summary>
    private static bool Accepts(AiMappingContext context, string placeholder, Guid? typeId, out string problem)
    {
      problem = null;
      if (placeholder == null || !context.Placeholders.TryGetValue(placeholder, out var allowed))
        problem = "placeholder '" + placeholder + "' is not in the payload";
      else if (!typeId.HasValue)
        problem = "no component type named";
      else if (allowed.Count > 0 && !allowed.Contains(typeId.Value))
        problem = "placeholder '" + placeholder + "' does not take that type";
      return problem == null;
    }

    private static Guid? ReadGuid(JToken token)
    {
      return token?.Type == JTokenType.String && Guid.TryParse((string)token, out var id) ? id : null;
    }

    private static IEnumerable<JObject> Entries(JToken token) => Entries<JObject>(token);

    private static IEnumerable<T> Entries<T>(JToken token) where T : JToken
    {
      return token is JArray array ? array.OfType<T>() : Enumerable.Empty<T>();
    }

    /// <summary>The JSON object of a reply; text around it, such as a code fence, is ignored.</summary>
    private static JObject ParseObject(string content)
    {
      if (string.IsNullOrWhiteSpace(content)) return null;
      int start = content.IndexOf('{');
      int end = content.LastIndexOf('}');
      if (start < 0 || end <= start) return null;
      try
      {
        return JObject.Parse(content.Substring(start, end - start + 1));
      }
      catch (Newtonsoft.Json.JsonException)
      {
        return null;
      }
    }
  }
}
