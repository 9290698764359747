#nullable disable
namespace Ixrovik.Models;

/// <summary>A link to another Edit Manual section by id and title.</summary>
[PreserveNames]
public class ManualRelatedSectionDto
{
    public string Id { get; set; }
    public string Title { get; set; }
}
