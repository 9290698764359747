/*
 * Adds a middleware that forwards requests under /ixrovik/proxy/<name> to the URL of the
 * proxy-mode rendering host entry of that name, relaying plain HTTP through a named HttpClient and
 * WebSocket upgrades through a ClientWebSocket tunnel. For each request it resolves the name from
 * the first path segment, looks the entry up in the registry, checks for a signed-in user, builds
 * the target URI and then either tunnels or forwards. On the HTTP path, CreateTargetRequest
 * filters what leaves. On the way back, CopyResponseHeaders, RewriteHeadLocation and
 * PreviewProxyPolicy.ApplyToResponse run in that order before the body is streamed.
 */
using System.Buffers;
using System.Net;
using System.Net.WebSockets;
using Ixrovik.Hosting;
using Ixrovik.PersonPreview;
using Ixrovik.Security;
using Ixrovik.Server.Preview;
using Ixrovik.Settings;
using Ixrovik.UrlProviders;
using Ixrovik.Users;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Ixrovik.Server;

/// <summary>
/// Serves proxy-mode rendering hosts from Runtime's public origin.
///
/// Requests under <c>/ixrovik/proxy/&lt;name&gt;</c> from a signed-in user
/// are forwarded to the URL of the proxy-mode rendering host entry of that
/// name, WebSocket upgrades included. Which headers and cookies leave, and
/// what the response carries back, is <see cref="PreviewProxyPolicy"/>'s.
/// </summary>
internal static class RenderingProxyEndpoints
{
	/// <summary>
	/// Serves both as the name of the HttpClient the middleware requests and as the logger
	/// category.
	/// </summary>
	public const string HttpClientName = "Runtime.RenderingProxy";
	private const string ProxyPathPrefix = "/ixrovik/proxy";

	/// <summary>
	/// With redirects off, a head's 3xx reaches RewriteHeadLocation instead of being followed. With
	/// cookies off, the handler keeps no cookie container, so only the Cookie header built per
	/// request is sent.
	/// </summary>
	internal static HttpMessageHandler CreateHandler()
		=> new SocketsHttpHandler
		{
			AllowAutoRedirect = false,
			UseCookies = false,
		};

	/// <summary>
	/// If no IRenderingHostRegistry is registered, it logs a warning and adds no middleware.
	/// </summary>
	public static WebApplication UseRuntimeRenderingProxy(this WebApplication app)
	{
		ILogger logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(HttpClientName);
		IRenderingHostRegistry? registry = app.Services.GetService<IRenderingHostRegistry>();

		if (registry is null)
		{
			logger.LogWarning("[RenderingProxy] Disabled; the Ixrovik rendering host registry is not registered.");
			return app;
		}

		if (KernelAvailability.IsComposed)
		{
			KernelCompatPriming.PrimeSettingsConfiguration(app.Services.GetService<IConfiguration>());
		}

		// Logs one startup line per proxy-mode entry. The middleware looks entries up per request
		// through FindByName, not from this list.
		foreach (RenderingHostEntry entry in registry.GetEntries().Where(entry => entry.Mode == RenderingHostMode.Proxy))
		{
			logger.LogInformation(
				"[RenderingProxy] Proxying {ProxyPathPrefix}/{Name} to {TargetBase}; editor signal {Signal}.",
				ProxyPathPrefix,
				entry.Name,
				entry.Url,
				RenderingProxyEditorSignal.Carries(entry)
					? "X-Ixrovik-Editor (editorSecret declared)"
					: "none (no editorSecret on the entry: the host renders no editing markers)");
		}

		app.Use(async (context, next) =>
		{
			// Paths outside the proxy prefix, the bare prefix and "/ixrovik/proxy/" with no name
			// all fall through to the rest of the pipeline.
			if (!TryResolveHostName(context.Request.Path, out string name))
			{
				await next();
				return;
			}

			// An entry that exists but is not in proxy mode gets the same 404 as an unknown name.
			RenderingHostEntry? entry = registry.FindByName(name);
			if (entry is null || entry.Mode != RenderingHostMode.Proxy)
			{
				context.Response.StatusCode = StatusCodes.Status404NotFound;
				await context.Response.WriteAsync(
					$"Proxy route '{name}' is not configured (add a proxy-mode rendering host '{name}' under Settings › Rendering Hosts, or a ixrovik.host.{name} connection string with mode=proxy).");
				return;
			}

			// Runs only after the name check, so unknown names answer 404 before authentication is
			// considered.
			if (!IsAuthenticatedRuntimeUser(context))
			{
				context.Response.StatusCode = StatusCodes.Status401Unauthorized;
				await context.Response.WriteAsync("The rendering proxy requires a signed-in user.");
				return;
			}

			Uri targetUri = BuildTargetUri(new Uri(entry.Url), context.Request.Path, context.Request.QueryString);
			// The WebSocket branch takes no HttpClient and skips the response policy step.
			if (context.WebSockets.IsWebSocketRequest)
			{
				await ProxyWebSocketAsync(context, targetUri, logger);
				return;
			}

			HttpClient client = context.RequestServices
				.GetRequiredService<IHttpClientFactory>()
				.CreateClient(HttpClientName);

			await ProxyAsync(context, client, targetUri, entry, logger);
		});

		return app;
	}

