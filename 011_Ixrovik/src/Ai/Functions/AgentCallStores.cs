using System.Text.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Reads store identities out of a tool call's own arguments.
    ///
    /// A store is named by a string value under a store property: <c>store</c>,
    /// <c>storeId</c>, <c>database</c>, <c>db</c>, or any lowerCamel name ending in
    /// <c>Store</c>. Parsing is best effort: a call that cannot be read as JSON is
    /// said to name nothing rather than to fail.
    /// </summary>
    internal static class AgentCallStores
    {
        /// <summary>
        /// Matched case-insensitively; the suffix rule in IsStoreProperty is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> StoreProperties = new(StringComparer.OrdinalIgnoreCase)
        {
            "store", "storeId", "database", "db"
        };

        /// <summary>
        /// Every store name a call's arguments carry, in canonical store form
        /// (<see cref="ContractAgentReads.StoreIdNamed"/>) when there is one,
        /// trimmed otherwise.
        /// </summary>
        /// <param name="arguments">
        /// The call's arguments exactly as the model sent them.
        /// </param>
        internal static IReadOnlyCollection<string> Named(string? arguments)
        {
            // Ordinal so that stores differing only in case stay distinct once canonicalised.
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return names;
            }

            // A call is untrusted input; a body nested past any plausible call shape
            // stops being searched rather than being followed down the stack.
            try
            {
                // The parser's depth limit makes over-deep input throw, and that is caught below;
                // Walk's own limit of 32 stops the search earlier without failing.
                using var document = JsonDocument.Parse(arguments, new JsonDocumentOptions
                {
                    MaxDepth = 128,
                    AllowTrailingCommas = true
                });
                Walk(document.RootElement, 0, names);
            }
            catch (JsonException)
            {
                // Unreadable is said to name nothing.
            }

            return names;
        }

        private static void Walk(JsonElement element, int depth, HashSet<string> named)
        {
            // Deeper values are ignored, so a store name nested more than 32 levels down is not
            // reported.
            if (depth > MaxDepth)
            {
                return;
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    Walk(item, depth + 1, named);
                }

                return;
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (var property in element.EnumerateObject())
            {
                // A string under a store property names a store; anything else is
                // searched further.
                if (property.Value.ValueKind == JsonValueKind.String && IsStoreProperty(property.Name))
                {
                    var value = property.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // A name with no canonical store form is kept trimmed, so unknown stores
                        // are still reported.
                        named.Add(ContractAgentReads.StoreIdNamed(value) ?? value.Trim());
                    }

                    // A string store value is never searched further.
                    continue;
                }

                Walk(property.Value, depth + 1, named);
            }
        }

        /// <summary>
        /// Requires a lowercase first letter and more than "Store" alone, so "Store" or "MyStore"
        /// do not match through this rule.
        /// </summary>
        private static bool IsStoreProperty(string name) =>
            StoreProperties.Contains(name) ||
            // Names such as targetStore, sourceStore or destinationStore.
            (name.Length > "Store".Length &&
             name.EndsWith("Store", StringComparison.Ordinal) &&
             char.IsLower(name[0]));

        private const int MaxDepth = 32;
    }
}
