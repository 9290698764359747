/*
 * Reads agent profile data straight from store rows through ContractAgentReads. CollectModels
 * finds the profile item and walks its subtree depth-first. It adds one model for each item with a
 * non-blank "Model Name" field, preferring the model returned by the supplied resolver.
 * TryCategoryOf returns a category's display name and uses its index among its parent's children
 * as its order. Child listings are awaited synchronously through ListingBridge.Wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Reads the agent profile model list and the knowledge category ordering
    /// out of the agent profile item by walking the store directly.
    /// </summary>
    internal static class AgentProfileItemFallback
    {
        /// <summary>Field the <c>AI Model</c> content model carries the model id in.</summary>
        internal const string ModelNameField = "Model Name";

        internal static string StoreOf(string databaseName)
        {
            return ContractAgentReads.StoreIdNamed(databaseName);
        }

        internal static void CollectModels(
            string storeId, Guid selectedId, Func<Guid, AiModelDto> typedModel, List<AiModelDto> models)
        {
            // The target list is required, but a missing profile item simply leaves it unchanged.
            if (models == null) throw new ArgumentNullException("models");

            AgentItemRow profile = ContractAgentReads.ItemById(storeId, selectedId);
            if (profile == null) return;

            // The walk is pre-order, so a model name on the profile item itself comes before any
            // from its children.
            Walk(storeId, profile.Id, profile.Locale, typedModel, models);
        }

        internal static string ModelNameOf(string storeId, Guid itemId)
        {
            AgentItemRow row = ContractAgentReads.ItemById(storeId, itemId);
            return row == null
                ? null
                : ContractAgentReads.FieldValueOf(storeId, row.Id, row.Locale, null, ModelNameField);
        }

        internal static bool TryCategoryOf(
            string storeId, Guid categoryId, string locale, out string displayName, out int order)
        {
            displayName = null;
            order = 0;
            if (categoryId == Guid.Empty) return false;

            // A locale-specific lookup is tried first; if it finds nothing or a different item,
            // the lookup by id alone is used.
            AgentItemRow category = ContractAgentReads.Describe(storeId, categoryId, locale, 0);
            if (category == null || category.Id != categoryId)
                category = ContractAgentReads.ItemById(storeId, categoryId);
            if (category == null) return false;

            displayName = category.DisplayName;
            // The order is zero-based, so the third child of its parent gets 2.
            order = PositionAmongSiblings(storeId, category);
            return true;
        }

        // ---- tree walk ------------------------------------------------------

        private static void Walk(
            string storeId,
            Guid itemId,
            string locale,
            Func<Guid, AiModelDto> typedModel,
            List<AiModelDto> models)
        {
            string modelName = ContractAgentReads.FieldValueOf(storeId, itemId, locale, null, ModelNameField);
            if (!string.IsNullOrWhiteSpace(modelName))
            {
                // Prefer the typed model resolved for this id; otherwise build one
                // from the id and the name carried here.
                AiModelDto typed = typedModel != null ? typedModel(itemId) : null;
                // Only the fallback model built here gets the trimmed name; a resolved model is
                // added exactly as the resolver returned it.
                models.Add(typed ?? new AiModelDto { Id = itemId, Name = modelName.Trim() });
            }

            IReadOnlyList<AgentItemRow> children = ListingBridge.Wait(
                ContractAgentReads.ChildrenAsync(storeId, itemId, locale, version: 0));
            // A null listing ends this branch without affecting sibling branches.
            if (children == null) return;

            foreach (AgentItemRow child in children)
                Walk(storeId, child.Id, locale, typedModel, models);
        }

        private static int PositionAmongSiblings(string storeId, AgentItemRow row)
        {
            // An item with no parent, a missing listing, or an item not found among its siblings
            // all give 0, the same as a first child.
            if (row.ParentId == Guid.Empty) return 0;

            IReadOnlyList<AgentItemRow> siblings = ListingBridge.Wait(
                ContractAgentReads.ChildrenAsync(storeId, row.ParentId, row.Locale, version: 0));
            if (siblings == null) return 0;

            for (int i = 0; i < siblings.Count; i++)
            {
                if (siblings[i].Id == row.Id) return i;
            }

            return 0;
        }
    }
}
