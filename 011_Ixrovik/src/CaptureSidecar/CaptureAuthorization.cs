/*
 * Defines JSON answer shapes and builds the capture controller page. The embedded capture script
 * is read once. It is refused if it is missing, empty or contains a closing script tag. Otherwise
 * it is wrapped in a minimal HTML document whose UTF-8 bytes are cached and served for the
 * controller path.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    [PreserveNames]
    public sealed class CaptureBridgeAnswer
    {
        [JsonProperty("script")]
        public string Script { get; set; }
    }

    [PreserveNames]
    public sealed class CaptureCompletionAnswer
    {
        [JsonProperty("status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// The browser-visible controller is ordinary application HTML with an
    /// embedded application script. The sidecar supplies only an empty origin
    /// page around it.
    /// </summary>
    public static class CaptureControllerPage
    {
        public const string Path = "/ixrovik/capture/controller";
        public const string ContentSecurityPolicy =
            "default-src 'none'; script-src 'unsafe-inline'; img-src data: blob:; frame-ancestors 'none'";

        /// <summary>
        /// Lazy runs Build once, on the first Html call, and keeps its result for the process
        /// lifetime, including null when the script is absent or refused.
        /// </summary>
        private static readonly Lazy<byte[]> Document = new Lazy<byte[]>(Build);

        public static bool IsControllerPath(string path)
        {
            // Trailing slashes are trimmed and case is ignored, so "/IXROVIK/capture/controller/"
            // matches; a lone "/" is left untrimmed and does not match.
            return !string.IsNullOrEmpty(path)
                && string.Equals(
                    path.Length > 1 ? path.TrimEnd('/') : path,
                    Path,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when Build refused the script, so callers must handle a missing page.
        /// </summary>
        public static byte[] Html()
        {
            return Document.Value;
        }

        private static byte[] Build()
        {
            byte[] source;
            if (!StaticApplicationZipFileProvider.TryReadEmbeddedCaptureController(out source)
                || source == null || source.Length == 0)
            {
                return null;
            }
            var script = Encoding.UTF8.GetString(source);
            // An inline "</script" would end the script element early and let the rest parse as
            // markup, so such a script yields no page.
            if (script.IndexOf("</script", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null;
            }
            return Encoding.UTF8.GetBytes(
                "<!doctype html><html><head><meta charset=\"utf-8\"><title>Ixrovik capture</title></head>" +
                "<body><script>" + script + "</script></body></html>");
        }
    }
}
