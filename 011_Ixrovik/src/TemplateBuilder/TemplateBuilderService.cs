/*
 * Declares request shapes for creating, loading and updating a template. Create and update
 * requests carry a name, icon, base template ids as strings and sections, each holding field
 * requests; a load request only identifies the template. TemplateBuilderIds exposes the field type
 * id by forwarding to WellKnownNativeTypes.
 */
namespace Ixrovik.TemplateBuilder;

internal static class TemplateBuilderIds
{
    /// <summary>
    /// Read from WellKnownNativeTypes.FieldTypeDefinition on each access rather than stored.
    /// </summary>
    internal static Guid TemplateFieldType => Ixrovik.Content.WellKnownNativeTypes.FieldTypeDefinition;
}

[PreserveNames]
public class TemplateBuilderFieldRequest
{
    public string Name { get; set; }
    public string Type { get; set; }
    public string Source { get; set; }
    public bool Shared { get; set; }
    public bool Unversioned { get; set; }
    public string Validation { get; set; }
    public string Title { get; set; }
    public string ShortDescription { get; set; }
    /// <summary>
    /// SortOrder and DefaultValue are strings like the other field settings; nothing in these
    /// classes parses them.
    /// </summary>
    public string SortOrder { get; set; }
    public string DefaultValue { get; set; }
}

[PreserveNames]
public class TemplateBuilderSectionRequest
{
    public string Name { get; set; }
    public List<TemplateBuilderFieldRequest> Fields { get; set; }
}

[PreserveNames]
public class TemplateBuilderCreateRequest
{
    public Ixrovik.Operations.ItemDescriptor? Parent { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public List<string> BaseTemplateIds { get; set; }
    public List<TemplateBuilderSectionRequest> Sections { get; set; }
    public bool CreateStandardValues { get; set; }
    public bool OpenStandardValues { get; set; }
}

[PreserveNames]
public class TemplateBuilderLoadRequest
{
    public Ixrovik.Operations.ItemDescriptor? Template { get; set; }
}

[PreserveNames]
public class TemplateBuilderUpdateRequest
{
    public Ixrovik.Operations.ItemDescriptor? Template { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public List<string> BaseTemplateIds { get; set; }
    public List<TemplateBuilderSectionRequest> Sections { get; set; }
    /// <summary>
    /// Unlike the create request, an update identifies an existing template instead of a parent and
    /// has no OpenStandardValues flag.
    /// </summary>
    public bool CreateStandardValues { get; set; }
}
