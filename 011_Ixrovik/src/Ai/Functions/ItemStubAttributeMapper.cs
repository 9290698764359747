using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Projects one item to a caller-selected attribute subset. Used by the
/// item child, descendant, search-results, referrer, and outgoing-link
/// projections.
/// </summary>
public static class ItemStubAttributeMapper
{
    /// <summary>The shared tool schema fragment: wire name, array of declared-closed names, per-tool default.</summary>
    public static GptFunctionParameter CreateParameter(IReadOnlyList<string> defaults)
    {
        // Enum limits the model to the declared names, while the description states this tool's
        // defaults.
        return new GptFunctionParameter
            {
                type = "array",
                description = ItemStubAttributes.BuildParameterDescription(defaults),
                items = new ArrayItems
                {
                    type = "string",
                    Enum = ItemStubAttributes.All.ToList()
                }
            };
    }

    /// <summary>Caller attributes over a read surface's memory row (hierarchy, version info, store metadata).</summary>
    public static JObject Project(AgentItemRow row, IReadOnlyList<string> attributes,
        Func<AgentItemRow, bool> hasLayout = null, Func<AgentItemRow, string> icon = null)
    {
        // Each tool's BuildRow emits only the requested keys. The switch resolves them, and a name
        // with no case becomes null.
        return ItemStubAttributes.BuildRow(attributes, attribute => attribute switch
        {
            ItemStubAttributes.Id => new JValue(row.Id),
            ItemStubAttributes.Name => ToToken(row.Name),
            ItemStubAttributes.DisplayName => ToToken(row.DisplayName),
            ItemStubAttributes.Path => ToToken(row.AddressPath),
            ItemStubAttributes.ParentId => new JValue(row.ParentId),
            ItemStubAttributes.TypeKey => ToToken(row.TypeKey),
            ItemStubAttributes.TemplateName => ToToken(row.TypeName),
            ItemStubAttributes.Language => ToToken(row.Locale),
            ItemStubAttributes.Version => new JValue((long)row.Version),
            ItemStubAttributes.HasLayout => hasLayout is null ? JValue.CreateNull() : new JValue(hasLayout(row)),
            ItemStubAttributes.HasChildren => new JValue(row.HasChildren),
            ItemStubAttributes.Icon => ToToken(icon?.Invoke(row)),
            // Emitted from the row, never input-only, so a projection of a
            // cross-store query can be fetched again verbatim.
            ItemStubAttributes.Store => ToToken(row.StoreId),
            _ => JValue.CreateNull()
        });
    }

    /// <summary>Caller attributes over a contract descriptor (search results).</summary>
    public static JObject Project(ContentItemDescriptor item, IReadOnlyList<string> attributes,
        Func<ContentItemDescriptor, bool> hasLayout = null, Func<ContentItemDescriptor, string> icon = null)
    {
        return ItemStubAttributes.BuildRow(attributes, attribute => attribute switch
        {
            ItemStubAttributes.Id => new JValue(item.Id),
            ItemStubAttributes.Name => ToToken(item.Name),
            ItemStubAttributes.DisplayName => ToToken(item.DisplayName),
            ItemStubAttributes.Path => ToToken(item.Path),
            ItemStubAttributes.ParentId => new JValue(item.ParentId),
            ItemStubAttributes.TypeKey => ToToken(item.TypeKey
                                                  ?? ContractAgentReads.KeyOf(item.StoreId, item.TemplateId)),
            ItemStubAttributes.TemplateName => ToToken(item.TemplateName),
            ItemStubAttributes.Language => ToToken(item.LanguageName),
            ItemStubAttributes.Version => new JValue((long)item.Version),
            ItemStubAttributes.HasLayout => hasLayout is null ? JValue.CreateNull() : new JValue(hasLayout(item)),
            ItemStubAttributes.HasChildren => new JValue(item.HasChildren),
            ItemStubAttributes.Icon => ToToken(icon?.Invoke(item)),
            // Emitted from the row, never input-only, so a projection of a
            // cross-store query can be fetched again verbatim.
            ItemStubAttributes.Store => ToToken(item.StoreId),
            _ => JValue.CreateNull()
        });
    }

    /// <summary>
    /// The "unresolved" row for one link whose target is unresolvable: every
    /// requested attribute is null except the id, which is carried when the
    /// source link knew it.
    /// </summary>
    public static JObject ProjectUnresolved(Guid knownTargetId, IReadOnlyList<string> attributes)
    {
        return ItemStubAttributes.BuildRow(attributes, attribute => attribute switch
        {
            // The id is the one thing the source link already knew, so the
            // unresolved row still carries it.
            ItemStubAttributes.Id => knownTargetId == Guid.Empty ? JValue.CreateNull() : new JValue(knownTargetId),
            _ => JValue.CreateNull()
        });
    }

    private static JToken ToToken(string value)
    {
        return value is null ? JValue.CreateNull() : new JValue(value);
    }

}

