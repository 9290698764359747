/*
 * Carries a project id, parent project id and status as nullable strings.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class ProjectCreatedPayload
{
    public string? ProjectId { get; set; }
    public string? ParentProjectId { get; set; }
    public string? Status { get; set; }
}
