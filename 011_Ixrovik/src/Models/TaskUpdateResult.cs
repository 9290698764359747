using System;
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Outcome of a task update as the store saw it: the status before and after the write, and the
/// goals whose issue revisions the change moved.
/// </summary>
[PreserveNames]
public class TaskUpdateResult
{
    public string? PreviousStatus { get; set; }
    public string? CurrentStatus { get; set; }
    public List<IssueGoalRevision>? AffectedIssueGoals { get; set; }

    public bool StatusChanged => !string.Equals(PreviousStatus, CurrentStatus, StringComparison.OrdinalIgnoreCase);

    public bool TransitionsToDone =>
        !string.Equals(PreviousStatus, "Done", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(CurrentStatus, "Done", StringComparison.OrdinalIgnoreCase);
}
