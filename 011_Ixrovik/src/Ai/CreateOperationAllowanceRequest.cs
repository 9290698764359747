/*
 * Carries the store, agent id, item id, operation type and scope type for an operation allowance
 * request.
 */
using System;

namespace Ixrovik.Ai
{
    public class CreateOperationAllowanceRequest
    {
        public string Store { get; set; }
        public Guid AgentId { get; set; }
        public string ItemId { get; set; }
        public string OperationType { get; set; }
        public string ScopeType { get; set; }
    }
}
