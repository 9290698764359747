using System.Web;
using Sitecore.Mvc.Pipelines.MvcEvents.ActionExecuting;

namespace Ixrovik
{
    public class IgnoreAlpacaEditorProcessor
    {
        /// <summary>
        /// The prefix test is case-sensitive, so /Ixrovik is not aborted while
        /// /ixrovik-editor-assets is.
        /// </summary>
        public static void Process(ActionExecutingArgs args)
        {
            var url = HttpContext.Current.Request.Path;
            if (url.StartsWith("/ixrovik"))
                args.AbortPipeline();
        }
    }
}
