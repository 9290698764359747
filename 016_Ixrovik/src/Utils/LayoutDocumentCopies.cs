/*
 * Builds a deep copy of a layout document by walking document, devices, renderings, each
 * rendering's personalization rule set, its rules, and each rule's conditions and actions,
 * creating a new object at every level. Each level checks its required collections first and
 * throws ArgumentException on a null one, so an incomplete tree fails the whole copy instead of
 * yielding a half-copied result. Lists and string maps are rebuilt, so edits to the copy's
 * collections do not reach the source.
 */
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Utils;

internal static class LayoutDocumentCopies
{
    /// <summary>
    /// The source document itself is dereferenced without a null check, so a null document raises
    /// NullReferenceException rather than ArgumentException.
    /// </summary>
    internal static LayoutDocument CopyLayout(LayoutDocument source)
    {
        if (source.Devices == null || source.Extensions == null)
            throw new ArgumentException("A layout requires device and extension collections.", nameof(source));

        // HasDefinition is passed to the constructor and the rest is set by initializer; devices
        // keep their source order.
        return new LayoutDocument(source.HasDefinition)
        {
            Kind = source.Kind,
            Extensions = CopyDictionary(source.Extensions, nameof(source)),
            Devices = source.Devices.Select(CopyDevice).ToList()
        };
    }

    private static DeviceLayout CopyDevice(DeviceLayout source)
    {
        // Select hands each list element straight in, so a null entry in Devices is rejected here.
        if (source == null || source.Renderings == null || source.Extensions == null)
            throw new ArgumentException("Every layout device requires rendering and extension collections.");

        return new DeviceLayout
        {
            DeviceId = source.DeviceId,
            LayoutId = source.LayoutId,
            Extensions = CopyDictionary(source.Extensions, nameof(source)),
            Renderings = source.Renderings.Select(CopyRendering).ToList()
        };
    }

    private static RenderingLayout CopyRendering(RenderingLayout source)
    {
        if (source == null ||
            source.DataSource == null ||
            source.Parameters == null ||
            source.Caching == null ||
            source.Rules == null ||
            source.Extensions == null)
        {
            throw new ArgumentException("Every rendering requires complete neutral layout collections.");
        }

        return new RenderingLayout(source.OriginKind)
        {
            Uid = source.Uid,
            RenderingId = source.RenderingId,
            LayoutItemId = source.LayoutItemId,
            Placeholder = source.Placeholder,
            DataSource = new Ixrovik.Content.ContentReference
            {
                ItemId = source.DataSource.ItemId,
                Raw = source.DataSource.Raw
            },
            Parameters = CopyDictionary(source.Parameters, nameof(source)),
            Caching = new CachingOptions { Cacheable = source.Caching.Cacheable },
            Rules = CopyRules(source.Rules),
            Extensions = CopyDictionary(source.Extensions, nameof(source))
        };
    }

    /// <summary>
    /// No null check on source itself is needed, because CopyRendering has already rejected a null
    /// Rules.
    /// </summary>
    private static PersonalizationRuleSet CopyRules(PersonalizationRuleSet source)
    {
        if (source.Extensions == null || source.Rules == null)
            throw new ArgumentException("A personalization rule set requires rule and extension collections.");

        return new PersonalizationRuleSet
        {
            HasUnsupportedNodes = source.HasUnsupportedNodes,
            Extensions = CopyDictionary(source.Extensions, nameof(source)),
            Rules = source.Rules.Select(CopyRule).ToList()
        };
    }

    private static PersonalizationRule CopyRule(PersonalizationRule source)
    {
        if (source == null || source.Conditions == null || source.Actions == null)
            throw new ArgumentException("Every personalization rule requires condition and action collections.");

        return new PersonalizationRule
        {
            Uid = source.Uid,
            Name = source.Name,
            Conditions = source.Conditions.Select(CopyCondition).ToList(),
            Actions = source.Actions.Select(CopyAction).ToList()
        };
    }

    /// <summary>
    /// Recurses through Children, so nested condition groups are copied to any depth; every child
    /// must pass the same null checks, and each nesting level adds a stack frame.
    /// </summary>
    private static PersonalizationCondition CopyCondition(PersonalizationCondition source)
    {
        if (source == null || source.Parameters == null || source.Children == null)
            throw new ArgumentException("Every personalization condition requires parameter and child collections.");

        return new PersonalizationCondition
        {
            Kind = source.Kind,
            DefinitionId = source.DefinitionId,
            Uid = source.Uid,
            Parameters = CopyDictionary(source.Parameters, nameof(source)),
            Children = source.Children.Select(CopyCondition).ToList()
        };
    }

    private static PersonalizationAction CopyAction(PersonalizationAction source)
    {
        if (source == null || source.Parameters == null)
            throw new ArgumentException("Every personalization action requires a parameter collection.");

        return new PersonalizationAction
        {
            DefinitionId = source.DefinitionId,
            Uid = source.Uid,
            Parameters = CopyDictionary(source.Parameters, nameof(source))
        };
    }

    /// <summary>
    /// Rebuilds the pairs into a new dictionary with ordinal, case-sensitive keys whatever comparer
    /// the source used. For example, a source that matched "color" against key "Color"
    /// case-insensitively no longer does so in the copy. A sequence that repeats a key makes
    /// ToDictionary throw ArgumentException.
    /// </summary>
    private static Dictionary<string, string> CopyDictionary(
        IEnumerable<KeyValuePair<string, string>> values,
        string parameterName)
    {
        return values.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal) ?? throw new ArgumentNullException(parameterName);
    }
}
