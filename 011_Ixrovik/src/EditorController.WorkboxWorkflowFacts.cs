namespace Ixrovik;

public partial class EditorController
{
    /// <summary>
    /// The workflow an item of the work box stands in: served by the item contract, or read from
    /// the loaded workflow.
    /// </summary>
    private sealed class WorkboxWorkflowFacts
    {
        public WorkboxWorkflowFacts(string workflowId, string workflowName, string stateName, bool isFinal, bool isServed)
        {
            WorkflowId = workflowId;
            WorkflowName = workflowName;
            StateName = stateName;
            IsFinal = isFinal;
            IsServed = isServed;
        }

        public string WorkflowId { get; }
        public string WorkflowName { get; }
        public string StateName { get; }
        public bool IsFinal { get; }
        public bool IsServed { get; }
    }
}
