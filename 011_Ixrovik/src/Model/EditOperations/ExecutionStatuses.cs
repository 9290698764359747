namespace Ixrovik.Model.EditOperations;

/// <summary>The execution states an edit operation records.</summary>
public static class ExecutionStatuses
{
    public const string Failed = "failed";
}
