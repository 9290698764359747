using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Search;

namespace Ixrovik.Utils {
    /// <summary>
    /// Generates text descriptions of items including their field values and component tree
    /// </summary>
    public static class ItemTextDescriber {
        /// <summary>
        /// The store-agnostic metadata-field listing used to read an item's fields without inheritance.
        /// </summary>
        private static readonly ContentFieldListing StoreListing = new ContentFieldListing(ContentFieldInheritance.OwnValuesOnly, ContentFieldOrder.AsStoreEnumerates, true);

        /// <summary>
        /// The minimal facts the describer needs about a page: its store/item/locale identity, the
        /// pinned content-store version, the resolved coordinate, its display fields, its
        /// schema-page-display type key, and its component-provider reference. Both the
        /// <see cref="ContentItemDescriptor"/> and <see cref="ContentStub"/> overloads build one,
        /// so the rest of the describer works from the store-agnostic page kernel alone.
        /// </summary>
        private sealed class DescribedPage {
            public DescribedPage(string storeId, Guid id, string locale, int version, ContentRef reference,
                string name, string path, string typeName, string typeKey, ContentItemReference componentReference) {
                StoreId = storeId;
                Id = id;
                Locale = locale;
                Version = version;
                Reference = reference;
                Name = name;
                Path = path;
                TypeName = typeName;
                TypeKey = typeKey;
                ComponentReference = componentReference;
            }

            public string StoreId { get; }
            public Guid Id { get; }
            public string Locale { get; }
            public int Version { get; }
            public ContentRef Reference { get; }
            public string Name { get; }
            public string Path { get; }
            public string TypeName { get; }
            public string TypeKey { get; }
            public ContentItemReference ComponentReference { get; }
        }

        /// <summary>
        /// The minimal facts the describer needs about a datasource or component owner: its resolved
        /// coordinate, its item id, and its schema-page-display type key.
        /// </summary>
        private sealed class DescribedItem {
            public DescribedItem(ContentRef reference, Guid itemId, string typeKey) {
                Reference = reference;
                ItemId = itemId;
                TypeKey = typeKey;
            }

            public ContentRef Reference { get; }
            public Guid ItemId { get; }
            public string TypeKey { get; }
        }

        /// <summary>
        /// Logger marker type that gives the describer's errors a resolvable trace-log category.
        /// </summary>
        private sealed class ItemTextDescriberMarker {
        }

        public static string Describe(ContentItemDescriptor item, bool describeChildItems, ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory, Ixrovik.ITraceLog traceLog, bool gated = false, SearchStoreReads reads = null) {
            if (item == null) return string.Empty;
            // With no route supplied the registry-backed default resolves the coordinate and,
            // when the descriptor carries none, the type key.
            var route = reads ?? SearchStoreReads.Registry;
            // The access check happens before any coordinate is resolved, so a denied page costs
            // no store reads and returns the same empty string as a null item.
            if (gated && !ContractAccess.MayReadPair(item.StoreId, item.Id, item.LanguageName, null).GetValueOrDefault()) return string.Empty;
            return Describe(new DescribedPage(item.StoreId, item.Id, item.LanguageName, item.Version, route.CoordinateAt(item.StoreId, item.Id, item.LanguageName, item.Version),
                item.Name, item.Path, item.TemplateName, item.TypeKey ?? route.TypeKeyOf(item.StoreId, item.TemplateId), ContentItemReferences.ToContentItemReference(item)),
                describeChildItems, componentsProviderFactory, schemaFactory, traceLog, gated, false, route);
        }

        public static string Describe(ContentStub item, bool describeChildItems, ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory, Ixrovik.ITraceLog traceLog, bool gated = false, SearchStoreReads reads = null, bool gateDatasources = false) {
            if (item == null) return string.Empty;
            // Identity, name, place, schema and type are stub fields; with no route supplied the
            // registry-backed default only fills the component-reference version.
            if (gated && !ContractAccess.MayReadPair(item.Reference.StoreId, item.Reference.ItemId, item.Reference.Locale, null).GetValueOrDefault()) return string.Empty;
            var route = reads ?? SearchStoreReads.Registry;
            // The version resolved here is used for both the page and its component reference,
            // which keeps the two consistent.
            var componentReference = ContractComponentReferences.ToComponentReference(item, route.PersistedVersionOf);
            return Describe(new DescribedPage(item.Reference.StoreId, item.Reference.ItemId, item.Reference.Locale, componentReference.Version,
                item.Reference, item.Name, item.Place, item.Schema.DisplayName, item.Type, componentReference),
                describeChildItems, componentsProviderFactory, schemaFactory, traceLog, gated, gateDatasources, route);
        }

