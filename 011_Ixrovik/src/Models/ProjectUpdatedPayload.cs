/*
 * Carries one nullable string project id and nothing else.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class ProjectUpdatedPayload
{
    public string? ProjectId { get; set; }
}
