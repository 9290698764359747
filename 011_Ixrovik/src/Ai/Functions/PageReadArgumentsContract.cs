/*
 * Parses and describes the exact page coordinate for the page-read tools, reusing the mutation
 * contract's schema builder and its Arguments type. AddSchemaProperties builds the mutation
 * schema, then drops the layout layer and rewrites two descriptions. TryParsePlaceholders and
 * TryParsePersonalization parse the JSON, check its members against the page fields plus
 * componentId, and hand the coordinate to TryParsePage. That method validates each field by its
 * own rules, and ReadPage then returns a described page row only when it matches that coordinate.
 * Because TryParsePage never sets LayoutLayer, read arguments always carry the default "final".
 */
using Ixrovik.Ai.Clients;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// The shared argument shape of the page-read tools (get-placeholders,
    /// get-ui-components, get-view-items, get-component-personalization):
    /// the same exact page coordinate the mutation tools use, so a tool
    /// call cannot resolve the page on a sibling store.
    /// </summary>
    public static class PageReadArgumentsContract
    {
        public const string PlaceholdersToolName = "get-placeholders";
        public const string PersonalizationToolName = "get-component-personalization";

        /// <summary>
        /// The required coordinate fields only, so layoutLayer is absent from the allowed list that
        /// the read parsers pass to UnknownArgument.
        /// </summary>
        public static IReadOnlyList<string> PageFields => PageMutationArgumentsContract.RequiredCoordinateFields;

        /// <summary>Adds the strict page coordinate to a read tool's schema.</summary>
        public static void AddSchemaProperties(IDictionary<string, GptFunctionParameter> properties)
        {
            PageMutationArgumentsContract.AddSchemaProperties(properties);
            // Reads target committed page content; the overlay/layout
            // layers belong to the mutation tools alone.
            properties.Remove("layoutLayer");
            // These indexer lookups depend on the entries added by the mutation schema builder.
            // Only the description text changes; type and name stay as built there.
            properties["pageStore"].description =
                "Exact content store id of the page, as the page's rows name it under 'store'.";
            properties["pageVersion"].description =
                "Exact nonnegative page version; 0 reads the latest version.";
        }

        public sealed class PlaceholdersArguments
        {
            public PageMutationArgumentsContract.Arguments Page { get; set; }

            /// <summary>The paragraph container to examine; null/empty is the page root.</summary>
            public string ComponentId { get; set; }
        }

        public sealed class PersonalizationArguments
        {
            public PageMutationArgumentsContract.Arguments Page { get; set; }

            public string ComponentId { get; set; }
        }

        public static bool TryParsePlaceholders(
            string json, out PlaceholdersArguments parsed, out string error)
        {
            parsed = null;
            Newtonsoft.Json.Linq.JObject value = AgentToolArguments.ParseObject(json);
            if (value == null)
            {
                error = "get-placeholders takes one argument object with the page coordinate";
                return false;
            }

            // UnknownArgument's result becomes the error. Because of the short-circuit,
            // TryParsePage runs only when it returned null, and TryParsePage then overwrites error
            // with its own outcome.
            error = AgentToolArguments.UnknownArgument(
                value, PageFields.Concat(new[] { "componentId" }).ToArray(), null);
            if (error != null || !TryParsePage(value, out PageMutationArgumentsContract.Arguments page, out error))
            {
                return false;
            }

            Newtonsoft.Json.Linq.JToken containerToken = value.GetValue(
                "componentId", StringComparison.Ordinal);
            string containerId = null;
            // An absent or JSON-null componentId means the page root. A string is trimmed, and an
            // empty result also means the root. Any other token type fails. For example, " "
            // becomes null (root), "abc" fails, and a GUID string is kept in trimmed form without
            // being normalized.
            if (containerToken is not null && containerToken.Type != Newtonsoft.Json.Linq.JTokenType.Null)
            {
                containerId = containerToken.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? ((string)containerToken).Trim()
                    : null;
                if (containerId is null || (containerId.Length > 0 && !System.Guid.TryParse(containerId, out _)))
                {
                    error = "componentId must be a component GUID, or empty for the page root";
                    return false;
                }
            }

            parsed = new PlaceholdersArguments
            {
                Page = page,
                ComponentId = string.IsNullOrEmpty(containerId) ? null : containerId
            };
            return true;
        }

        public static bool TryParsePersonalization(
            string json, out PersonalizationArguments parsed, out string error)
        {
            parsed = null;
            Newtonsoft.Json.Linq.JObject value = AgentToolArguments.ParseObject(json);
            if (value == null)
            {
                error = "get-component-personalization takes one argument object with the page coordinate";
                return false;
            }

            error = AgentToolArguments.UnknownArgument(
                value, PageFields.Concat(new[] { "componentId" }).ToArray(), null);
            if (error != null || !TryParsePage(value, out PageMutationArgumentsContract.Arguments page, out error))
            {
                return false;
            }

            // ExactString yields null for non-string tokens, so a numeric componentId is reported
            // as missing. Unlike placeholders, an empty value is an error here rather than the
            // page root.
            string componentId = PageMutationArgumentsContract.ExactString(value, "componentId")?.Trim();
            if (string.IsNullOrEmpty(componentId) || !System.Guid.TryParse(componentId, out _))
            {
                error = "componentId is required: the GUID of the component on the page";
                return false;
            }

            parsed = new PersonalizationArguments { Page = page, ComponentId = componentId };
            return true;
        }

        public static bool TryParsePage(
            Newtonsoft.Json.Linq.JObject value,
            out PageMutationArgumentsContract.Arguments page,
            out string error)
        {
            page = null;
            error = null;
            // The JSON token must be of Integer type and equal 1. A float such as 1.0 has Float
            // type and fails, and a null value object also fails here.
            if (value?["coordinateVersion"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(value["coordinateVersion"].ToString(), out long coordinateVersion)
                || coordinateVersion != PageMutationArgumentsContract.CurrentCoordinateVersion)
            {
                error = "coordinateVersion 1 is required with the page coordinate (pageStore, pageId, pageLanguage, pageVersion)";
                return false;
            }

            // Store validation is delegated to ExactStoreOf, and any null it returns is treated as
            // a missing store.
            string pageStore = AgentToolArguments.ExactStoreOf(value, "pageStore");
            if (pageStore == null)
            {
                error = "'pageStore' is required: the exact content store id of the page (as the page's rows name it under 'store')";
                return false;
            }

            // Leading or trailing whitespace is rejected rather than trimmed, and the all-zero
            // GUID is refused.
            string pageId = PageMutationArgumentsContract.ExactString(value, "pageId");
            if (string.IsNullOrWhiteSpace(pageId)
                || !string.Equals(pageId, pageId.Trim(), StringComparison.Ordinal)
                || !Guid.TryParse(pageId, out Guid pageGuid)
                || pageGuid == Guid.Empty)
            {
                error = "pageId must be the page's non-empty GUID; paths are not accepted";
                return false;
            }

            // The locale must be at most 50 characters, must not be the "*" wildcard, must have no
            // surrounding whitespace and must contain no NUL character.
            string pageLanguage = PageMutationArgumentsContract.ExactString(value, "pageLanguage");
            if (string.IsNullOrWhiteSpace(pageLanguage)
                || pageLanguage.Length > 50
                || string.Equals(pageLanguage, "*", StringComparison.Ordinal)
                || !string.Equals(pageLanguage, pageLanguage.Trim(), StringComparison.Ordinal)
                || pageLanguage.IndexOf('\0') >= 0)
            {
                error = "pageLanguage must be the page's exact locale";
                return false;
            }

            // The range check keeps the value within 0..int.MaxValue, so the checked cast below
            // cannot overflow. Zero is allowed and acts as "latest" in ReadPage.
            if (value["pageVersion"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(value["pageVersion"].ToString(), out long pageVersion)
                || pageVersion < 0 || pageVersion > int.MaxValue)
            {
                error = "pageVersion must be a nonnegative integer (0 reads the latest version)";
                return false;
            }

            page = new PageMutationArgumentsContract.Arguments
            {
                PageStore = pageStore,
                PageId = pageGuid,
                PageLanguage = pageLanguage,
                PageVersion = checked((int)pageVersion)
            };
            return true;
        }

        /// <summary>
        /// The agent's descriptive read of its editing page AT ITS VERSION,
        /// through the contract view: the agent's own latest edits included
        /// (the same crossed revisions and plus-minusses as its writes). A
        /// write-basis key is granted ONLY when the page exists at EXACTLY
        /// the coordinate the agent targets - a different version than the
        /// latest describe falls back to must never mint a basis key at the
        /// wrong revision.
        /// </summary>
        public static AgentItemRow ReadPage(PageMutationArgumentsContract.Arguments page)
        {
            if (page == null)
            {
                return null;
            }

            AgentItemRow described = ContractAgentReads.Describe(
                page.PageStore,
                page.PageId,
                page.PageLanguage,
                page.PageVersion);
            // Each identity part of the described row must match ordinally. The version must match
            // only when a nonzero version was requested. For example, a request for version 3 that
            // comes back as version 4 returns null, while a request for 0 accepts any nonnegative
            // version Describe returns.
            if (described == null
                || described.Id != page.PageId
                || !string.Equals(described.StoreId, page.PageStore, StringComparison.Ordinal)
                || !string.Equals(described.Locale, page.PageLanguage, StringComparison.Ordinal)
                || described.Version < 0
                || (page.PageVersion != 0 && described.Version != page.PageVersion))
            {
                return null;
            }

            return described;
        }
    }
}
