namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The scope person links to Umbraco accounts are kept under: one Umbraco installation, so an
/// account linked on one site never stands for a person on another.
/// </summary>
public static class UmbracoLinkScope
{
    /// <summary>The scope of the installation <paramref name="installation"/>.</summary>
    public static string Of(Guid installation) => "umbraco:" + installation.ToString("D");
}
