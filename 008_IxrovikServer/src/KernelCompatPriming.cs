using System;
using System.Web.Hosting;
using Microsoft.Extensions.Configuration;
using Ixrovik.Hosting;
using Ixrovik.Server.Host;

namespace Ixrovik.Server;

/// <summary>
/// Readies the ambient settings the composed kernel reads before its first request.
/// </summary>
internal static class KernelCompatPriming
{
	/// <summary>
	/// Answers the kernel's setting reads from <paramref name="configuration"/>, unless the host
	/// has already installed its configuration-backed settings.
	/// </summary>
	public static void PrimeSettingsConfiguration(IConfiguration? configuration)
	{
		if (configuration is null || HostSettings.Current is ConfigurationHostSettings)
		{
			return;
		}

		HostSettings.Current = new ConfigurationHostSettings(configuration);
	}

	/// <summary>
	/// Points the kernel's environment reads at the host: path mapping below
	/// <paramref name="contentRootPath"/> and the request origin taken from
	/// <paramref name="requestUrl"/>, each only where the host has not set its own.
	/// </summary>
	public static void PrimeEnvironment(string contentRootPath, Func<Uri?> requestUrl)
	{
		HostingEnvironment.ContentRootPath ??= contentRootPath;
		RequestOrigin.Source ??= () => requestUrl()?.GetLeftPart(UriPartial.Authority);
	}
}
