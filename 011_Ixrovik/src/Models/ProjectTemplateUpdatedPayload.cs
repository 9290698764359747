namespace Ixrovik.Models;

/// <summary>
/// Carries one nullable string project template id and nothing else.
/// </summary>
[PreserveNames]
public class ProjectTemplateUpdatedPayload
{
    public string? ProjectTemplateId { get; set; }
}
