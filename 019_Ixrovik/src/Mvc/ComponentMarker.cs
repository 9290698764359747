/*
 * Writes a pair of empty script elements around a rendering's output. The constructor writes the
 * start element, whose data attributes describe the rendering, its datasource and version, the
 * layout owner, the placeholder key, shared flags, parameters and editable state. Dispose writes
 * the end element carrying the same component id. The datasource string is used as an ID when it
 * parses as one; otherwise it is looked up as an item in the context database. The caller must
 * dispose the marker after the rendering's output is written so the two elements bracket it.
 */
using Ixrovik.Utils;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Web.UI.PageModes;
using System;
using System.IO;
using System.Linq;
using Context = Sitecore.Context;

namespace Ixrovik.Mvc
{
    /// <summary>
    /// Only the component id and the writer are kept; every other value is used once in the
    /// constructor and then dropped.
    /// </summary>
    public class ComponentMarker : IDisposable
    {
        private bool _disposed;
        private readonly Guid _componentId;
        private readonly TextWriter _writer;

        public ComponentMarker(TextWriter writer, Guid componentId, string datasource, RenderingItem rendering, bool isFinalRendering, ChromeData chromeData, Sitecore.Data.ID layoutOwnerId, string placeholderKey)
        {
            Assert.ArgumentNotNull(writer, "writer");
            this._writer = writer;
            // The component is editable unless chrome data exists and its custom editable entry is
            // the string "false". Null chrome data, a missing key, or any other value all count as
            // editable.
            bool isEditable = chromeData == null || !chromeData.Custom.ContainsKey("editable") || chromeData.Custom["editable"] as string != "false";
            _componentId = componentId;
            Sitecore.Data.ID datasourceID;
            // The return value is ignored; the null check below decides whether to look the
            // datasource up as an item instead.
            Sitecore.Data.ID.TryParse(datasource, out datasourceID);
            int? datasourceVersion = null;
            Item datasourceItem = null;
            
            if (datasourceID == null)
            {
                var item = Context.Database.GetItem(datasource);
                if (item != null)
                {
                    datasourceID = item.ID;
                }
            }

            if (datasourceID != null)
            {
                datasourceItem = Context.Database.GetItem(datasourceID);
                if (datasourceItem != null)
                {
                    // If the id parses but no item is found, data-itemid is still written and
                    // data-version is written empty.
                    datasourceVersion = datasourceItem.Version.Number;
                }
            }

            // The page comes from the MVC rendering context when there is one, else from
            // Context.Item; it is used only for the shared-datasource test.
            var pageItem = Sitecore.Mvc.Presentation.RenderingContext.CurrentOrNull?.PageContext?.Item ?? Context.Item;
            bool isSharedDatasource = IsSharedDatasource(datasourceItem, pageItem);
            var renderingParamsData = GetRenderingParametersData(rendering);
            var layoutOwnerAttribute = Sitecore.Data.ID.IsNullOrEmpty(layoutOwnerId)
                ? string.Empty
                : $" data-layoutid='{layoutOwnerId.Guid}'";
            // Only the last segment of a nested key is written: /main/content/column becomes
            // column. A key made only of slashes trims to empty and writes no attribute.
            var normalizedPlaceholderKey = NormalizePlaceholderKey(placeholderKey);
            var placeholderKeyAttribute = string.IsNullOrWhiteSpace(normalizedPlaceholderKey)
                ? string.Empty
                : " data-placeholderkey='" + System.Web.HttpUtility.HtmlAttributeEncode(normalizedPlaceholderKey) + "'";

            // Check if the datasource supports implicit placeholders
            bool hasImplicitPlaceholder = this.HasImplicitPlaceholder(datasourceID);

            this._writer.Write($"<script data-component-start='{componentId}' " +
                          $"data-type='{rendering.Name}' " +
                          $"data-typeid='{rendering.ID.Guid.ToString()}' " +
                          $"{(datasourceID != null ? $" data-itemid='{datasourceID.Guid}' data-version='{datasourceVersion}'" : "")}" +
                          $"{layoutOwnerAttribute}" +
                          $"{placeholderKeyAttribute}" +
                          $" data-shared-rendering= {(!isFinalRendering).ToString().ToLower()}" +
                          $" data-shared-datasource='{isSharedDatasource.ToString().ToLowerInvariant()}'" +
                          $"{renderingParamsData}" +
                          $" data-editable='{isEditable.ToString().ToLowerInvariant()}'" +
                          $"{(hasImplicitPlaceholder ? " data-has-implicit-placeholder='true'" : "")}" +
                          "></script>");
        }

