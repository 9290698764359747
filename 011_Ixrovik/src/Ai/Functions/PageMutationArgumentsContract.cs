using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Argument contract for the page mutation tools: one exact page coordinate (store, GUID,
    /// locale, version) plus an optional layout layer, with no inference of any part.
    /// </summary>
    public static class PageMutationArgumentsContract
    {
        /// <summary>
        /// TryParse accepts only this value; any other coordinateVersion, including 0 or 2, is
        /// refused rather than read as an older shape.
        /// </summary>
        public const int CurrentCoordinateVersion = 1;

        // The layoutLayer values are Visual.LayoutLayer's wire form.
        public static readonly string[] RequiredCoordinateFields = new[]
        {
            "coordinateVersion",
            "pageStore",
            "pageId",
            "pageLanguage",
            "pageVersion"
        };

        /// <summary>
        /// The full allowed member set: the five required coordinate fields plus the optional
        /// layoutLayer, in that order.
        /// </summary>
        public static readonly string[] CoordinateFields = RequiredCoordinateFields
            .Concat(new[] { LayoutLayerField })
            .ToArray();

        public const string AddToolName = "add-component";
        public const string RemoveToolName = "remove-component";
        public const string MoveToolName = "move-components";
        public const string PersonalizeToolName = "personalize-component";
        /// <summary>
        /// The layoutLayer argument name: the layer of the stack to change,
        /// per Visual.LayoutLayer ("final" the surface this version's own
        /// layout is saved into, "shared" head draft, no fallback).
        /// </summary>
        public const string LayoutLayerField = "layoutLayer";

        /// <summary>Adds the canonical page coordinate to a page mutation tool's schema.</summary>
        public static void AddSchemaProperties(IDictionary<string, GptFunctionParameter> properties)
        {
            // The descriptions here are what the model reads; they should match the checks in
            // TryParse, which enforces them regardless of the schema.
            properties["coordinateVersion"] = new GptFunctionParameter
            {
                type = "integer",
                description = "Page coordinate contract marker; must be 1."
            };
            properties["pageStore"] = new GptFunctionParameter
            {
                type = "string",
                description = "Exact owning content store identity."
            };
            properties["pageId"] = new GptFunctionParameter
            {
                type = "string",
                description = "Exact non-empty page GUID; paths are not accepted."
            };
            properties["pageLanguage"] = new GptFunctionParameter
            {
                type = "string",
                description = "Exact page locale; wildcards and ambient locale inference are not accepted."
            };
            properties["pageVersion"] = new GptFunctionParameter
            {
                type = "integer",
                description = "Exact nonnegative page version; latest-version inference is not accepted."
            };
            // The enum limits what the schema advertises, but TryParse still rejects any other
            // value, including a different casing such as "Final".
            properties[LayoutLayerField] = new GptFunctionParameter
            {
                type = "string",
                // final is each version's own layout (local, the default);
                // shared reaches every version that has not detached -
                // Visual.LayoutLayer's two layers, agent-reachable. Each
                // names its own layout (name, branch, revision) and the
                // reply names the target.
                description = "Optional layout layer to change: 'final' "
                    + "(default, this version's own layout) or 'shared' (the "
                    + "layout every version and language shares). Read the "
                    + "page at that layer first (get-page-content).",
                Enum = new List<string> { "final", "shared" }
            };
        }

        /// <summary>
        /// Requires exactly the strict page coordinate object.
        /// </summary>
        public static bool TryParse(
            string json,
            out Arguments parsed,
            out JObject value,
            out string error)
        {
            parsed = null;
            value = null;
            error = null;

            try
            {
                // Duplicate names make parsing throw, so a repeated key cannot silently override
                // an earlier one with the last value.
                value = JObject.Parse(
                    json,
                    new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
            }
            catch
            {
                // Any parse failure, including malformed JSON or a top-level array or scalar,
                // collapses into this single message.
                error = "One exact page mutation argument object is required";
                return false;
            }

            // Each required name must occur exactly once in exact casing; "pageId" together with
            // "PageId" counts as two and is rejected, and so is "PageId" alone.
            foreach (string name in RequiredCoordinateFields)
            {
                // Case-preserving: the distinct-casing guard rejects first.
                List<JProperty> properties = value.Properties()
                    .Where(property => string.Equals(
                        property.Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (properties.Count != 1 || !string.Equals(
                    properties[0].Name,
                    name,
                    StringComparison.Ordinal))
                {
                    error =
                        $"Canonical page mutation field '{name}' is required exactly once";
                    return false;
                }
            }

            JToken versionToken = value["coordinateVersion"];
            // The token type must be Integer, so "1" as a string or 1.0 as a float is refused even
            // though its text would parse.
            if (versionToken is null
                || versionToken.Type != JTokenType.Integer
                || !long.TryParse(
                    value["coordinateVersion"].ToString(),
                    out long coordinateVersion)
                || coordinateVersion != CurrentCoordinateVersion)
            {
                error =
                    "coordinateVersion 1 is required; legacy page mutation arguments are inactive";
                return false;
            }

            string pageStore = ExactString(value, "pageStore");
            // The store id is taken verbatim: no surrounding whitespace, at most 450 characters,
            // and no NUL, so it cannot be matched loosely later.
            if (string.IsNullOrWhiteSpace(pageStore)
                || pageStore.Length > 450
                || !string.Equals(
                    pageStore,
                    pageStore.Trim(),
                    StringComparison.Ordinal)
                || pageStore.IndexOf('\0') >= 0)
            {
                error = "An exact page store identity is required";
                return false;
            }

            string pageId = ExactString(value, "pageId");
            // Trimming and Guid.Empty are checked explicitly because Guid.TryParse alone would
            // accept the all-zero GUID and a padded string.
            if (string.IsNullOrWhiteSpace(pageId)
                || !string.Equals(pageId, pageId.Trim(), StringComparison.Ordinal)
                || !Guid.TryParse(pageId, out Guid pageGuid)
                || pageGuid == Guid.Empty)
            {
                error = "A non-empty page GUID is required; paths are inactive";
                return false;
            }

            string pageLanguage = ExactString(value, "pageLanguage");
            // "*" is refused so a single call can never target every language at once.
            if (string.IsNullOrWhiteSpace(pageLanguage)
                || pageLanguage.Length > 50
                || string.Equals(pageLanguage, "*", StringComparison.Ordinal)
                || !string.Equals(
                    pageLanguage,
                    pageLanguage.Trim(),
                    StringComparison.Ordinal)
                || pageLanguage.IndexOf('\0') >= 0)
            {
                error = "An exact page locale is required";
                return false;
            }

            JToken versionValue = value["pageVersion"];
            // A JSON integer larger than long fails TryParse here; the int.MaxValue cap lets the
            // checked cast below never throw.
            if (versionValue is null
                || versionValue.Type != JTokenType.Integer
                || !long.TryParse(
                    value["pageVersion"].ToString(),
                    out long pageVersion)
                || pageVersion < 0
                || pageVersion > int.MaxValue)
            {
                error = "pageVersion must be an exact nonnegative integer";
                return false;
            }

            // The layer selector is the one legal optional member.
            // Case-preserving: the distinct-casing guard rejects first.
            string layoutLayer = "final";
            // Matched case-insensitively so that "LayoutLayer" or a duplicate in two casings is
            // rejected, not ignored as an unknown member.
            List<JProperty> layerSelectors = value.Properties()
                .Where(property => string.Equals(
                    property.Name, LayoutLayerField, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (layerSelectors.Count > 0)
            {
                // A casing mismatch or duplicates yield null, which then fails the final/shared
                // test, so only the exact member with an exact value passes.
                layoutLayer = layerSelectors.Count == 1
                    && layerSelectors[0].Name == LayoutLayerField
                        ? ExactString(value, LayoutLayerField)
                        : null;
                if (layoutLayer != "final"
                    && layoutLayer != "shared")
                {
                    error = $"{LayoutLayerField} must be exactly " +
                        "'final' or 'shared' when supplied";
                    return false;
                }
            }

            // Unknown members are not rejected here; callers that need a closed set must also call
            // HasOnlyProperties with CoordinateFields.
            parsed = new Arguments
            {
                PageStore = pageStore,
                PageId = pageGuid,
                PageLanguage = pageLanguage,
                PageVersion = checked((int)pageVersion),
                LayoutLayer = layoutLayer
            };
            return true;
        }

        /// <summary>
        /// The agent-side half of the free layout: the read run the model
        /// inspected for this layer, asserted at apply. Null means the
        /// call named no read - refused, because a layout may not change
        /// unread (the model commits its claim).
        /// </summary>
        public static AgentLayoutExpectation LayoutRead(
            Arguments arguments, string pageName, out string refusal)
        {
            refusal = null;
            // A null arguments object and a layer with no recorded read both come out as null and
            // produce the same refusal, which tells the model to read the page first.
            AgentLayoutExpectation read = arguments == null
                ? null
                : AgentWriteBasis.Layout(
                    arguments.ToCoordinate(), arguments.LayoutLayer);
            if (read is null)
            {
                refusal = AgentWriteBasis.PageReadFirst(
                    pageName, arguments?.LayoutLayer ?? "final");
            }
            return read;
        }

        /// <summary>
        /// The two-phase form (project.models lesson, AgentWriteBasis):
        /// the read-only reason is adjudicated BEFORE mutation, so a page
        /// with a fresh over-the-page read still refuses with "not
        /// changeable" - a layout edit never fails it-wasn't-read once a
        /// successful view override exists.
        /// </summary>
        public static async System.Threading.Tasks.Task<(AgentLayoutExpectation Layout, string Refusal)>
            LayoutReadAsync(
                Arguments arguments,
                string pageName,
                Func<Ixrovik.ComponentProviders.IComponentsProvider> provider)
        {
            // Unlike LayoutRead, this checks read-only status only when there is no read, so a
            // layout that cannot be changed reports that rather than asking for a read.
            string layer = arguments?.LayoutLayer ?? "final";
            AgentLayoutExpectation read = arguments == null
                ? null
                : AgentWriteBasis.Layout(arguments.ToCoordinate(), layer);
            if (read is not null)
            {
                return (read, null);
            }
            string reason = await AgentWriteBasis
                .LayoutReadOnlyReasonAsync(provider?.Invoke(), layer);
            string refusal = reason != null
                ? AgentWriteBasis.LayoutNotChangeable(reason)
                : AgentWriteBasis.PageReadFirst(pageName, layer);
            return (null, refusal);
        }

        /// <summary>
        /// Bridge: the model's graded READ item (read with the provider)
        /// in the apply layer's base-coordinate shape. Null when the named
        /// item is not in the read set at all - a component the model
        /// never inspected. A read-path component (no placement in the
        /// layout) enters unplaced: the journal binder's signal for a
        /// personalization group riding the graded component id.
        /// </summary>
        public static List<CompositionBaseComponent> ComponentsAsRead(
            AgentLayoutExpectation layout,
            IEnumerable<string> componentIds,
            Func<string, string> contentRevisionOf = null)
        {
            List<CompositionBaseComponent> result =
                new List<CompositionBaseComponent>();
            // All or nothing: a single id with no placement in the read layout makes the whole
            // result null, never a partial list.
            foreach (string id in componentIds ?? Enumerable.Empty<string>())
            {
                AgentPlacementRead placement = layout?.Placement(id);
                if (placement is null)
                {
                    return null;
                }
                result.Add(new CompositionBaseComponent
                {
                    Id = placement.Id,
                    Slot = placement.Slot,
                    ContentRevision = contentRevisionOf?.Invoke(id)
                });
            }
            return result;
        }

        /// <summary>
        /// Adopts a page's real layout write (head draft or version
        /// stack): the agent's ledger row becomes the actually written
        /// revision, prior expectation asserted, attempt identity fencing
        /// - never adopted at the review gate.
        /// </summary>
        public static void LayoutWritten(
            Arguments arguments,
            EditOperation operation,
            Action<IList<AgentPlacementRead>> change)
        {
            ContentConditionalWriteReceipt receipt = operation?.ContentWriteReceipt;
            // Only a real, non-delete receipt updates the ledger, so a call that did not write
            // leaves the recorded read unchanged.
            if (arguments == null || receipt is null || receipt.Deleted)
            {
                return;
            }

            ContentEditCoordinate coordinate = arguments.ToCoordinate();
            // The layer names its own layout: the identity written (a
            // final surface's own identity, the context's shared key, or
            // the "unfenced-save" name of the catalog's own layout), read
            // back by get-page-content at the same layer. The ledger lookup
            // keys on the coordinate PLUS the layer, so a final and a
            // shared layout of one version never share an entry.
            string layoutRevision =
                string.IsNullOrWhiteSpace(receipt.Revision)
                    && operation.ExpectedRevision is null
                        ? "unfenced-save"
                        : receipt.Revision;
            AgentRevisionLedger.Current?.LayoutWritten(
                coordinate,
                arguments.LayoutLayer,
                AgentWriteBasis.FencedOn(operation),
                layoutRevision,
                change);
            // A detach inside the same save moved the placements onto the
            // fresh variant, which lives at a different coordinate: one save
            // cannot cross the leg, so the model's next free layout edit
            // names the moved revision either way.
            if (receipt.OwnerMove is not null)
            {
                // The move is recorded after the write so that the ledger follows the placements
                // to the coordinate of the new variant.
                AgentRevisionLedger.Current?.RevisionMoved(
                    receipt.OwnerMove.Owner,
                    receipt.OwnerMove.Before,
                    receipt.OwnerMove.After);
            }
        }

        public static AgentItemRow ReadExactPage(Arguments arguments)
        {
            return arguments is null
                ? null
                : ContractAgentReads.ExactItem(
                    arguments.PageStore,
                    arguments.PageId,
                    arguments.PageLanguage,
                    arguments.PageVersion);
        }

        public static string ExactString(JObject value, string name)
        {
            // Only a JSON string counts; a number, null or a missing member returns null, so
            // callers treat all of them as absent.
            return value?[name]?.Type == JTokenType.String
                ? value[name].Value<string>()
                : null;
        }

        /// <summary>Checks one canonical JSON field, preserving its exact casing.</summary>
        public static bool HasCanonicalProperty(
            JObject value,
            string name,
            out JToken token,
            out string error)
        {
            token = null;
            error = null;

            // A null object gives an empty list, which fails the count check, so a missing object
            // reports the field as required.
            List<JProperty> properties = value?.Properties()
                .Where(property => string.Equals(
                    property.Name,
                    name,
                    StringComparison.OrdinalIgnoreCase))
                .ToList() ?? new List<JProperty>();
            if (properties.Count != 1
                || !string.Equals(
                    properties[0].Name,
                    name,
                    StringComparison.Ordinal))
            {
                error =
                    $"Canonical field '{name}' is required exactly once";
                return false;
            }

            token = properties[0].Value;
            return true;
        }

        /// <summary>Rejects every member outside a fixed canonical argument set.</summary>
        public static bool HasOnlyProperties(
            JObject value,
            IEnumerable<string> allowedProperties,
            out string error)
        {
            error = null;
            // Ordinal comparison: a field in any other casing counts as unknown and is rejected.
            HashSet<string> allowed = new HashSet<string>(
                allowedProperties ?? Array.Empty<string>(),
                StringComparer.Ordinal);

            JProperty unknown = value?.Properties()
                .FirstOrDefault(property => !allowed.Contains(property.Name));
            if (unknown is null)
            {
                return true;
            }

            error =
                $"Unknown or retired page mutation field '{unknown.Name}' is inactive";
            return false;
        }

        /// <summary>
        /// PageVersion is nonnegative and PageId is never Guid.Empty when built by either TryParse
        /// in these contracts.
        /// </summary>
        public sealed class Arguments
        {
            public string PageStore { get; set; }

            public Guid PageId { get; set; }

            public string PageLanguage { get; set; }

            public int PageVersion { get; set; }

            public bool IsShared => AgentWriteBasis.IsShared(LayoutLayer);

            public ContentEditCoordinate ToCoordinate()
            {
                return new ContentEditCoordinate(
                    new ContentItemAddress(PageStore, PageId),
                    PageLanguage,
                    PageVersion);
            }

            /// <summary>
            /// Which layer of the page's layout stack the call changes
            /// (Visual.LayoutLayer): "final" is the surface THIS version's
            /// own layout is saved into (local; the editing surface - the
            /// head draft when no detachable version exists); "shared" is
            /// the head draft every version reaches until one detaches.
            /// </summary>
            public string LayoutLayer { get; set; } = "final";
        }
    }
}
