using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Codecs;

/// <summary>Reading and writing a Magnolia link list (a multi-value property) as a canonical
/// reference list.</summary>
internal static class MagnoliaLinkLists
{
    /// <summary>The refusal a link list shows when the connector states no workspace for its items.</summary>
    internal const string NoTargetReason = "Magnolia's connector does not state which workspace this link list names items of (a connector before its link facts); Ixrovik shows it read-only. Update the Ixrovik connector in Magnolia, or edit it in Magnolia.";

    /// <summary>The refusal a link list shows when its property is single-valued.</summary>
    internal const string SingleValueReason = "This Magnolia link list holds a single value instead of a list; it is shown read-only.";

    /// <summary>A multi-value property's entries as a reference list, in the stored order, or the
    /// refusal: each entry must name a node of the link's workspace that has an identity Ixrovik shows.</summary>
    public static MagnoliaValueRead Read(MagnoliaLink? link, NodeProperty property, string storeId,
        Func<NodeAddress, Guid?> bound)
    {
        ArgumentNullException.ThrowIfNull(property);

        if (link is null)
        {
            return MagnoliaValueRead.Refused(NoTargetReason);
        }

        if (!property.IsMultiple)
        {
            return MagnoliaValueRead.Refused(SingleValueReason);
        }

        if (property.Type != "String")
        {
            return MagnoliaValueRead.Refused(
                $"This Magnolia link list holds {property.Type} values, not the item identifiers Magnolia's link fields keep; it is shown read-only.");
        }

        var references = new List<ContentReferenceValue>(property.Values.Count);
        foreach (var element in property.Values)
        {
            var target = link.AddressOf(element.ValueKind == System.Text.Json.JsonValueKind.String ? element.GetString() : null);
            if (target is null)
            {
                return MagnoliaValueRead.Refused(link.AssetKeys
                    ? "An entry of this Magnolia list is not an asset's identifier (jcr:{uuid}); the list is shown read-only."
                    : "An entry of this Magnolia link list is not an item's identifier (a path or an external address); the list is shown read-only.");
            }

            if (bound(target) is not { } uuid)
            {
                return MagnoliaValueRead.Refused(
                    "This link names an item Ixrovik does not show (it is not readable, or its identity conflicts); the field is shown read-only.");
            }

            references.Add(new ContentReferenceValue(storeId, uuid.ToString("D"), link.ReferenceKind));
        }

        return MagnoliaValueRead.Of(CanonicalFieldValues.FormatReferenceList(references));
    }

    /// <summary>The NodeAddress each usable entry of a link list names (a multi-value property).
    /// Nothing for a single-valued property.</summary>
    public static IEnumerable<NodeAddress> TargetsOf(MagnoliaLink? link, NodeProperty? property)
    {
        if (link is null || property is not { IsMultiple: true } || property.Type != "String")
        {
            yield break;
        }

        foreach (var element in property.Values)
        {
            if (element.ValueKind != System.Text.Json.JsonValueKind.String) continue;
            var target = link.AddressOf(element.GetString());
            if (target is not null) yield return target;
        }
    }

    // The canonical reference-list line: every entry of the value as its reference, in the stored order.
    public static IEnumerable<ContentReferenceValue> ReferencesOf(string? canonical) =>
        CanonicalFieldValues.TryParseReferenceList(canonical, out var references)
            ? references
            : [];

    /// <summary>The value's entries as the property write that replaces the multi-value property,
    /// each entry spelled by the link's key form, or the refusal when an entry names no item of the
    /// link's workspace.</summary>
    public static (PropertyWrite? Write, string? Refusal, bool Updated) Write(MagnoliaLink link, string canonical,
        string storeId, Func<Guid, NodeAddress?> resolved)
    {
        ArgumentNullException.ThrowIfNull(link);
        if (!CanonicalFieldValues.TryParseReferenceList(canonical, out var references))
        {
            return (null, "The value is not a list of link references.", false);
        }

        var spelled = new List<string>(references.Count);
        foreach (var reference in references)
        {
            if (!StringComparer.Ordinal.Equals(reference.Store, storeId))
            {
                return (null, $"An entry names an item of another store ({reference.Store}); Magnolia links only its own items.", true);
            }

            if (!Guid.TryParseExact(reference.Target, "D", out var uuid) || resolved(uuid) is not { } target
                || target.Workspace != link.Workspace)
            {
                return (null, $"An entry names no item of Magnolia's '{link.Workspace}' workspace, which this field links into.", true);
            }

            spelled.Add(link.Spell(target));
        }

        return (PropertyWrite.Multiple("String", spelled), null, false);
    }
}
