/*
 * Readies a subscription for one viewer: the anchor's problem sentence and kind are always filled
 * in, but only the owner keeps the anchor in the filter.
 */
using System;

namespace Ixrovik.Triggers
{
    internal static class TriggerSubscriptionAnswers
    {
        internal static AgentTriggerSubscription ForViewer(
            AgentTriggerSubscription subscription,
            string ownerUserName,
            string viewerUserName)
        {
            if (subscription == null) throw new ArgumentNullException(nameof(subscription));
            // These read the anchor, so they must run before it is stripped below.
            subscription.FilterProblem = TriggerPathAnchors.ProblemOf(subscription.Filter);
            subscription.FilterProblemKind = TriggerPathAnchors.ProblemKindOf(subscription.Filter);

            // A blank owner name matches nobody, so every viewer then gets the filter without its
            // anchor.
            var own = !string.IsNullOrWhiteSpace(ownerUserName)
                      && string.Equals(ownerUserName.Trim(), viewerUserName?.Trim(),
                          StringComparison.OrdinalIgnoreCase);
            if (!own) subscription.Filter = TriggerPathAnchors.WithoutAnchor(subscription.Filter);
            return subscription;
        }
    }
}
