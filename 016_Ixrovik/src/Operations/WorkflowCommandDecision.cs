namespace Ixrovik.Operations
{
    /// <summary>
    /// Structured capability answer for the generic content-command path.
    /// </summary>
    public sealed class WorkflowCommandDecision
    {
        /// <summary>
        /// Allowed and Reason are independent settable properties; nothing here ties a Reason to a
        /// refusal.
        /// </summary>
        public bool Allowed { get; set; }
        public string Reason { get; set; }

    }
}
