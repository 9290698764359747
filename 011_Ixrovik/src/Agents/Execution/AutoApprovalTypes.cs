namespace Ixrovik.Agents.Execution;

/// <summary>One independent review's raw decision.</summary>
public enum AutoReviewDecision
{
    /// <summary>
    /// Raw decision of a single reviewer; several reviews may combine into one route.
    /// </summary>
    Allow,
    RequireHuman,
    Deny
}

/// <summary>How a recorded approval is bound to the call it approves.</summary>
public enum ApprovalBindingMode
{
    /// <summary>
    /// Strict and Mcp tighten how an approval must match the exact call it was granted for.
    /// </summary>
    RecordedApproval,
    Mcp,
    Strict,

    /// <summary>Binds the approval to no call, so any call and any arguments are covered.</summary>
    None
}

/// <summary>What the approval gate decides for a tool call.</summary>
public enum ApprovalGateDecision
{
    /// <summary>
    /// AwaitArguments means the call cannot be judged yet because its arguments are incomplete.
    /// </summary>
    Execute,
    AwaitArguments,
    RequireApproval,
    Refuse
}

/// <summary>The auto-approval category a call falls into.</summary>
public enum AutoCallCategoryKind
{
    /// <summary>
    /// None means the call needs no automatic review category; HumanOnly calls can never be
    /// auto-approved.
    /// </summary>
    None,
    HumanOnly,
    ReviewRequired
}

/// <summary>The route a call takes through automatic approval.</summary>
public enum AutoCallRoute
{
    Safe,
    Review,
    Human,
    Refuse,
    AwaitArguments
}

/// <summary>Result of the check made right before an automatic call is dispatched.</summary>
public enum AutoDispatchCheckOutcome
{
    /// <summary>
    /// Human parks the call for manual approval instead of dispatching it; Fail stops it.
    /// </summary>
    Proceed,
    Human,
    Fail
}

/// <summary>Result of executing an automatically routed call.</summary>
public enum AutoExecutionOutcome
{
    /// <summary>
    /// ParkedForApproval means execution handed the call back to a human instead of finishing it.
    /// </summary>
    Completed,
    ParkedForApproval
}
