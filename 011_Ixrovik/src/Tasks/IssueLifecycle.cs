/*
 * Validates issue severities, classifies dispositions, detects stale content coordinates, applies
 * action-driven disposition changes and builds collision-resistant hashes, all as static,
 * stateless helpers. Transition calls RequireReason for the actions that need a justification.
 */
namespace Ixrovik.Tasks
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Ixrovik.Models;

    public static class IssueLifecycle
    {
        public static readonly string[] Severities = { "critical", "high", "medium", "low", "info" };

        public static string Severity(string value)
        {
            // A null severity defaults to "medium", and input like " HIGH " becomes "high" before
            // the membership check.
            value = (value ?? "medium").Trim().ToLowerInvariant();
            if (!Severities.Contains(value)) throw new ArgumentException("Unknown issue severity");
            return value;
        }

        public static bool Unresolved(string disposition)
        {
            return disposition == "Open" || disposition == "AwaitingConfirmation";
        }

        public static bool HasUnresolvedContentCoordinate(GoalIssue issue)
        {
            // A Local issue is flagged when any of target item, store or language is set.
            if (issue.SubjectType == "Local") return issue.TargetItemId != null || issue.TargetStore != null || issue.Language != null;
            // Subject types other than Local and ContentItem are always flagged.
            if (issue.SubjectType != "ContentItem") return true;
            try
            {
                // A missing item id is passed as Guid.Empty; the issue is flagged when its stored
                // key differs from the recomputed one or recomputation throws ArgumentException.
                var canonical = QaDomains.PageSubject(issue.TargetStore, issue.TargetItemId ?? Guid.Empty, issue.Language);
                return issue.SubjectKey != canonical;
            }
            catch (ArgumentException) { return true; }
        }

        public static string Transition(string disposition, string mode, string action, string reason, bool producer = false)
        {
            switch (action)
            {
                case "Edit": return disposition;
                case "ChangeResolutionMode": RequireReason(reason); return disposition;
                case "Reopen": return "Open";
                case "Dismiss": RequireReason(reason); return "Dismissed";
                case "Resolve":
                case "ConfirmResolved":
                    // Both resolving actions work only in "Decision" mode, and ConfirmResolved
                    // additionally requires AwaitingConfirmation.
                    if (mode != "Decision") throw new ArgumentException("This issue requires a recheck; dismiss it to accept an exception");
                    if (action == "ConfirmResolved" && disposition != "AwaitingConfirmation") throw new ArgumentException("The issue is not awaiting confirmation");
                    RequireReason(reason); return "Resolved";
                case "VerifyAbsent":
                    if (!producer) throw new UnauthorizedAccessException("Only the QA producer may record recheck evidence");
                    // Recheck evidence keeps a Dismissed issue dismissed and turns any other
                    // disposition into Resolved.
                    return disposition == "Dismissed" ? disposition : "Resolved";
                default: throw new ArgumentException("Unknown issue action");
            }
        }

        private static void RequireReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A reason is required");
        }

        public static string Hash(params string[] parts)
        {
            // Each part is prefixed with its length and a colon, so ("ab","c") gives "2:ab1:c" and
            // ("a","bc") gives "1:a2:bc"; a null part becomes "0:".
            var joined = string.Concat(parts.Select(p => (p ?? "").Length + ":" + p));
            // Yields 64 lowercase hex characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(joined))).Replace("-", "").ToLowerInvariant();
        }
    }
}
