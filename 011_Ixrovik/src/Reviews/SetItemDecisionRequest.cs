/*
 * Carries a decision on one item, located by store, assignment, item ID, language and optional
 * version.
 */
namespace Ixrovik.Reviews
{
    public class SetItemDecisionRequest
    {
        public string Store { get; set; }
        public string AssignmentId { get; set; }
        public string ItemId { get; set; }
        public string ItemLanguage { get; set; }
        public int? ItemVersion { get; set; }
        public string Decision { get; set; }
    }
}
