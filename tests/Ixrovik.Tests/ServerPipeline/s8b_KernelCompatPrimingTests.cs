/*
 * Checks that kernel compatibility priming fills the static host settings from configuration only
 * when no host settings are installed, and leaves an installed instance in place.
 */
using System.Collections.Generic;
using Ixrovik.Hosting;
using Ixrovik.Server;
using Ixrovik.Server.Host;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Ixrovik.Tests.ServerPipeline;

public class KernelCompatPrimingTests
{
    /// <summary>
    /// Builds an in-memory configuration whose Ixrovik:Settings section holds Kernel.Name, read
    /// back below as the setting Kernel.Name.
    /// </summary>
    private static IConfiguration Config(string value) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Ixrovik:Settings:Kernel.Name"] = value })
        .Build();

    [Fact]
    public void Settings_are_primed_from_configuration_only_when_the_host_installed_none()
    {
        // HostSettings.Current is static and shared, so it is saved here and restored in finally
        // to leave other tests unaffected.
        var previous = HostSettings.Current;
        try
        {
            HostSettings.Current = null;
            KernelCompatPriming.PrimeSettingsConfiguration(Config("primed"));
            Assert.Equal("primed", HostSettings.GetSetting("Kernel.Name"));

            HostSettings.Current = new ConfigurationHostSettings(Config("host"));
            KernelCompatPriming.PrimeSettingsConfiguration(Config("primed"));
            Assert.Equal("host", HostSettings.GetSetting("Kernel.Name"));
        }
        finally
        {
            HostSettings.Current = previous;
        }
    }
}