/// <summary>
/// The one item-row attribute vocabulary every item-returning function
/// shares. Parsing stays with each tool — each owns its default — but the
/// wire vocabulary, its validation, and its parameter description are
/// defined exactly once, here. Each projection's name lives in this class,
/// and its resolution in <see cref="ItemStubAttributeMapper"/>.
/// </summary>
public static class ItemStubAttributes
{
    // Every attribute a row can carry, in canonical order.
    public const string Id = "id";
    public const string Name = "name";
    public const string DisplayName = "displayName";
    public const string Path = "path";
    public const string ParentId = "parentId";
    public const string TypeKey = "typeKey";
    public const string TemplateName = "templateName";
    public const string Language = "language";
    public const string Version = "version";
    public const string HasLayout = "hasLayout";
    public const string HasChildren = "hasChildren";
    public const string Icon = "icon";
    public const string Store = "store";

    /// <summary>
    /// This order is the output key order of every row and of Parse's result, whatever order the
    /// caller gave.
    /// </summary>
    public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[]
    {
        Id, Name, DisplayName, Path, ParentId, TypeKey, TemplateName, Language, Version, HasLayout, HasChildren,
        Icon, Store
    });

    // Per-tool default attribute lists.
    public static readonly IReadOnlyList<string> ChildDefaults = Array.AsReadOnly(new[]
    {
        Id, Name, TemplateName, HasLayout, HasChildren
    });

    public static readonly IReadOnlyList<string> DescendantDefaults = Array.AsReadOnly(new[]
    {
        Id, Name, Path, ParentId, TypeKey, TemplateName, Language, Version, HasLayout, HasChildren
    });

    public static readonly IReadOnlyList<string> SearchDefaults = Array.AsReadOnly(new[]
    {
        Id, Name, Path, TypeKey, TemplateName, Language, HasLayout
    });

    public static readonly IReadOnlyList<string> ReferrerDefaults = Array.AsReadOnly(new[]
    {
        Id, Name, Path, TemplateName, Language, Icon, Store
    });

    public static readonly IReadOnlyList<string> OutgoingLinkDefaults = Array.AsReadOnly(new[]
    {
        Id, Name, Path
    });
    /// <summary>
    /// Validates an "attributes" argument: an omitted or null value selects
    /// the given defaults; a single string or an array of strings selects
    /// those names, each a declared member of All, in canonical order.
    /// </summary>
    public static ItemStubAttributeParseResult Parse(JToken attributesToken, IReadOnlyList<string> defaults)
    {
        // An empty defaults list is allowed and yields rows with no keys.
        if (defaults == null) throw new ArgumentNullException(nameof(defaults));
        if (attributesToken is null || attributesToken.Type == JTokenType.Null)
        {
            return ItemStubAttributeParseResult.Success(defaults);
        }

        var requested = new List<string>();
        if (attributesToken is JArray array)
        {
            foreach (var element in array)
            {
                var text = ExtractAttributeName(element);
                // Non-string, unreadable and blank elements are skipped rather than refused.
                if (!string.IsNullOrWhiteSpace(text)) requested.Add(text.Trim());
            }
        }
        else
        {
            var text = ExtractAttributeName(attributesToken);
            if (!string.IsNullOrWhiteSpace(text)) requested.Add(text.Trim());
        }

        // If every element was blank or unreadable, the defaults apply, the same as when the
        // argument is omitted.
        if (requested.Count == 0) return ItemStubAttributeParseResult.Success(defaults);

        // Matching ignores case, so "ID" is accepted. Unknown names are reported once each, in the
        // caller's spelling.
        var unknown = requested
            .Where(value => !All.Contains(value, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unknown.Count > 0)
        {
            return ItemStubAttributeParseResult.Failure(
                "Unknown attributes: " + string.Join(", ", unknown) + ". Valid values: " + string.Join(", ", All));
        }

        var requestedSet = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);
        // Duplicates collapse, and the output uses All's canonical spelling and order. For
        // example, ["PATH","id","path"] becomes ["id","path"].
        return ItemStubAttributeParseResult.Success(All.Where(requestedSet.Contains).ToList());
    }

    /// <summary>The tool schema's description text, naming the given per-tool defaults.</summary>
    public static string BuildParameterDescription(IReadOnlyList<string> defaults)
    {
        if (defaults == null) throw new ArgumentNullException(nameof(defaults));
        return "Optional. Which item attributes to include per returned item. "
               + "Defaults to: " + string.Join(", ", defaults) + ". "
               + "Available: " + string.Join(", ", All) + ".";
    }

    /// <summary>
    /// Projects one item by emitting each requested attribute, resolved by
    /// the caller's attribute-to-value function, in <see cref="All"/>'s
    /// canonical order; attributes not requested are absent from the row.
    /// </summary>
    public static JObject BuildRow(IReadOnlyList<string> attributes, Func<string, JToken> valueResolver)
    {
        if (attributes == null) throw new ArgumentNullException(nameof(attributes));
        if (valueResolver == null) throw new ArgumentNullException(nameof(valueResolver));

        // Unknown names in the list are ignored here, because only members of All are looked up.
        var set = new HashSet<string>(attributes, StringComparer.OrdinalIgnoreCase);
        var row = new JObject();
        foreach (var attribute in All)
        {
            // A resolver returning C# null still emits the key, as a JSON null.
            if (set.Contains(attribute)) row.Add(attribute, valueResolver(attribute) ?? JValue.CreateNull());
        }

        return row;
    }

    // A plain string is itself the name; an object is read in the
    // precedence name, id, field, value, so an element without any of them
    // contributes nothing.
    private static string ExtractAttributeName(JToken token)
    {
        if (token is null || token.Type == JTokenType.Null) return null;
        if (token.Type == JTokenType.String) return token.Value<string>();

        if (token is JObject jo)
        {
            string value;
            // "name" and "id" are also attribute names, so {"name":"id"} selects id. A non-string
            // value under one of these keys makes Value<string> throw rather than being skipped.
            foreach (var key in new[] { Name, Id, "field", "value" })
            {
                value = jo[key]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }

        return null;
    }
}

