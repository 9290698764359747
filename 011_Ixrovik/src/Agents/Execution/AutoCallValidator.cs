using Ixrovik.Ai;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Agents.Execution
{
    /// <summary>The result of classifying one proposed automatic call.</summary>
    public sealed class AutoCallClassification
    {
        public AutoCallRoute Route { get; set; }

        /// <summary>The complete evaluator result the route was decided from.</summary>
        public ApprovalInfo Evaluation { get; set; }

        /// <summary>The tool's declared treatment consulted after the evaluation ran.</summary>
        public AutoCallCategory Category { get; set; } = AutoCallCategory.None;

        /// <summary>
        /// Why the call ended up on its route; the person or reviewer deciding it sees
        /// the reason. null on the Safe route.
        /// </summary>
        public string Reason { get; set; }
    }

    /// <summary>
    /// Pure classification for proposed automatic tool calls. The function is an
    /// indivisible unit of risk: scoping is per invocation inside it. Additive to the
    /// manual chain.
    /// </summary>
    public static class AutoApprovalPolicy
    {
        /// <summary>
        /// Execution moves within one run only toward the person: a route can be
        /// confirmed or narrowed by a recheck at dispatch but never released by one.
        /// </summary>
        public static AutoCallRoute RouteAtDispatch(AutoCallRoute frozen, AutoCallRoute current)
        {
            // Refusal is absolute in either direction: an admitted call that is now
            // refused stays refused, and an already refused call is never promoted.
            if (current == AutoCallRoute.Refuse || frozen == AutoCallRoute.Refuse)
                return AutoCallRoute.Refuse;

            // A call still streaming must not be promoted either.
            if (current == AutoCallRoute.AwaitArguments || frozen == AutoCallRoute.AwaitArguments)
                return AutoCallRoute.Human;

            // A recheck that confirms or narrows the route keeps the frozen route.
            if (Rank(current) <= Rank(frozen))
                return frozen;

            // The recheck saw more risk than was decided on, so the call goes to the person.
            return AutoCallRoute.Human;
        }

        /// <summary>
        /// The order is Safe &lt; Review &lt; anything else. Refuse and AwaitArguments are handled
        /// before Rank is used, so in practice it ranks Human as 2.
        /// </summary>
        private static int Rank(AutoCallRoute route)
            => route == AutoCallRoute.Safe ? 0 : route == AutoCallRoute.Review ? 1 : 2;

        private static AutoCallClassification With(AutoCallClassification result, AutoCallRoute route, string reason)
        {
            // This mutates the shared result and returns it, so the classification's evaluation
            // and category stay attached.
            result.Route = route;
            result.Reason = reason;
            return result;
        }

        /// <summary>
        /// Classifies one proposed automatic call by its complete evaluation.
        /// Side-effect free; every caller-supplied fact is explicit.
        /// </summary>
        public static AutoCallClassification Classify(
            ApprovalInfo evaluation,
            bool isComplete,
            bool requiresApprovalInAutonomousMode,
            AutoCallCategory category,
            bool mcpApprovesEveryWrite)
        {
            // A null category acts as the neutral default.
            category = category ?? AutoCallCategory.None;
            var result = new AutoCallClassification { Evaluation = evaluation, Category = category };

            // The shared gate: incomplete waits, refused ends, everything else goes on
            // to the checks below.
            var gate = AgentApprovalPolicy.DecideGate(evaluation, isComplete);
            // The gate decision is taken before evaluation.Status is read below.
            if (gate == ApprovalGateDecision.AwaitArguments)
                return With(result, AutoCallRoute.AwaitArguments, "Awaiting complete arguments.");
            if (gate == ApprovalGateDecision.Refuse)
                return With(result, AutoCallRoute.Refuse, AgentApprovalPolicy.DescribeRefusal(evaluation));

            // An evaluation the approval check could not finish, and an MCP grant whose
            // contract demands a human act before every change, go to a person.
            if (evaluation.Status == global::ApprovalStatus.Pending)
                return With(result, AutoCallRoute.Human, "The approval check could not finish evaluating this call.");
            // This check runs before the category checks, so an MCP every-write grant outranks a
            // ReviewRequired declaration.
            if (mcpApprovesEveryWrite && evaluation.Status == global::ApprovalStatus.Required)
                return With(result, AutoCallRoute.Human, "The MCP grant asks a human before every change.");

            // A person-only tool goes to a person before review can approve anything.
            if (category.Kind == AutoCallCategoryKind.HumanOnly)
                return With(result, AutoCallRoute.Human, category.Reason);

            // A required write without the always-ask flag goes to review with the evaluator's
            // summary as its reason.
            if (evaluation.Status == global::ApprovalStatus.Required)
            {
                // A required write is never released, even in Bypass mode, when the
                // tool declares that it needs a person.
                if (!requiresApprovalInAutonomousMode)
                    return With(result, AutoCallRoute.Review, evaluation.Summary);
                // Reaching this means the tool is flagged to require approval even in autonomous
                // mode.
                return With(result, AutoCallRoute.Human, "This tool always asks a human, even in Bypass permissions mode.");
            }

            // ReviewRequired is checked only after the Required status, so a not-required call
            // still goes to review.
            if (category.Kind == AutoCallCategoryKind.ReviewRequired)
                return With(result, AutoCallRoute.Review, category.Reason);

            // Only Safe carries a null reason.
            return With(result, AutoCallRoute.Safe, null);
        }
    }
}
