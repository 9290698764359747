using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// One rendering-parameter field.
/// </summary>
[PreserveNames]
public class RenderingParameterFieldDto
{
    /// <summary>
    /// Options is used only for choice inputs and may be null.
    /// </summary>
    public string Name { get; set; }
    public string Title { get; set; }
    public string SectionTitle { get; set; }
    public string Type { get; set; }
    public string InputType { get; set; }
    public List<LookupItemDto> Options { get; set; }
}

/// <summary>
/// The rendering-parameters template id and its fields.
/// </summary>
[PreserveNames]
public class RenderingParametersSchemaResponse
{
    /// <summary>
    /// The template id is a string; Fields lists its parameter fields.
    /// </summary>
    public string ParametersTemplateId { get; set; }
    public List<RenderingParameterFieldDto> Fields { get; set; }
}
