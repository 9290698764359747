/*
 * Helpers that turn dynamic-rendering tool arguments into content references, and the JSON shapes
 * those tools return. Page and rendering arguments are resolved against the store registry exposed
 * by Stores, and both yield null rather than throwing when the store, item id or locale cannot be
 * resolved. ExtensionOf finds the per-store dynamic-renderings extension, and Describe reads a
 * descriptor for a reference. CallerFor wraps entry into the tool user scope in a deferred call.
 * The result classes fix their camelCase wire names through JsonProperty attributes, so renaming a
 * C# property does not change the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.DynamicRenderings;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions.Renderings
{
    internal static class DynamicRenderingToolSupport
    {
        /// <summary>
        /// Reads ContractRowReads.Stores on every access, so callers see the registry held at that
        /// moment. It may be null, which is why every caller below goes through the
        /// null-conditional operator.
        /// </summary>
        public static IContentStores Stores { get { return ContractRowReads.Stores; } }

        /// <summary>
        /// Returns null if the store does not resolve, the store has no editable side, or ItemId is
        /// not a GUID. Language is copied through unchanged, not checked against the store.
        /// </summary>
        public static ContentRef PageRef(LoadItemArgumentsContract.Arguments page)
        {
            // Each step of this chain can yield null: an unknown store and a store without
            // Editable both end in a null editor.
            IEditableContent editor = Stores?.Resolve(page.Store)?.Editable;
            if (editor == null || !Guid.TryParse(page.ItemId, out Guid itemId))
            {
                return null;
            }
            // Version 0 means the current version. Any other number is handed to the editor to
            // build a persisted-version selector, so Version 3 becomes
            // editor.SelectorForPersistedVersion(3).
            VersionSelector selector = page.Version == 0
                ? VersionSelector.Current
                : editor.SelectorForPersistedVersion(page.Version);
            return new ContentRef(page.Store, itemId, page.Language, selector);
        }

        /// <summary>
        /// The locale comes from the store's DefaultLocale, not from the arguments, and the version
        /// is always Current. An unknown store, or one with a blank default locale, gives null.
        /// </summary>
        public static ContentRef RenderingRef(DynamicRenderingToolArguments.RenderingArgs rendering)
        {
            ContentBackend backend = Stores?.Resolve(rendering.Store);
            if (backend == null || string.IsNullOrWhiteSpace(backend.DefaultLocale))
            {
                return null;
            }
            return new ContentRef(rendering.Store, rendering.RenderingId, backend.DefaultLocale, VersionSelector.Current);
        }

        /// <summary>
        /// A null or empty store name returns null without touching extensions. A null extensions
        /// object also gives null.
        /// </summary>
        public static IDynamicRenderingsExtension ExtensionOf(IContentExtensions extensions, string store)
        {
            return string.IsNullOrEmpty(store) ? null : extensions?.Of<IDynamicRenderingsExtension>(store);
        }

        /// <summary>
        /// Passes null through. Otherwise it builds an ItemDescriptor for version 0 with Database
        /// set to the reference's StoreId, and returns whatever ContractServiceReads.Read gives for
        /// it.
        /// </summary>
        public static ContentItemDescriptor Describe(ContentRef reference)
        {
            return reference == null
                ? null
                : ContractServiceReads.Read(new ItemDescriptor(reference.ItemId, reference.Locale, 0) { Database = reference.StoreId }, null, false);
        }

        /// <summary>
        /// The scope is not entered here. The lambda captures context, and Enter runs only if and
        /// when the returned caller invokes it.
        /// </summary>
        public static DynamicRenderingCaller CallerFor(AgentFunctionCallContext context)
        {
            return new DynamicRenderingCaller(() => ToolExecutionUserScope.Enter(context));
        }

        /// <summary>
        /// A null sequence gives an empty array, null entries are skipped, and duplicate ids
        /// collapse to one. For example, [A, null, A, B] yields the two ids A and B.
        /// </summary>
        public static Guid[] Ids(IEnumerable<ContentRef> references)
        {
            return (references ?? Enumerable.Empty<ContentRef>()).Where(r => r != null).Select(r => r.ItemId).Distinct().ToArray();
        }
    }

    /// <summary>
    /// Result of a create call. TemplateId stays null when no template applies, and NeedsPublish is
    /// a Guid array, the same shape that Ids produces.
    /// </summary>
    [PreserveNames]
    public class CreateRenderingResult
    {
        [Newtonsoft.Json.JsonProperty("store")]
        public string Store { get; set; }

        [Newtonsoft.Json.JsonProperty("renderingId")]
        public Guid RenderingId { get; set; }

        [Newtonsoft.Json.JsonProperty("renderingPath")]
        public string RenderingPath { get; set; }

        [Newtonsoft.Json.JsonProperty("kind")]
        public string Kind { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId")]
        public Guid? TemplateId { get; set; }

        [Newtonsoft.Json.JsonProperty("templatePath")]
        public string TemplatePath { get; set; }

        [Newtonsoft.Json.JsonProperty("buildOk")]
        public bool BuildOk { get; set; }

        [Newtonsoft.Json.JsonProperty("diagnostics")]
        public List<DynamicRenderingDiagnostic> Diagnostics { get; set; }

        [Newtonsoft.Json.JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        [Newtonsoft.Json.JsonProperty("approval")]
        public Ixrovik.Renderings.RenderingApprovalInfo Approval { get; set; }

        [Newtonsoft.Json.JsonProperty("insertOptions")]
        public List<string> InsertOptions { get; set; }

        [Newtonsoft.Json.JsonProperty("needsPublish")]
        public Guid[] NeedsPublish { get; set; }
    }

    /// <summary>
    /// Reports Saved and BuildOk as separate flags, so a save can succeed while the build reports
    /// diagnostics.
    /// </summary>
    [PreserveNames]
    public class UpdateRenderingResult
    {
        [Newtonsoft.Json.JsonProperty("store")]
        public string Store { get; set; }

        [Newtonsoft.Json.JsonProperty("renderingId")]
        public Guid RenderingId { get; set; }

        [Newtonsoft.Json.JsonProperty("saved")]
        public bool Saved { get; set; }

        [Newtonsoft.Json.JsonProperty("buildOk")]
        public bool BuildOk { get; set; }

        [Newtonsoft.Json.JsonProperty("diagnostics")]
        public List<DynamicRenderingDiagnostic> Diagnostics { get; set; }

        [Newtonsoft.Json.JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        [Newtonsoft.Json.JsonProperty("approval")]
        public Ixrovik.Renderings.RenderingApprovalInfo Approval { get; set; }
    }

    /// <summary>
    /// Carries both server Code and ClientCode as raw strings alongside the field descriptions.
    /// </summary>
    [PreserveNames]
    public class GetRenderingResult
    {
        [Newtonsoft.Json.JsonProperty("store")]
        public string Store { get; set; }

        [Newtonsoft.Json.JsonProperty("renderingId")]
        public Guid RenderingId { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("path")]
        public string Path { get; set; }

        [Newtonsoft.Json.JsonProperty("kind")]
        public string Kind { get; set; }

        [Newtonsoft.Json.JsonProperty("tenant")]
        public string Tenant { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId")]
        public Guid? TemplateId { get; set; }

        [Newtonsoft.Json.JsonProperty("fields")]
        public List<DynamicRenderingFieldDescription> Fields { get; set; }

        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }

        [Newtonsoft.Json.JsonProperty("clientCode")]
        public string ClientCode { get; set; }

        [Newtonsoft.Json.JsonProperty("contentHash")]
        public string ContentHash { get; set; }

        [Newtonsoft.Json.JsonProperty("approval")]
        public Ixrovik.Renderings.RenderingApprovalInfo Approval { get; set; }
    }

    /// <summary>
    /// Groups list entries under a single store and tenant, so the entries themselves carry
    /// neither.
    /// </summary>
    [PreserveNames]
    public class ListRenderingsResult
    {
        [Newtonsoft.Json.JsonProperty("store")]
        public string Store { get; set; }

        [Newtonsoft.Json.JsonProperty("tenant")]
        public string Tenant { get; set; }

        [Newtonsoft.Json.JsonProperty("renderings")]
        public List<RenderingListEntry> Renderings { get; set; }
    }

    [PreserveNames]
    public class RenderingListEntry
    {
        [Newtonsoft.Json.JsonProperty("renderingId")]
        public Guid RenderingId { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("kind")]
        public string Kind { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId")]
        public Guid? TemplateId { get; set; }

        [Newtonsoft.Json.JsonProperty("hasClientCode")]
        public bool HasClientCode { get; set; }

        [Newtonsoft.Json.JsonProperty("approved")]
        public bool Approved { get; set; }

        [Newtonsoft.Json.JsonProperty("changedSinceApproval")]
        public bool ChangedSinceApproval { get; set; }
    }
}
