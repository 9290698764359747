namespace Ixrovik.ComponentConversion;

using System.Xml.Linq;

/// <summary>
/// Personalization rules that would carry over to the conversion target are
/// kept only when they don't reference the source's CONTENT — actions
/// touching DataSource or RenderingItem are contentish and therefore dropped
/// (conservative: dropping is the safe default).
/// </summary>
public static class PersonalizationRuleFilter
{
  private const string DefaultRuleUid = "00000000-0000-0000-0000-000000000000";

  public sealed class Result
  {
    public string RulesXml { get; set; }

    public int Kept { get; set; }

    public int Dropped { get; set; }
  }

  /// <summary>Filters a Presentation/Rules field value.</summary>
  public static Result Filter(string rulesXml)
  {
    var result = new Result();
    // Empty or unparseable input returns zero counts and null RulesXml.
    if (string.IsNullOrWhiteSpace(rulesXml)) return result;

    XDocument document;
    try
    {
      document = XDocument.Parse(rulesXml);
    }
    catch
    {
      return result;
    }

    // The list is materialized before the loop because removing elements while enumerating
    // Descendants would disrupt the enumeration.
    var ruleElements = document.Descendants().Where(e => string.Equals(e.Name.LocalName, "rule", StringComparison.OrdinalIgnoreCase)).ToList();
    foreach (var rule in ruleElements)
    {
      // Sitecore's built-in default rule (all-zero UID) always carries over.
      if (IsDefaultRule(rule)) continue;

      if (ReferencesContent(rule))
      {
        rule.Remove();
        result.Dropped++;
      }
      else
      {
        result.Kept++;
      }
    }

    // RulesXml stays null unless at least one non-default rule survives.
    if (result.Kept > 0)
    {
      result.RulesXml = document.Root?.ToString(SaveOptions.DisableFormatting);
    }

    return result;
  }

  private static bool IsDefaultRule(XElement rule)
  {
    // Braces and spaces are trimmed so that "{0000…}" and the bare form both match the all-zero
    // UID.
    return string.Equals((Attribute(rule, "uid") ?? string.Empty).Trim('{', '}', ' '), DefaultRuleUid, StringComparison.OrdinalIgnoreCase);
  }

  private static bool ReferencesContent(XElement rule)
  {
    var actions = rule.Descendants().Where(e => string.Equals(e.Name.LocalName, "action", StringComparison.OrdinalIgnoreCase));
    return actions.Any(action =>
      !string.IsNullOrWhiteSpace(Attribute(action, "DataSource")) ||
      !string.IsNullOrWhiteSpace(Attribute(action, "RenderingItem")));
  }

  private static string Attribute(XElement element, string localName)
  {
    // Attribute names are matched by local name without regard to case, so namespace prefixes and
    // casing differences do not hide a DataSource or RenderingItem reference.
    return element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value;
  }
}
