/*
 * Holds plain data for a project as a caller sees it: the project, a permission string and an
 * overview. The overview has task counts by status, attention counts by reason and a direct
 * subproject count. None of these classes contain logic.
 */
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    [PreserveNames]
    public class ProjectWithPermission
    {
        public Project Project { get; set; }
        public string Permission { get; set; }
        public ProjectOverviewSummary Overview { get; set; }
    }

    [PreserveNames]
    public class ProjectOverviewSummary
    {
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
        /// Like the task counts, this Total is set on its own and not computed from the reason
        /// counts.
        /// </summary>
        public int Total { get; set; }
        public int Blocked { get; set; }
        public int Approval { get; set; }
        public int Input { get; set; }
        public int Failed { get; set; }
        public int Budget { get; set; }
        public int Capacity { get; set; }
    }
}
