using System;
using System.Net.Http;
using Ixrovik.UrlProviders;

namespace Ixrovik.Server;

// The rendered-layout proxy's request to a rendering host may sign itself as the Ixrovik editor.
// When the resolved entry carries a provisioned editor secret, that secret is sent; otherwise, when
// the entry holds a preview ticket, the bare "proxied" value is sent; otherwise no signal is sent.
internal static class RenderingProxyEditorSignal
{
	public const string HeaderName = "X-Ixrovik-Editor";
	public const string ProxiedValue = "proxied";

	public static bool IsSignalHeader(string? headerName)
		=> string.Equals(headerName, HeaderName, StringComparison.OrdinalIgnoreCase);

	// True when the entry carries a non-blank editor secret.
	public static bool Carries(RenderingHostEntry? entry)
		=> !string.IsNullOrWhiteSpace(entry?.EditorSecret);

	// Clears any signal header from the outgoing request first, then adds only the one the
	// entry chosen for this request authorises.
	public static void Apply(HttpRequestMessage target, RenderingHostEntry? entry)
	{
		ArgumentNullException.ThrowIfNull(target);
		// Removing from both request and content headers first means a header copied from the
		// incoming request can never pass through; only the value chosen below is sent.
		target.Headers.Remove(HeaderName);
		target.Content?.Headers.Remove(HeaderName);
		if (Carries(entry))
		{
			// TryAddWithoutValidation lets the secret pass without header-format parsing.
			target.Headers.TryAddWithoutValidation(HeaderName, entry!.EditorSecret);
		}
		else if (entry?.PreviewTicket == true)
		{
			target.Headers.TryAddWithoutValidation(HeaderName, ProxiedValue);
		}
	}
}
