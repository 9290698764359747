using Sitecore.Configuration;
using Sitecore.Mvc.ExperienceEditor.Pipelines.Response.RenderPlaceholder;
using Sitecore.Mvc.Pipelines.Response.RenderPlaceholder;
using Sitecore.Pipelines.GetChromeData;
using Sitecore.Pipelines.RenderPlaceholder;
using Sitecore.Web;
using ChromeData = Sitecore.Web.UI.PageModes.ChromeData;
using HttpContext = System.Web.HttpContext;

namespace Ixrovik.Mvc
{
    /// <summary>
    /// Render-placeholder step. With the switcher on or ixrovik=1, each placeholder gets a
    /// PlaceholderMarker with its chrome data instead of the base wrapper.
    /// </summary>
    public class AddPlaceholderMarker : AddWrapper
    {
        public override void Process(RenderPlaceholderArgs args)
        {
            // For Experience Editor in core mode, use default behavior
            // For Ixrovik frontend or page editing, always use PlaceholderMarker for proper styling
            if (EditorSwitcher.CurrentValue == false && HttpContext.Current.Request["ixrovik"] != "1")
            {
                // Use default Sitecore behavior for core Experience Editor only
                base.Process(args);
            }
            else
            {
                // Use PlaceholderMarker for Ixrovik frontend and page editing
                var cd = GetClientData(args.PlaceholderName);
                args.Disposables.Insert(0, new PlaceholderMarker(args.Writer, args.PlaceholderName, "", cd));
            }
        }
        /// <summary>
        /// Adds Custom["editable"] as "true" or "false" from the placeholder settings item's
        /// Editable field, where "1" means editable. A key with no settings item counts as
        /// editable. Nothing is added when Custom is null. Any error is swallowed, leaving the
        /// pipeline's chrome data unchanged.
        /// </summary>
        protected ChromeData GetClientData(string key)
        {
            var getChromeDataArgs = new GetChromeDataArgs("placeholder", Sitecore.Context.Item) { CustomData = { ["placeHolderKey"] = key, ["run_in_ixrovik"] = true } };
            GetChromeDataPipeline.Run(getChromeDataArgs);
            
            // Add editable state to custom data
            try
            {
                var placeholderCache = Sitecore.Caching.Placeholders.PlaceholderCacheManager.GetPlaceholderCache(Sitecore.Context.Item.Database.Name);
                var placeholderItem = placeholderCache?[key];
                if (placeholderItem != null && getChromeDataArgs.ChromeData?.Custom != null)
                {
                    bool isEditable = placeholderItem["Editable"] == "1";
                    getChromeDataArgs.ChromeData.Custom["editable"] = isEditable ? "true" : "false";
                }
                else if (placeholderItem == null && getChromeDataArgs.ChromeData?.Custom != null)
                {
                    // No placeholder definition found, default to editable
                    getChromeDataArgs.ChromeData.Custom["editable"] = "true";
                }
            }
            catch
            {
            }
            
            return getChromeDataArgs.ChromeData;
        }
    }
}
