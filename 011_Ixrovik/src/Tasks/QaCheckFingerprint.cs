/*
 * Builds a check's fingerprint by hashing its key, kind, target mode, revision, scope and subject;
 * instructions count only for Review checks.
 */
using Ixrovik.Models;

namespace Ixrovik.Tasks
{
    public static class QaCheckFingerprint
    {
        public static string Calculate(QaCheckDefinition check, string scope, string subject)
        {
            return IssueLifecycle.Hash(
                check.Key,
                check.Kind,
                check.TargetMode,
                check.ImplementationRevision,
                check.Kind == "Review" ? check.Instructions : null,
                scope,
                subject);
        }
    }
}
