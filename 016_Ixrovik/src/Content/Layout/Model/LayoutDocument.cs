/*
 * Mutable tree describing a page layout: devices hold renderings, and each rendering holds a
 * datasource reference, parameters, caching options and a personalization rule set whose
 * conditions can nest. The document, device, rendering and rule-set levels each carry an
 * Extensions string map, and every list and dictionary starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Content.Layout.Model
{
    /// <summary>Portable layout document model.</summary>
    public sealed class LayoutDocument
    {
        public List<DeviceLayout> Devices { get; set; } = new();
        public Dictionary<string, string> Extensions { get; set; } = new();

        /// <summary>
        /// HasDefinition has no setter and is fixed here, so changing it means building a new
        /// document, while Kind can be reassigned at any time.
        /// </summary>
        public LayoutDocument(bool hasDefinition = false)
        {
            HasDefinition = hasDefinition;
        }

        public bool HasDefinition { get; }
        public LayoutKind Kind { get; set; }
    }

    public sealed class DeviceLayout
    {
        public Guid DeviceId { get; set; }
        public Guid? LayoutId { get; set; }
        public List<RenderingLayout> Renderings { get; set; } = new();
        public Dictionary<string, string> Extensions { get; set; } = new();
    }

    public sealed class RenderingLayout
    {
        /// <summary>
        /// OriginKind defaults to Shared and can only be set through this constructor.
        /// </summary>
        public RenderingLayout(LayoutKind originKind = LayoutKind.Shared)
        {
            OriginKind = originKind;
        }

        public LayoutKind OriginKind { get; }
        public Guid Uid { get; set; }
        public Guid? RenderingId { get; set; }
        public Guid? LayoutItemId { get; set; }
        public string? Placeholder { get; set; }
        public ContentReference DataSource { get; set; } = new();
        /// <summary>
        /// Parameters is typed as read-only, so changing a value means assigning a whole new
        /// dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public CachingOptions Caching { get; set; } = new();
        public PersonalizationRuleSet Rules { get; set; } = new();
        public Dictionary<string, string> Extensions { get; set; } = new();
    }

    public sealed class CachingOptions
    {
        /// <summary>
        /// Three states are possible: null, true or false.
        /// </summary>
        public bool? Cacheable { get; set; }
    }

    public sealed class PersonalizationRuleSet
    {
        public List<PersonalizationRule> Rules { get; set; } = new();
        public Dictionary<string, string> Extensions { get; set; } = new();
        /// <summary>
        /// A plain flag on the rule set; nothing in these types sets or reads it.
        /// </summary>
        public bool HasUnsupportedNodes { get; set; }
    }

    /// <summary>One personalization branch.</summary>
    public sealed class PersonalizationRule
    {
        public string? Uid { get; set; }
        public string? Name { get; set; }
        public List<PersonalizationCondition> Conditions { get; set; } = new();
        public List<PersonalizationAction> Actions { get; set; } = new();
    }

    public sealed class PersonalizationCondition
    {
        /// <summary>
        /// Kind defaults to "condition", and Children lets conditions nest to any depth, each child
        /// with its own Kind and parameters.
        /// </summary>
        public string Kind { get; set; } = "condition";
        public Guid? DefinitionId { get; set; }
        public string? Uid { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new();
        public List<PersonalizationCondition> Children { get; set; } = new();
    }

    public sealed class PersonalizationAction
    {
        public Guid? DefinitionId { get; set; }
        public string? Uid { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new();
    }
}
