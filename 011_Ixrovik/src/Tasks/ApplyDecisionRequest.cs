using System;
using System.Collections.Generic;

namespace Ixrovik.Tasks;

/// <summary>
/// Applies a decision task: the templates chosen become tasks.
/// </summary>
[PreserveNames]
public class ApplyDecisionRequest
{
    public Guid DecisionTaskId { get; set; }
    public List<Guid>? SelectedTemplateIds { get; set; }
}
