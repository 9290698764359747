#nullable disable
namespace Ixrovik.Models;

/// <summary>One labelled detail of a content integration.</summary>
[PreserveNames]
public class ContentIntegrationDetailDto
{
    public string Label { get; set; }
    public string Value { get; set; }
}
