using System;
using System.Web;

namespace Ixrovik.Pipelines.Layout
{
    /// <summary>
    /// Query-parameter inspection for the editor-markup response processor.
    /// </summary>
    public static class IxrovikLayoutModeContext
    {
        public const string EditorMarkerQueryParam = "ixrovik";
        public const string LayoutModeQueryParam = "ixrovik_layout";
        public const string SharedLayoutValue = "shared";

        /// <summary>True when the editor marker parameter is present on the current request.</summary>
        public static bool IsIxrovikEditorRequest()
        {
            HttpRequestBase request = HttpContext.Current?.Request;
            if (request == null)
            {
                return false;
            }

            // Any non-empty value of the marker parameter counts; "false" or "0" still mark an
            // editor request.
            return !string.IsNullOrEmpty(request.QueryString[EditorMarkerQueryParam]);
        }

        /// <summary>True when the editor marker is present and the layout mode is shared.</summary>
        public static bool IsSharedLayoutRequest()
        {
            // Shared layout requires the editor marker; "ixrovik_layout=shared" on its own is
            // ignored.
            if (!IsIxrovikEditorRequest())
            {
                return false;
            }

            return string.Equals(
                HttpContext.Current.Request.QueryString[LayoutModeQueryParam],
                SharedLayoutValue,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