	private static bool TryResolveHostName(PathString requestPath, out string hostName)
	{
		// Stays empty on every path that returns false.
		hostName = string.Empty;
		// Matching is by whole segments and ignores case, so "/ixrovik/proxyx" is not taken and
		// "/Ixrovik/Proxy/a" resolves to "a".
		if (!requestPath.StartsWithSegments(ProxyPathPrefix, StringComparison.OrdinalIgnoreCase, out PathString tail) || !tail.HasValue)
		{
			return false;
		}

		string trimmed = tail.Value.TrimStart('/');
		int slash = trimmed.IndexOf('/');
		// "/ixrovik/proxy/docs/page" gives "docs".
		hostName = slash < 0 ? trimmed : trimmed[..slash];
		return hostName.Length > 0;
	}

	private static bool IsAuthenticatedRuntimeUser(HttpContext context)
	{
		IUserContext userContext = context.RequestServices.GetRequiredService<IUserContext>();
		// Either the user context reports an authenticated user or the request carries the runtime
		// auth cookie.
		return userContext.IsAuthenticated || LoginEndpoints.HasRuntimeAuthCookie(context);
	}

	private static async Task ProxyWebSocketAsync(HttpContext context, Uri targetUri, ILogger logger)
	{
		// https becomes wss; any other scheme becomes ws.
		Uri wsTargetUri = ToWebSocketUri(targetUri);
		using ClientWebSocket upstream = new();
		ConfigureUpstreamWebSocket(context.Request, upstream.Options, logger);

		try
		{
			// The upstream connects before the browser's upgrade is accepted, so a failure can
			// still be answered with a plain 502.
			await upstream.ConnectAsync(wsTargetUri, context.RequestAborted);
		}
		catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
		{
			// The client went away during the connect, so nothing is written.
			return;
		}
		catch (Exception ex)
		{
			logger.LogWarning(
				ex,
				"[RenderingProxy] Failed to proxy WebSocket {Path} to {TargetUri}.",
				context.Request.Path,
				PreviewSecrets.Redact(wsTargetUri));
			context.Response.StatusCode = StatusCodes.Status502BadGateway;
			await context.Response.WriteAsync("Rendering host WebSocket proxy failed.", context.RequestAborted);
			return;
		}

		using WebSocket downstream = string.IsNullOrWhiteSpace(upstream.SubProtocol)
			? await context.WebSockets.AcceptWebSocketAsync()
			: await context.WebSockets.AcceptWebSocketAsync(upstream.SubProtocol);

		using CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
		// Two pumps run at once, one per direction, and both share the linked token.
		Task downstreamToUpstream = PumpWebSocketAsync(downstream, upstream, linkedCancellation.Token);
		Task upstreamToDownstream = PumpWebSocketAsync(upstream, downstream, linkedCancellation.Token);
		// Whichever direction ends first ends the tunnel.
		await Task.WhenAny(downstreamToUpstream, upstreamToDownstream);

		// Cancelling stops the other pump's pending receive or send.
		linkedCancellation.Cancel();
		try
		{
			// Cancellation caused here is swallowed and WebSocket errors are logged at debug
			// level. Any other exception propagates out of the middleware.
			await Task.WhenAll(downstreamToUpstream, upstreamToDownstream);
		}
		catch (OperationCanceledException) when (linkedCancellation.IsCancellationRequested)
		{
		}
		catch (WebSocketException ex)
		{
			logger.LogDebug(ex, "[RenderingProxy] WebSocket tunnel closed for {TargetUri}.", PreviewSecrets.Redact(wsTargetUri));
		}
	}