/// <summary>
/// The result of parsing an item function's <c>attributes</c> argument
/// against the shared vocabulary: the validated, canonically ordered
/// attribute names, or a refusal naming the bad ones and the valid set.
/// </summary>
public sealed class ItemStubAttributeParseResult
{
    private ItemStubAttributeParseResult(
        IReadOnlyList<string> attributes,
        string error)
    {
        Attributes = attributes;
        Error = error;
    }

    /// <summary>Canonically ordered attribute names, or null when refused.</summary>
    public IReadOnlyList<string> Attributes { get; }

    /// <summary>The refusal text when the argument is unusable; otherwise null.</summary>
    public string Error { get; }

    internal static ItemStubAttributeParseResult Success(IReadOnlyList<string> attributes)
    {
        return new ItemStubAttributeParseResult(attributes, null);
    }

    internal static ItemStubAttributeParseResult Failure(string error)
    {
        return new ItemStubAttributeParseResult(null, error);
    }
}

/// <summary>
/// The shared hasLayout/icon resolution for item-returning functions.
/// hasLayout is decided by the component providers when available, else by
/// the item's presentation data; icon comes from the item's presentation data.
/// </summary>
internal static class ItemStubProjectionSupport
{
    /// <summary>
    /// The componentsProvider(s) decision answered against the platform's
    /// provider inventory, keyed by the item's own provider id. Exact
    /// coordinate lookups pass the descriptor's store id.
    /// </summary>
    public static bool HasLayoutOnHost(ComponentsProviderFactory componentsProviderFactory,
        ContentItemDescriptor item, string languageName, bool exactCoordinate = false)
    {
        if (item is null) return false;
        // With an exact coordinate, a descriptor whose language does not match exactly, or that
        // has no store, reports no layout instead of answering for another language.
        if (exactCoordinate && !IsExact(item, languageName)) return false;
        if (componentsProviderFactory is null) return HasLayout(item, languageName, exactCoordinate);

        var reference = ContentItemReferences.ToContentItemReference(item);
        // Exact lookups always take the descriptor's store id, overriding any database name the
        // reference derives.
        if (exactCoordinate || string.IsNullOrWhiteSpace(reference.DatabaseName)) reference.DatabaseName = item.StoreId;
        return componentsProviderFactory.CanHandlePage(reference);
    }

    /// <summary>Descriptor convenience over the shared layout-metadata read.</summary>
    public static bool HasLayout(ContentItemDescriptor item, string languageName, bool exactCoordinate = false)
    {
        if (item is null) return false;
        if (exactCoordinate && !IsExact(item, languageName)) return false;
        // Version 0 means latest, so it is passed as null. An explicit version is only forwarded
        // on exact lookups.
        return HasLayout(item.StoreId, item.Id, languageName, exactCoordinate && item.Version > 0 ? item.Version : null);
    }

    /// <summary>Whether the item's presentation data declares a layout.</summary>
    public static bool HasLayout(string store, Guid itemId, string languageName, int? version)
    {
        return ContractAgentReads.PresentationOf(store, itemId, languageName, version)?.HasLayout == true;
    }

    /// <summary>The item's display icon URL resolved from its presentation data.</summary>
    public static string ResolveIcon(ContentItemDescriptor item, string languageName, bool exactCoordinate = false)
    {
        if (item is null) return null;
        if (exactCoordinate && !IsExact(item, languageName)) return null;
        return ResolveIcon(item.StoreId, item.Id, languageName, exactCoordinate && item.Version > 0 ? item.Version : null);
    }

    public static string ResolveIcon(string store, Guid itemId, string languageName, int? version)
    {
        return Helper.ResolveItemIconUrl(ContractAgentReads.PresentationOf(store, itemId, languageName, version)?.Icon, false);
    }

    private static bool IsExact(ContentItemDescriptor item, string language)
    {
        return item is not null
               && !string.IsNullOrWhiteSpace(item.StoreId)
               && item.Version >= 0
               && string.Equals(item.LanguageName, language, StringComparison.Ordinal);
    }
}
