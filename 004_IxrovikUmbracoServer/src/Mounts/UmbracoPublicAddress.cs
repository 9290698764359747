using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// The public address of an Umbraco site: the origin a browser reaches it at, which links of the
/// site are rebased on.
/// </summary>
internal static class UmbracoPublicAddress
{
    private const string Rule = "The public address is the origin a browser reaches the Umbraco site at: http or https, a host and a port, no path.";

    /// <summary>The origin a spelling names, or <c>null</c> when it is not an http(s) origin alone.</summary>
    public static Uri? Of(string? spelling)
    {
        if (string.IsNullOrWhiteSpace(spelling)
            || !Uri.TryCreate(spelling.Trim(), UriKind.Absolute, out var address)
            || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
            || address.UserInfo.Length > 0
            || address.AbsolutePath != "/"
            || address.Query.Length > 0
            || address.Fragment.Length > 0)
        {
            return null;
        }

        return new Uri(address.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// A configured public address: none when blank, else the origin it names; one that names no
    /// origin is reported as a problem at its path.
    /// </summary>
    public static Uri? Read(string? spelling, string path, ICollection<MountSettingsProblem> problems)
    {
        if (string.IsNullOrWhiteSpace(spelling))
            return null;
        if (Of(spelling) is { } address)
            return address;
        problems.Add(new MountSettingsProblem("PublicBaseUrlInvalid", path, Rule));
        return null;
    }
}
