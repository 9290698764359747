/*
 * Carries a task id, project id and status as nullable strings.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class TaskCreatedPayload
{
    public string? TaskId { get; set; }
    public string? ProjectId { get; set; }
    public string? Status { get; set; }
}
