using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>The rule that separates a slot field from any other on a graph content type, shared by reading,
/// rendering and writing so the three can never disagree about which fields hold the graph.</summary>
internal static class SlotModel
{
    /// <summary>The declared fields that hold the graph: a Ixrovik link many, or a configured link one.</summary>
    public static IEnumerable<CdaContentTypeField> GetSlotFields(
        CdaContentType contentType, ContentfulOptions options)
        => contentType.Fields.Where(f => !f.Omitted
            && ((f.Type == "Array" && f.Items?.Type == "Link" && f.Items.LinkType != "Asset")
                || IsSingleSlot(contentType, f, options)));

    /// <summary>A one-link field that holds one entry in place of the placeholder it maps to, named by the same
    /// content type as the field configured for its exact content-type slot id.</summary>
    public static bool IsSingleSlot(
        CdaContentType contentType, CdaContentTypeField field, ContentfulOptions options)
        => field.Type == "Link"
            && field.LinkType == "Entry"
            && !string.Equals(field.Id, options.ParentField, StringComparison.Ordinal)
            && !string.Equals(field.Id, options.OwnerField, StringComparison.Ordinal)
            && options.SingleSlots is { Length: > 0 } singleSlots
            && singleSlots.Contains(contentType.Sys.Id + "." + field.Id, StringComparer.Ordinal);

    /// <summary>True when the contentful field holds one link rather than a list of them.</summary>
    public static bool HoldsOne(CdaContentTypeField slot) => slot.Type == "Link";

    /// <summary>The content types this slot field accepts, whichever shape it takes on the wire.</summary>
    public static HashSet<string> LinkContentTypes(CdaContentTypeField slot, StringComparer comparer)
        => (HoldsOne(slot) ? slot.Validations : slot.Items?.Validations ?? [])
            .SelectMany(v => v.LinkContentType ?? []).ToHashSet(comparer);

    /// <summary>The slot's key in a branch's placeholders - its configured mapping, else its own field id. Kind and
    /// the placeholder keys are the branch's vocabulary; field ids are the mechanism.</summary>
    public static string PlaceholderKeyFor(CdaContentTypeField field, ContentfulOptions options)
        => options.SlotMappings.TryGetValue(field.Id, out var key) ? key : field.Id;

    /// <summary>The slot field a placeholder key names - by its mapping, else by field id - or null when the content
    /// type has no such slot. Keeps the rule that makes <see cref="PlaceholderKeyFor"/> total.</summary>
    public static CdaContentTypeField? SlotForPlaceholder(
        CdaContentType contentType, string placeholderKey, ContentfulOptions options)
        => GetSlotFields(contentType, options).FirstOrDefault(f =>
            string.Equals(PlaceholderKeyFor(f, options), placeholderKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the content type declares slots, so a transform may compose it.</summary>
    public static bool Composes(CdaContentType contentType, ContentfulOptions options)
        => GetSlotFields(contentType, options).Any()
            || ContentfulSpaceSnapshot.IsPageType(contentType, options);
}
