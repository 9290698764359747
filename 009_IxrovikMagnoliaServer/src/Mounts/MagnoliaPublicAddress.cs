using Ixrovik.Integrations.Kit;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// The public address of a Magnolia site: where a browser reaches its assets, context path
/// included.
/// </summary>
internal static class MagnoliaPublicAddress
{
    private const string Rule = "PublicBaseUrl is the http(s) address a browser reaches the site's assets at (with its context path), without a query.";

    /// <summary>The address a spelling names, or <c>null</c> when it is not an http(s) address without a query.</summary>
    public static Uri? Of(string? spelling)
    {
        if (string.IsNullOrWhiteSpace(spelling)
            || !Uri.TryCreate(spelling.Trim(), UriKind.Absolute, out var address)
            || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
            || address.UserInfo.Length > 0
            || address.Query.Length > 0
            || address.Fragment.Length > 0)
        {
            return null;
        }

        return address;
    }

    /// <summary>
    /// A configured public address: none when blank, else the address it names; one that names no
    /// address is reported as a problem at its path.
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
