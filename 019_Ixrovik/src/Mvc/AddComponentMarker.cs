/*
 * Wraps each MVC rendering's output in start and end script markers when the request carries
 * ixrovik=1 and the EditorSwitcher is off; in every other case it hands off to the base
 * AddWrapper. For the marker path, Process collects three things. It gets chrome data by running
 * the GetChromeData pipeline on a RenderingReference built from the rendering's RenderingXml. It
 * checks whether the rendering id appears in the page's final layout. It also finds which item
 * owns the layout that holds the rendering. These values go into a ComponentMarker inserted into
 * args.Disposables, which writes the opening marker at once and the closing one when disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Mvc.ExperienceEditor.Pipelines.Response.RenderRendering;
using Sitecore.Mvc.Extensions;
using Sitecore.Mvc.Pipelines.Response.RenderRendering;
using Sitecore.Mvc.Presentation;
using Sitecore.Pipelines;
using Sitecore.Pipelines.GetChromeData;
using Sitecore.Pipelines.RenderPlaceholder;
using Sitecore.Pipelines.RenderRendering;
using Sitecore.Web;
using Sitecore.Web.UI.PageModes;
using Rendering = Sitecore.Mvc.Presentation.Rendering;
using Ixrovik.Utils;

namespace Ixrovik.Mvc
{
    using System.Xml.Linq;

    using Sitecore.Diagnostics;
    using Sitecore.Layouts;
    using Sitecore.Reflection;
    using Sitecore.StringExtensions;

    using GetChromeDataArgs = Sitecore.Pipelines.GetChromeData.GetChromeDataArgs;

    /// <summary>
    /// Render-rendering step that, for ixrovik=1 requests, opens a ComponentMarker around each
    /// rendering's output so an editor can find the start and end markers.
    /// </summary>
    public class AddComponentMarker : AddWrapper
    {
        /// <summary>
        /// Renderings without a UniqueId are skipped in both modes, so they get neither the base
        /// wrapper nor a ComponentMarker.
        /// </summary>
        public override void Process(RenderRenderingArgs args)
        {
            if (args.Rendering.UniqueId == Guid.Empty)
            {

                return;
            }
            // The base wrapper runs when the switcher is on or the request lacks ixrovik=1. The
            // custom markers are written only for ixrovik=1 requests with the switcher off.
            if ((EditorSwitcher.CurrentValue || HttpContext.Current.Request["ixrovik"] != "1"))
            {
                base.Process(args);

            }
            else
            {
                // Ignore headless renderings because we just want the placeholder markers
                // and not additional component markers
                if (args.Rendering?.Renderer != null && args.Rendering.Renderer.GetType().Name != "HeadlessRenderer")
                {
                    // Caching is turned off so the rendering is produced again, with its markers,
                    // on each request rather than being taken from the output cache.
                    args.Cacheable = false;

                    var renderingId = args.Rendering.UniqueId;
                    if (renderingId == Guid.Empty)
                    {
                        renderingId = args.Rendering.Id;
                    }
                    // This can be null when the rendering has no usable RenderingXml;
                    // ComponentMarker then treats the component as editable.
                    ChromeData chromeData = this.GetClientData(args.Rendering);
                    var current = args.PageContext.Item;
                    // False means the id was not found in the final layout field; ComponentMarker
                    // writes the inverse of this value as data-shared-rendering.
                    bool isFinalRendering = IsRenderingInFinalLayout(current, renderingId);
                    // ID.Null means the page's own layout holds the rendering or no owner was
                    // found; only a non-null id adds a data-layoutid attribute to the marker.
                    var layoutOwnerId = this.ResolveLayoutOwnerId(current, args.Rendering, renderingId);

                    // The ComponentMarker constructor writes the start script here, before the
                    // rendering's output. Disposing it later writes the matching end script.
                    args.Disposables.Insert(0, new ComponentMarker(args.Writer, 
                        renderingId, 
                        args.Rendering.DataSource, 
                        args.Rendering.RenderingItem, 
                        isFinalRendering, 
                        chromeData,
                        layoutOwnerId,
                        args.Rendering.Placeholder));
                }

            }
        }
        
        /// <summary>
        /// Builds a RenderingReference from the rendering's XML and runs the GetChromeData pipeline
        /// for it in rendering mode. A run_in_ixrovik flag is added to the custom data the pipeline
        /// steps receive. The method returns null without running the pipeline when no reference
        /// can be built.
        /// </summary>
        protected virtual ChromeData GetClientData(Rendering rendering)
        {
            var getChromeDataArgs = new GetChromeDataArgs("rendering", rendering.Item);
            RenderingReference renderingReference = GetRenderingReference(rendering, Sitecore.Context.Language, rendering.Item.Database);
			if (renderingReference == null)
			{
				return null;
			}

			getChromeDataArgs.CustomData["renderingReference"] = renderingReference;
            getChromeDataArgs.CustomData["run_in_ixrovik"] = true;

            GetChromeDataPipeline.Run(getChromeDataArgs);

            return getChromeDataArgs.ChromeData;
        }
        
        /// <summary>
        /// Returns null for renderings without RenderingXml, and also when the XML fails to parse,
        /// in which case the failure is logged. Otherwise it returns a reference built from the
        /// parsed element for the given language and database.
        /// </summary>
        public static RenderingReference GetRenderingReference(Sitecore.Mvc.Presentation.Rendering rendering, Language language, Database database)
        {
            Assert.ArgumentNotNull(rendering, "rendering");
            Assert.ArgumentNotNull(language, "language");
            Assert.ArgumentNotNull(database, "database");

            if (!IsXmlBasedRendering(rendering))
            {
                return null;
            }

            var renderingXml = rendering.Properties["RenderingXml"];
            
            XElement element;
            try
            {
                element = XElement.Parse(renderingXml);
            }
            catch (Exception exception)
            {
                Log.Error("Failed to parse rendering xml definition for rendering '{0}'".FormatWith(rendering.RenderingItemPath), exception, rendering.GetType());
                return null;
            }

            return new RenderingReference(element.ToXmlNode(), language, database);
        }

        /// <summary>
        /// A rendering counts as XML-based only when its RenderingXml property holds some
        /// non-whitespace text.
        /// </summary>
        public static bool IsXmlBasedRendering(Rendering rendering)
        {
            Assert.ArgumentNotNull(rendering, "rendering");

            return !rendering.Properties["RenderingXml"].IsWhiteSpaceOrNull();
        }

        /// <summary>
        /// Parses the item's final layout and looks for the id among the renderings of every
        /// device, matching either a definition's UniqueId or its ItemID. An empty field, an empty
        /// parsed value, a layout without devices, or any exception (which is logged) gives false.
        /// </summary>
        protected virtual bool IsRenderingInFinalLayout(Item item, Guid renderingId)
        {
            try
            {
                var finalLayoutField = item.Fields[FieldIDs.FinalLayoutField];
                if (finalLayoutField == null || string.IsNullOrEmpty(finalLayoutField.Value))
                {
                    return false;
                }

                var finalLayout = Sitecore.Data.Fields.LayoutField.GetFieldValue(finalLayoutField);
                if (string.IsNullOrEmpty(finalLayout))
                {
                    return false;
                }

                var layoutDef = LayoutDefinition.Parse(finalLayout);
                if (layoutDef?.Devices == null) return false;

                // Check all devices in the final layout
                foreach (DeviceDefinition device in layoutDef.Devices)
                {
                    if (device?.Renderings == null) continue;

                    foreach (RenderingDefinition r in device.Renderings)
                    {
                        // Check both UniqueId and ItemID as Sitecore may use either
                        Guid extractedGuid;
                        // Guid.TryParse accepts both braced and plain hyphenated forms, so a
                        // UniqueId stored either way matches the same Guid.
                        if (Guid.TryParse(r.UniqueId, out extractedGuid) && extractedGuid == renderingId)
                        {
                            return true;
                        }

                        // Also check ItemID
                        Guid itemGuid;
                        if (Guid.TryParse(r.ItemID, out itemGuid) && itemGuid == renderingId)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error checking if rendering {renderingId} exists in final layout for item {item.ID}: {ex.Message}", ex, this);
            }

            // If we couldn't find it in the final layout, it's definitely shared
            return false;
        }

        /// <summary>
        /// Returns the id of the first inherited source whose shared or final layout mentions the
        /// rendering. Sources are checked in order: standard values, base template standard values,
        /// then SXA page and partial designs. Because inherited sources are checked before the page
        /// itself, an id found in both is attributed to the inherited source. If only the page's
        /// own layout holds it, ID.Null is returned. The sid/sig parameters are consulted only when
        /// nothing matched. Errors are logged and give ID.Null.
        /// </summary>
        protected virtual ID ResolveLayoutOwnerId(Item item, Sitecore.Mvc.Presentation.Rendering rendering, Guid renderingId)
        {
            if (item == null || renderingId == Guid.Empty)
            {
                return ID.Null;
            }

            try
            {
                // GetInheritedLayoutSources is lazy, so template and design lookups run only until
                // the first source that contains the rendering.
                foreach (var inheritedSource in GetInheritedLayoutSources(item))
                {
                    if (ContainsRendering(GetRawFieldValue(inheritedSource, FieldIDs.LayoutField), renderingId) ||
                        ContainsRendering(GetRawFieldValue(inheritedSource, FieldIDs.FinalLayoutField), renderingId))
                    {
                        return inheritedSource.ID;
                    }
                }

                if (ContainsRendering(GetRawFieldValue(item, FieldIDs.LayoutField), renderingId) ||
                    ContainsRendering(GetRawFieldValue(item, FieldIDs.FinalLayoutField), renderingId))
                {
                    return ID.Null;
                }

                var explicitLayoutOwnerId = GetExplicitLayoutOwnerId(rendering);
                if (!ID.IsNullOrEmpty(explicitLayoutOwnerId))
                {
                    return explicitLayoutOwnerId;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error resolving layout owner for rendering {renderingId} on item { item.ID}: {ex.Message}", ex, this);
            }

            return ID.Null;
        }

        /// <summary>
        /// GetValue(false, false) reads the field without standard or default value fallback, so
        /// each item's own raw layout is compared separately from what it inherits. The result is
        /// null for a null item or a missing field.
        /// </summary>
        private static string GetRawFieldValue(Item item, ID fieldId)
        {
            var field = item?.Fields[fieldId];
            return field?.GetValue(false, false);
        }

        /// <summary>
        /// Returns the id in the sid parameter only when a sig parameter is also present, or when
        /// the rendering item is named PartialDesign Dynamic Placeholder (compared ignoring case).
        /// A missing, blank or unparsable sid gives ID.Null.
        /// </summary>
        private static ID GetExplicitLayoutOwnerId(Sitecore.Mvc.Presentation.Rendering rendering)
        {
            if (rendering?.Parameters == null)
            {
                return ID.Null;
            }

            var layoutOwnerValue = rendering.Parameters["sid"];
            if (string.IsNullOrWhiteSpace(layoutOwnerValue))
            {
                return ID.Null;
            }

            var signature = rendering.Parameters["sig"];
            var isSxaDynamicPlaceholder = string.Equals(
                rendering.RenderingItem?.Name,
                "PartialDesign Dynamic Placeholder",
                StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(signature) && !isSxaDynamicPlaceholder)
            {
                return ID.Null;
            }

            ID layoutOwnerId;
            return ID.TryParse(layoutOwnerValue, out layoutOwnerId)
                ? layoutOwnerId
                : ID.Null;
        }

        /// <summary>
        /// Yields, in fixed order, the standard values of the item's own template, then those of
        /// each base template, then the SXA designs. seenIds drops nulls and repeats, so an item
        /// reached by two routes is yielded once, at its first position.
        /// </summary>
        private static IEnumerable<Item> GetInheritedLayoutSources(Item item)
        {
            if (item?.Database == null)
            {
                yield break;
            }

            var seenIds = new HashSet<ID>();

            foreach (var source in GetStandardValuesItems(item.Database, item.TemplateID, item.Language))
            {
                if (source == null || !seenIds.Add(source.ID))
                {
                    continue;
                }

                yield return source;
            }

            foreach (var baseTemplateId in ItemUtils.GetBaseTemplateIds(item) ?? Enumerable.Empty<ID>())
            {
                foreach (var source in GetStandardValuesItems(item.Database, baseTemplateId, item.Language))
                {
                    if (source == null || !seenIds.Add(source.ID))
                    {
                        continue;
                    }

                    yield return source;
                }
            }

            foreach (var source in GetSxaLayoutSources(item))
            {
                if (source == null || !seenIds.Add(source.ID))
                {
                    continue;
                }

                yield return source;
            }
        }

        private static IEnumerable<Item> GetSxaLayoutSources(Item item)
        {
            // SXA can keep a page-level layout on the shared Page Design while the final
            // layout contains renderings pasted directly on the page.  Those page-level
            // renderings must retain a crumb pointing at that Page Design item.
            var pageDesignsItem = ResolveSxaPageDesignsItem(item);
            if (pageDesignsItem == null)
            {
                yield break;
            }

            // Each mapped page design is yielded directly before the partial designs listed in its
            // PartialDesigns field, so a page design is checked ahead of its own partials.
            foreach (var pageDesign in GetSxaPageDesignItems(pageDesignsItem, item))
            {
                if (pageDesign == null)
                {
                    continue;
                }

                yield return pageDesign;

                foreach (var partialDesign in GetReferencedItems(item.Database, pageDesign["PartialDesigns"], item.Language))
                {
                    if (partialDesign == null)
                    {
                        continue;
                    }

                    yield return partialDesign;
                }
            }
        }

        /// <summary>
        /// Climbs from the item through its ancestors and returns the first Page Designs child
        /// found under a Presentation child, so the nearest such folder wins. Returns null if none
        /// exists up to the root.
        /// </summary>
        private static Item ResolveSxaPageDesignsItem(Item item)
        {
            for (var current = item; current != null; current = current.Parent)
            {
                var presentationItem = current.Children["Presentation"];
                var pageDesignsItem = presentationItem?.Children["Page Designs"];

                if (pageDesignsItem != null)
                {
                    return pageDesignsItem;
                }
            }

            return null;
        }

        /// <summary>
        /// A mapping applies when its template key is the page's own template or one of its base
        /// templates. Each matching design is loaded in the page's language, falling back to
        /// GetItem without a language, and designs that resolve to nothing are skipped.
        /// </summary>
        private static IEnumerable<Item> GetSxaPageDesignItems(Item pageDesignsItem, Item pageItem)
        {
            if (pageDesignsItem == null || pageItem?.Database == null)
            {
                yield break;
            }

            var candidateTemplateIds = new HashSet<ID>(
                ItemUtils.GetBaseTemplateIds(pageItem) ?? Enumerable.Empty<ID>())
            {
                pageItem.TemplateID
            };

            foreach (var mapping in ParseSxaTemplateMappings(pageDesignsItem["TemplatesMapping"]))
            {
                if (!candidateTemplateIds.Contains(mapping.Key))
                {
                    continue;
                }

                var pageDesign = pageItem.Database.GetItem(mapping.Value, pageItem.Language) ??
                    pageItem.Database.GetItem(mapping.Value);

                if (pageDesign != null)
                {
                    yield return pageDesign;
                }
            }
        }

        /// <summary>
        /// Decodes the whole value once and each page design value again, then reads it as a query
        /// string whose keys are template ids and whose values are page design ids. For example, a
        /// decoded value of {T1}={P1}&amp;{T2}={P2} gives two entries. Pairs with a blank key, a
        /// blank value, or an id that fails to parse are skipped.
        /// </summary>
        private static Dictionary<ID, ID> ParseSxaTemplateMappings(string rawMappings)
        {
            var mappings = new Dictionary<ID, ID>();
            if (string.IsNullOrWhiteSpace(rawMappings))
            {
                return mappings;
            }

            // Sitecore commonly stores TemplatesMapping as a URL-encoded query string.
            var normalized = HttpUtility.UrlDecode(rawMappings) ?? rawMappings;
            var nameValues = HttpUtility.ParseQueryString(normalized);
            foreach (var key in nameValues.AllKeys.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var rawPageDesignId = nameValues[key];
                if (string.IsNullOrWhiteSpace(rawPageDesignId))
                {
                    continue;
                }

                var normalizedPageDesignId = HttpUtility.UrlDecode(rawPageDesignId) ?? rawPageDesignId;
                ID templateId;
                ID pageDesignId;
                if (!ID.TryParse(key, out templateId) || !ID.TryParse(normalizedPageDesignId, out pageDesignId))
                {
                    continue;
                }

                mappings[templateId] = pageDesignId;
            }

            return mappings;
        }

        /// <summary>
        /// Resolves each id produced by ID.ParseArray, trying the given language first and then
        /// GetItem without a language. Only items that exist are yielded.
        /// </summary>
        private static IEnumerable<Item> GetReferencedItems(Database database, string rawIds, Language language)
        {
            if (database == null || string.IsNullOrWhiteSpace(rawIds))
            {
                yield break;
            }

            foreach (var referencedId in ID.ParseArray(rawIds))
            {
                var referencedItem = database.GetItem(referencedId, language) ??
                    database.GetItem(referencedId);

                if (referencedItem != null)
                {
                    yield return referencedItem;
                }
            }
        }

        /// <summary>
        /// Finds the template's standard values item by three routes in turn. First it tries the
        /// template's StandardValues property, then the __Standard values field on the template's
        /// inner item, then the same field on the item loaded by template id. The result is
        /// reloaded in the requested language when possible. At most one item is yielded, and none
        /// when nothing resolves.
        /// </summary>
        private static IEnumerable<Item> GetStandardValuesItems(Database database, ID templateId, Language language)
        {
            if (database == null || ID.IsNullOrEmpty(templateId))
            {
                yield break;
            }

            var template = database.GetTemplate(templateId);
            var standardValues = (Item)(template?.StandardValues);

            if (standardValues == null && template?.InnerItem != null)
            {
                var rawStandardValuesId = template.InnerItem["__Standard values"];
                ID standardValuesId;
                if (ID.TryParse(rawStandardValuesId, out standardValuesId))
                {
                    standardValues = template.Database.GetItem(standardValuesId) ??
                        template.Database.GetItem(standardValuesId, language);
                }
            }

            if (standardValues == null)
            {
                var templateItem = database.GetItem(templateId);
                if (templateItem != null)
                {
                    var rawStandardValuesId = templateItem["__Standard values"];
                    ID standardValuesId;
                    if (ID.TryParse(rawStandardValuesId, out standardValuesId))
                    {
                        standardValues = database.GetItem(standardValuesId, language) ??
                            database.GetItem(standardValuesId);
                    }
                }
            }

            if (standardValues == null)
            {
                yield break;
            }

            var languageAware = standardValues.Database.GetItem(standardValues.ID, language);
            yield return languageAware ?? standardValues;
        }
        
        /// <summary>
        /// Does a case-insensitive text search for the id first; any occurrence of either form
        /// anywhere in the XML counts as a match. Only when neither text occurs does it parse the
        /// layout and compare each rendering's UniqueId or ItemID. A parse failure returns false.
        /// </summary>
        private static bool ContainsRendering(string rawLayoutXml, Guid renderingId)
        {
            if (string.IsNullOrWhiteSpace(rawLayoutXml))
            {
                return false;
            }

            // Format B gives the braced form {xxxxxxxx-xxxx-...} and format D gives the same
            // digits without braces. Upper-casing does not affect the search, because the
            // comparison ignores case.
            var wrappedGuid = renderingId.ToString("B").ToUpperInvariant();
            var unwrappedGuid = renderingId.ToString("D").ToUpperInvariant();
            if (rawLayoutXml.IndexOf(wrappedGuid, StringComparison.OrdinalIgnoreCase) >= 0 ||
                rawLayoutXml.IndexOf(unwrappedGuid, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            try
            {
                var layoutDef = LayoutDefinition.Parse(rawLayoutXml);
                if (layoutDef?.Devices == null)
                {
                    return false;
                }

                foreach (DeviceDefinition device in layoutDef.Devices)
                {
                    if (device?.Renderings == null)
                    {
                        continue;
                    }

                    foreach (RenderingDefinition rendering in device.Renderings)
                    {
                        if (MatchesRendering(rendering, renderingId))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Uses the same UniqueId-then-ItemID comparison as IsRenderingInFinalLayout. A null
        /// definition or unparsable ids never match.
        /// </summary>
        private static bool MatchesRendering(RenderingDefinition rendering, Guid renderingId)
        {
            if (rendering == null)
            {
                return false;
            }

            Guid extractedGuid;
            if (Guid.TryParse(rendering.UniqueId, out extractedGuid) && extractedGuid == renderingId)
            {
                return true;
            }

            Guid itemGuid;
            return Guid.TryParse(rendering.ItemID, out itemGuid) && itemGuid == renderingId;
        }
    }
}