        private static string Describe(DescribedPage page, bool describeChildItems, ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory, Ixrovik.ITraceLog traceLog, bool gated, bool gateDatasources, SearchStoreReads route) {
            try {
                var sb = new StringBuilder();

                // Add page/item metadata
                sb.AppendLine($"Item: {page.Name} (Type: {page.TypeName}, ID: {ContentIdFormat.Braced(page.Id)})");
                sb.AppendLine($"Path: {page.Path}");
                sb.AppendLine();

                sb.AppendLine("Fields:");
                var fieldsText = GetItemFieldsText(new DescribedItem(page.Reference, page.Id, page.TypeKey), page, schemaFactory, traceLog, route);
                if (!string.IsNullOrEmpty(fieldsText)) {
                    sb.AppendLine(fieldsText);
                } else {
                    sb.AppendLine("  (No fields available)");
                }

                sb.AppendLine();

                // With no provider factory, components are skipped silently even when child
                // description is requested.
                if (describeChildItems && componentsProviderFactory != null) {
                    var componentsText = GetComponentsText(page, componentsProviderFactory, schemaFactory, traceLog, gated, gateDatasources, route);
                    // The "Components:" heading is written only when at least one component
                    // produced text.
                    if (!string.IsNullOrEmpty(componentsText)) {
                        sb.AppendLine("Components:");
                        sb.AppendLine(componentsText);
                    }
                }

                return sb.ToString();
            } catch (Exception ex) {
                traceLog?.Error<ItemTextDescriberMarker>($"Error generating text description for item {ContentIdFormat.Braced(page.Id)}: {ex.Message}", ex);
                return $"Item: {page.Name} (Error generating description: {ex.Message})";
            }
        }

