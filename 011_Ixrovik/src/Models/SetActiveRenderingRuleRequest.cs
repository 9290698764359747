#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for choosing the personalization rule a component shows in the session; a blank
/// <see cref="RuleId"/> selects none.
/// </summary>
[PreserveNames]
public class SetActiveRenderingRuleRequest
{
    public ItemDescriptor PageItem { get; set; }
    public string ComponentId { get; set; }
    public string RuleId { get; set; }
}