        /// <summary>
        /// A datasource counts as shared when it lies outside the page's subtree. For page
        /// /sitecore/content/home, /sitecore/content/home/data/text is local and
        /// /sitecore/content/global/text is shared. A missing item or a blank path gives false.
        /// </summary>
        private static bool IsSharedDatasource(Item datasourceItem, Item pageItem)
        {
            if (datasourceItem == null || pageItem == null)
            {
                return false;
            }

            var datasourcePath = datasourceItem.Paths?.FullPath;
            var pagePath = pageItem.Paths?.FullPath;
            if (string.IsNullOrWhiteSpace(datasourcePath) || string.IsNullOrWhiteSpace(pagePath))
            {
                return false;
            }

            return !IsPathAtOrUnder(datasourcePath, pagePath);
        }

        /// <summary>
        /// The separator check stops sibling prefixes from matching: /a/home-page starts with
        /// /a/home, but the next character is '-', so it is not under /a/home.
        /// </summary>
        private static bool IsPathAtOrUnder(string itemPath, string ancestorPath)
        {
            if (!itemPath.StartsWith(ancestorPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (itemPath.Length == ancestorPath.Length)
            {
                return true;
            }

            return itemPath[ancestorPath.Length] == '/';
        }

        private static string NormalizePlaceholderKey(string placeholderKey)
        {
            if (string.IsNullOrWhiteSpace(placeholderKey))
            {
                return placeholderKey;
            }

            var parts = placeholderKey.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? placeholderKey.Trim('/') : parts[parts.Length - 1];
        }

        /// <summary>
        /// True when Masters.GetMasters returns any entry for the datasource item. No datasource, a
        /// missing item, or an exception (which is logged) gives false.
        /// </summary>
        private bool HasImplicitPlaceholder(Sitecore.Data.ID datasourceId)
        {
            try
            {
                if (datasourceId != null)
                {
                    var datasourceItem = Sitecore.Context.Database.GetItem(datasourceId);
                    if (datasourceItem != null)
                    {
                        // Use Sitecore's built-in masters detection
                        var masters = Sitecore.Data.Masters.Masters.GetMasters(datasourceItem);
                        return masters.Any();
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Sitecore.Diagnostics.Log.Error($"Error checking for implicit placeholder support in ComponentMarker", ex, this);
                return false;
            }
        }

        /// <summary>
        /// Adds the rendering item's Parameters Template value as data-parameters-template-id. It
        /// also adds the current rendering's parameters as an HTML-attribute-encoded query string
        /// in data-parameters. Those parameters come from RenderingContext, not from the rendering
        /// passed in. A failure is logged, and the attributes gathered up to that point are
        /// returned.
        /// </summary>
        private string GetRenderingParametersData(RenderingItem rendering)
        {
            var result = string.Empty;

            try
            {
                // Get the rendering item's parameters template
                var parametersTemplateField = rendering.InnerItem.Fields["Parameters Template"];
                if (parametersTemplateField != null && !string.IsNullOrEmpty(parametersTemplateField.Value))
                {
                    result += $" data-parameters-template-id='{parametersTemplateField.Value}'";
                }

                // Get current rendering parameter values from the rendering definition
                var renderingContext = Sitecore.Mvc.Presentation.RenderingContext.CurrentOrNull;
                if (renderingContext?.Rendering != null)
                {
                    var currentRendering = renderingContext.Rendering;
                    if (currentRendering.Parameters != null)
                    {
                        // Convert rendering parameters to Sitecore UrlString format
                        var urlParams = new Sitecore.Text.UrlString();
                        foreach (var param in currentRendering.Parameters)
                        {
                            urlParams.Parameters[param.Key] = param.Value;
                        }
                        var paramString = urlParams.Query;
                        
                        if (!string.IsNullOrEmpty(paramString))
                        {
                            var encodedParams = System.Web.HttpUtility.HtmlAttributeEncode(paramString);
                            result += $" data-parameters='{encodedParams}'";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Sitecore.Diagnostics.Log.Error("Error getting rendering parameters data for ComponentMarker", ex, this);
            }
            
            return result;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls write only one end element.
            if (this._disposed)
                return;
            if (disposing)
            {
                // The end element uses the same component id as the start element so the pair can
                // be matched.
                this._writer.Write($"<script data-component-end='{this._componentId}' ></script>");
            }
            this._disposed = true;
        }
    }
}