	private static async Task ProxyAsync(
		HttpContext context,
		HttpClient client,
		Uri targetUri,
		RenderingHostEntry entry,
		ILogger logger)
	{
		using HttpRequestMessage targetRequest = CreateTargetRequest(context, targetUri, entry);
		HttpResponseMessage targetResponse;

		try
		{
			// ResponseHeadersRead returns once headers arrive, so the body is streamed to the
			// client instead of buffered.
			targetResponse = await client.SendAsync(
				targetRequest,
				HttpCompletionOption.ResponseHeadersRead,
				context.RequestAborted);
		}
		catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
		{
			return;
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "[RenderingProxy] Failed to proxy {Method} {Path} to {TargetUri}.", context.Request.Method, context.Request.Path, PreviewSecrets.Redact(targetUri));
			context.Response.StatusCode = StatusCodes.Status502BadGateway;
			await context.Response.WriteAsync("Rendering host proxy failed.", context.RequestAborted);
			return;
		}

		using (targetResponse)
		{
			// The status and headers are set before any body is written, while the response has
			// not started.
			context.Response.StatusCode = (int)targetResponse.StatusCode;
			CopyResponseHeaders(targetResponse, context.Response);

			// This must follow CopyResponseHeaders, since it reads the Location that step copied.
			if (!RewriteHeadLocation(context.Response, targetUri))
			{
				logger.LogWarning(
					"[RenderingProxy] Head {Name} answered {Status} with a Location off the editor's origin; it was removed.",
					entry.Name,
					context.Response.StatusCode);
			}

			// Runs after the copy and the rewrite, so the policy sees the head's headers and can
			// change them.
			PreviewProxyPolicy.ApplyToResponse(
				context.Response,
				PreviewProxyPolicy.Applies(entry));

			// For HEAD, the head's headers such as Content-Length pass, but no body is copied.
			if (!HttpMethods.IsHead(context.Request.Method))
			{
				await targetResponse.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
			}
		}
	}

	/// <summary>
	/// Builds the request forwarded to a head. Headers the policy drops,
	/// hop-by-hop headers, <c>Host</c> and the editor signal header are not
	/// copied; <c>Cookie</c> is reduced to
	/// <see cref="PreviewProxyPolicy.HeadCookies"/>'s pass-list. The editor
	/// signal leaves only as <see cref="RenderingProxyEditorSignal"/> applies
	/// it for the entry.
	/// </summary>
	internal static HttpRequestMessage CreateTargetRequest(
		HttpContext context,
		Uri targetUri,
		RenderingHostEntry entry)
	{
		// HTTP/2 and HTTP/3 are requested when the client used them and anything else maps to 1.1.
		// RequestVersionOrLower lets the handler fall back.
		HttpRequestMessage targetRequest = new(new HttpMethod(context.Request.Method), targetUri)
		{
			Version = context.Request.Protocol switch
			{
				"HTTP/2" => HttpVersion.Version20,
				"HTTP/3" => HttpVersion.Version30,
				_ => HttpVersion.Version11,
			},
			VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
		};

		if (RequestCanHaveBody(context.Request))
		{
			// The incoming body stream is wrapped directly, so it is forwarded as it is read.
			targetRequest.Content = new StreamContent(context.Request.Body);
		}

		foreach (KeyValuePair<string, StringValues> header in context.Request.Headers)
		{
			// The policy filter runs first, so a header it drops is never reconsidered below,
			// Cookie included.
			if (PreviewProxyPolicy.DropsRequestHeader(header.Key))
			{
				continue;
			}

			if (header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
			{
				// A null result means no cookie passed the list, and no Cookie header is sent.
				string? forwarded = PreviewProxyPolicy.HeadCookies(header.Value);
				if (forwarded is not null)
				{
					targetRequest.Headers.TryAddWithoutValidation("Cookie", forwarded);
				}

				continue;
			}

			if (HopByHopHeaders.Contains(header.Key)
				|| header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)
				|| RenderingProxyEditorSignal.IsSignalHeader(header.Key))
			{
				continue;
			}

			// Headers the request collection rejects, such as Content-Type, go to the content
			// headers. With no content, they are dropped.
			if (!targetRequest.Headers.TryAddWithoutValidation(header.Key, [.. header.Value]))
			{
				targetRequest.Content?.Headers.TryAddWithoutValidation(header.Key, [.. header.Value]);
			}
		}

		// The head receives the public Host the browser used, not the host in the entry's URL.
		targetRequest.Headers.Host = context.Request.Host.Value;
		// Incoming signal headers were skipped above, so only the entry decides what signal is
		// sent.
		RenderingProxyEditorSignal.Apply(targetRequest, entry);
		return targetRequest;
	}

	/// <summary>
	/// A body is forwarded only for methods other than GET, HEAD and TRACE that show one. A POST
	/// with Content-Length 0, no Transfer-Encoding and no Content-Type sends none.
	/// </summary>
	private static bool RequestCanHaveBody(HttpRequest request)
		=> !HttpMethods.IsGet(request.Method)
			&& !HttpMethods.IsHead(request.Method)
			&& !HttpMethods.IsTrace(request.Method)
			&& (request.ContentLength.GetValueOrDefault() > 0
				|| request.Headers.ContainsKey(HeaderNames.TransferEncoding)
				|| !string.IsNullOrWhiteSpace(request.ContentType));

	private static Uri BuildTargetUri(Uri targetBase, PathString forwardedPathString, QueryString queryString)
	{
		// "/" becomes empty and "/app/" becomes "/app", so joining never doubles a slash.
		string basePath = targetBase.AbsolutePath == "/" ? string.Empty : targetBase.AbsolutePath.TrimEnd('/');
		// ToUriComponent escapes the path, and an empty path becomes "/".
		string forwardedPath = forwardedPathString.HasValue ? forwardedPathString.ToUriComponent() : "/";
		if (!forwardedPath.StartsWith("/", StringComparison.Ordinal))
		{
			forwardedPath = "/" + forwardedPath;
		}

		return new UriBuilder(targetBase)
		{
			Path = basePath + forwardedPath,
			Query = queryString.HasValue ? queryString.Value![1..] : string.Empty
		}.Uri;
	}

	private static Uri ToWebSocketUri(Uri targetUri)
		=> new UriBuilder(targetUri)
		{
			Scheme = targetUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws"
		}.Uri;

	private static void ConfigureUpstreamWebSocket(HttpRequest request, ClientWebSocketOptions options, ILogger logger)
	{
		// Duplicate requested sub-protocols are offered upstream once, compared case-sensitively.
		HashSet<string> subProtocols = new(StringComparer.Ordinal);
		foreach (string protocol in request.HttpContext.WebSockets.WebSocketRequestedProtocols)
		{
			if (subProtocols.Add(protocol))
			{
				options.AddSubProtocol(protocol);
			}
		}

		foreach (KeyValuePair<string, StringValues> header in request.Headers)
		{
			// Cookie and Authorization never travel on the WebSocket path, unlike HTTP, where
			// Cookie is reduced by HeadCookies.
			if (ShouldSkipWebSocketRequestHeader(header.Key)
				|| PreviewProxyPolicy.DropsRequestHeader(header.Key))
			{
				continue;
			}

			try
			{
				// Multiple values are joined with commas. A name ClientWebSocket refuses raises
				// ArgumentException and is skipped.
				options.SetRequestHeader(header.Key, string.Join(",", header.Value.ToArray()));
			}
			catch (ArgumentException ex)
			{
				logger.LogDebug(ex, "[RenderingProxy] Skipping WebSocket header '{HeaderName}'.", header.Key);
			}
		}
	}

	/// <summary>
	/// Sec-WebSocket-* and the upgrade headers are left out because ClientWebSocket writes its own
	/// handshake.
	/// </summary>
	private static bool ShouldSkipWebSocketRequestHeader(string headerName)
		=> HopByHopHeaders.Contains(headerName) ||
			headerName.Equals(HeaderNames.AcceptEncoding, StringComparison.OrdinalIgnoreCase) ||
			headerName.Equals(HeaderNames.Authorization, StringComparison.OrdinalIgnoreCase) ||
			headerName.Equals(HeaderNames.Cookie, StringComparison.OrdinalIgnoreCase) ||
			headerName.Equals(HeaderNames.Host, StringComparison.OrdinalIgnoreCase) ||
			headerName.Equals(HeaderNames.Origin, StringComparison.OrdinalIgnoreCase) ||
			RenderingProxyEditorSignal.IsSignalHeader(headerName) ||
			headerName.StartsWith("Sec-WebSocket-", StringComparison.OrdinalIgnoreCase);

	private static async Task PumpWebSocketAsync(WebSocket source, WebSocket destination, CancellationToken cancellationToken)
	{
		// A pooled 64 KiB buffer is used. A larger message crosses in several frames, with
		// EndOfMessage kept per piece, and the buffer goes back to the pool in finally.
		byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
		try
		{
			// The loop stops on cancellation or once either socket is past Open or CloseReceived.
			while (!cancellationToken.IsCancellationRequested &&
				source.State is WebSocketState.Open or WebSocketState.CloseReceived &&
				destination.State is WebSocketState.Open or WebSocketState.CloseReceived)
			{
				WebSocketReceiveResult result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					// The close is relayed with its status and description, and a missing status
					// becomes NormalClosure. The pump then ends, which ends the tunnel.
					if (destination.State is WebSocketState.Open or WebSocketState.CloseReceived)
					{
						await destination.CloseOutputAsync(
							result.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
							result.CloseStatusDescription,
							cancellationToken);
					}

					return;
				}

				// A destination that is only CloseReceived may still be closed but not written to,
				// so the pump stops here.
				if (destination.State != WebSocketState.Open)
				{
					return;
				}

				await destination.SendAsync(
					new ArraySegment<byte>(buffer, 0, result.Count),
					result.MessageType,
					result.EndOfMessage,
					cancellationToken);
			}
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}

	/// <summary>
	/// Restates a head's <c>Location</c> as a route under the proxy through
	/// <see cref="LocalPaths.ProxiedHeadLocation"/>. False when the response
	/// carried a Location the rule refuses; that header is removed.
	/// </summary>
	internal static bool RewriteHeadLocation(HttpResponse response, Uri targetUri)
	{
		// No Location or an empty one counts as success, and nothing changes.
		string location = response.Headers.Location.ToString();
		if (string.IsNullOrEmpty(location))
		{
			return true;
		}

		// The rule gets the head's Location and the absolute target URI. A null answer means it
		// refused.
		string? rewritten = LocalPaths.ProxiedHeadLocation(location, targetUri.AbsoluteUri);
		if (rewritten is null)
		{
			response.Headers.Remove(HeaderNames.Location);
			return false;
		}

		response.Headers.Location = rewritten;
		return true;
	}

	internal static void CopyResponseHeaders(HttpResponseMessage targetResponse, HttpResponse response)
	{
		// Headers are assigned by indexer, so each copied name replaces anything already set.
		// Content headers are copied after response headers and override them on a clash.
		foreach (KeyValuePair<string, IEnumerable<string>> header in targetResponse.Headers)
		{
			if (!HopByHopHeaders.Contains(header.Key) && !OriginWideResponseHeaders.Contains(header.Key))
			{
				response.Headers[header.Key] = header.Value.ToArray();
			}
		}

		foreach (KeyValuePair<string, IEnumerable<string>> header in targetResponse.Content.Headers)
		{
			if (!HopByHopHeaders.Contains(header.Key) && !OriginWideResponseHeaders.Contains(header.Key))
			{
				response.Headers[header.Key] = header.Value.ToArray();
			}
		}
	}

	/// <summary>
	/// The names are case-insensitive. This set is checked for request headers, WebSocket headers
	/// and response headers.
	/// </summary>
	private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
	{
		HeaderNames.Connection,
		"Keep-Alive",
		"Proxy-Authenticate",
		"Proxy-Authorization",
		"TE",
		"Trailer",
		"Trailers",
		HeaderNames.TransferEncoding,
		HeaderNames.Upgrade
	};

	/// <summary>
	/// Response headers that govern an origin as a whole. A head's are not
	/// forwarded, so they never apply to the proxy's origin.
	/// </summary>
	private static readonly HashSet<string> OriginWideResponseHeaders = new(StringComparer.OrdinalIgnoreCase)
	{
		HeaderNames.StrictTransportSecurity,
		"Clear-Site-Data",
		HeaderNames.AltSvc
	};
}
