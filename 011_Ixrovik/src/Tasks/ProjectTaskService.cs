namespace Ixrovik.Tasks;

using Models;

/// <summary>
/// PreserveNames keeps property names stable for serialization.
/// </summary>
[PreserveNames]
public class ProjectWithPermission
{
    public Project Project { get; set; }
    public string Permission { get; set; }
    public ProjectOverviewSummary Overview { get; set; }
}

/// <summary>
/// Rollup for the most common project view: enough to scan many projects
/// without fetching their tasks. It carries counts and a total, never task lists.
/// </summary>
[PreserveNames]
public class ProjectOverviewSummary
{
    /// <summary>
    /// Counts per status; Total is carried separately, not derived from these fields here.
    /// </summary>
    public ProjectTaskCounts TaskCounts { get; set; }
    public ProjectAttentionSummary Attention { get; set; }
    public int DirectSubprojectCount { get; set; }
}

[PreserveNames]
public class ProjectTaskCounts
{
    public int Total { get; set; }
    public int Todo { get; set; }
    public int Waiting { get; set; }
    public int InProgress { get; set; }
    public int Review { get; set; }
    public int Done { get; set; }
}

[PreserveNames]
public class ProjectAttentionSummary
{
    /// <summary>
    /// Attention counts per reason; Total is carried separately, not derived from these fields
    /// here.
    /// </summary>
    public int Total { get; set; }
    public int Blocked { get; set; }
    public int Approval { get; set; }
    public int Input { get; set; }
    public int Failed { get; set; }
    public int Budget { get; set; }
    public int Capacity { get; set; }
}
