/*
 * Serves three embedded JavaScript files, the bridge runtime and two capture libraries, to GET and
 * HEAD requests. Each action passes an asset to Serve. Serve checks the method, reads the bytes
 * from a dedicated embedded resource or else from the static application archive, sets content and
 * cache headers, and answers GET with the bytes and HEAD with headers only. Session state is
 * disabled, so these fetches take no session lock.
 */
using System;
using System.Globalization;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Ixrovik;

/// <summary>
/// Serves the embedded editor runtime bridge script and its helper libraries.
/// </summary>
[SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
public class EditorBridgeController : Controller
{
    /// <summary>
    /// Used both as the Content-Type header in PrepareResponse and as the content type of the File
    /// result.
    /// </summary>
    internal const string JavaScriptContentType = "application/javascript; charset=utf-8";
    internal const string AllowedMethods = "GET, HEAD";
    /// <summary>
    /// Gives max-age=600 seconds and an Expires header ten minutes after the response is built.
    /// </summary>
    internal static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    // GET and HEAD are the normal browser-facing bridge fetch methods. HEAD is
    // intentionally header-only (no response body). All other methods are rejected.

    public ActionResult Runtime() => Serve(EditorBridgeAsset.Bridge);

    public ActionResult Html2Canvas() => Serve(EditorBridgeAsset.Html2Canvas);

    public ActionResult Snapdom() => Serve(EditorBridgeAsset.Snapdom);

    private ActionResult Serve(EditorBridgeAsset asset)
    {
        // A missing Request is handled as a GET.
        var method = Request?.HttpMethod ?? "GET";
        var isHeadRequest = IsHeadMethod(method);

        // The method is checked before the asset is read, so a POST for an asset that doesn't
        // exist gets 405, not 404.
        if (!IsAllowedMethod(method))
        {
            PrepareMethodNotAllowedResponse(Response);
            return new HttpStatusCodeResult(HttpStatusCode.MethodNotAllowed);
        }

        var bytes = TryReadAsset(asset);
        if (bytes == null)
        {
            return new HttpStatusCodeResult(HttpStatusCode.NotFound);
        }

        // Content-Length is set for HEAD as well, so a HEAD answer reports the size a GET would
        // send.
        PrepareResponse(Response, bytes.Length);

        if (isHeadRequest)
        {
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        return File(bytes, JavaScriptContentType);
    }

    /// <summary>
    /// Matching ignores case, so "head" or "Get" is accepted.
    /// </summary>
    internal static bool IsAllowedMethod(string method)
        => string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
            || IsHeadMethod(method);

    internal static bool IsHeadMethod(string method)
        => string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);

    internal static void PrepareMethodNotAllowedResponse(HttpResponseBase response)
    {
        response.AppendHeader("Allow", AllowedMethods);
    }

    internal static void PrepareResponse(HttpResponseBase response, int contentLength)
    {
        response.ContentType = JavaScriptContentType;
        response.AppendHeader("Content-Length", contentLength.ToString(CultureInfo.InvariantCulture));
        response.AppendHeader("X-Content-Type-Options", "nosniff");
        response.Cache.SetCacheability(HttpCacheability.Public);
        response.Cache.SetMaxAge(CacheDuration);
        response.Cache.SetExpires(DateTime.UtcNow.Add(CacheDuration));
        // The server's output cache then serves this response until it expires, even if a client
        // sends no-cache.
        response.Cache.SetValidUntilExpires(true);
    }

    private byte[] TryReadAsset(EditorBridgeAsset asset)
    {
        var fileName = GetFileName(asset);
        var embeddedPath = "editor-bridge/v1/" + fileName;
        // The dedicated resource wins. The archive path under editor-bridge/v1 is only tried when
        // the dedicated read fails.
        if (TryReadDedicatedEmbeddedAsset(asset, out var dedicatedContent))
        {
            return dedicatedContent;
        }
        if (StaticApplicationZipFileProvider.TryReadEmbeddedFile(embeddedPath, out var content, out _))
        {
            return content;
        }
        return null;
    }

    private static string GetFileName(EditorBridgeAsset asset)
    {
        // An enum value with no file name throws here, before either source is tried.
        return asset switch
        {
            EditorBridgeAsset.Bridge => "ixrovik-bridge.js",
            EditorBridgeAsset.Html2Canvas => "html2canvas-pro.min.js",
            EditorBridgeAsset.Snapdom => "snapdom.min.js",
            _ => throw new ArgumentOutOfRangeException(nameof(asset), asset, null),
        };
    }

    private static bool TryReadDedicatedEmbeddedAsset(EditorBridgeAsset asset, out byte[] content)
    {
        switch (asset)
        {
            case EditorBridgeAsset.Bridge:
                return StaticApplicationZipFileProvider.TryReadEmbeddedBridge(out content);
            case EditorBridgeAsset.Html2Canvas:
                return StaticApplicationZipFileProvider.TryReadEmbeddedBridgeHtml2Canvas(out content);
            case EditorBridgeAsset.Snapdom:
                return StaticApplicationZipFileProvider.TryReadEmbeddedBridgeSnapdom(out content);
            // Any other asset has no dedicated resource, so the archive lookup in TryReadAsset is
            // used instead.
            default:
                content = null;
                return false;
        }
    }
}
