/*
 * HTTP request pipeline step that sends Experience Editor and preview requests for configured page
 * types to the /ixrovik editor URL instead of rendering them. Settings and logging are fetched
 * from the service locator on every access.
 */
using Microsoft.Extensions.DependencyInjection;
using Sitecore.DependencyInjection;
using Sitecore.Pipelines.HttpRequest;
using System.Linq;

namespace Ixrovik
{
    public class PreviewRedirect : HttpRequestProcessor
    {
        private static ITraceLog TraceLog => ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
        static IxrovikSettings IxrovikSettings => ServiceLocator.ServiceProvider.GetRequiredService<IxrovikSettings>();
        public override void Process(HttpRequestArgs args)
        {
            if (Sitecore.Context.Site != null && (Sitecore.Context.PageMode.IsExperienceEditor || Sitecore.Context.PageMode.IsPreview))
            {
                // A request with ixrovik=1 is never redirected and renders normally.
                if (Sitecore.Context.Site.DisplayMode == Sitecore.Sites.DisplayMode.Edit && System.Web.HttpContext.Current.Request["ixrovik"] != "1")
                {
                    var curItem = Sitecore.Context.Item;
                    if (curItem == null) return;
                    // Only the first settings item found for the current item is consulted; with
                    // none, no redirect happens.
                    var ixrovikSettingsItem = IxrovikSettings.GetIxrovikSettingsItems(curItem).FirstOrDefault();
                    if (ixrovikSettingsItem == null) return;
                    // The redirect happens only when the current item matches the templates listed
                    // in that settings item's Preview Templates field.
                    var previewTemplates = Utils.TemplateSelection.FromItemField("Preview Templates", ixrovikSettingsItem);
                    if (!previewTemplates.IsMatch(curItem))
                        return;
                    // Example: item {X} in language en gives
                    // /ixrovik?itemid={X}&lang=en&mode=preview, with ID and language read from the
                    // context again.
                    var urlToRedirect = "/ixrovik?itemid=" + Sitecore.Context.Item.ID?.ToString() + "&lang=" + Sitecore.Context.Language?.ToString() + "&mode=preview";
                    if (System.Web.HttpContext.Current.Request["fullscreen"] == "true")
                    {
                        urlToRedirect += "&fullscreen=true";
                    }
                    TraceLog?.Info<PreviewRedirect>($"Redirecting to ixrovik editor: {urlToRedirect}");
                    // Passing true ends the response, so no later pipeline step renders the page.
                    System.Web.HttpContext.Current.Response.Redirect(urlToRedirect, true);
                }
            }
        }
    }
}