        private static string GetItemFieldsText(DescribedItem item, DescribedPage page, SchemaFactory schemaFactory, Ixrovik.ITraceLog traceLog, SearchStoreReads route) {
            if (item == null || item.Reference == null) return string.Empty;
            var sb = new StringBuilder();
            try {
                // Read the item's fields through the route with the shared listing
                var allFields = route.FieldsOf(item.Reference, StoreListing);
                // A missing item and an item with no fields both produce an empty string, which
                // the page section reports as "(No fields available)".
                if (allFields == null) return string.Empty;

                // Get the expected fields from schema if available
                List<SchemaField> schemaFields = null;
                if (schemaFactory != null) {
                    try {
                        // When a type key is missing, this returns an empty list rather than null.
                        // The Any filter then removes every field, so the section prints "(No
                        // fields available)".
                        schemaFields = SchemaFieldsFor(schemaFactory, page, item);
                    } catch {
                        // If schema retrieval fails, fall back to all fields
                        schemaFields = null;
                    }
                }

                // Filter and output fields
                var fieldsToOutput = (schemaFields != null
                    ? allFields.Where(f => schemaFields.Any(sf => sf.Name == f.Name))
                    : allFields.Where(f => !f.Name.StartsWith("__")))
                    .Where(f => !string.Equals(f.Name, "Image", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(f.Name, "Image Free", StringComparison.OrdinalIgnoreCase));

                foreach (var field in fieldsToOutput) {
                    var value = field.NativeValue;
                    // Fields whose values are blank or whitespace are skipped completely,
                    // including their names.
                    if (!string.IsNullOrWhiteSpace(value)) {
                        sb.AppendLine($"  {field.Name}: {CleanFieldValue(value)}");
                    }
                }
            } catch (Exception ex) {
                // The error is logged and whatever was collected before the failure is still
                // returned, so the output can list only some of the fields.
                traceLog?.Error<ItemTextDescriberMarker>($"Error getting fields for item {ContentIdFormat.Braced(item.ItemId)}: {ex.Message}", ex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The item's schema fields: resolved by the page's and the item's type keys against
        /// the schema item for the item's type in the page's store, or an empty list when the
        /// page type or the item's own type is unknown.
        /// </summary>
        private static List<SchemaField> SchemaFieldsFor(SchemaFactory schemaFactory, DescribedPage page, DescribedItem item) {
            // Both the page type key and the item's type key are needed, because the schema lookup
            // depends on the pair.
            if (string.IsNullOrEmpty(page.TypeKey) || string.IsNullOrEmpty(item.TypeKey)) {
                return new List<SchemaField>();
            }

            var schemaItemId = schemaFactory.GetSchemaItemForType(page.StoreId, item.TypeKey);
            return schemaFactory.GetSchemaFields(page.ComponentReference, page.TypeKey, item.TypeKey, schemaItemId);
        }

        private static string GetComponentsText(DescribedPage page, ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory, Ixrovik.ITraceLog traceLog, bool gated, bool gateDatasources, SearchStoreReads route) {
            if (page == null || componentsProviderFactory == null) return string.Empty;
            var sb = new StringBuilder();
            try {
                var componentsProvider = componentsProviderFactory.GetProviderForPage(page.ComponentReference);
                if (componentsProvider == null) return string.Empty;

                // Collect components from root placeholders
                var components = new List<ComponentData>();
                // Root placeholders are collected in the order the provider returns them, and
                // flattening keeps that order depth-first, so each child follows its parent.
                foreach (var rootPh in componentsProvider.GetRootPlaceholders()) {
                    var comps = componentsProvider.GetComponents(rootPh);
                    components.AddRange(comps);
                }

                // Flatten the component tree
                var flatComponents = new List<ComponentData>();
                FlattenComponentListForText(components, flatComponents, componentsProvider, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

                if (!flatComponents.Any()) return string.Empty;

                foreach (var comp in flatComponents) {
                    // Resolve the component's own datasource once: the result drives both the gate
                    // check and the field read below.
                    var datasourceItem = ResolveDatasource(comp.DataSourceItem, page.StoreId, gated, gateDatasources, route);

                    // A gated read drops the component when its datasource is present but does not
                    // resolve or may not be read. Otherwise the component keeps its id/type/placeholder
                    // lines even when its datasource does not resolve.
                    if (gated && comp.DataSourceItem != null && datasourceItem == null) continue;

                    sb.AppendLine($"  Component: {comp.Type} (ID: {comp.Id})");
                    sb.AppendLine($"    Placeholder: {comp.Placeholder}");

                    // Get the component's own placeholders
                    var placeholders = componentsProvider.GetPlaceholders(comp.Id);
                    if (placeholders.Any()) {
                        sb.AppendLine($"    Placeholders: {string.Join(", ", placeholders)}");
                    }

                    if (comp.DataSourceItem != null) {
                        sb.AppendLine("    Datasource Fields:");
                        // When the datasource failed to resolve, the null item makes this return
                        // empty, so "(No datasource fields)" is printed under the heading.
                        var dsFieldsText = GetItemFieldsText(datasourceItem, page, schemaFactory, traceLog, route);
                        if (!string.IsNullOrEmpty(dsFieldsText)) {
                            // Each field line already starts with two spaces, so adding four more
                            // places it at six. For example, "  Title: X" becomes "      Title:
                            // X", which lines up with the "(No datasource fields)" text.
                            var indentedFields = string.Join(Environment.NewLine, 
                                dsFieldsText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(line => "    " + line));
                            sb.AppendLine(indentedFields);
                        } else {
                            sb.AppendLine("      (No datasource fields)");
                        }
                    }
                    sb.AppendLine();
                }
            } catch (Exception ex) {
                traceLog?.Error<ItemTextDescriberMarker>($"Error getting components for item {ContentIdFormat.Braced(page.Id)}: {ex.Message}", ex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Resolves a component's own datasource through the read route: a gated read requires a
        /// fully stamped reference and resolves at its pinned (store, locale, version) coordinate;
        /// an ungated read resolves against the reference's named store or the page's store.
        /// </summary>
        private static DescribedItem ResolveDatasource(ContentItemReference reference, string pageStoreId, bool gated, bool gateDatasources, SearchStoreReads route) {
            if (reference == null || reference.Id == Guid.Empty) return null;

            // A gate requires full store+language stamping; fail closed when a stamp is missing so
            // the datasource is skipped rather than resolved at an ambiguous route. The caller
            // drops the component when this fails.
            if (gated) {
                // A negative version, a blank store or a blank language counts as unstamped. The
                // datasource is then treated as unresolved, and the caller skips the whole
                // component.
                if (string.IsNullOrWhiteSpace(reference.StoreId) || string.IsNullOrWhiteSpace(reference.Language) || reference.Version < 0) return null;

                var coordinate = route.CoordinateAt(reference.StoreId, reference.Id, reference.Language, reference.Version);
                var resolved = route.DescribeAt(coordinate);
                // The resolved item must match the reference's id, store and locale exactly, using
                // ordinal comparison. The version only has to match when the reference pins a
                // positive version, so version 0 accepts whichever version the coordinate resolves
                // to.
                if (resolved == null || resolved.Reference.ItemId != reference.Id
                    || !string.Equals(resolved.Reference.StoreId, reference.StoreId, StringComparison.Ordinal)
                    || !string.Equals(resolved.Reference.Locale, reference.Language, StringComparison.Ordinal)
                    || (reference.Version > 0 && !coordinate.Version.Equals(resolved.Version))) return null;
                // The access check runs only after the item has resolved and matched. This means a
                // datasource that fails to resolve and one the user may not read give the same
                // null result.
                if (!ContractAccess.MayReadPair(reference.StoreId, reference.Id, reference.Language, null).GetValueOrDefault()) return null;

                return new DescribedItem(resolved.Reference, reference.Id, resolved.Schema.TypeKey);
            }

            // A named database on the reference takes precedence over the page's store. The page's
            // store is used only when the reference names no database.
            var storeId = !string.IsNullOrWhiteSpace(reference.DatabaseName)
                ? ContractBrowseTree.StoreIdNamed(reference.DatabaseName)
                : pageStoreId;
            if (string.IsNullOrWhiteSpace(storeId)) return null;

            // With a language set, a version of 0 or less is passed as 0 to the coordinate lookup.
            // With no language, the store's default item is used and the reference's version is
            // ignored.
            var ungated = !string.IsNullOrWhiteSpace(reference.Language)
                ? route.DescribeAt(route.CoordinateAt(storeId, reference.Id, reference.Language, reference.Version > 0 ? reference.Version : 0))
                : route.DescribeAtStoreDefault(storeId, reference.Id);
            if (ungated == null) return null;

            // This gate applies only to ungated page reads. It checks the resolved item's own
            // store, id and locale, not the values stamped on the reference.
            if (gateDatasources && !ContractAccess.MayReadPair(ungated.Reference.StoreId, ungated.Reference.ItemId, ungated.Reference.Locale, null).GetValueOrDefault()) {
                return null;
            }

            return new DescribedItem(ungated.Reference, reference.Id, ungated.Schema.TypeKey);
        }

        private static void FlattenComponentListForText(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider, HashSet<string> visited) {
            foreach (var comp in components) {
                var compId = (comp.Id ?? string.Empty).Trim('{', '}');
                // Ids are compared with braces stripped and case ignored, so "{ABC}" and "abc"
                // count as one component. A component that is reachable twice, or through a
                // placeholder cycle, is listed once at its first position, and the recursion
                // always ends.
                if (!visited.Add(compId)) continue;

                flatList.Add(comp);

                // Follow this component's nested placeholders
                var nestedPlaceholders = componentsProvider.GetPlaceholders(comp.Id);
                foreach (var nestedPh in nestedPlaceholders) {
                    var nestedComponents = componentsProvider.GetComponents(nestedPh);
                    FlattenComponentListForText(nestedComponents, flatList, componentsProvider, visited);
                }
            }
        }

        private static string CleanFieldValue(string value) {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Strip HTML tags
            value = Regex.Replace(value, @"<[^>]+>", string.Empty);

            // Decode HTML entities
            value = System.Net.WebUtility.HtmlDecode(value);

            // Normalize whitespace
            value = Regex.Replace(value, @"[ \t]+", " ");
            // A run of three or more line breaks, even with whitespace between them, becomes one
            // blank line, written with "\n". For example, "a\r\n\r\n\r\nb" becomes "a\n\nb". Runs
            // of two line breaks are left as they are.
            value = Regex.Replace(value, @"(\r?\n\s*){3,}", "\n\n");

            return value.Trim();
        }
    }
}
