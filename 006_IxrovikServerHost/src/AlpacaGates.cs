using Microsoft.Extensions.Configuration;

namespace Ixrovik.Server.Host;

/// <summary>
/// Ixrovik's reading of the two gates Alpaca's kernel
/// <c>ApplicationBuilder</c> defines. They are plain configuration switches read
/// through the host's own configuration API, so they work without referencing a
/// type that only a composition acting as the Alpaca provider can resolve — and
/// Ixrovik never is that provider.
/// </summary>
internal static class AlpacaGates
{
    /// <summary>
    /// Absent key means headless: GetValue falls back to true, so only an explicit false turns
    /// headless off.
    /// </summary>
    internal const string HeadlessKey = "Ixrovik:AlpacaHeadless";
    internal const string ChainKey = "Ixrovik:AlpacaChain";

    internal static bool Headless(IConfiguration configuration)
        => configuration.GetValue(HeadlessKey, defaultValue: true);

    /// <summary>
    /// Chain follows Headless unless its own key is set, so setting only the headless key to false
    /// also turns the chain off.
    /// </summary>
    internal static bool Chain(IConfiguration configuration)
        => configuration.GetValue(ChainKey, defaultValue: Headless(configuration));
}
