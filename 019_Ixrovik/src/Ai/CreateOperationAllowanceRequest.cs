using System;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Request model for creating operation allowances.
    /// </summary>
    public class CreateOperationAllowanceRequest
    {
        /// <summary>
        /// AgentId is not nullable, so an omitted value arrives as Guid.Empty.
        /// </summary>
        public Guid AgentId { get; set; }
        public string ItemId { get; set; }
        public string OperationType { get; set; }
        public string ScopeType { get; set; }
    }
}
